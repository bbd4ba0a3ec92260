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
        /// Two connections are equal only if all four values match, compared case-sensitively,
        /// password included.
        /// </summary>
        public bool EqualTo(ConnectionParams connection_info)
        {
            bool ret = true;

            return ret &
                this.Server == connection_info.Server &&
                this.Username == connection_info.Username &&
                this.UserDomain == connection_info.UserDomain &&
                this.Password == connection_info.Password;
        }
    }
}
