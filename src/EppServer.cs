namespace Expand.Net
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Security;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Encapsulates EPP server specific exceptions.
    /// </summary>
    [Serializable]
    public class EppServerError : TcpCommandServerError
    {
        /// <summary>
        /// Errors messages extensions.
        /// </summary>
        public const string UnimplementedCommand = "Unimplemented command";

        /// <summary>
        /// Errors messages extensions.
        /// </summary>
        public const string AuthenticationError = "Authentication error";

        /// <summary>
        /// Errors messages extensions.
        /// </summary>
        public const string CommandFailed = "Command failed";

        /// <summary>
        /// Errors messages extensions.
        /// </summary>
        public const string CommandUseError = "Command use error";

        /// <summary>
        /// See RFC 4934.
        /// </summary>
        public const int UnimplementedCommandCode = 2101;

        /// <summary>
        /// See RFC 4934.
        /// </summary>
        public const int AuthenticationErrorCode = 2200;

        /// <summary>
        /// See RFC 4934.
        /// </summary>
        public const int CommandFailedCode = 2400;

        /// <summary>
        /// See RFC 4934.
        /// </summary>
        public const int CommandUseErrorCode = 2002;

        /// <summary>
        /// Constructs a new instance of the <see cref="EppServerError"/> class with the specified message and "error code".
        /// </summary>
        /// <param name="message">A <b>String</b> that specifies the message to be showed.</param>
        /// <param name="errorCode">An <b>Int</b> value that specifies the error code associated with this exception.</param>
        public EppServerError(string message, int errorCode)
            : base(message, errorCode)
        {
        }

        /// <summary>
        /// Constructs a new instance of the <see cref="EppServerError"/> class with the specified command, message and "error 
        /// code".
        /// </summary>
        /// <param name="command">A <b>String</b> value that specifies the erroneous command.</param>
        /// <param name="message">A <b>String</b> value that specifies the message to be showed.</param>
        /// <param name="errorCode">An <b>Int</b> value that specifies the error code associated with this exception.</param>
        public EppServerError(string command, string message, int errorCode)
            : base(command, message, errorCode)
        {
        }

        /// <summary>
        /// Constructs a new instance of the <see cref="EppServerError"/> class with the specified command, message, "error 
        /// code" and "need close" values.
        /// </summary>
        /// <param name="command">A <b>String</b> value that specifies the erroneous command.</param>
        /// <param name="message">A <b>String</b> value that specifies the message to be showed.</param>
        /// <param name="errorCode">An <b>Int</b> value that specifies the error code associated with this exception.</param>
        /// <param name="needClose">A <b>Bool</b> value that indicates if the current connection must be closed.</param>
        public EppServerError(string command, string message, int errorCode, bool needClose)
            : base(command, message, errorCode, needClose)
        {
        }

        /// <summary>
        /// Constructs a new instance of the <see cref="EppServerError"/> class with the specified command, message, "error
        /// code" and "inner exception" values.
        /// </summary>
        /// <param name="command">A <b>String</b> value that specifies the erroneous command.</param>
        /// <param name="message">A <b>String</b> value that specifies the message to be showed.</param>
        /// <param name="errorCode">An <b>Int</b> value that specifies the error code associated with this exception.</param>
        /// <param name="exception">An <b>Exception</b> object that specifies the inner exception generated.</param>
        public EppServerError(string command, string message, int errorCode, Exception exception)
            : base(command, message, errorCode, exception)
        {
        }

        /// <summary>
        /// Constructs a new instance of the <see cref="EppServerError"/> class with the specified command, message, "error 
        /// code", "inner exception" and "need close" values.
        /// </summary>
        /// <param name="command">A <b>String</b> value that specifies the erroneous command.</param>
        /// <param name="message">A <b>String</b> value that specifies the message to be showed.</param>
        /// <param name="errorCode">An <b>Int</b> value that specifies the error code associated with this exception.</param>
        /// <param name="exception">An <b>Exception</b> object that specifies the inner exception generated.</param>
        /// <param name="needClose">A <b>Bool</b> value that indicates if the current connection must be closed.</param>
        public EppServerError(string command, string message, int errorCode, Exception exception, bool needClose)
            : base(command, message, errorCode, exception, needClose)
        {
        }
    }

    /// <summary>
    /// Provides data for a <see cref="EppServer"/> connection event.
    /// </summary>
    public class EppConnectionEventArgs : EventArgs
    {
        #region Private fields declaration
        /// <summary>
        /// The connection is shared by all events for one client. Handlers use it to reach
        /// per-client state such as IsAuthorized and the transaction ids.
        /// </summary>
        private EppCommandConnection connection;
        #endregion

        /// <summary>
        /// Constructs a new instance of the <see cref="EppConnectionEventArgs"/> class with the specified connection
        /// object.
        /// </summary>
        /// <param name="connection">An <see cref="EppCommandConnection"/> object raising the event.</param>
        public EppConnectionEventArgs(EppCommandConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// The corresponding <see cref="EppCommandConnection"/> object.
        /// </summary>
        public EppCommandConnection Connection
        {
            get
            {
                return connection;
            }
        }
    }

    /// <summary>
    /// Provides data for a <see cref="EppServer"/> command event.
    /// </summary>
    public class EppCommandEventArgs : EppConnectionEventArgs
    {
        #region Private fields declaration
        /// <summary>
        /// Setting Handled to true stops the built-in login and logout handling and the 2101
        /// "unimplemented" reply. The handler must then send its own response.
        /// </summary>
        private XmlNode command;
        private bool handled;
        #endregion

        /// <summary>
        /// Constructs a new instance of the <see cref="EppCommandEventArgs"/> class with the specified command
        /// information.
        /// </summary>
        /// <param name="connection">The corresponding <see cref="EppCommandConnection"/> object.</param>
        /// <param name="command">An <see cref="XmlNode"/> object that specifies the received command.</param>
        public EppCommandEventArgs(EppCommandConnection connection, XmlNode command)
            : base(connection)
        {
            this.command = command;
            this.handled = false;
        }

        /// <summary>
        /// The command sent from the connected client.
        /// </summary>
        public XmlNode Command
        {
            get
            {
                return command;
            }
        }

        /// <summary>
        /// Gets or sets if the event was handled by the connected client.
        /// </summary>
        public bool Handled
        {
            get
            {
                return handled;
            }

            set
            {
                handled = value;
            }
        }
    }

    /// <summary>
    /// Provides data for a <see cref="EppServer"/> response event.
    /// </summary>
    public class EppResponseEventArgs : EppConnectionEventArgs
    {
        #region Private fields declaration
        private DataXmlCollection response; 
        #endregion

        /// <summary>
        /// Constructs a new instance of the <see cref="EppResponseEventArgs"/> class with the specified response 
        /// information.
        /// </summary>
        /// <param name="connection">The corresponding <see cref="EppCommandConnection"/> object.</param>
        /// <param name="response">A <see cref="DataXmlCollection"/> object containing the server response.</param>
        public EppResponseEventArgs(EppCommandConnection connection, DataXmlCollection response)
            : base(connection)
        {
            this.response = response;
        }

        /// <summary>
        /// The response sent to the connected client.
        /// </summary>
        public DataXmlCollection Response
        {
            get
            {
                return response;
            }
        }
    }

    /// <summary>
    /// Provides data for a <see cref="EppServer"/> authentication event.
    /// </summary>
    public class EppAuthenticateEventArgs : EppConnectionEventArgs
    {
        #region Private fields declaration
        /// <summary>
        /// Decision rule in DoAuthenticate: if Handled is set, IsAuthorized is the result. If it is
        /// not set and Account is non-null, the account's password check decides and IsAuthorized
        /// is ignored. If Account is null, IsAuthorized decides.
        /// </summary>
        private UserAccountItem account;
        private string userName;
        private string password;
        private bool isAuthorized;
        private bool handled; 
        #endregion

        /// <summary>
        /// Constructs a new instance of the <see cref="EppAuthenticateEventArgs"/> class with the specified account
        /// and "authorization" values.
        /// </summary>
        /// <param name="connection">The corresponding <see cref="EppCommandConnection"/> object.</param>
        /// <param name="account">The <see cref="UserAccountItem"/> object that specifies the account to check.</param>
        /// <param name="userName">The user name used to authenticate.</param>
        /// <param name="password">The password used to authenticate.</param>
        /// <param name="isAuthorized">A <see cref="Boolean"/> value that indicates if the account is authorized.</param>
        public EppAuthenticateEventArgs(EppCommandConnection connection, UserAccountItem account, string userName, 
            string password, bool isAuthorized)
            : base(connection)
        {
            this.account = account;
            this.userName = userName;
            this.password = password;
            // IsAuthorized always starts false, so an unknown user with no handler is rejected.
            this.isAuthorized = isAuthorized;
            this.handled = false;
        }

        /// <summary>
        /// The corresponding <see cref="UserAccountItem"/> object.
        /// </summary>
        public UserAccountItem Account
        {
            get
            {
                return account;
            }

            // A handler can replace the account, for example to map the login name to another
            // entry. The replacement is then used for the password check.
            set
            {
                account = value;
            }
        }

        /// <summary>
        /// The user name used in the authentication process.
        /// </summary>
        public string UserName
        {
            get
            {
                return userName;
            }
        }

        /// <summary>
        /// The password used in the authentication process.
        /// </summary>
        public string Password
        {
            get
            {
                return password;
            }
        }

        /// <summary>
        /// Value indicating if the account is authorized.
        /// </summary>
        public bool IsAuthorized
        {
            get
            {
                return isAuthorized;
            }

            set
            {
                isAuthorized = value;
            }
        }

        /// <summary>
        /// Value indicating if the event was handled.
        /// </summary>
        public bool Handled
        {
            get
            {
                return handled;
            }

            set
            {
                handled = value;
            }
        }
    }

    /// <summary>
    /// Associates data to a <see cref="EppServer"/> object connection.
    /// </summary>
    public class EppCommandConnection : UserConnection
    {
        #region Private fields declaration
        /// <summary>
        /// requestLength is 0 while waiting for the start of a new frame. Otherwise it holds the
        /// frame length from the header. readBytes includes the 4 header bytes, so the two are
        /// directly comparable.
        /// </summary>
        private DataXmlCollection request;
        private int requestLength;
        private long readBytes;
        internal bool isAuthorized;
        internal string userName;
        /// <summary>
        /// This is set from each received command and echoed, escaped, in every reply. It stays
        /// null until the first command arrives.
        /// </summary>
        internal string clientTransactionId;
        private int lastTransactionId;
        #endregion

        #region Internal methods declaration
        /// <summary>
        /// Server ids are counted per connection, start at "svtr1", and restart when Reset runs.
        /// </summary>
        internal string GetNextTransactionId()
        {
            lastTransactionId++;
            return "<svTRID>" + EppServer.ServerTransactionPrefix + lastTransactionId.ToString() + "</svTRID>";
        }
        #endregion

        #region Protected methods declaration
        /// <summary>
        /// Restore the current connection to the default state.
        /// </summary>
        protected internal virtual void Reset()
        {
            // Discards any partially received frame, so a reused connection starts waiting for a
            // new header.
            InitRequest(0);
            this.isAuthorized = false;
            this.userName = string.Empty;
            this.lastTransactionId = 0;
        }

        /// <summary>
        /// Restart the request buffer with the specified request size.
        /// </summary>
        /// <param name="requestLength">Command buffer size to be loaded.</param>
        protected internal void InitRequest(int requestLength)
        {
            request.Clear();
            this.requestLength = requestLength;
            this.readBytes = 0;
        }

        /// <summary>
        /// Appends a <see cref="Stream"/> to the command request. If the request is complete returns
        /// true; otherwise returns false.
        /// </summary>
        /// <param name="request">A <see cref="Stream"/> containing the command to load.</param>
        /// <returns>True if a the request is complete; otherwise False.</returns>
        protected internal bool AddRequest(Stream request)
        {
            // An empty chunk changes no state and is reported as incomplete.
            if (request.Length < 1)
                return false;

            request.Seek(0, SeekOrigin.Begin);

            // The first chunk of a frame must contain all 4 header bytes, otherwise ReadInt32
            // throws EndOfStreamException. The header is consumed, so only the XML after it is
            // loaded.
            if (requestLength == 0)
            {
                InitRequest(EppUtils.ReadInt32(request));
                readBytes = request.Length;
                Request.Clear();
            }
            else
            {
                // Continuation chunks are read from position 0, so all of their bytes count toward
                // the frame.
                readBytes += request.Length;
            }

            Request.LoadFromStream(request, 0, true);

            // Example: a header of 204 followed by a 150-byte chunk gives false. A later 54-byte
            // chunk reaches 204 and gives true.
            if (readBytes >= requestLength)
            {
                // Request keeps the complete text for the caller to parse. Only the length is
                // reset, so the next chunk is treated as a new frame.
                requestLength = 0;
                return true;
            }

            return false;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructs a new instance of the <see cref="EppCommandConnection"/> class.
        /// </summary>
        public EppCommandConnection()
        {
            // The buffer must exist before Reset, because Reset clears it through InitRequest.
            request = new DataXmlCollection();
            Reset();
        }
        #endregion

        #region Public properties declaration
        /// <summary>
        /// Value indicating if the current connection has been authorized.
        /// </summary>
        public bool IsAuthorized
        {
            get
            {
                return isAuthorized;
            }
        }

        /// <summary>
        /// Gets the user name used in the current connection (if isAuthorized = true).
        /// </summary>
        public string UserName
        {
            get
            {
                return userName;
            }
        }

        /// <summary>
        /// Gets the last server transaction id sent to client.
        /// </summary>
        public string LastTransactionId
        {
            get
            {
                return EppServer.ServerTransactionPrefix + lastTransactionId.ToString();
            }
        }

        /// <summary>
        /// The client transaction id sent by the client in the last received command.
        /// </summary>
        public string ClientTransactionId
        {
            get
            {
                return clientTransactionId;
            }
        }

        /// <summary>
        /// Local buffer containing a partial request sent by the client.
        /// </summary>
        public DataXmlCollection Request
        {
            get
            {
                return request;
            }
        }
        #endregion
    }

    /// <summary>
    /// Encapsulates an server component to manage incoming Extensible Provisioning Protocol (EPP) connections.
    /// See http://www.ietf.org/rfc/rfc4934.txt for details.
    /// </summary>
    [ToolboxBitmap(typeof(EppServer), "EppServer.bmp")]
    public class EppServer : TcpServer
    {
        #region Public constants declaration
        /// <summary>
        /// Identifies the server transactions in the responses returned by the server.
        /// </summary>
        public const string ServerTransactionPrefix = "svtr";

        /// <summary>
        /// Result message extension.
        /// </summary>
        public const string CommandCompleted = "Command completed successfully";

        /// <summary>
        /// Result message extension.
        /// </summary>
        public const string CommandCompletedEndSession = "Command completed successfully; ending session";

        /// <summary>
        /// See RFC4934.
        /// </summary>
        public const int CommandCompletedCode = 1000;

        /// <summary>
        /// See RFC4934.
        /// </summary>
        public const int CommandCompletedEndSessionCode = 1500; 
        #endregion

        #region Private fields declaration
        private UserAccountList userAccounts;
        private string[] managedObjects;
        private string[] managedExtensions;
        private string[] responseLanguages;
        private string version;
        private string access;
        private string purpose;
        private string recipient;
        private string retention;

        /// <summary>
        /// Each event key is a unique static object used to store handlers in the shared Events
        /// list. No per-instance delegate field is kept.
        /// </summary>
        static readonly object authenticate = new object();
        /// <summary>
        /// Occurs under server control when a EPP server needs authenticating an incoming <b>Login</b> request.
        /// </summary>
        public event EppAuthenticateEventHandler Authenticate
        {
            add { Events.AddHandler(authenticate, value); }
            remove { Events.RemoveHandler(authenticate, value); }
        }

        static readonly object requestReceived = new object();
        /// <summary>
        /// Occurs under connection control when a new query packet has been completed.
        /// </summary>
        public event EppConnectionEventHandler RequestReceived
        {
            add { Events.AddHandler(requestReceived, value); }
            remove { Events.RemoveHandler(requestReceived, value); }
        }

        static readonly object commandReceived = new object();
        /// <summary>
        /// Occurs under connection control when a new command has been received.
        /// </summary>
        public event EppCommandEventHandler CommandReceived
        {
            add { Events.AddHandler(commandReceived, value); }
            remove { Events.RemoveHandler(commandReceived, value); }
        }

        static readonly object responseSent = new object();
        /// <summary>
        /// Occurs under client control when a new response has been sent.
        /// </summary>
        public event EppResponseEventHandler ResponseSent
        {
            add { Events.AddHandler(responseSent, value); }
            remove { Events.RemoveHandler(responseSent, value); }
        }
        #endregion

        #region Private methods declaration
        /// <summary>
        /// The event always runs first. If it does not set Handled and an account was found, the
        /// account's stored password decides. Otherwise the handler's IsAuthorized is returned.
        /// </summary>
        private bool DoAuthenticate(EppCommandConnection connection, UserAccountItem account, string userName, string password)
        {
            EppAuthenticateEventArgs e = new EppAuthenticateEventArgs(connection, account, userName, password, false);
            OnAuthenticate(e);

            if (!e.Handled && e.Account != null)
            {
                return e.Account.Authenticate(e.Password);
            }

            return e.IsAuthorized;
        }

        /// <summary>
        /// When a Guard is set, its Login result replaces the authentication outcome. It receives
        /// the user name, the peer address and the port. A final false raises 2200.
        /// </summary>
        private void CheckAuthorized(EppCommandConnection connection, bool isAuthorized)
        {
            if (Guard != null)
                isAuthorized = Guard.Login(connection.UserName, isAuthorized, connection.PeerIP, Port);

            if (!isAuthorized)
                throw new EppServerError("login", EppServerError.AuthenticationError, EppServerError.AuthenticationErrorCode);
        }

        private string GetResponseTitle()
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>" +
                "<epp xmlns=\"urn:ietf:params:xml:ns:epp-1.0\" " + "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                "xsi:schemaLocation=\"urn:ietf:params:xml:ns:epp-1.0 epp-1.0.xsd\">";
        }

        /// <summary>
        /// Returns an empty string when ResponseLanguages is null, in which case the greeting lists
        /// no lang element.
        /// </summary>
        private string GetResponseLanguages()
        {
            string result = string.Empty;

            if (ResponseLanguages != null)
            {
                foreach (string languageItem in ResponseLanguages)
                {
                    result += "<lang>" + languageItem + "</lang>";
                }
            }

            return result;
        }

        /// <summary>
        /// With no managed objects the greeting itself fails with 2400. Because ManagedObjects
        /// starts null, it must be set before clients connect.
        /// </summary>
        private string GetManagedServices()
        {
            if (ManagedObjects == null || ManagedObjects.Length < 1)
                throw new EppServerError("greeting", EppServerError.CommandFailed, EppServerError.CommandFailedCode);

            // Returns bare objURI and svcExtension elements. No surrounding wrapper is added here.
            string svcs = string.Empty;

            foreach (string managedObject in ManagedObjects)
            {
                svcs += "<objURI>" + managedObject + "</objURI>";
            }

            if (ManagedExtensions != null && ManagedExtensions.Length > 0)
            {
                svcs += "<svcExtension>";
                foreach (string managedExt in ManagedExtensions)
                {
                    svcs += "<extURI>" + managedExt + "</extURI>";
                }

                svcs += "</svcExtension>";
            }

            return svcs;
        }

        private string GetServerDate()
        {
            // UTC time with a literal Z suffix, for example "2024-01-31T08:05:09Z".
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        /// <summary>
        /// The greeting is sent both when a connection is accepted and in answer to hello. The
        /// configured values are inserted unescaped because Access, Purpose, Recipient and
        /// Retention are XML fragments.
        /// </summary>
        private void HandleGreeting(EppCommandConnection connection)
        {
            DataXmlCollection response = new DataXmlCollection();
            response.Add(GetResponseTitle());
            response.Add("<greeting>");
            response.Add("<svID>" + ServerName + "</svID>");
            response.Add("<svDate>" + GetServerDate() + "</svDate>");
            response.Add("<svcMenu>");
            response.Add("<version>" + Version + "</version>");
            response.Add(GetResponseLanguages());
            response.Add(GetManagedServices());
            response.Add("</svcMenu>");
            response.Add("<dcp>");
            response.Add("<access>" + Access + "</access>");
            response.Add("<statement>");
            response.Add("<purpose>" + Purpose + "</purpose>");
            response.Add("<recipient>" + Recipient + "</recipient>");
            response.Add("<retention>" + Retention + "</retention>");
            response.Add("</statement>");
            response.Add("</dcp>");
            response.Add("</greeting>");
            response.Add("</epp>");

            this.SendResponse(connection, response);
        }

        private void HandleLogin(EppCommandConnection connection, XmlNode command)
        {
            XmlNode login = XmlUtils.GetNodeByName(command, "login");
            // The user name is stored on the connection before authentication, so the Authenticate
            // handler and the Guard both see it through the connection. It is kept even when login
            // fails.
            connection.userName = XmlUtils.GetNodeValueByName(login, "clID");
            string password = XmlUtils.GetNodeValueByName(login, "pw");

            UserAccountItem account = UserAccounts.AccountByUserName(connection.UserName);
            bool isAuthorized = DoAuthenticate(connection, account, connection.UserName, password);
            // Throws on failure before the flag below is set, so a rejected login never marks the
            // connection as authorized.
            CheckAuthorized(connection, isAuthorized);
            connection.isAuthorized = true;

            DataXmlCollection result = new DataXmlCollection();
            result.Add(GetResponseTitle());
            result.Add("<response>");
            result.Add(GetResponseStatus(CommandCompletedCode, CommandCompleted));
            result.Add(GetTransactionInfo(connection));
            result.Add("</response>");
            result.Add("</epp>");
            this.SendResponse(connection, result);
        }

        private void HandleLogout(EppCommandConnection connection, XmlNode command)
        {
            // Logging out before logging in is answered with 2002 instead of closing the
            // connection.
            if (!connection.IsAuthorized)
                throw new EppServerError("logout", EppServerError.CommandUseError, EppServerError.CommandUseErrorCode);

            DataXmlCollection result = new DataXmlCollection();
            result.Add(GetResponseTitle());
            result.Add("<response>");
            // The reply is built before the flag is cleared. Code 1500 tells the client the
            // session ends, and the connection is then closed after the reply is written.
            result.Add(GetResponseStatus(CommandCompletedEndSessionCode, CommandCompletedEndSession));
            result.Add(GetTransactionInfo(connection));
            result.Add("</response>");
            result.Add("</epp>");
            connection.isAuthorized = false;
            this.SendResponseAndClose(connection, result);
        }
        #endregion

        #region Protected methods declaration
        /// <summary>
        /// Performs class library initialization.
        /// </summary>
        protected virtual void Init()
        {
            userAccounts = new UserAccountList();
            // User names match without regard to case by default. Passwords are compared by the
            // account item.
            this.userAccounts.CaseInsensitive = true;
            this.Port = EppUtils.DefaultEppPort;
            this.ServerName = "Clever Internet Suite EPP service";
            this.managedObjects = null;
            this.managedExtensions = null;
            // Defaults for the DCP statement in the greeting. These are XML fragments, not plain
            // text.
            this.responseLanguages = new string[] { "en" };
            this.version = "1.0";
            this.access = "<all/>";
            this.purpose = "<admin/><other/><prov/>";
            this.recipient = "<ours/><public/><unrelated/>";
            this.retention = "<indefinite/>";
        }

        /// <summary>
        /// Handles a partial request sent by the client.
        /// </summary>
        /// <param name="connection">The <see cref="EppCommandConnection"/> object sending the request.</param>
        /// <param name="request">A <see cref="Stream"/> object containing the request to process.</param>
        protected virtual void ProcessRequest(EppCommandConnection connection, Stream request)
        {
            // Nothing happens until a whole frame has been assembled. Partial chunks just
            // accumulate on the connection.
            if (connection.AddRequest(request))
            {
                // RequestReceived fires before any parsing, so handlers see the raw text even when
                // it is not valid XML. Invalid XML then fails at LoadXml and gets a 2400 reply.
                OnRequestReceived(new EppConnectionEventArgs(connection));
                
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(connection.Request.ToString());

                // A command element takes priority over hello. A frame with neither is answered
                // with 2101.
                XmlNode node = XmlUtils.GetNodeByName(doc.DocumentElement, "command");
                if (node != null)
                {
                    this.ProcessCommand(connection, node);
                    return;
                }

                node = XmlUtils.GetNodeByName(doc.DocumentElement, "hello");
                if (node != null)
                {
                    this.HandleGreeting(connection);
                    return;
                }

                throw new EppServerError("unknown", EppServerError.UnimplementedCommand, 
                    EppServerError.UnimplementedCommandCode);
            }
        }

        /// <summary>
        /// Handles a request command sent by the client.
        /// </summary>
        /// <param name="connection">The <see cref="EppCommandConnection"/> object sending the command.</param>
        /// <param name="command">An <see cref="XmlNode"/> object containing the command to process.</param>
        protected virtual void ProcessCommand(EppCommandConnection connection, XmlNode command)
        {
            // The clTRID is captured before the event fires, so any reply to this command,
            // including an error reply, echoes it.
            connection.clientTransactionId = XmlUtils.GetNodeValueByName(command, "clTRID");
            EppCommandEventArgs e = new EppCommandEventArgs(connection, command);
            OnCommandReceived(e);

            // A handler that sets Handled takes over completely. An unhandled command other than
            // login or logout is answered with 2101.
            if (!e.Handled)
            {
                if (XmlUtils.GetNodeByName(command, "login") != null)
                {
                    this.HandleLogin(connection, command);
                    return;
                }

                if (XmlUtils.GetNodeByName(command, "logout") != null)
                {
                    this.HandleLogout(connection, command);
                    return;
                }

                throw new EppServerError("unknown", EppServerError.UnimplementedCommand, 
                    EppServerError.UnimplementedCommandCode);
            }
        }

        /// <summary>
        /// Notifies that an internal error is not handled.
        /// </summary>
        /// <param name="connection">The <see cref="EppCommandConnection"/> object where the error occurred.</param>
        /// <param name="ex">The <see cref="Exception"/> object that defines the unhandled error.</param>
        protected virtual void ProcessUnhandledError(EppCommandConnection connection, Exception ex)
        {
            // Sends a 2400 reply carrying the exception message, which is inserted unescaped. The
            // connection is not closed here.
            DataXmlCollection response = new DataXmlCollection();
            response.Add(GetResponseTitle());
            response.Add("<response>");
            response.Add(GetResponseStatus(EppServerError.CommandFailedCode, ex.Message));
            response.Add(GetTransactionInfo(connection));
            response.Add("</response>");
            response.Add("</epp>");
            SendResponse(connection, response);
        }

        /// <summary>
        /// Raises the <see cref="EppServer.Authenticate"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EppAuthenticateEventArgs"/> object that provides the event parameters.</param>
        protected virtual void OnAuthenticate(EppAuthenticateEventArgs e)
        {
            EppAuthenticateEventHandler handler = (EppAuthenticateEventHandler)Events[authenticate];
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Raises the <see cref="EppServer.RequestReceived"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EppConnectionEventArgs"/> that provides the event parameters.</param>
        protected virtual void OnRequestReceived(EppConnectionEventArgs e)
        {
            EppConnectionEventHandler handler = (EppConnectionEventHandler)Events[requestReceived];
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Raises the <see cref="EppServer.CommandReceived"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EppCommandEventArgs"/> that provides the event parameters.</param>
        protected virtual void OnCommandReceived(EppCommandEventArgs e)
        {
            EppCommandEventHandler handler = (EppCommandEventHandler)Events[commandReceived];
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Raises the <see cref="EppServer.ResponseSent"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EppResponseEventArgs"/> that provides the event parameters.</param>
        protected virtual void OnResponseSent(EppResponseEventArgs e)
        {
            EppResponseEventHandler handler = (EppResponseEventHandler)Events[responseSent];
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Provides an instance of a custom <see cref="UserConnection"/> class.
        /// </summary>
        /// <returns>A <see cref="UserConnection"/> instance.</returns>
        protected override UserConnection CreateDefaultConnection()
        {
            return new EppCommandConnection();
        }

        /// <summary>
        /// Raises the 'ConnectionAccepted' event.
        /// </summary>
        /// <param name="e">A <see cref="ConnectionEventArgs"/> that provides the event parameters.</param>
        protected internal override void OnConnectionAccepted(ConnectionEventArgs e)
        {
            base.OnConnectionAccepted(e);

            try
            {
                // The greeting is sent right after accept because the client reads it before
                // sending any command. If it fails, a 2400 reply is sent and the exception is
                // rethrown to the base server.
                this.HandleGreeting((EppCommandConnection)e.Connection);
            }
            catch (Exception ex)
            {
                this.ProcessUnhandledError((EppCommandConnection)e.Connection, ex);
                throw;
            }
        }

        /// <summary>
        /// Raises the 'ConnectionRead' event.
        /// </summary>
        /// <param name="e">A <see cref="ConnectionDataEventArgs"/> that provides the event parameters.</param>
        protected internal override void OnConnectionRead(ConnectionDataEventArgs e)
        {
            base.OnConnectionRead(e);
            EppCommandConnection conn = (EppCommandConnection)e.Connection;

            try
            {
                this.ProcessRequest(conn, e.Data);
            }
            catch (TcpCommandServerError ex)
            {
                // Errors raised as TcpCommandServerError become EPP replies carrying their own
                // code and message. NeedClose decides whether the connection is closed after the
                // reply.
                DataXmlCollection response = new DataXmlCollection();
                response.Add(GetResponseTitle());
                response.Add("<response>");
                response.Add(GetResponseStatus(ex.ErrorCode, ex.Message));
                response.Add(GetTransactionInfo(conn));
                response.Add("</response>");
                response.Add("</epp>");

                if (ex.NeedClose)
                {
                    this.SendResponseAndClose(conn, response);
                }
                else
                {
                    this.SendResponse(conn, response);
                }
            }
            catch (Exception ex)
            {
                // Any other failure gets a 2400 reply and is then rethrown so the base server also
                // sees it.
                this.ProcessUnhandledError(conn, ex);
                throw;
            }
        } 
        #endregion

        #region Constructors
        /// <summary>
        /// Instantiates a new <see cref="EppServer"/> class.
        /// </summary>
        public EppServer()
        {
            Init();
        }
        #endregion

        #region Public methods declaration
        /// <summary>
        /// Sends a response to the specified client connection.
        /// </summary>
        /// <param name="connection">An <see cref="EppCommandConnection"/> object that specifies the client.</param>
        /// <param name="response">A <see cref="DataXmlCollection"/> object that specifies the response to send.</param>
        public void SendResponse(EppCommandConnection connection, DataXmlCollection response)
        {
            // Uses the same framing as the client: a big-endian length that counts its own 4
            // bytes, followed by the XML. ResponseSent fires only after the write returns.
            using (MemoryStream memStream = new MemoryStream())
            {
                EppUtils.WriteInt32(memStream, response.StringsSize + 4);
                response.SaveToStream(memStream);
                memStream.Seek(0, SeekOrigin.Begin);
                connection.WriteData(memStream);
            }

            OnResponseSent(new EppResponseEventArgs(connection, response));
        }

        /// <summary>
        /// Sends a response to the specified client connection and closes the connection.
        /// </summary>
        /// <param name="connection">An <see cref="EppCommandConnection"/> object that specifies the client.</param>
        /// <param name="response">A <see cref="DataXmlCollection"/> object that specifies the response to send.</param>
        public void SendResponseAndClose(EppCommandConnection connection, DataXmlCollection response)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                EppUtils.WriteInt32(memStream, response.StringsSize + 4);
                response.SaveToStream(memStream);
                memStream.Seek(0, SeekOrigin.Begin);
                // The closing variant still raises ResponseSent after the write, so handlers see
                // the final reply as well.
                connection.WriteDataAndClose(memStream);
            }

            OnResponseSent(new EppResponseEventArgs(connection, response));
        }

        /// <summary>
        /// Gets a standard 'status' response.
        /// </summary>
        /// <param name="statusCode">'Status' code.</param>
        /// <param name="statusText">'Status' description text.</param>
        /// <returns>A 'status' response text.</returns>
        public string GetResponseStatus(int statusCode, string statusText)
        {
            StringBuilder result = new StringBuilder();
            // The status text is inserted as is. Callers must pass text that is safe inside XML.
            result.Append(string.Format("<result code=\"{0}\">", statusCode));
            result.Append(string.Format("<msg>{0}</msg>", statusText));
            result.Append("</result>");
            return result.ToString();
        }

        /// <summary>
        /// Gets a standard 'transaction information' response.
        /// </summary>
        /// <param name="connection">Client connection to retrieved the information from.</param>
        /// <returns>A 'transaction information' response text.</returns>
        public string GetTransactionInfo(EppCommandConnection connection)
        {
            StringBuilder result = new StringBuilder();
            result.Append("<trID>");
            // The client id is escaped because it comes from the client. A null id, as before the
            // first command, becomes an empty clTRID.
            result.Append(string.Format("<clTRID>{0}</clTRID>", SecurityElement.Escape(connection.ClientTransactionId)));
            // Every call uses up a new server transaction id, so each reply carries a distinct
            // svTRID.
            result.Append(connection.GetNextTransactionId());
            result.Append("</trID>");
            return result.ToString();
        }
        #endregion

        #region Public properties declaration
        /// <summary>
        /// The <see cref="UserAccountList"/> object associated to the component.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public UserAccountList UserAccounts
        {
            get
            {
                return userAccounts;
            }
        }

        /// <summary>
        /// Specifies if user names are not case sensitive; passwords always are.
        /// </summary>
        [DefaultValue(true)]
        public bool CaseInsensitive
        {
            get
            {
                // This passes through to UserAccounts, so it always matches the account list's own
                // setting.
                return UserAccounts.CaseInsensitive;
            }

            set
            {
                UserAccounts.CaseInsensitive = value;
            }
        }

        /// <summary>
        /// Services managed object URIs.
        /// </summary>
        [DefaultValue(null)]
        public string[] ManagedObjects
        {
            get
            {
                return managedObjects;
            }

            set
            {
                managedObjects = value;
            }
        }

        /// <summary>
        /// Service managed extension URIs.
        /// </summary>
        [DefaultValue(null)]
        public string[] ManagedExtensions
        {
            get
            {
                return managedExtensions;
            }

            set
            {
                managedExtensions = value;
            }
        }

        /// <summary>
        /// List of supported response languages.
        /// </summary>
        [DefaultValue(null)]
        public string[] ResponseLanguages
        {
            get
            {
                return responseLanguages;
            }

            set
            {
                responseLanguages = value;
            }
        }

        /// <summary>
        /// EPP supported protocol.
        /// </summary>
        [DefaultValue("1.0")]
        public string Version
        {
            get
            {
                return version;
            }

            set
            {
                version = value;
            }
        }

        /// <summary>
        /// DCP &lt;access&gt; setting.
        /// </summary>
        [DefaultValue("<all/>")]
        public string Access
        {
            get
            {
                return access;
            }

            set
            {
                access = value;
            }
        }

        /// <summary>
        /// DCP &lt;purpose&gt; setting.
        /// </summary>
        [DefaultValue("<admin/><other/><prov/>")]
        public string Purpose
        {
            get
            {
                return purpose;
            }

            set
            {
                purpose = value;
            }
        }

        /// <summary>
        /// DCP &lt;recipient&gt; setting.
        /// </summary>
        [DefaultValue("<ours/><public/><unrelated/>")]
        public string Recipient
        {
            get
            {
                return recipient;
            }

            set
            {
                recipient = value;
            }
        }

        /// <summary>
        /// DCP &lt;retention&gt; setting.
        /// </summary>
        [DefaultValue("<indefinite/>")]
        public string Retention
        {
            get
            {
                return retention;
            }

            set
            {
                retention = value;
            }
        }
        #endregion
    }
}
