/*
 * Implements an IMAP4 mail client on top of CustomMail. It sends tagged commands, turns each
 * server reply line into a numeric status code, and parses the response lines left in Response
 * after a command. OpenSession waits for the greeting, runs ExplicitStartTls, then logs in through
 * OpenImapSession using LOGIN, NTLM or CRAM-MD5. Most public operations follow the same path:
 * CheckConnection, which may reconnect when AutoReconnect is set, then SendTaggedCommand, then a
 * Parse helper that reads Response. The shared fields are the commandTag counter, connectionState,
 * currentMailBox and currentMessage; totalBytesToReceive is nonzero only while a full message is
 * fetched for progress reporting.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;

using Expand.Net.Sspi;

namespace Expand.Net {
    /// <summary>
    /// One instance holds one IMAP session; connectionState moves between NonAuthenticated,
    /// Authenticated and Selected as the login, select, close and logout commands succeed or fail.
    /// </summary>
    [ToolboxBitmap(typeof(Imap4), "Imap4.bmp")]
    public class Imap4 : CustomMail {
        /// <summary>
        /// GetResponseCode returns one of these status codes, or 0 for a line that is not a
        /// recognised status. Callers pass the codes they accept as the okResponses arrays.
        /// </summary>
        public const int IMAP_OK = 10;
        public const int IMAP_NO = 20;
        public const int IMAP_BAD = 30;
        public const int IMAP_PREAUTH = 40;
        public const int IMAP_BYE = 50;
        public const int IMAP_CONTINUE = 60;

        /// <summary>
        /// Indexed by (int)SetFlagsMethod to build the STORE item: "" gives FLAGS (replace), "+"
        /// gives +FLAGS (add) and "-" gives -FLAGS (remove). The enum's integer values must line up
        /// with this order; DeleteMessage relies on Add mapping to "+".
        /// </summary>
        private String[] SetMethodLexem = { "", "+", "-" };

        /// <summary>
        /// Incremented before each tagged command and reset to 0 when a session opens;
        /// LastCommandTag formats it into the wire tag.
        /// </summary>
        private int commandTag;
        /// <summary>
        /// Starts as '/' and is overwritten through a ref parameter whenever LIST or LSUB lines are
        /// parsed. CreateMailBox checks names against it.
        /// </summary>
        private char mailBoxSeparator;
        private Imap4MailBoxInfo currentMailBox;
        /// <summary>
        /// Set to the sequence number after sequence-number operations, and set to 0 after UID
        /// operations and message-set copies.
        /// </summary>
        private int currentMessage;
        private Imap4ConnectionState connectionState;
        private bool autoReconnect;
        /// <summary>
        /// True only while SendTaggedCommand runs. It makes GetResponseCode ignore status lines
        /// that do not start with the current tag.
        /// </summary>
        private bool isTaggedCommand;
        /// <summary>
        /// Set only around a full-message FETCH when progress handlers exist, so WaitResponse knows
        /// the expected total.
        /// </summary>
        private long totalBytesToReceive;

        /// <summary>
        /// Always throws, so a caller can treat code after a RaiseError call as reached only when
        /// the check passed.
        /// </summary>
        static void RaiseError(string message, int errorCode) {
            throw new Imap4Error(message, errorCode);
        }
        /// <summary>
        /// Strips CR and LF so a name cannot end the command line, then escapes backslashes before
        /// quotes. If quotes were escaped first, their added backslashes would be doubled. Example:
        /// a"b\c becomes a\"b\\c. Empty input is returned as is.
        /// </summary>
        static string QuoteString(string value) {
            if (StringUtils.IsEmpty(value)) {
                return value;
            }
            return value.Replace("\r", "").Replace("\n", "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
        /// <summary>
        /// Increments before formatting, so the first command after a reset is tagged a0001.
        /// </summary>
        string GetNextCommandTag() {
            commandTag++;
            return LastCommandTag;
        }
        /// <summary>
        /// Chooses the login path from LastResponseCode, the most recent status read. OK means
        /// credentials must be sent; PREAUTH means the server already authenticated the session.
        /// Any other code leaves the state unchanged. CheckConnection also calls this on a live
        /// socket to log in again.
        /// </summary>
        void OpenImapSession() {
            commandTag = 0;
            // If Login or Authenticate throws, the state stays NonAuthenticated because this
            // assignment is never reached.
            if (LastResponseCode == IMAP_OK) {
                if (UseSasl) {
                    Authenticate();
                }
                else {
                    Login();
                }
                connectionState = Imap4ConnectionState.Authenticated;
            }
            else if (LastResponseCode == IMAP_PREAUTH) {
                connectionState = Imap4ConnectionState.Authenticated;
            }
        }
        /// <summary>
        /// With an empty password, only the user name is sent as a single LOGIN argument.
        /// </summary>
        void Login() {
            if (StringUtils.IsEmpty(Password)) {
                SendTaggedCommand("LOGIN \"{0}\"", new int[] { IMAP_OK }, new object[] { QuoteString(UserName) });
            }
            else {
                SendTaggedCommand("LOGIN \"{0}\" \"{1}\"", new int[] { IMAP_OK }, new object[] { QuoteString(UserName), QuoteString(Password) });
            }
        }
        /// <summary>
        /// LOGOUT is sent only from an authenticated or selected state. Only SocketError is
        /// swallowed, so a dropped connection still ends in NonAuthenticated. Any other exception
        /// propagates and leaves the state as it was.
        /// </summary>
        void Logout() {
            if (ImapUtils.IsInState(ConnectionState, new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected })) {
                try {
                    SendTaggedCommand("LOGOUT", new int[] { IMAP_OK });
                }
                catch (SocketError) {
                }
            }
            connectionState = Imap4ConnectionState.NonAuthenticated;
        }
        /// <summary>
        /// Prefers NTLM, then CRAM-MD5, as advertised in CAPABILITY. If neither is offered,
        /// SaslOnly turns the session into an error; otherwise it falls back to plain LOGIN.
        /// </summary>
        void Authenticate() {
            StringCollectionEx imapCaps = GetCapability();
            if (imapCaps.Contains("AUTH=NTLM", true)) {
                NtlmAuthenticate();
            }
            else if (imapCaps.Contains("AUTH=CRAM-MD5", true)) {
                CramMD5Authenticate();
            }
            else if (SaslOnly) {
                RaiseError(MailClientError.AuthMethodInvalid, MailClientError.AuthMethodInvalidCode);
            }
            else {
                Login();
            }
        }
        /// <summary>
        /// Runs the NTLM exchange as continuation lines after AUTHENTICATE NTLM. Each pass,
        /// GenChallenge writes the next client token into authBuffer. The token is sent
        /// Base64-encoded without CRLF, and the server's "+ " reply is decoded back into the same
        /// buffer as input for the next pass. When GenChallenge reports success the loop stops, and
        /// any token left in the buffer is sent as the final reply, which must be answered with OK.
        /// </summary>
        void NtlmAuthenticate() {
            SendTaggedCommand("AUTHENTICATE {0}", new int[] { IMAP_CONTINUE }, new object[] { "NTLM" });
            using (NtAuthClientSspi auth = new NtAuthClientSspi()) {
                using (Encoder encoder = new Encoder()) {
                    encoder.SuppressCrlf = true;
                    encoder.EncodeMethod = EncodeMethod.Base64;

                    using (System.IO.Stream authBuffer = new System.IO.MemoryStream()) {
                        bool authenticated;

                        while (true) {
                            // An empty UserName calls GenChallenge without an explicit identity;
                            // otherwise the given user name and password are passed.
                            if (StringUtils.IsEmpty(UserName)) {
                                authenticated = auth.GenChallenge("NTLM", authBuffer, Server);
                            }
                            else {
                                AuthIdentity identity = new AuthIdentity(UserName, Password);
                                authenticated = auth.GenChallenge("NTLM", authBuffer, Server, identity);
                            }
                            if (authenticated) {
                                break;
                            }

                            // Rewinds so the encoder reads the token GenChallenge just wrote from
                            // its first byte.
                            authBuffer.Position = 0;
                            string authSegment = encoder.Encode(authBuffer);
                            SendCommandSync(authSegment, new int[] { IMAP_CONTINUE });
                            // Takes the continuation line and drops its two-character "+ " prefix
                            // to leave the Base64 server token.
                            authSegment = Response.ToString();
                            authSegment = authSegment.Substring(2);
                            // Truncates the old client token before decoding, so the server token
                            // is not appended after it.
                            authBuffer.SetLength(0);
                            encoder.Decode(authSegment, authBuffer);
                            authBuffer.Position = 0;
                        }

                        if (authBuffer.Length > 0) {
                            authBuffer.Position = 0;
                            string authSegment = encoder.Encode(authBuffer);
                            SendCommandSync(authSegment, new int[] { IMAP_OK });
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The server's Base64 challenge follows "+ ". The reply is the user name, a space and the
        /// HMAC-MD5 result that CryptHash computes from the challenge and the password, all
        /// Base64-encoded and expected to end in OK.
        /// </summary>
        void CramMD5Authenticate() {
            SendTaggedCommand("AUTHENTICATE {0}", new int[] { IMAP_CONTINUE }, new object[] { "CRAM-MD5" });
            string challenge = Encoder.Decode(Response.ToString().Substring(2), EncodeMethod.Base64);
            string authInfo = String.Format("{0} {1}", UserName, CryptHash.HMAC_MD5(challenge, Password));
            SendCommandSync(Encoder.EncodeToString(authInfo, EncodeMethod.Base64), new int[] { IMAP_OK });
        }
        /// <summary>
        /// Matching uses an upper-cased copy of each line, but the capability names are cut from
        /// the original line. Spaces become CRLF so AddTextStr gets one capability per line.
        /// Example: "* CAPABILITY IMAP4rev1 AUTH=NTLM" yields IMAP4rev1 and AUTH=NTLM.
        /// </summary>
        StringCollectionEx GetCapability() {
            SendTaggedCommand("CAPABILITY", new int[] { IMAP_OK });

            StringCollectionEx imapCaps = new StringCollectionEx();
            foreach (string line in Response) {
                string serverStr = line.ToUpper(CultureInfo.InvariantCulture);
                if (serverStr.IndexOf("* CAPABILITY ") == 0) {
                    string caps = line.Substring("* CAPABILITY ".Length);
                    caps = caps.Replace(" ", StringUtils.CrLf);
                    imapCaps.AddTextStr(caps, false);
                }
            }
            return imapCaps;
        }
        /// <summary>
        /// Only lines that start with "* LIST " or "* LSUB " are used; the match ignores case. Each
        /// parsed line may overwrite mailBoxSeparator, so the last line parsed decides it. Lines
        /// that give an empty name are skipped.
        /// </summary>
        void ParseMailBoxes(IList list, string command) {
            list.Clear();

            foreach (string line in Response) {
                string serverStr = line.ToUpper(CultureInfo.InvariantCulture);
                if (serverStr.IndexOf(String.Format("* {0} ", command.ToUpper(CultureInfo.InvariantCulture))) == 0) {
                    string mailBoxName = String.Empty;
                    ImapUtils.ParseMailboxInfo(line, ref mailBoxSeparator, ref mailBoxName);
                    if (!StringUtils.IsEmpty(mailBoxName)) {
                        list.Add(mailBoxName);
                    }
                }
            }
        }
        /// <summary>
        /// Reports whether lexem occurs in text and returns its start index through pos.
        /// </summary>
        bool GetLexemPos(string lexem, string text, ref int pos) {
            pos = text.IndexOf(lexem);
            return (pos >= 0);
        }
        /// <summary>
        /// Clears the mailbox info first, so values the server did not send stay at their cleared
        /// defaults. Each line is tested against an else-if chain, so a line sets at most one of
        /// the chained fields. UIDVALIDITY is tested separately on every line.
        /// </summary>
        void ParseSelectedMailBox(string name) {
            CurrentMailBox.Clear();
            CurrentMailBox.Name = name;

            // All values are read from the upper-cased copy ls, so the lexeme searches ignore
            // case.
            for (int line = 0; line < Response.Count; line++) {
                int lexPos = 0;
                string ls = Response[line].ToUpper(CultureInfo.InvariantCulture);
                if (GetLexemPos("EXISTS", ls, ref lexPos)) {
                    // Takes the text between "* " and the lexeme. Example: "* 172 EXISTS" gives
                    // Substring(2, 4) = "172 ", trimmed to 172. Text that is not a number gives 0.
                    CurrentMailBox.ExistsMessages = StringUtils.StrToIntDef(ls.Substring(2, lexPos - 2).Trim(), 0);
                }
                else if (!GetLexemPos("FLAGS", ls, ref lexPos) && GetLexemPos("RECENT", ls, ref lexPos)) {
                    CurrentMailBox.RecentMessages = StringUtils.StrToIntDef(ls.Substring(2, lexPos - 2).Trim(), 0);
                }
                else if (GetLexemPos("[UNSEEN", ls, ref lexPos)) {
                    // Reads from the end of "[UNSEEN" to the first ']' in the line. Example: "* OK
                    // [UNSEEN 12] ..." yields 12.
                    CurrentMailBox.FirstUnseen = StringUtils.StrToIntDef(ls.Substring(lexPos + "[UNSEEN".Length, ls.IndexOf(']') - lexPos - "[UNSEEN".Length).Trim(), 0);
                }
                else if (GetLexemPos("[READ-WRITE]", ls, ref lexPos)) {
                    CurrentMailBox.ReadOnly = false;
                }
                else if (GetLexemPos("[READ-ONLY]", ls, ref lexPos)) {
                    CurrentMailBox.ReadOnly = true;
                }
                else if (!GetLexemPos("[PERMANENTFLAGS", ls, ref lexPos) && GetLexemPos("FLAGS", ls, ref lexPos)) {
                    CurrentMailBox.Flags = ImapUtils.GetImapMessageFlagsByStr(ls.Substring(lexPos, ls.IndexOf(')', lexPos) - lexPos));
                }
                else if (GetLexemPos("[PERMANENTFLAGS", ls, ref lexPos)) {
                    CurrentMailBox.ChangeableFlags = ImapUtils.GetImapMessageFlagsByStr(ls.Substring(lexPos, ls.IndexOf(')', lexPos) - lexPos));
                }
                // Kept as a string, taken from after the lexeme up to the next ']'. Example: "* OK
                // [UIDVALIDITY 3857529045]" yields "3857529045".
                if (GetLexemPos("[UIDVALIDITY", ls, ref lexPos)) {
                    lexPos += "[UIDVALIDITY".Length;
                    CurrentMailBox.UIDValidity = ls.Substring(lexPos, ls.IndexOf(']', lexPos) - lexPos).Trim();
                }
            }
        }
        /// <summary>
        /// Uses only the first "* SEARCH" line. Spaces become CR and Trim removes the leading one.
        /// Example: "* SEARCH 2 5 9" becomes "2\r5\r9", one number per line for GetStringArray. A
        /// bare "* SEARCH" gives no entries.
        /// </summary>
        void ParseSearchMessages(StringCollection list) {
            list.Clear();
            foreach (string line in Response) {
                string serverStr = line.ToUpper(CultureInfo.InvariantCulture);
                if (serverStr.IndexOf("* SEARCH") == 0) {
                    list.AddRange(StringUtils.GetStringArray(line.Substring("* SEARCH".Length).Replace(" ", "\r").Trim()));
                    break;
                }
            }
        }
        /// <summary>
        /// Finds the FETCH line whose id matches and reads the digits after "RFC822.SIZE ".
        /// Example: "* 3 FETCH (RFC822.SIZE 4521)" gives 4521. Returns 0 if no line matches, or if
        /// the first matching line lacks the item.
        /// </summary>
        long ParseMessageSize(string messageId, bool isUid) {
            long size = 0;
            for (int line = 0; line < Response.Count; line++) {
                string ls = Response[line].ToUpper(CultureInfo.InvariantCulture);
                if (GetMessageId("FETCH", ls, isUid) == messageId) {
                    int pos = ls.IndexOf("RFC822.SIZE ");
                    if (pos < 0) {
                        break;
                    }
                    size = StringUtils.StrToInt64Def(StringUtils.ExtractNumeric(ls, pos + "RFC822.SIZE ".Length).Trim(), 0);
                    break;
                }
            }
            return size;
        }
        /// <summary>
        /// Looks only at the first response line. Example: "* 3 FETCH (UID 1044)" for index 3
        /// returns "1044". Any other first line gives an empty string.
        /// </summary>
        string ParseMessageUid(int index) {
            if (Response.Count > 0 && GetMessageId("FETCH", Response[0], false) == index.ToString()) {
                return GetMessageId("FETCH", Response[0], true);
            }
            else {
                return String.Empty;
            }
        }
        /// <summary>
        /// Passes the text from FLAGS up to the first ')' after it, or to the line end when there
        /// is none. Example: "* 3 FETCH (FLAGS (\SEEN))" gives "FLAGS (\SEEN". Returns None when no
        /// line matches or the matching line has no FLAGS.
        /// </summary>
        MailMessageFlags ParseMessageFlags(string messageId, bool isUid) {
            for (int line = 0; line < Response.Count; line++) {
                string ls = Response[line].ToUpper(CultureInfo.InvariantCulture);
                if (GetMessageId("FETCH", ls, isUid) == messageId) {
                    int pos = ls.IndexOf("FLAGS");
                    if (pos < 0) {
                        break;
                    }

                    int endPos = ls.IndexOf(')', pos);
                    if (endPos < 0) {
                        endPos = ls.Length;
                    }
                    return ImapUtils.GetImapMessageFlagsByStr(ls.Substring(pos, endPos - pos));
                }
            }
            return MailMessageFlags.None;
        }
        /// <summary>
        /// Extracts the literal from a FETCH reply. Response[0] carries the byte count {n}.
        /// Following lines are kept while their running length, counting CRLF, stays within n. The
        /// line that crosses n is cut to the literal's last byte, and everything after it (the
        /// closing ")" and the tagged status) is removed. Example: n = 9 with lines "abcd", "efg)":
        /// 6 is kept; the literal ends 3 bytes into "efg)", so it becomes "efg" and nothing follows.
        /// </summary>
        void ParseMessage(string messageId, MailMessage message, bool isUid) {
            // A reply shorter than four lines has no room for the {n} line, at least one content
            // line, the closing line and the tagged status, so it is treated as carrying no
            // literal and the message is left untouched.
            if (Response.Count < 4) {
                return;
            }

            // A reply with no byte count, or a count of 0, leaves Response and the message
            // untouched.
            long msgSize = ImapUtils.ExtractMessageSize(Response[0]);
            if (msgSize == 0) {
                return;
            }

            // Drops the FETCH header line so the running offset below counts only literal lines.
            Response.RemoveAt(0);
            int startSegment = 0;
            long lineOffset = 0;
            while (startSegment < Response.Count) {
                // The offset counts each line's characters plus two for CRLF, matching how the
                // literal was split into lines.
                lineOffset += Response[startSegment].Length + StringUtils.CrLf.Length;
                if (lineOffset <= msgSize) {
                    startSegment++;
                }
                else if (lineOffset - msgSize < Response[startSegment].Length + StringUtils.CrLf.Length) {
                    // The literal ends within this line, so the line's own CRLF is not part of it.
                    Response[startSegment] = Response[startSegment].Substring(0, (int)Math.Min(Response[startSegment].Length, Response[startSegment].Length + StringUtils.CrLf.Length - (lineOffset - msgSize)));
                    startSegment++;
                }
                else {
                    // Lines wholly past the literal are removed. startSegment does not advance,
                    // because the next line shifts into this index.
                    Response.RemoveAt(startSegment);
                }
            }

            if (message != null) {
                // The trimmed Response itself is handed to the message. With a null message the
                // method only trims Response.
                message.LoadMessage(Response);
            }
        }
        /// <summary>
        /// Returns the message id before the " FETCH" token as text, or "0" when the token is
        /// missing or sits before index 3, which leaves no room for "* n". Sequence example: "* 12
        /// FETCH ..." gives Substring(1, 3) = " 12", returned as "12". With isUid, it returns the
        /// digits after the first "UID " following the token, e.g. "884" from "* 12 FETCH (UID 884
        /// ...)"; that search is case-sensitive on the line passed in.
        /// </summary>
        string GetMessageId(string cmd, string responseLine, bool isUid) {
            int idPos = responseLine.ToUpper(CultureInfo.InvariantCulture).IndexOf(" " + cmd);
            if (idPos < 3) {
                return "0";
            }

            if (isUid) {
                idPos = responseLine.IndexOf("UID ", idPos);
                if (idPos >= 0) {
                    return StringUtils.ExtractNumeric(responseLine, idPos + "UID ".Length);
                }
                else {
                    return "0";
                }
            }
            else {
                return StringUtils.StrToIntDef(responseLine.Substring(1, idPos - 1).Trim(), 0).ToString();
            }
        }
        /// <summary>
        /// Sequence numbers start at 1, so 0 and negative values are rejected.
        /// </summary>
        void CheckMessageValid(int index) {
            if (index < 1) {
                RaiseError(Imap4Error.MailMessageNoInvalid, Imap4Error.MailMessageNoInvalidCode);
            }
        }
        /// <summary>
        /// A UID must be non-empty and parse to an integer of at least 1. Text that does not parse
        /// gives 0 and is rejected too.
        /// </summary>
        void CheckUidValid(string uid) {
            if (StringUtils.IsEmpty(uid)) {
                RaiseError(Imap4Error.MailMessageUidInvalid, Imap4Error.MailMessageUidInvalidCode);
            }
            if (StringUtils.StrToIntDef(uid, 0) < 1) {
                RaiseError(Imap4Error.MailMessageUidInvalid, Imap4Error.MailMessageUidInvalidCode);
            }
        }
        /// <summary>
        /// Runs only when the current state is not one of the allowed states. With AutoReconnect, a
        /// closed socket is reopened through Open and a live one logs in again through
        /// OpenImapSession. Neither path reselects a mailbox, and the state is not checked again
        /// afterwards. Without AutoReconnect, it raises an error.
        /// </summary>
        void CheckConnection(Imap4ConnectionState[] states) {
            if (!ImapUtils.IsInState(ConnectionState, states)) {
                if (AutoReconnect) {
                    if (!Active) {
                        Open();
                    }
                    else {
                        OpenImapSession();
                    }
                }
                else {
                    RaiseError(Imap4Error.ConnectionStateInvalid, Imap4Error.ConnectionStateInvalidCode);
                }
            }
        }
        /// <summary>
        /// Forwards socket progress to the component's Progress event while a message body is being
        /// received.
        /// </summary>
        void DoDataProgress(Object sender, SocketProgressEventArgs e) {
            OnProgress(e);
        }

        protected override int GetDefaultPort() {
            return MailUtils.DefaultImapPort;
        }
        /// <summary>
        /// Maps one reply line to a status code. A line starting "+ ", or a bare "+", is a
        /// continuation, and this test runs before the tag check so tagged APPEND and AUTHENTICATE
        /// can accept it. Otherwise the second word is the status. Example: "a0003 OK done" gives
        /// "OK" and so IMAP_OK. During a tagged command, an untagged "* OK ..." gives 0 because it
        /// does not start with the tag. During the greeting, "* PREAUTH ..." gives IMAP_PREAUTH.
        /// </summary>
        protected override int GetResponseCode(string response) {
            if (StringUtils.IsEmpty(response)) {
                return 0;
            }
            if ((response.IndexOf("+ ") == 0) || (response.Trim() == "+")) {
                return Imap4.IMAP_CONTINUE;
            }

            int space = response.IndexOf(' ');
            // No space, a space at index 0, or a space as the last character leaves no status
            // word, so the line counts as 0.
            if ((space < 1) || (space >= response.Length - 1)) {
                return 0;
            }

            string code = response.Substring(space + 1).Trim();
            space = code.IndexOf(' ');
            if (space < 0) {
                space = code.Length;
            }

            // The tag comparison ignores case, and it only requires the line to start with the
            // tag.
            if (isTaggedCommand && ((response.ToUpper(CultureInfo.InvariantCulture).IndexOf(LastCommandTag.ToUpper(CultureInfo.InvariantCulture)) != 0))) {
                return 0;
            }

            code = code.Substring(0, space).Trim();
            if (code == "OK") {
                return Imap4.IMAP_OK;
            }
            else if (code == "NO") {
                return Imap4.IMAP_NO;
            }
            else if (code == "BAD") {
                return Imap4.IMAP_BAD;
            }
            else if (code == "PREAUTH") {
                return Imap4.IMAP_PREAUTH;
            }
            else if (code == "BYE") {
                return Imap4.IMAP_BYE;
            }
            else {
                return 0;
            }
        }
        /// <summary>
        /// The greeting must be OK or PREAUTH. ExplicitStartTls runs before OpenImapSession, so any
        /// TLS negotiation it performs precedes sending credentials.
        /// </summary>
        protected override void OpenSession() {
            WaitResponse(new int[] { IMAP_OK, IMAP_PREAUTH });
            commandTag = 0;
            ExplicitStartTls();
            OpenImapSession();
        }
        protected override void CloseSession() {
            Logout();
        }
        /// <summary>
        /// Keeps an idle session alive with a tagged NOOP.
        /// </summary>
        protected override void SendKeepAlive() {
            Noop();
        }

        /// <summary>
        /// A new instance is unauthenticated and not reconnecting, and assumes '/' as the separator
        /// until a LIST or LSUB reply says otherwise.
        /// </summary>
        public Imap4()
            : base() {
            currentMailBox = new Imap4MailBoxInfo();
            connectionState = Imap4ConnectionState.NonAuthenticated;
            autoReconnect = false;
            isTaggedCommand = false;
            mailBoxSeparator = '/';
        }

        /// <summary>
        /// The server must answer STARTTLS with OK before the base class starts the TLS handshake
        /// on the socket.
        /// </summary>
        public override void StartTls() {
            SendTaggedCommand("STARTTLS", new int[] { IMAP_OK });
            base.StartTls();
        }
        /// <summary>
        /// Hooks socket progress only when an expected size is known. The final event reports total
        /// out of total even when that total is 0. The handler is removed in finally so a failed
        /// wait does not leave it attached; a new delegate for the same method and target compares
        /// equal, so the removal matches.
        /// </summary>
        public override void WaitResponse(int[] okResponses) {
            if (totalBytesToReceive > 0) {
                Connection.Progress += new SocketProgressEventHandler(DoDataProgress);
                Connection.InitProgress(0, totalBytesToReceive);
            }
            try {
                base.WaitResponse(okResponses);
                OnProgress(new SocketProgressEventArgs(totalBytesToReceive, totalBytesToReceive));
            }
            finally {
                Connection.Progress -= new SocketProgressEventHandler(DoDataProgress);
            }
        }
        /// <summary>
        /// The flag is cleared in finally so later untagged waits, such as the one at the end of
        /// AppendMessage, accept status lines without a tag.
        /// </summary>
        public void SendTaggedCommand(string command, int[] okResponses) {
            isTaggedCommand = true;
            try {
                SendCommandSync(GetNextCommandTag() + " " + command, okResponses);
            }
            finally {
                isTaggedCommand = false;
            }
        }
        public void SendTaggedCommand(string command, int[] okResponses, object[] args) {
            isTaggedCommand = true;
            try {
                SendCommandSync(GetNextCommandTag() + " " + command, okResponses, args);
            }
            finally {
                isTaggedCommand = false;
            }
        }
        public void Noop() {
            SendTaggedCommand("NOOP", new int[] { IMAP_OK });
        }
        /// <summary>
        /// If SELECT fails or its reply cannot be parsed, the mailbox info is cleared and the state
        /// drops to Authenticated before rethrowing; IMAP leaves no mailbox selected after a failed
        /// SELECT.
        /// </summary>
        public void SelectMailBox(string name) {
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            try {
                SendTaggedCommand("SELECT \"{0}\"", new int[] { IMAP_OK }, new object[] { QuoteString(name) });
                ParseSelectedMailBox(name);
                connectionState = Imap4ConnectionState.Selected;
            }
            catch (Exception) {
                currentMailBox.Clear();
                connectionState = Imap4ConnectionState.Authenticated;
                throw;
            }
        }
        /// <summary>
        /// Same flow as SelectMailBox but with EXAMINE, which opens the mailbox read-only; the
        /// parser picks this up from [READ-ONLY].
        /// </summary>
        public void ExamineMailBox(string name) {
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            try {
                SendTaggedCommand("EXAMINE \"{0}\"", new int[] { IMAP_OK }, new object[] { QuoteString(name) });
                ParseSelectedMailBox(name);
                connectionState = Imap4ConnectionState.Selected;
            }
            catch (Exception) {
                currentMailBox.Clear();
                connectionState = Imap4ConnectionState.Authenticated;
                throw;
            }
        }
        /// <summary>
        /// Rejects empty names and names whose first non-blank character is the separator. Until a
        /// LIST or LSUB reply is parsed, the separator is the default '/'.
        /// </summary>
        public void CreateMailBox(string name) {
            if (StringUtils.IsEmpty(name) || name.Trim()[0] == MailBoxSeparator) {
                RaiseError(Imap4Error.MailboxNameInvalid, Imap4Error.MailboxNameInvalidCode);
            }
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("CREATE \"{0}\"", new int[] { IMAP_OK }, new object[] { QuoteString(name) });
        }
        public void DeleteMailBox(string name) {
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("DELETE \"{0}\"", new int[] { IMAP_OK }, new object[] { QuoteString(name) });
        }
        public void RenameMailBox(string currentName, string newName) {
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("RENAME \"{0}\" \"{1}\"", new int[] { IMAP_OK }, new object[] { QuoteString(currentName), QuoteString(newName) });
        }
        public void SubscribeMailBox(string name) {
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("SUBSCRIBE \"{0}\"", new int[] { IMAP_OK }, new object[] { QuoteString(name) });
        }
        public void UnsubscribeMailBox(string name) {
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("UNSUBSCRIBE \"{0}\"", new int[] { IMAP_OK }, new object[] { QuoteString(name) });
        }

        /// <summary>
        /// An empty reference with the "*" wildcard lists every mailbox.
        /// </summary>
        public string[] GetMailBoxes() {
            return GetMailBoxes(String.Empty, "*");
        }
        public string[] GetMailBoxes(string criteria) {
            return GetMailBoxes(String.Empty, criteria);
        }
        /// <summary>
        /// Returns names only. As a side effect, MailBoxSeparator is updated from the LIST lines.
        /// </summary>
        public string[] GetMailBoxes(string referenceName, string criteria) {
            StringCollectionEx list = new StringCollectionEx();
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("LIST \"" + QuoteString(referenceName) + "\" \"" + QuoteString(criteria) + "\"", new int[] { IMAP_OK });
            ParseMailBoxes(list, "LIST");
            return list.ToArray();
        }
        public string[] GetSubscribedMailBoxes() {
            return GetSubscribedMailBoxes(String.Empty, "*");
        }
        public string[] GetSubscribedMailBoxes(string criteria) {
            return GetSubscribedMailBoxes(String.Empty, criteria);
        }
        public string[] GetSubscribedMailBoxes(string referenceName, string criteria) {
            StringCollectionEx list = new StringCollectionEx();
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("LSUB \"" + QuoteString(referenceName) + "\" \"" + QuoteString(criteria) + "\"", new int[] { IMAP_OK });
            ParseMailBoxes(list, "LSUB");
            return list.ToArray();
        }
        /// <summary>
        /// Requires a selected mailbox. The criteria are sent unquoted and unchanged, so the caller
        /// must supply valid IMAP search syntax. The results are sequence numbers.
        /// </summary>
        public string[] SearchMessages(string searchCriteria) {
            StringCollectionEx list = new StringCollectionEx();
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Selected });
            SendTaggedCommand("SEARCH {0}", new int[] { IMAP_OK }, new object[] { searchCriteria });
            ParseSearchMessages(list);
            return list.ToArray();
        }
        /// <summary>
        /// Same as SearchMessages, but the returned numbers are UIDs.
        /// </summary>
        public string[] UidSearchMessages(string searchCriteria) {
            StringCollectionEx list = new StringCollectionEx();
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Selected });
            SendTaggedCommand("UID SEARCH {0}", new int[] { IMAP_OK }, new object[] { searchCriteria });
            ParseSearchMessages(list);
            return list.ToArray();
        }

        public MailMessageFlags GetMessageFlags(int index) {
            CheckMessageValid(index);
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("FETCH {0} (FLAGS)", new int[] { IMAP_OK }, new object[] { index });

            MailMessageFlags flags = ParseMessageFlags(index.ToString(), false);
            currentMessage = index;
            return flags;
        }
        public MailMessageFlags UidGetMessageFlags(string uid) {
            CheckUidValid(uid);
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("UID FETCH {0} (FLAGS)", new int[] { IMAP_OK }, new object[] { uid });

            MailMessageFlags flags = ParseMessageFlags(uid, true);
            currentMessage = 0;
            return flags;
        }
        /// <summary>
        /// FLAGS.SILENT asks the server not to send the updated flags back, so nothing is parsed.
        /// Example: Add with Deleted on message 5 sends "STORE 5 +FLAGS.SILENT (...)" with the flag
        /// list built by GetStrByImapMessageFlags.
        /// </summary>
        public void SetMessageFlags(int index, SetFlagsMethod method, MailMessageFlags flags) {
            CheckMessageValid(index);
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });

            string flagStr = ImapUtils.GetStrByImapMessageFlags(flags);
            SendTaggedCommand("STORE {0} {1}FLAGS.SILENT ({2})", new int[] { IMAP_OK }, new object[] { index, SetMethodLexem[(int)method], flagStr });
            currentMessage = index;
        }
        public void UidSetMessageFlags(string uid, SetFlagsMethod method, MailMessageFlags flags) {
            CheckUidValid(uid);
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });

            string flagStr = ImapUtils.GetStrByImapMessageFlags(flags);
            SendTaggedCommand("UID STORE {0} {1}FLAGS.SILENT ({2})", new int[] { IMAP_OK }, new object[] { uid, SetMethodLexem[(int)method], flagStr });
            currentMessage = 0;
        }
        /// <summary>
        /// Only marks the message \Deleted; PurgeMessages removes marked messages.
        /// </summary>
        public void DeleteMessage(int index) {
            SetMessageFlags(index, SetFlagsMethod.Add, MailMessageFlags.Deleted);
        }
        public void UidDeleteMessage(string uid) {
            UidSetMessageFlags(uid, SetFlagsMethod.Add, MailMessageFlags.Deleted);
        }
        /// <summary>
        /// CLOSE expunges messages marked \Deleted and deselects the mailbox, so the local mailbox
        /// info is cleared and the state returns to Authenticated.
        /// </summary>
        public void PurgeMessages() {
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("CLOSE", new int[] { IMAP_OK });
            CurrentMailBox.Clear();
            connectionState = Imap4ConnectionState.Authenticated;
        }
        public void CopyMessage(int index, string destMailBox) {
            CheckMessageValid(index);
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("COPY {0} \"{1}\"", new int[] { IMAP_OK }, new object[] { index, QuoteString(destMailBox) });
            currentMessage = index;
        }
        public void UidCopyMessage(string uid, string destMailBox) {
            CheckUidValid(uid);
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("UID COPY {0} \"{1}\"", new int[] { IMAP_OK }, new object[] { uid, QuoteString(destMailBox) });
            currentMessage = 0;
        }
        /// <summary>
        /// messageSet is sent unchanged, so it must already be an IMAP set such as 1:5,8.
        /// </summary>
        public void CopyMessages(string messageSet, string destMailBox) {
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("COPY {0} \"{1}\"", new int[] { IMAP_OK }, new object[] { messageSet, QuoteString(destMailBox) });
            currentMessage = 0;
        }
        public void UidCopyMessages(string messageSet, string destMailBox) {
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("UID COPY {0} \"{1}\"", new int[] { IMAP_OK }, new object[] { messageSet, QuoteString(destMailBox) });
            currentMessage = 0;
        }

        public long GetMessageSize(int index) {
            CheckMessageValid(index);
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("FETCH {0} (RFC822.SIZE)", new int[] { IMAP_OK }, new object[] { index });

            long size = ParseMessageSize(index.ToString(), false);
            currentMessage = index;
            return size;
        }
        public long UidGetMessageSize(string uid) {
            CheckUidValid(uid);
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("UID FETCH {0} (RFC822.SIZE)", new int[] { IMAP_OK }, new object[] { uid });

            long size = ParseMessageSize(uid, true);
            currentMessage = 0;
            return size;
        }
        public string GetMessageUid(int index) {
            CheckMessageValid(index);
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("FETCH {0} (UID)", new int[] { IMAP_OK }, new object[] { index });

            string uid = ParseMessageUid(index);
            currentMessage = index;
            return uid;
        }

        /// <summary>
        /// Every overload converts its input into a DataStringCollection and ends in the last
        /// overload, which sends the data.
        /// </summary>
        public void AppendMessage(string mailBoxName, MailMessageFlags flags) {
            AppendMessage(mailBoxName, MailMessage, flags);
        }
        /// <summary>
        /// RaiseError throws, so SaveMessage is never reached with a null message.
        /// </summary>
        public void AppendMessage(string mailBoxName, MailMessage mailMessage, MailMessageFlags flags) {
            if (mailMessage == null) {
                RaiseError(Imap4Error.ArgumentInvalid, Imap4Error.ArgumentInvalidCode);
            }
            DataStringCollection message = new DataStringCollection();
            mailMessage.SaveMessage(message);
            AppendMessage(mailBoxName, message, flags);
        }
        public void AppendMessage(string mailBoxName, string[] message, MailMessageFlags flags) {
            DataStringCollection msgData = new DataStringCollection();
            msgData.AddRange(message);
            AppendMessage(mailBoxName, msgData, flags);
        }
        /// <summary>
        /// Sends APPEND with an optional "(flags) " prefix and a {size} literal marker, waits for
        /// the "+" continuation, sends the lines, then waits for OK. Example: APPEND "INBOX"
        /// (\Seen) {1234}.
        /// </summary>
        public void AppendMessage(string mailBoxName, DataStringCollection message, MailMessageFlags flags) {
            if (StringUtils.IsEmpty(mailBoxName)) {
                RaiseError(Imap4Error.ArgumentInvalid, Imap4Error.ArgumentInvalidCode);
            }
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });

            string flagStr = ImapUtils.GetStrByImapMessageFlags(flags);
            if (!StringUtils.IsEmpty(flagStr)) {
                flagStr = "(" + flagStr + ") ";
            }
            // The literal size comes from message.StringsSize and must equal the number of bytes
            // SendMultipleData sends, or the server will misread where the message ends.
            string msgSizeStr = "{" + message.StringsSize.ToString() + "}";
            SendTaggedCommand("APPEND \"{0}\" {1}{2}", new int[] { IMAP_CONTINUE }, new object[] { QuoteString(mailBoxName), flagStr, msgSizeStr });
            SendMultipleData(message, StringUtils.CrLf);
            WaitResponse(new int[] { Imap4.IMAP_OK });
        }

        /// <summary>
        /// Loads into the component's own MailMessage property.
        /// </summary>
        public void RetrieveMessage(int index) {
            RetrieveMessage(index, MailMessage);
        }
        public void RetrieveMessage(int index, MailMessage mailMessage) {
            CheckMessageValid(index);
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });

            // The size is fetched with an extra command only when progress handlers exist; that
            // call also sets currentMessage. The finally block resets the total so later commands
            // report no byte progress.
            totalBytesToReceive = 0;
            if (HasProgressEventHandlers()) {
                totalBytesToReceive = GetMessageSize(index);
            }
            try {
                // BODY.PEEK[] returns the whole message without setting the \Seen flag.
                SendTaggedCommand("FETCH {0} (BODY.PEEK[])", new int[] { IMAP_OK }, new object[] { index });
            }
            finally {
                totalBytesToReceive = 0;
            }

            // ParseMessage trims Response down to the message literal and loads it.
            ParseMessage(index.ToString(), mailMessage, false);
            currentMessage = index;
        }
        public void UidRetrieveMessage(string uid, MailMessage mailMessage) {
            CheckUidValid(uid);
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });

            totalBytesToReceive = 0;
            if (HasProgressEventHandlers()) {
                totalBytesToReceive = UidGetMessageSize(uid);
            }
            try {
                SendTaggedCommand("UID FETCH {0} (BODY.PEEK[])", new int[] { IMAP_OK }, new object[] { uid });
            }
            finally {
                totalBytesToReceive = 0;
            }

            ParseMessage(uid, mailMessage, true);
            currentMessage = 0;
        }
        /// <summary>
        /// Fetches only the header section, with PEEK so \Seen is not set; no progress total is
        /// prepared.
        /// </summary>
        public void RetrieveHeader(int index) {
            RetrieveHeader(index, MailMessage);
        }
        public void RetrieveHeader(int index, MailMessage mailMessage) {
            CheckMessageValid(index);
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("FETCH {0} (BODY.PEEK[HEADER])", new int[] { IMAP_OK }, new object[] { index });
            ParseMessage(index.ToString(), mailMessage, false);
            currentMessage = index;
        }
        public void UidRetrieveHeader(string uid, MailMessage mailMessage) {
            CheckUidValid(uid);
            CheckConnection(new Imap4ConnectionState[] { Imap4ConnectionState.Authenticated, Imap4ConnectionState.Selected });
            SendTaggedCommand("UID FETCH {0} (BODY.PEEK[HEADER])", new int[] { IMAP_OK }, new object[] { uid });
            ParseMessage(uid, mailMessage, true);
            currentMessage = 0;
        }

        #region Properties

        /// <summary>
        /// OnChanged is raised only when the value actually changes.
        /// </summary>
        [DefaultValue(false)]
        public bool AutoReconnect {
            get {
                return autoReconnect;
            }
            set {
                if (autoReconnect != value) {
                    autoReconnect = value;
                    OnChanged(new PropertyChangedEventArgs("AutoReconnect"));
                }
            }
        }
        /// <summary>
        /// Always the same instance; SELECT, EXAMINE and CLOSE clear and refill it in place.
        /// </summary>
        [Browsable(false)]
        public Imap4MailBoxInfo CurrentMailBox {
            get {
                return currentMailBox;
            }
        }
        /// <summary>
        /// Learned from LIST and LSUB replies; '/' until one is parsed.
        /// </summary>
        [Browsable(false)]
        public char MailBoxSeparator {
            get {
                return mailBoxSeparator;
            }
        }
        [Browsable(false)]
        public int CurrentMessage {
            get {
                return currentMessage;
            }
        }
        [Browsable(false)]
        public Imap4ConnectionState ConnectionState {
            get {
                return connectionState;
            }
        }
        /// <summary>
        /// Pads the counter to four digits behind "a". Example: 7 gives "a   7", and the spaces
        /// become zeros for "a0007". 12345 needs no padding and gives "a12345".
        /// </summary>
        [Browsable(false)]
        public string LastCommandTag {
            get {
                return (String.Format("a{0,4}", this.commandTag)).Replace(' ', '0');
            }
        }
        #endregion
    }
}
