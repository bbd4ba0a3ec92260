/*
 * Holds a server address and the credentials used to connect to it. Trailing slashes are stripped
 * from the server whenever it is set, and Create splits a domain-qualified username into separate
 * domain and user values. EqualTo compares all four values field by field.
 */
using System;

namespace PriraTor.Connectors.WebDav.Library
{
    public class ConnectionParams
    {
        private string _server;

        public string Server
        {
            get
            {
                return _server;
            }
            set
            {
                value = value.TrimEnd(new[] { '/' });

                _server = value;
            }
        }

        public string Username
        {
            get; set;
        }             
        
        public string UserDomain
        {
            get; set;
        }
        
        public string Password
        {
            get; set;
        }


        /// <summary>
        /// A username of the form DOMAIN\user is split into UserDomain and Username.
        /// </summary>
        public static ConnectionParams Create(string server, string username, string password)
        {
            // "CORP\jdoe" gives domain "CORP" and user "jdoe". With no backslash, the whole string
            // becomes the user and the domain is "". With more than one backslash, as in "a\b\c",
            // only "a" is kept as the user and the domain is "".
            string[] username_parts = username.Split('\\');

            return new ConnectionParams()
            {
                Server = server,
                Username = username_parts.Length == 2 ? username_parts[1] : username_parts[0],
                UserDomain = username_parts.Length == 2 ? username_parts[0] : "",
                Password = password,
            };
        }

        public bool EqualTo(ConnectionParams connection_info)
        {
            // The strings are compared ordinally and case-sensitively, and connection_info must be
            // non-null.
            return this.Server == connection_info.Server &&
                this.Username == connection_info.Username &&
                this.UserDomain == connection_info.UserDomain &&
                this.Password == connection_info.Password;
        }
    }
}
