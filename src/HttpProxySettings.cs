/*
 * Holds the settings for reaching an HTTP proxy: authentication type, credentials, host and port,
 * as a plain mutable object. The ExpandableObjectConverter attribute lets a property grid show it
 * as one expandable entry with these sub-properties. The constructor and Clear set the same
 * starting values that the DefaultValue attributes declare, so a property grid treats a new or
 * cleared instance as unchanged.
 */
using System.ComponentModel;

namespace Expand.Net
{
    // Proxy Server Info - Server, UserName, Password, ...etc 
    [ TypeConverter( typeof( ExpandableObjectConverter ) ) ]
    public class HttpProxySettings
    {
        private AuthenticationType authenticationType;
        private string             userName;
        private string             password;
        private string             server;
        private int                port;


        public HttpProxySettings()
        {
            // Clear is the one place that sets starting values, so a new instance and a reset one
            // always match.
            Clear();
        }


        public void Clear()
        {
            authenticationType = AuthenticationType.AutoDetect;
            userName           = string.Empty;
            password           = string.Empty;
            server             = string.Empty;
            // Resets to the proxy port 8080, not the direct HTTP port 80.
            port               = HttpUtils.DefaultHttpProxyPort;
        }


        [ DefaultValue( AuthenticationType.AutoDetect ) ]
        public AuthenticationType AuthenticationType
        {
            get
            {
                return this.authenticationType;
            }
            set
            {
                this.authenticationType = value;
            }
        }


        /// <summary>
        /// This must stay equal to what Clear assigns, or a fresh instance would look modified. The
        /// setter accepts any int without a range check.
        /// </summary>
        [ DefaultValue( HttpUtils.DefaultHttpProxyPort ) ]
        public int Port
        {
            get
            {
                return this.port;
            }
            set
            {
                this.port = value;
            }
        }


        [ DefaultValue( "" ) ]
        public string Server
        {
            get
            {
                return this.server;
            }
            set
            {
                server = value;
            }
        }


        /// <summary>
        /// The setter stores the value as given, including null, and nothing here masks or clears
        /// it.
        /// </summary>
        [ DefaultValue( "" ) ]
        public string Password
        {
            get
            {
                return this.password;
            }
            set
            {
                password = value;
            }
        }


        [ DefaultValue( "" ) ]
        public string UserName
        {
            get
            {
                return this.userName;
            }
            set
            {
                userName = value;
            }
        }


   }
}
