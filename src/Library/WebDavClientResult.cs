/*
 * Carries the outcome of a client call: a success flag, an error message on failure and, in the
 * generic subclass, a returned value. The static Ok and Error factories build these results, since
 * Success and ErrorMessage have protected setters.
 */
namespace PriraTor.Connectors.WebDav.Library
{
    public class WebDavClientResult
    {
        public bool Success { get; protected set; }
        public string ErrorMessage { get; protected set; }


        public static WebDavClientResult Ok()
        {
            return new WebDavClientResult { Success = true };
        }

        public static WebDavClientResult Error(string error_message)
        {
            return new WebDavClientResult { Success = false, ErrorMessage = error_message };
        }
        public static WebDavClientResult<T> Ok<T>(T value)
        {
            return new WebDavClientResult<T>(value) { Success = true };
        }

        public static WebDavClientResult<T> Error<T>(string error_message)
        {
            // On failure Value is default(T), which is null for reference types and 0 for numeric
            // types.
            return new WebDavClientResult<T>(default(T)) { Success = false, ErrorMessage = error_message };
        }
    }
    public class WebDavClientResult<T> : WebDavClientResult
    {
        public T Value { get; private set; }

        public WebDavClientResult(T value = default(T))
        {
            Value = value;
        }
    }
}
