namespace Expand.Net
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Security;
    using System.Xml;

    /// <summary>
    /// Encapsulates the Extensible Provisioning Protocol (EPP) client to communicate with a domain name registry (e.g., '.org'
    /// DNS registry). See http://www.ietf.org/rfc/rfc4934.txt for technical details.
    /// </summary>
    [ToolboxBitmap(typeof(Epp), "Epp.bmp")]
    public class Epp : TcpClient
    {
        /// <summary>
        /// Identifies the clients transaction in issued commands.
        /// </summary>
        public const string ClientTransactionPrefix = "cltr";

        #region Private fields declaration
        private string userName;
        private string password;
        private int statusCode;
        private string statusText;
        private string[] requestObjects;
        private string[] requestExtensions;
        private string[] requestLanguages;
        private DataXmlCollection request;
        private DataXmlCollection response;
        private int lastTransactionId;
        private EppServerInfo serverInfo;
        private bool authorized;
        #endregion

        #region Private methods declaration
        /// <summary>
        /// Reads one EPP frame. The frame starts with a 4-byte big-endian length that counts the
        /// header itself. For example, a 100-byte XML body arrives with a header value of 104.
        /// </summary>
        private void ReadResponse()
        {
            Response.Clear();
            using (MemoryStream memStream = new MemoryStream())
            {
                // The length cannot be decoded until at least 4 bytes are buffered, so this keeps
                // reading until the header is complete.
                while (memStream.Length < 4)
                    Connection.ReadData(memStream);
                memStream.Seek(0, SeekOrigin.Begin);
                // ReadInt32 leaves the position just past the header, so only payload bytes from
                // this first chunk are loaded into Response.
                long size = EppUtils.ReadInt32(memStream);
                Response.LoadFromStream(memStream, 0, true);
                // buflen counts the header bytes as well, matching size. With size 104 and a first
                // chunk of 60 bytes, reading continues until 104 bytes have arrived.
                long buflen = memStream.Length;

                while (buflen < size)
                {
                    // Each later chunk replaces the buffer. Response keeps the accumulated text,
                    // so only the running byte count has to be carried forward.
                    memStream.SetLength(0);
                    Connection.ReadData(memStream);
                    memStream.Seek(0, SeekOrigin.Begin);
                    Response.LoadFromStream(memStream, 0, true);
                    buflen += memStream.Length;
                }
            }
        }

        /// <summary>
        /// Parses an ordinary command reply. StatusCode and StatusText are updated before any
        /// exception is thrown, so callers can still read them after catching EppError.
        /// </summary>
        private void ParseResponse()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Response.ToString());

            XmlNode responseNode = XmlUtils.GetNodeByName(doc.DocumentElement, "response");
            if (responseNode == null)
                throw new EppError("The response is invalid.", -201);

            XmlNode result = XmlUtils.GetNodeByName(responseNode, "result");
            // A missing or non-numeric code attribute becomes 0, which falls below the failure
            // threshold and is treated as success.
            statusCode = StringUtils.StrToIntDef(XmlUtils.GetAttributeValue(result, "code"), 0);
            statusText = XmlUtils.GetNodeValueByName(result, "msg");

            // Result codes of 2000 and above are failures. Codes in the 1000 range, including 1500
            // for logout, return normally.
            if (statusCode >= 2000)
                throw new EppError(statusText, statusCode);
        }

        /// <summary>
        /// A hello, and a new connection, get a greeting element rather than a response element.
        /// That is why this is a separate parser with no result-code check.
        /// </summary>
        private void ParseGreeting()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Response.ToString());

            XmlNode greetingNode = XmlUtils.GetNodeByName(doc.DocumentElement, "greeting");
            if (greetingNode == null)
                throw new EppError("The response is invalid.", -201);

            serverInfo.Parse(greetingNode);
        }

        private string GetRequestTitle()
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>" +
                "<epp xmlns=\"urn:ietf:params:xml:ns:epp-1.0\" " + "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                "xsi:schemaLocation=\"urn:ietf:params:xml:ns:epp-1.0 epp-1.0.xsd\">";
        }

        /// <summary>
        /// Returns an empty string when RequestLanguages is null. Items are inserted as given,
        /// without XML escaping.
        /// </summary>
        private string GetRequestLanguages()
        {
            string result = string.Empty;

            if (RequestLanguages != null)
            {
                foreach (string languageItem in RequestLanguages)
                {
                    result += "<lang>" + languageItem + "</lang>";
                }
            }

            return result;
        }

        /// <summary>
        /// The counter is incremented before formatting, so the first command on a connection
        /// carries "cltr1". LastTransactionId then reports the id that was just sent.
        /// </summary>
        private string GetNextTransactionId()
        {
            lastTransactionId++;
            return "<clTRID>" + ClientTransactionPrefix + lastTransactionId.ToString() + "</clTRID>";
        }

        /// <summary>
        /// Builds the svcs block for login. Everything here is checked before anything is sent, so
        /// a rejected object or extension never reaches the server.
        /// </summary>
        private string GetRequestServices()
        {
            string svcs;

            // Login needs at least one object URI. Null or empty fails with -200.
            if (RequestObjects == null || RequestObjects.Length < 1)
                throw new EppError("No request object is specified.", -200);

            // Objects are only checked when the greeting listed any. If ServerInfo.Objects is
            // null, every requested object is sent unchecked.
            if (ServerInfo.Objects != null)
            {
                foreach (string objURI in RequestObjects)
                {
                    if (Array.IndexOf(ServerInfo.Objects, objURI) < 0)
                    {
                        throw new EppError(string.Format("The object is inaccessible: {0}.", objURI), -202);
                    }
                }
            }

            // Extensions are only checked when both lists exist. An extension missing from the
            // greeting fails with -202, the same code used for objects.
            if (ServerInfo.Extensions != null && RequestExtensions != null)
            {
                foreach (string extURI in RequestExtensions)
                {
                    if (Array.IndexOf(ServerInfo.Extensions, extURI) < 0)
                    {
                        throw new EppError(string.Format("The object is inaccessible: {0}.", extURI), -202);
                    }
                }
            }

            svcs = "<svcs>";
            foreach (string requestVal in RequestObjects)
            {
                svcs += "<objURI>" + requestVal + "</objURI>";
            }

            // When there are no request extensions, the svcExtension element is left out entirely
            // rather than sent empty.
            if (RequestExtensions != null && RequestExtensions.Length > 0)
            {
                svcs += "<svcExtension>";
                foreach (string requestExt in RequestExtensions)
                {
                    svcs += "<extURI>" + requestExt + "</extURI>";
                }

                svcs += "</svcExtension>";
            }

            svcs += "</svcs>";

            return svcs;
        }

        /// <summary>
        /// Sends Request with the 4-byte length header, which counts itself. A 120-byte body is
        /// prefixed with 124.
        /// </summary>
        private void SendRequestData()
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                EppUtils.WriteInt32(memStream, Request.StringsSize + 4);
                Request.SaveToStream(memStream);
                memStream.Seek(0, SeekOrigin.Begin);
                Connection.WriteData(memStream);
            }
        }
        #endregion

        #region Protected methods declaration
        /// <summary>
        /// Performs class library initialization.
        /// </summary>
        protected virtual void Init()
        {
            // Resets all state. RequestObjects starts null, so Login fails with -200 until it is
            // set. Languages default to a single "en".
            request = new DataXmlCollection();
            response = new DataXmlCollection();
            serverInfo = new EppServerInfo();

            userName = string.Empty;
            password = string.Empty;
            statusText = string.Empty;
            statusCode = 0;
            lastTransactionId = 0;
            authorized = false;

            requestObjects = null;
            requestExtensions = null;
            requestLanguages = new string[] { "en" };
        }

        /// <summary>
        /// Opens the connection and reads the server greeting.
        /// </summary>
        protected override void InternalOpen()
        {
            // The server sends its greeting without being asked, so it must be read before any
            // command is sent. Otherwise the greeting would be taken as the reply to the first
            // command.
            base.InternalOpen();
            // Transaction ids restart at 1 on every new connection.
            lastTransactionId = 0;
            ReadResponse();
            ParseGreeting();
        }

        /// <summary>
        /// Logs off from the server and closes the connection.
        /// </summary>
        protected override void InternalClose()
        {
            // The base close always runs, even if logout throws. A failed EPP reply (EppError)
            // still propagates, but only after the connection is closed.
            try
            {
                // Logout is skipped while another operation is running, so no frame is sent in the
                // middle of an unfinished exchange.
                if (Active && !InProgress)
                {
                    try
                    {
                        // Socket and SSPI failures during logout are ignored so that closing a
                        // broken connection does not throw.
                        Logout();
                    }
                    catch (SocketError)
                    {
                    }
                    catch (Sspi.SspiError)
                    {
                    }
                }
            }
            finally
            {
                base.InternalClose();
            }
        }

        /// <summary>
        /// Gets the default TCP/IP port used by EPP connections.
        /// </summary>
        /// <returns>The default TCP/IP port.</returns>
        protected override int GetDefaultPort()
        {
            return EppUtils.DefaultEppPort;
        }

        /// <summary>
        /// Sends a "keep-alive" hello command to the server if the component has been idle for the interval specified by
        /// the <see cref="TcpClient.KeepAliveInactivityTimeout"/>.
        /// </summary>
        protected override void SendKeepAlive()
        {
            // Hello works without login and uses no transaction id. Its greeting reply also
            // refreshes ServerInfo.
            Hello();
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Instantiates a new instance of Epp class.
        /// </summary>
        public Epp()
        {
            Init();
        }
        #endregion

        #region Public methods declaration
        /// <summary>
        /// Sends an EPP request.
        /// </summary>
        public void SendRequest()
        {
            // Sends whatever Request currently holds, so callers must fill Request first. Throws
            // EppError when the reply code is 2000 or above.
            SendRequestData();
            ReadResponse();
            ParseResponse();
        }

        /// <summary>
        /// Sends an EPP hello command to the server.
        /// </summary>
        public void Hello()
        {
            Request.Clear();
            Request.Add(GetRequestTitle());
            Request.Add("<hello/>");
            Request.Add("</epp>");
            // Hello is answered with a greeting, so ParseGreeting is used here instead of
            // ParseResponse and no status code is updated.
            SendRequestData();
            ReadResponse();
            ParseGreeting();
        }

        /// <summary>
        /// Logs on to the specified server.
        /// </summary>
        public void Login()
        {
            // The flag is cleared first, so a login that throws at any step leaves the client
            // unauthorized.
            authorized = false;
            Request.Clear();
            Request.Add(GetRequestTitle());
            Request.Add("<command>");
            Request.Add("<login>");
            // Credentials are XML-escaped because they come from the user. Language and service
            // URIs are not escaped.
            Request.Add("<clID>" + SecurityElement.Escape(UserName) + "</clID>");
            Request.Add("<pw>" + SecurityElement.Escape(Password) + "</pw>");
            Request.Add("<options><version>1.0</version>" + GetRequestLanguages() + "</options>");
            // The services are built before a transaction id is taken, so a validation failure
            // here does not use up a clTRID.
            Request.Add(GetRequestServices());
            Request.Add("</login>");
            Request.Add(GetNextTransactionId());
            Request.Add("</command>");
            Request.Add("</epp>");
            SendRequest();
            // This is only reached when SendRequest did not throw, meaning the server answered
            // with a code below 2000.
            authorized = true;
        }

        /// <summary>
        /// Logs off from the server.
        /// </summary>
        public void Logout()
        {
            // Without a successful Login this does nothing, so closing an unauthenticated
            // connection sends no frame.
            if (!Authorized)
                return;

            Request.Clear();
            Request.Add(GetRequestTitle());
            Request.Add("<command>");
            Request.Add("<logout/>");
            Request.Add(GetNextTransactionId());
            Request.Add("</command>");
            Request.Add("</epp>");
            SendRequest();
            // If the server rejects the logout, SendRequest throws and the client stays marked as
            // authorized.
            authorized = false;
        }

        /// <summary>
        /// Sends a custom command to the server.
        /// </summary>
        /// <param name="command">An <see cref="string"/> value that specifies the custom command to send.</param>
        public void SendCommand(string command)
        {
            // The command text is inserted raw between the command tags. It must be well-formed
            // XML without its own command wrapper or clTRID, because both are added here.
            Request.Clear();
            Request.Add(GetRequestTitle());
            Request.Add("<command>");
            Request.Add(command);
            Request.Add(GetNextTransactionId());
            Request.Add("</command>");
            Request.Add("</epp>");
            SendRequest();
        }

        /// <summary>
        /// Sends a custom command to the server.
        /// </summary>
        /// <param name="command">An <see cref="XmlNode"/> object that specifies the custom command to send.</param>
        public void SendCommand(XmlNode command)
        {
            // OuterXml includes the node's own element, so the node itself is the command body
            // (for example a check element).
            SendCommand(command.OuterXml);
        }
        #endregion

        #region Public properties declaration
        /// <summary>
        /// Name used to access the EPP server.
        /// </summary>
        [DefaultValue("")]
        public string UserName
        {
            get
            {
                return userName;
            }

            set
            {
                // A change notification is raised only when the value actually differs.
                if (userName != value)
                {
                    userName = value;
                    OnChanged(new PropertyChangedEventArgs("UserName"));
                }
            }
        }

        /// <summary>
        /// Password used to access the EPP server.
        /// </summary>
        [DefaultValue("")]
        public string Password
        {
            get
            {
                return password;
            }

            set
            {
                if (password != value)
                {
                    password = value;
                    OnChanged(new PropertyChangedEventArgs("Password"));
                }
            }
        }

        /// <summary>
        /// List of Request Objects (URIs) to be handled by the EPP client.
        /// </summary>
        [DefaultValue(null)]
        public string[] RequestObjects
        {
            get
            {
                return requestObjects;
            }

            set
            {
                // The array reference is stored as given and a notification is always raised.
                // Editing the array in place afterwards raises nothing.
                requestObjects = value;
                OnChanged(new PropertyChangedEventArgs("RequestObjects"));
            }
        }

        /// <summary>
        /// List of Request Extensions (URIs) to be handled by the EPP client.
        /// </summary>
        [DefaultValue(null)]
        public string[] RequestExtensions
        {
            get
            {
                return requestExtensions;
            }

            set
            {
                requestExtensions = value;
                OnChanged(new PropertyChangedEventArgs("RequestExtensions"));
            }
        }

        /// <summary>
        /// List of Request Languages that the EPP client expects to receive messages in.
        /// </summary>
        [DefaultValue(null)]
        public string[] RequestLanguages
        {
            get
            {
                return requestLanguages;
            }

            set
            {
                requestLanguages = value;
                OnChanged(new PropertyChangedEventArgs("RequestLanguages"));
            }
        }

        /// <summary>
        /// Last request issued to EPP server.
        /// </summary>
        [Browsable(false)]
        public DataXmlCollection Request
        {
            get
            {
                return request;
            }
        }

        /// <summary>
        /// Last response from EPP server.
        /// </summary>
        [Browsable(false)]
        public DataXmlCollection Response
        {
            get
            {
                return response;
            }
        }

        /// <summary>
        /// Gets the status code of the last response from the EPP server.
        /// </summary>
        [Browsable(false)]
        public int StatusCode
        {
            get
            {
                return statusCode;
            }
        }

        /// <summary>
        /// Gets the status text of the last response from the EPP server.
        /// </summary>
        [Browsable(false)]
        public string StatusText
        {
            get
            {
                return statusText;
            }
        }

        /// <summary>
        /// Gets the last client transaction id issued.
        /// </summary>
        [Browsable(false)]
        public string LastTransactionId
        {
            get
            {
                // Before any command has been sent on a connection, this returns "cltr0".
                return ClientTransactionPrefix + lastTransactionId.ToString();
            }
        }

        /// <summary>
        /// Gets the <see cref="EppServerInfo"/> object that encapsulates information about the EPP server.
        /// </summary>
        [Browsable(false)]
        public EppServerInfo ServerInfo
        {
            get
            {
                return serverInfo;
            }
        }

        /// <summary>
        /// Gets a value indicating if the connection has been authorized to use the EPP server.
        /// </summary>
        [Browsable(false)]
        public bool Authorized
        {
            get
            {
                return authorized;
            }
        }
        #endregion
    }
}
