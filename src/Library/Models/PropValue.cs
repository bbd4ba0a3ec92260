/*
 * An immutable name and value pair, written as one property element in UploadFile's PROPPATCH
 * request.
 */
namespace PriraTor.Connectors.WebDav.Library.Models
{
    public class PropValue
    {
        #region Fields

        string _name;
        string _value;

        #endregion

        public string Name
        {
            get { return _name; }
        }

        public string Value
        {
            get { return _value; }
        }

        public PropValue(string name, string value)
        {
            _name = name;
            _value = value;
        }
    }
}
