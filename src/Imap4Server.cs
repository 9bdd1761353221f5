/*
 * Implements an IMAP4 command server on top of TcpCommandServer. GetCommands maps each command
 * name to a private handler, and each handler checks the TLS requirement and the connection state,
 * parses its parameters, asks the host application for mailboxes, messages and sources through
 * events, then writes untagged and tagged replies. Mailbox and message storage lives with the
 * event handlers; the server keeps only per-connection IMAP state on Imap4CommandConnection: user
 * name, state, current mailbox, read-only flag, and pending APPEND or SASL data. Failures are
 * reported by throwing Imap4ServerError, whose message is the complete tagged BAD or NO line.
 * AUTHENTICATE and APPEND reroute the connection's next input to a continuation handler, which
 * returns to command dispatch through AcceptCommands when it finishes or throws.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

using Expand.Net.Sspi;

namespace Expand.Net
{
    /// <summary>
    /// IMAP4 server component.
    /// </summary>
    [
    ToolboxBitmap(typeof(Imap4Server), "Imap4Server.bmp")
    ]
    public class Imap4Server: TcpCommandServer
    {
        /// <summary>
        /// Ok response message.
        /// </summary>
        public const string OkResponse = "OK";

        /// <summary>
        /// No response message
        /// </summary>
        public const string NoResponse = "NO";

        /// <summary>
        /// Bad response message.
        /// </summary>
        public const string BadResponse = "BAD";

        /// <summary>
        /// Selects which login path is open. HandleLOGIN accepts only UseIMAPLogin or UseBoth,
        /// HandleAUTHENTICATE accepts only UseSASL or UseBoth, and GetCapabilities lists AUTH=
        /// mechanisms only in the SASL modes.
        /// </summary>
        private Imap4AuthMode useAuth;
        private MailUserAccountList userAccounts;
        /// <summary>
        /// Bit set of SASL mechanisms. A mechanism is advertised in CAPABILITY and accepted by
        /// AUTHENTICATE only when its bit is set here and UseAuth allows SASL.
        /// </summary>
        private ServerSaslFlags saslFlags;
        /// <summary>
        /// Extra capability words appended after the built-in ones in the CAPABILITY reply. Null,
        /// the value set by FillDefaultCapabilities, adds nothing.
        /// </summary>
        private string[] capabilities;
        /// <summary>
        /// Hierarchy delimiter quoted in every LIST or LSUB line, and the character the % wildcard
        /// stops at when CollectMailBoxesResponse builds its pattern.
        /// </summary>
        private char mailBoxSeparator;
        /// <summary>
        /// An empty value makes GetHostName fall back to the machine's DNS host name, which then
        /// feeds the CRAM-MD5 challenge.
        /// </summary>
        private string hostName;

        /// <summary>
        /// Keys for the component's Events list, one per public event. Because they are static and
        /// readonly, every server instance stores and looks up its handlers under the same key
        /// objects. Each add/remove accessor and its On* method must use the same key.
        /// </summary>
        private static readonly object authenticate = new object();
        private static readonly object stateChanged = new object();
        private static readonly object getMailBoxes = new object();
        private static readonly object updateMailBox = new object();
        private static readonly object createMailBox = new object();
        private static readonly object deleteMailBox = new object();
        private static readonly object renameMailBox = new object();
        private static readonly object getMessages = new object();
        private static readonly object updateMessages = new object();
        private static readonly object deleteMessage = new object();
        private static readonly object getMessageSource = new object();
        private static readonly object searchMessage = new object();
        private static readonly object appendMessage = new object();

        // private command handlers

        private void HandleNullCommand(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            // GetNullCommand routes every unregistered command name here. The client receives
            // '<tag> BAD Invalid command: <name>' and the connection keeps accepting commands.
            RaiseImapError(parameters, "Invalid command: " + parameters.Command);
        }

        private void HandleLOGIN(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            // LOGIN is valid only before authentication, so a second LOGIN on an authenticated
            // connection fails the state check with BAD. Every Raise* helper throws, so code below
            // a failing check never runs.
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] { Imap4ConnectionState.NonAuthenticated });
            // A server configured for AUTHENTICATE only rejects LOGIN with the same text used for
            // an unknown SASL mechanism.
            if(UseAuth != Imap4AuthMode.UseIMAPLogin && UseAuth != Imap4AuthMode.UseBoth)
            {
                RaiseImapError(parameters, "Unrecognized authentication type");
            }

            // Expects exactly a user name and a password, quoted or bare. For example 'LOGIN alice
            // "s3 cret"' gives two words; one or three words end in a parse error.
            string[] words = StringUtils.ExtractQuotedWords(parameters.Parameters);
            if(words.Length != 2)
            {
                //  invalid user name or password
                RaiseParseError(parameters);
            }

            // The user name is stored before the password is checked so that CheckAuthorized can
            // pass it to the Guard. On failure CheckAuthorized calls InitParams on the connection
            // before throwing NO.
            connection.userName = words[0];
            // The lookup may find no account. DoLoginAuthenticate then depends on the Authenticate
            // event arguments for the verdict.
            bool isAuthorized = DoLoginAuthenticate(connection, UserAccounts.AccountByUserName(connection.userName), connection.userName, words[1]);
            CheckAuthorized(connection, parameters, isAuthorized);

            // Reached only when CheckAuthorized did not throw, so the state moves to Authenticated
            // only after a successful check.
            ChangeState(connection, Imap4ConnectionState.Authenticated);
            SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " LOGIN completed");
        }

        private void HandleAUTHENTICATE(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] { Imap4ConnectionState.NonAuthenticated });
            if(UseAuth != Imap4AuthMode.UseSASL && UseAuth != Imap4AuthMode.UseBoth)
            {
                RaiseImapError(parameters, "Unrecognized authentication type");
            }

            // The mechanism name is trimmed and upper-cased, so 'cram-md5' and ' CRAM-MD5 ' both
            // match. An empty parameter is left unchanged and falls through to the unsupported
            // branch.
            string authType = parameters.Parameters;
            if(StringUtils.IsNotEmpty(authType))
            {
                authType = authType.Trim().ToUpper(CultureInfo.InvariantCulture);
            }
            if(authType == "CRAM-MD5")
            {
                // A mechanism turned off in SaslFlags is answered exactly like an unknown one.
                if(0 == (SaslFlags & ServerSaslFlags.UseCramMD5))
                {
                    //  authentication type is not supported
                    RaiseImapError(parameters, "Unrecognized authentication type");
                }

                // The challenge key is kept on the connection because HandleCramMD5, which runs on
                // the client's reply, needs the same key to recompute the digest.
                connection.cramMD5Key = GenCramMD5Key();
                string authData = Encoder.EncodeToString(connection.cramMD5Key, EncodeMethod.Base64);

                // The continuation handler is installed before the '+ <challenge>' line is sent,
                // so the client's reply is routed to HandleCramMD5 instead of being parsed as a
                // new command. The info keeps the original tag for the final tagged reply.
                AcceptLines(connection, new Imap4CommandInfo(parameters.Tag, parameters.Command, HandleCramMD5));
                SendResponse(connection, parameters.Command, "+ " + authData);
            }
            else if(authType == "NTLM")
            {
                if(0 == (SaslFlags & ServerSaslFlags.UseNTLM))
                {
                    //  authentication type is not supported
                    RaiseImapError(parameters, "Unrecognized authentication type");
                }

                // Each NTLM attempt gets a fresh security context on the connection, and
                // HandleNtlm feeds it every client token. The bare '+' invites the client to send
                // its first NTLM message.
                connection.AssignNtlm(new NtAuthServerSspi());
                AcceptLines(connection, new Imap4CommandInfo(parameters.Tag, parameters.Command, HandleNtlm));
                SendResponse(connection, parameters.Command, "+");
            }
            else
            {
                //  authentication type is not supported
                RaiseImapError(parameters, "Unrecognized authentication type");
            }
        }

        private void HandleLOGOUT(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            try
            {
                // The untagged BYE must precede the tagged OK because SendTaggedResponseAndClose
                // closes the connection after writing.
                SendTaggedResponse(connection, "*", parameters.Command, "BYE IMAP engine signing off");
                SendTaggedResponseAndClose(connection, parameters, Imap4Server.OkResponse + " LOGOUT completed");
            }
            catch(SocketError)
            {
                //  if connection was closed already
                //  ignore error
            }
        }

        private void HandleCAPABILITY(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            // Builds the space-separated capability list and sends it untagged before the tagged
            // OK. With the default settings on a plain connection where TLS is enabled, this gives
            // '* CAPABILITY IMAP4REV1 AUTH=CRAM-MD5 AUTH=NTLM STARTTLS'.
            StringCollectionEx list = new StringCollectionEx();
            GetCapabilities(connection, list);

            string response = "CAPABILITY " + list.ToString(" ");
            SendTaggedResponse(connection, "*", parameters.Command, response);
            SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " CAPABILITY completed");
        }

        private void HandleLIST(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            // LIST reports every mailbox that matches the pattern. LSUB passes includeAll false
            // and keeps only mailboxes flagged IsSubscribed.
            InternalHandleList(connection, parameters, true);
        }

        private void HandleLSUB(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            InternalHandleList(connection, parameters, false);
        }

        private void HandleCREATE(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            CheckTlsMode(connection, parameters);
            // Mailbox management is allowed both before and after a mailbox is selected.
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] {
                                 Imap4ConnectionState.Authenticated,
                                 Imap4ConnectionState.Selected });

            // Exactly one non-empty mailbox name is required.
            string[] words = StringUtils.ExtractQuotedWords(parameters.Parameters);
            if((words.Length != 1) || StringUtils.IsEmpty(words[0]))
            {
                RaiseParseError(parameters);
            }

            // GetMailBoxes is raised with the name as a filter. Any mailbox returned means the
            // name is taken, and the command ends with NO.
            Imap4GetMailBoxesEventArgs mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), words[0]);
            OnGetMailBoxes(mailBoxesArgs);
            if(0 != mailBoxesArgs.MailBoxes.Count)
            {
                //  mailbox already exists
                RaiseImapNoResponse(parameters, "Mailbox already exists");
            }
            // The host performs the creation and reports the outcome through Success. A false
            // Success becomes 'NO Access denied'.
            Imap4MailBoxEventArgs createArgs = new Imap4MailBoxEventArgs(connection, words[0]);
            OnCreateMailBox(createArgs);
            if(!createArgs.Success)
            {
                //  opereation has been rejected
                //  send negative response
                RaiseImapNoResponse(parameters, "Access denied");
            }

            //  otherwise it is successful
            SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " CREATE completed");
        }

        private void HandleDELETE(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] {
                                 Imap4ConnectionState.Authenticated,
                                 Imap4ConnectionState.Selected });

            string[] words = StringUtils.ExtractQuotedWords(parameters.Parameters);
            if((words.Length != 1) || StringUtils.IsEmpty(words[0]))
            {
                RaiseParseError(parameters);
            }

            Imap4GetMailBoxesEventArgs mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), words[0]);
            OnGetMailBoxes(mailBoxesArgs);
            // DELETE needs exactly one match. Zero matches and several matches are both reported
            // as access denied rather than as a missing mailbox.
            if(mailBoxesArgs.MailBoxes.Count != 1)
            {
                //  mailbox does not exist -- access denied
                RaiseImapNoResponse(parameters, "Access denied");
            }
            Imap4MailBoxEventArgs deleteArgs = new Imap4MailBoxEventArgs(connection, words[0]);
            OnDeleteMailBox(deleteArgs);
            if(!deleteArgs.Success)
            {
                //  opereation has been rejected
                //  send negative response
                RaiseImapNoResponse(parameters, "Access denied");
            }

            //  otherwise it is successful
            SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " DELETE completed");
        }

        private void HandleRENAME(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] {
                                 Imap4ConnectionState.Authenticated,
                                 Imap4ConnectionState.Selected });

            string[] words = StringUtils.ExtractQuotedWords(parameters.Parameters);
            // Both names must be present and must differ. Renaming a mailbox onto itself, as in
            // 'RENAME a a', is treated as a parse error.
            if(
                (words.Length != 2) || StringUtils.IsEmpty(words[0]) || StringUtils.IsEmpty(words[1]) ||
                (words[0] == words[1]))
            {
                RaiseParseError(parameters);
            }

            // Two lookups run before RenameMailBox is raised: the source name must resolve to
            // exactly one mailbox, and the target name to none.
            Imap4GetMailBoxesEventArgs mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), words[0]);
            OnGetMailBoxes(mailBoxesArgs);
            if(mailBoxesArgs.MailBoxes.Count != 1)
            {
                //  mailbox does not exist
                RaiseImapNoResponse(parameters, "Mailbox does not exist");
            }
            mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), words[1]);
            OnGetMailBoxes(mailBoxesArgs);
            if(mailBoxesArgs.MailBoxes.Count != 0)
            {
                //  mailbox already exists
                RaiseImapNoResponse(parameters, "Mailbox already exists");
            }

            Imap4RenameMailBoxEventArgs renameArgs = new Imap4RenameMailBoxEventArgs(connection, words[0], words[1]);
            OnRenameMailBox(renameArgs);
            if(!renameArgs.Success)
            {
                //  opereation has been rejected
                //  send negative response
                RaiseImapNoResponse(parameters, "Access denied");
            }

            //  otherwise it is successful
            SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " RENAME completed");
        }

        private void HandleSUBSCRIBE(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            // SUBSCRIBE and UNSUBSCRIBE share one path that only sets IsSubscribed and persists it
            // through UpdateMailBox.
            InternalSubscribe(connection, parameters, true);
        }

        private void HandleUNSUBSCRIBE(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            InternalSubscribe(connection, parameters, false);
        }

        private void HandleSELECT(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            // SELECT opens the mailbox read-write and EXAMINE read-only. The flag decides whether
            // STORE, EXPUNGE, CLOSE and the \Seen marking in FETCH may change messages.
            InternalSelectMailBox(connection, parameters, false);
        }

        private void HandleEXAMINE(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            InternalSelectMailBox(connection, parameters, true);
        }

        private void HandleSTATUS(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] {
                                 Imap4ConnectionState.Authenticated,
                                 Imap4ConnectionState.Selected });

            // Quotes and parentheses group text, so 'STATUS INBOX (MESSAGES UNSEEN)' yields the
            // mailbox name and the item list as two words. The second word is then split on spaces
            // into the requested status names.
            string[] words = StringUtils.ExtractQuotedWords(parameters.Parameters, ' ', new char[] { '\"', '(' }, new char[] { '\"', ')' }, false);
            if((words.Length != 2) || StringUtils.IsEmpty(words[0]))
            {
                RaiseParseError(parameters);
            }

            string mailboxName = words[0];
            words = StringUtils.ExtractQuotedWords(words[1], ' ');  //  statusNames

            // STATUS works on any existing mailbox, not only the selected one.
            Imap4GetMailBoxesEventArgs mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), mailboxName);
            OnGetMailBoxes(mailBoxesArgs);
            if(mailBoxesArgs.MailBoxes.Count != 1)
            {
                //  mailbox does not exist
                RaiseImapNoResponse(parameters, "Mailbox does not exist");
            }
            Imap4MessagesEventArgs messagesArgs = new Imap4MessagesEventArgs(connection, mailboxName, new Imap4MessageList());
            OnGetMessages(messagesArgs);
            if(!messagesArgs.Success)
            {
                //  permission denied -- may be secured mailbox
                RaiseImapNoResponse(parameters, "Access denied");
            }

            // GetActualMailBoxInfo may assign UIDs to new messages and saves the mailbox. STATUS
            // therefore has the same storage side effects as SELECT, without changing the
            // connection state.
            Imap4MailBoxInfo mailBoxInfo = GetActualMailBoxInfo(connection, parameters, mailBoxesArgs.MailBoxes[0], messagesArgs.Messages);
            string response = CollectStatusResponse(mailBoxInfo, words);
            SendTaggedResponse(connection, "*", parameters.Command, response);
            SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " STATUS completed");
        }

        private void HandleNOOP(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            // NOOP and CHECK do no server-side work here; they only confirm with a tagged OK.
            SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " NOOP completed");
        }

        private void HandleCHECK(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " CHECK completed");
        }

        private void HandleSTARTTLS(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            // STARTTLS is refused when TLS is disabled, when TLS is implicit from connect, or when
            // TLS has already been negotiated on this connection.
            if(UseTls == ServerTlsMode.None || UseTls == ServerTlsMode.Implicit || connection.IsTls)
            {
                //  TSL negotiation already done
                RaiseImapNoResponse(parameters, "you have already logged in");
            }
            // The tagged OK goes out in clear text before StartTls begins the handshake. The
            // connection's parameters are reinitialised in between.
            SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " begin TLS negotiation");
            connection.InitParams();

            StartTls(connection);
        }

        private void HandleSEARCH(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            // SEARCH replies with sequence numbers and UID SEARCH with UIDs; both share
            // InternalHandleSearch.
            InternalHandleSearch(connection, parameters, false);
        }

        private void HandleUIDSEARCH(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            InternalHandleSearch(connection, parameters, true);
        }

        private void HandleCOPY(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            // The UID variants of COPY, STORE and FETCH share these internal methods and pass
            // useUid so the message set is read as UIDs instead of sequence numbers.
            InternalHandleCOPY(connection, parameters, false);
        }

        private void HandleUIDCOPY(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            InternalHandleCOPY(connection, parameters, true);
        }

        private void HandleSTORE(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            InternalHandleSTORE(connection, parameters, false);
        }

        private void HandleUIDSTORE(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            InternalHandleSTORE(connection, parameters, true);
        }

        private void HandleAPPEND(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] {
                                 Imap4ConnectionState.Authenticated,
                                 Imap4ConnectionState.Selected });

            //  through this command we assign fixed bytes receive mode
            string[] words = StringUtils.ExtractQuotedWords(parameters.Parameters, ' ', new char[] { '\"', '(', '{' }, new char[] { '\"', ')', '}' }, true);

            // Needs at least a mailbox and a non-empty last element. For example 'APPEND INBOX
            // (\Seen) {310}' splits into INBOX, (\Seen) and {310}, because quotes, parentheses and
            // braces group their contents. The loop below tells the parts apart by their first
            // character.
            if((words.Length < 2) || StringUtils.IsEmpty(words[0]) || StringUtils.IsEmpty(words[words.Length - 1]))
            {
                //  there is error within specified mailbox
                RaiseParseError(parameters);
            }

            // Pending APPEND data lives on the connection because HandleAppendDone runs later,
            // once the literal has arrived.
            connection.appendInfo = new AppendMessageInfo();
            connection.appendInfo.MailBox = StringUtils.ExtractQuotedString(words[0], '\"');
            long msgSize = 0;
            // Words after the mailbox are classified by their first character, so their order does
            // not matter. A repeated kind overwrites the earlier value, and other words are
            // ignored.
            for(int i = 1; i < words.Length; i++)
            {
                string elem = words[i];
                if(StringUtils.IsEmpty(elem))
                {
                    continue;
                }
                // message flags
                if(elem[0] == '(')
                {
                    elem = StringUtils.ExtractQuotedString(elem, '(', ')');
                    connection.appendInfo.Flags = ImapUtils.GetImapMessageFlagsByStr(elem.ToUpper(CultureInfo.InvariantCulture));
                }
                // message date
                else if(elem[0] == '\"')
                {
                    elem = StringUtils.ExtractQuotedString(elem, '\"', '\"');
                    // An unparsable date is ignored, leaving appendInfo.Date at its initial value.
                    try
                    {
                        connection.appendInfo.Date = MailMessage.MailTimeToDateTime(elem);
                    }
                    catch
                    {
                    }
                }
                // message literal
                else if(elem[0] == '{')
                {
                    elem = StringUtils.ExtractQuotedString(elem, '{', '}');
                    // The literal size, e.g. '{310}' gives 310. A non-numeric size maps to 0
                    // through StrToIntDef.
                    msgSize = StringUtils.StrToIntDef(elem, 0);
                }
            }
            // A missing literal, or a zero or unreadable size, leaves msgSize at 0 and is rejected
            // before any byte is read.
            if(msgSize == 0)
            {
                //  invalid message size
                RaiseParseError(parameters);
            }

            Imap4GetMailBoxesEventArgs mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), connection.appendInfo.MailBox);
            OnGetMailBoxes(mailBoxesArgs);
            // The TRYCREATE code tells the client to CREATE the mailbox first. No literal is
            // requested in that case.
            if(mailBoxesArgs.MailBoxes.Count != 1)
            {
                //  mailbox does not exist
                RaiseImapNoResponse(parameters, "[TRYCREATE] Mailbox does not exist");
            }

            // Switches the connection to reading a fixed byte count: the literal plus the line
            // ending that follows it, e.g. 310 + EOL.Length bytes. HandleAppendDone then drops
            // that trailing empty line. As with SASL, the continuation is installed before '+
            // Ready' is sent.
            AcceptFixedBytes(connection, new Imap4CommandInfo(parameters.Tag, parameters.Command, HandleAppendDone), msgSize + EOL.Length);
            SendResponse(connection, parameters.Command, "+ Ready for append literal");
        }

        private void HandleCLOSE(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            // CLOSE expunges without untagged replies and returns to the authenticated state.
            // EXPUNGE reports each removed message and stays selected.
            InternalExpunge(connection, parameters, true);
        }

        private void HandleEXPUNGE(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            InternalExpunge(connection, parameters, false);
        }

        private void HandleFETCH(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            InternalHandleFETCH(connection, parameters, false);
        }

        private void HandleUIDFETCH(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            InternalHandleFETCH(connection, parameters, true);
        }

        // other command handlers

        private void HandleAppendDone(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            try
            {
                // The fixed-byte read includes the line ending after the literal, which shows up
                // as a final empty entry. Removing it keeps that line out of the stored message.
                if(parameters.RawData.Count > 0 && parameters.RawData.GetData(parameters.RawData.Count - 1).Length == 0)
                {
                    parameters.RawData.RemoveAt(parameters.RawData.Count - 1);
                }

                // appendInfo was filled by HandleAPPEND. The raw literal is handed to
                // AppendMessage together with the parsed flags and date.
                Imap4AppendMessageEventArgs execArgs = new Imap4AppendMessageEventArgs(connection, connection.appendInfo.MailBox, connection.appendInfo.Flags, connection.appendInfo.Date, parameters.RawData);
                OnAppendMessage(execArgs);
                if(!execArgs.Success)
                {
                    //  opereation has been rejected
                    //  send negative response
                    RaiseImapNoResponse(parameters, "Access denied");
                }

                // Command dispatch is restored before the tagged OK, so the client's next command
                // is parsed normally.
                AcceptCommands(connection);
                SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " APPEND completed");
            }
            catch
            {
                // Any failure, including the NO thrown for a rejected append, still restores
                // command mode before the exception propagates. Otherwise the connection would
                // stay in the fixed-byte mode set by HandleAPPEND.
                AcceptCommands(connection);
                throw;
            }
        }

        private void HandleCramMD5(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            try
            {
                // The decoded reply is expected as '<user> <digest>' and is split on spaces into
                // two words. An empty reply, a '*' cancel, invalid base64 or any other word count
                // aborts with BAD.
                string authData = GetAuthData(connection, parameters);
                if(StringUtils.IsEmpty(authData))
                {
                    RaiseAuthAbort(parameters);
                }

                string[] words = StringUtils.ExtractWords(authData, new char[] { ' ' });
                if(words.Length != 2)
                {
                    RaiseAuthAbort(parameters);
                }

                connection.userName = words[0];
                authData = words[1];

                // Verification uses the challenge key stored by HandleAUTHENTICATE;
                // DoCramMD5Authenticate performs the comparison.
                bool isAuthorized = DoCramMD5Authenticate(connection, UserAccounts.AccountByUserName(connection.userName), connection.userName, connection.cramMD5Key, authData);
                CheckAuthorized(connection, parameters, isAuthorized);

                ChangeState(connection, Imap4ConnectionState.Authenticated);
                AcceptCommands(connection);
                SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " AUTHENTICATE completed");
            }
            catch
            {
                // Restores command dispatch on every failure path, including the NO from
                // CheckAuthorized and the BAD from RaiseAuthAbort, before rethrowing.
                AcceptCommands(connection);
                throw;
            }
        }

        private void HandleNtlm(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            try
            {
                // A line consisting only of '*' is the client's cancel request and ends the
                // exchange with BAD.
                if(StringUtils.IsNotEmpty(parameters.Parameters) && parameters.Parameters.Trim() == "*")
                {
                    RaiseAuthAbort(parameters);
                }

                Stream stream = new MemoryStream();
                try
                {
                    // The client's base64 token is decoded into a memory stream that is rewound
                    // for GenChallenge. When no final result is reached, the same stream is
                    // base64-encoded and sent back as the next '+' challenge.
                    Encoder.Decode(parameters.Parameters, stream, EncodeMethod.Base64);
                    stream.Position = 0;
                    // True means the NTLM exchange is complete. False means another round trip is
                    // needed, and the connection stays on HandleNtlm because AcceptCommands is not
                    // called on that path.
                    if(connection.ntlmAuth.GenChallenge("NTLM", stream))
                    {
                        // The user name is read from the thread's Windows identity while it
                        // impersonates the authenticated client. RevertUser in the finally block
                        // drops the impersonation even if the account check throws.
                        connection.ntlmAuth.ImpersonateUser();
                        try
                        {
                            connection.userName = WindowsIdentity.GetCurrent().Name;
                            bool isAuthorized = DoNtlmAuthenticate(connection, UserAccounts.AccountByUserName(connection.userName), connection.userName);
                            CheckAuthorized(connection, parameters, isAuthorized);
                        }
                        finally
                        {
                            connection.ntlmAuth.RevertUser();
                        }

                        // The state change and the return to command dispatch happen only after
                        // the finally block has reverted impersonation.
                        ChangeState(connection, Imap4ConnectionState.Authenticated);
                        AcceptCommands(connection);
                        SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " AUTHENTICATE completed");
                        return;
                    }

                    string result = Encoder.EncodeToString(stream, EncodeMethod.Base64);
                    SendResponse(connection, parameters.Command, "+ " + result);
                }
                catch(EncoderError)
                {
                    // Malformed base64 and SSPI failures both abort the exchange with BAD; the
                    // outer catch then restores command mode.
                    RaiseAuthAbort(parameters);
                }
                catch(SspiError)
                {
                    RaiseAuthAbort(parameters);
                }
                finally
                {
                    // The stream is closed on every path, including the early return after
                    // success.
                    stream.Close();
                }
            }
            catch
            {
                // As in HandleCramMD5, every exception ends the NTLM exchange and returns the
                // connection to command mode before rethrowing.
                AcceptCommands(connection);
                throw;
            }
        }

        /// <summary>
        /// Appends one FETCH item to the response buffer, writing a single space before every item
        /// except the first. An empty data string writes only the separator, so a Build call can
        /// stream the item's own text right after it. Text is encoded with DefaultCharSet.
        /// </summary>
        private void WriteFetchResponse(Stream response, ref bool isFirst, string data)
        {
            if(!isFirst)
            {
                response.WriteByte((byte)' ');
            }
            isFirst = false;
            if(StringUtils.IsNotEmpty(data))
            {
                byte[] dataBytes = Translator.GetBytes(data, DefaultCharSet);
                response.Write(dataBytes, 0, dataBytes.Length);
            }
        }

        private void FetchMessage(Imap4CommandConnection connection, Imap4CommandParams parameters, Imap4FetchList fetchList, Imap4MessageItem messageItem, DataStringCollection messageSource, bool useUid)
        {
            using(Stream response = new MemoryStream())
            {
                bool isFirst = true;
                // The header uses the message's ID, e.g. '* 3 FETCH ('. isFirst is reset
                // afterwards, so no space follows the opening parenthesis.
                WriteFetchResponse(response, ref isFirst, String.Format("* {0} FETCH (", messageItem.ID));

                isFirst = true;
                bool hasMessageText = false;
                bool hasMessageFlags = false;
                //  a UID FETCH response always carries the UID (RFC 3501, 6.4.8)
                bool hasMessageUid = useUid;
                // Items are written in request order. FLAGS and UID are only noted here and
                // written after the loop, so FLAGS can reflect a \Seen set by this fetch. Names
                // not handled below produce no output.
                foreach(Imap4FetchItem fetchItem in fetchList)
                {
                    if(fetchItem.Name == @"BODY")
                    {
                        WriteFetchResponse(response, ref isFirst, String.Empty);
                        // BODY[section] output. Fetching it counts as reading the text, so \Seen
                        // is set afterwards unless the mailbox is read-only.
                        Imap4FetchBody.Build(messageSource, fetchItem.Name + "[" + fetchItem.Section + "]", fetchItem.Section, response);
                        hasMessageText = true;
                        continue;
                    }
                    if(fetchItem.Name == @"BODY.PEEK")
                    {
                        // The reply labels it BODY[...] (RFC 3501, 7.4.2); PEEK only leaves \Seen unset.
                        WriteFetchResponse(response, ref isFirst, String.Empty);
                        Imap4FetchBody.Build(messageSource, "BODY[" + fetchItem.Section + "]", fetchItem.Section, response);
                        continue;
                    }
                    if(fetchItem.Name == @"RFC822")
                    {
                        WriteFetchResponse(response, ref isFirst, String.Empty);
                        // RFC822 is the whole message (empty section), RFC822.HEADER maps to the
                        // HEADER section and RFC822.TEXT to TEXT. Only RFC822 and RFC822.TEXT set
                        // \Seen.
                        Imap4FetchBody.Build(messageSource, fetchItem.Name, String.Empty, response);
                        hasMessageText = true;
                        continue;
                    }
                    if(fetchItem.Name == @"RFC822.HEADER")
                    {
                        WriteFetchResponse(response, ref isFirst, String.Empty);
                        Imap4FetchBody.Build(messageSource, fetchItem.Name, "HEADER", response);
                        continue;
                    }
                    if(fetchItem.Name == @"RFC822.SIZE")
                    {
                        // The size is taken from the stored source as counted by StringsSize.
                        WriteFetchResponse(response, ref isFirst, "RFC822.SIZE " + messageSource.StringsSize.ToString());
                        continue;
                    }
                    if(fetchItem.Name == @"RFC822.TEXT")
                    {
                        WriteFetchResponse(response, ref isFirst, String.Empty);
                        Imap4FetchBody.Build(messageSource, fetchItem.Name, "TEXT", response);
                        hasMessageText = true;
                        continue;
                    }
                    if(fetchItem.Name == @"UID")
                    {
                        hasMessageUid = true;
                        continue;
                    }
                    if(fetchItem.Name == @"FLAGS")
                    {
                        hasMessageFlags = true;
                        continue;
                    }
                    if(fetchItem.Name == @"ENVELOPE")
                    {
                        WriteFetchResponse(response, ref isFirst, String.Empty);
                        Imap4FetchEnvelope.Build(messageSource, response);
                        continue;
                    }
                    if(fetchItem.Name == @"BODYSTRUCTURE")
                    {
                        WriteFetchResponse(response, ref isFirst, String.Empty);
                        Imap4FetchBodyStructure.Build(messageSource, response);
                        continue;
                    }
                    if(fetchItem.Name == @"INTERNALDATE")
                    {
                        // INTERNALDATE is the message item's Date, not a header value, formatted
                        // by DateTimeToImapTime and quoted.
                        WriteFetchResponse(response, ref isFirst, "INTERNALDATE \"" + ImapUtils.DateTimeToImapTime(messageItem.Date) + "\"");
                        continue;
                    }
                }

                bool seenChanged = false;
                //  a mailbox opened with EXAMINE is read-only: reading a text leaves \Seen unset
                if(hasMessageText && !connection.ReadOnlyAccess)
                {
                    // seenChanged is true only when \Seen is newly set: an unread message fetched
                    // with BODY[] gets an unsolicited FLAGS item, an already-read one does not.
                    // The flags are written back through UpdateMessages in both cases.
                    seenChanged = (messageItem.Flags & MailMessageFlags.Seen) == 0;

                    messageItem.Flags = messageItem.Flags | MailMessageFlags.Seen;
                    Imap4MessageList singleMessage = new Imap4MessageList();
                    singleMessage.Add(messageItem);
                    OnUpdateMessages(new Imap4MessagesEventArgs(connection, connection.CurrentMailBox, singleMessage));
                }

                // FLAGS is emitted when requested or when this fetch changed it, and UID follows
                // it. For example, 'UID FETCH 42 (FLAGS)' on the third message yields '* 3 FETCH
                // (FLAGS (<flags>) UID 42)'.
                if(hasMessageFlags || seenChanged)
                {
                    WriteFetchResponse(response, ref isFirst, "FLAGS (" + ImapUtils.GetStrByImapMessageFlags(messageItem.Flags) + ")");
                }
                if(hasMessageUid)
                {
                    WriteFetchResponse(response, ref isFirst, "UID " + messageItem.UID.ToString());
                }

                // isFirst is forced true so the closing parenthesis follows the last item without
                // a space.
                isFirst = true;
                WriteFetchResponse(response, ref isFirst, ")\r\n");

                // The whole response is buffered and rewound so connection.WriteData sends it from
                // the beginning.
                response.Seek(0, System.IO.SeekOrigin.Begin);
                connection.WriteData(response);
            }
        }

        /// <summary>
        /// Builds the space-separated attribute list for LIST lines from two parallel arrays of
        /// names and flag values. Each flag present in attrs adds its name, so Noselect together
        /// with Marked gives '\Noselect \Marked'. The None entry has an empty name.
        /// </summary>
        private string GetMailBoxAttrsStr(Imap4MailBoxAttributes attrs)
        {
            string[] attrStr = { "", @"\Noinferiors", @"\Noselect", @"\Marked", @"\Unmarked" };
            Imap4MailBoxAttributes[] attrValues = { 
                                                      Imap4MailBoxAttributes.None, 
                                                      Imap4MailBoxAttributes.Noinferiors,
                                                      Imap4MailBoxAttributes.Noselect,
                                                      Imap4MailBoxAttributes.Marked,
                                                      Imap4MailBoxAttributes.Unmarked
                                                  };
            StringBuilder valuesStr = new StringBuilder();
            for(int i = 0; i < attrStr.Length; i++)
            {
                if((attrs & attrValues[i]) != 0)
                {
                    if(valuesStr.Length > 0)
                    {
                        valuesStr.Append(' ');
                    }

                    valuesStr.Append(attrStr[i]);
                }
            }

            return valuesStr.ToString();
        }

        /// <summary>
        /// Produces a LIST or LSUB line echoing the command name. With separator '/' this gives,
        /// for example, '* LIST (\Noselect) "/" "Work"'.
        /// </summary>
        private string GetMailBoxResponse(Imap4CommandParams parameters, Imap4MailBoxAttributes attrs, string mailBox)
        {
            return "* " + parameters.Command +
                   " (" + GetMailBoxAttrsStr(attrs) + ") " +
                   "\"" + MailBoxSeparator + "\" " +
                   "\"" + mailBox + "\"";
        }

        /// <summary>
        /// Copies the stored mailbox into an info object and lets DoUpdateMessages assign UIDs and
        /// count messages, which may advance UIDNext. The result is copied back and the mailbox is
        /// saved through UpdateMailBox; a rejected save ends the command with NO.
        /// </summary>
        private Imap4MailBoxInfo GetActualMailBoxInfo(Imap4CommandConnection connection, Imap4CommandParams parameters, Imap4MailBoxItem mailBox, Imap4MessageList messages)
        {
            Imap4MailBoxInfo info = new Imap4MailBoxInfo();
            AssignMailBoxInfo(mailBox, info);

            DoUpdateMessages(connection, parameters, mailBox.Name, messages, info);
            AssignMailBoxByInfo(info, mailBox);

            Imap4UpdateMailBoxEventArgs execArgs = new Imap4UpdateMailBoxEventArgs(connection, mailBox);
            OnUpdateMailBox(execArgs);
            if(!execArgs.Success)
            {
                //  access denied
                RaiseImapNoResponse(parameters, "Access denied");
            }

            return info;
        }

        private string CollectStatusResponse(Imap4MailBoxInfo mailBoxInfo, string[] statusNames)
        {
            // Collects the requested items in request order, each followed by a space that is
            // trimmed at the end; unknown names are dropped. For example, MESSAGES and UNSEEN on
            // INBOX with 5 messages, 2 unseen, give 'STATUS "INBOX" (MESSAGES 5 UNSEEN 2)'.
            string values = "";
            foreach(string curName in statusNames)
            {
                string name = curName.ToUpper(CultureInfo.InvariantCulture);
                if(name == "MESSAGES")
                {
                    values += String.Format("MESSAGES {0} ", mailBoxInfo.ExistsMessages);
                    continue;
                }
                if(name == "RECENT")
                {
                    values += String.Format("RECENT {0} ", mailBoxInfo.RecentMessages);
                    continue;
                }
                if(name == "UIDNEXT")
                {
                    values += String.Format("UIDNEXT {0} ", mailBoxInfo.UIDNext);
                    continue;
                }
                if(name == "UIDVALIDITY")
                {
                    values += String.Format("UIDVALIDITY {0} ", mailBoxInfo.UIDValidity);
                    continue;
                }
                if(name == "UNSEEN")
                {
                    values += String.Format("UNSEEN {0} ", mailBoxInfo.UnseenMessages);
                    continue;
                }
            }
            values = values.Trim();

            return String.Format("STATUS \"{0}\" ({1})", mailBoxInfo.Name, values);
        }

        private void CollectMailBoxesResponse(Imap4CommandConnection connection, Imap4CommandParams parameters, Imap4MailBoxList mailBoxes, string referenceName, string criteria, bool includeAll, DataStringCollection list)
        {
            list.Clear();

            // The reference and the pattern are concatenated and turned into an anchored,
            // case-insensitive regex: '*' matches anything and '%' anything up to the separator.
            // Reference 'Work/' with '%' and separator '/' gives '^Work/[^/]*$', which matches
            // 'Work/pending' but not 'Work/income/invoices'.
            string searchPath = referenceName + criteria;
            string criteriaRegex = "^";
            foreach(char chCur in searchPath)
            {
                switch(chCur)
                {
                    case '*':
                        criteriaRegex += ".*";
                        break;

                    case '%':
                        criteriaRegex += "[^" + MailBoxSeparator + "]*";
                        break;

                    // These characters are escaped by hand with a backslash so they match
                    // literally.
                    case '$':
                    case '(':
                    case ')':
                    case '-':
                    case '+':
                    case '.':
                        criteriaRegex += "\\" + chCur;
                        break;

                    default:
                        //  only * and % are wildcards; every other character matches itself
                        criteriaRegex += Regex.Escape(chCur.ToString());
                        break;
                }
            }
            criteriaRegex += "$";

            Regex regexCriteria = new Regex(criteriaRegex, RegexOptions.Compiled | RegexOptions.IgnoreCase);
            foreach(Imap4MailBoxItem mailBoxItem in mailBoxes)
            {
                // LSUB skips unsubscribed mailboxes before pattern matching.
                if(!includeAll && !mailBoxItem.IsSubscribed)
                {
                    continue;
                }
                if(!regexCriteria.IsMatch(mailBoxItem.Name))
                {
                    continue;
                }

                list.Add(GetMailBoxResponse(parameters, mailBoxItem.Attributes, mailBoxItem.Name));
            }
        }

        /// <summary>
        /// AssignMailBoxInfo and AssignMailBoxByInfo copy the same five fields in opposite
        /// directions. A field added to one must be added to the other, or GetActualMailBoxInfo
        /// drops it on the way back.
        /// </summary>
        private void AssignMailBoxInfo(Imap4MailBoxItem mailBox, Imap4MailBoxInfo info)
        {
            info.Name = mailBox.Name;
            info.Flags = mailBox.Flags;
            info.ChangeableFlags = mailBox.ChangeableFlags;
            info.UIDNext = mailBox.UIDNext;
            info.UIDValidity = mailBox.UIDValidity;
        }

        private void AssignMailBoxByInfo(Imap4MailBoxInfo info, Imap4MailBoxItem mailBox)
        {
            mailBox.Name = info.Name;
            mailBox.Flags = info.Flags;
            mailBox.ChangeableFlags = info.ChangeableFlags;
            mailBox.UIDNext = info.UIDNext;
            mailBox.UIDValidity = info.UIDValidity;
        }

        /// <summary>
        /// Recounts the mailbox from its message list. A negative UID marks a message not seen
        /// before; it gets the next UID and the \Recent flag, and every other message loses
        /// \Recent. With UIDNext 10 and two new messages, they get UIDs 10 and 11 and UIDNext ends
        /// at 12.
        /// </summary>
        private void DoUpdateMessages(Imap4CommandConnection connection, Imap4CommandParams parameters, string mailBox, Imap4MessageList messages, Imap4MailBoxInfo info)
        {
            info.ExistsMessages = messages.Count;
            info.RecentMessages = 0;
            info.UnseenMessages = 0;
            info.FirstUnseen = 0;

            int msgID = 0;
            foreach(Imap4MessageItem message in messages)
            {
                if(message.UID < 0)
                {
                    message.UID = info.UIDNext;
                    info.UIDNext++;
                    message.Flags = message.Flags | MailMessageFlags.Recent;
                }
                else
                {
                    message.Flags = message.Flags & ~MailMessageFlags.Recent;
                }

                // FirstUnseen is a 1-based position: if the first unread message is third in the
                // list it becomes 3, and 0 means no message is unread.
                if(0 == (message.Flags & MailMessageFlags.Seen))
                {
                    info.UnseenMessages++;
                    if(info.FirstUnseen == 0)
                    {
                        info.FirstUnseen = msgID + 1;
                    }
                }
                if((MailMessageFlags.Recent & message.Flags) > 0)
                {
                    info.RecentMessages++;
                }
                msgID++;
            }

            // All messages are written back at once, so the host can persist the new UIDs and the
            // changed \Recent flags.
            OnUpdateMessages(new Imap4MessagesEventArgs(connection, mailBox, messages));
        }

        /// <summary>
        /// Writes the untagged SELECT/EXAMINE lines in a fixed order. The UNSEEN line is left out
        /// when every message has \Seen.
        /// </summary>
        private void CollectMailBoxInfoResponse(Imap4MailBoxInfo info, DataStringCollection list)
        {
            list.Add(String.Format("* FLAGS ({0})", ImapUtils.GetStrByImapMessageFlags(info.Flags)));
            list.Add(String.Format("* {0} EXISTS", info.ExistsMessages));
            list.Add(String.Format("* {0} RECENT", info.RecentMessages));
            if(info.FirstUnseen > 0)
            {
                list.Add(String.Format("* OK [UNSEEN {0}] first unseen", info.FirstUnseen));
            }
            list.Add(String.Format("* OK [UIDVALIDITY {0}] UIDs valid", info.UIDValidity));
            list.Add(String.Format("* OK [PERMANENTFLAGS ({0})] .", ImapUtils.GetStrByImapMessageFlags(info.ChangeableFlags)));
        }

        private void InternalExpunge(Imap4CommandConnection connection, Imap4CommandParams parameters, bool isClose)
        {
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] { Imap4ConnectionState.Selected });

            // CLOSE and EXPUNGE on a mailbox opened with EXAMINE are refused before anything is
            // deleted.
            if(connection.ReadOnlyAccess)
            {
                RaiseImapNoResponse(parameters, "Mailbox is read-only");
            }

            Imap4GetMailBoxesEventArgs mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), connection.CurrentMailBox);
            OnGetMailBoxes(mailBoxesArgs);
            // If the selected mailbox no longer resolves to exactly one entry, the command
            // completes with OK and nothing is removed.
            if(mailBoxesArgs.MailBoxes.Count != 1)
            {
                SendTaggedResponse(connection, parameters, "{0} {1} completed", new object[] { OkResponse, parameters.Command });
                return;
            }

            Imap4MessagesEventArgs messagesArgs = new Imap4MessagesEventArgs(connection, connection.CurrentMailBox, new Imap4MessageList());
            OnGetMessages(messagesArgs);
            if(!messagesArgs.Success)
            {
                RaiseImapNoResponse(parameters, "Access denied");
            }

            // Only messages flagged \Deleted are removed, each through its own DeleteMessage
            // event.
            Imap4MessageList removedMessages = messagesArgs.Messages.SelectByFlag(MailMessageFlags.Deleted);
            //  each EXPUNGE reply numbers the message as it stands after the ones reported before it
            int expunged = 0;
            foreach(Imap4MessageItem messageItem in removedMessages)
            {
                Imap4MessageEventArgs deleteArgs = new Imap4MessageEventArgs(connection, connection.CurrentMailBox, messageItem);
                OnDeleteMessage(deleteArgs);

                if(!isClose && deleteArgs.Success)
                {
                    // With messages 2, 5 and 7 deleted, the replies are '* 2 EXPUNGE', '* 4
                    // EXPUNGE' and '* 5 EXPUNGE'. The counter advances only when a reply is sent,
                    // so a rejected delete keeps its message and its number.
                    SendResponse(connection, parameters.Command, "* {0} EXPUNGE", new object[] { messageItem.ID - expunged++ });
                }
            }

            if(isClose)
            {
                // ChangeState also clears the current mailbox name.
                ChangeState(connection, Imap4ConnectionState.Authenticated);
            }

            SendTaggedResponse(connection, parameters, "{0} {1} completed", new object[] { OkResponse, parameters.Command });
        }

        private void InternalSubscribe(Imap4CommandConnection connection, Imap4CommandParams parameters, bool isSubscribe)
        {
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] {
                                 Imap4ConnectionState.Authenticated,
                                 Imap4ConnectionState.Selected });

            string[] words = StringUtils.ExtractQuotedWords(parameters.Parameters);
            if((words.Length != 1) || StringUtils.IsEmpty(words[0]))
            {
                RaiseParseError(parameters);
            }

            Imap4GetMailBoxesEventArgs mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), words[0]);
            OnGetMailBoxes(mailBoxesArgs);
            if(mailBoxesArgs.MailBoxes.Count != 1)
            {
                //  mailbox does not exist - access denied
                RaiseImapNoResponse(parameters, "Access denied");
            }

            // The flag is set on the object returned by GetMailBoxes and takes effect only if
            // UpdateMailBox accepts it.
            mailBoxesArgs.MailBoxes[0].IsSubscribed = isSubscribe;
            Imap4UpdateMailBoxEventArgs updateArgs = new Imap4UpdateMailBoxEventArgs(connection, mailBoxesArgs.MailBoxes[0]);
            OnUpdateMailBox(updateArgs);
            if(!updateArgs.Success)
            {
                //  opereation has been rejected
                //  send negative response
                RaiseImapNoResponse(parameters, "Access denied");
            }

            //  otherwise it is successful
            SendTaggedResponse(connection, parameters, "{0} {1} completed", new object[] { OkResponse, parameters.Command });
        }

        private void InternalHandleList(Imap4CommandConnection connection, Imap4CommandParams parameters, bool includeAll)
        {
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] {
                                 Imap4ConnectionState.Authenticated,
                                 Imap4ConnectionState.Selected });

            // LIST and LSUB need exactly two words, a reference and a pattern; either may be an
            // empty quoted "".
            string[] words = StringUtils.ExtractQuotedWords(parameters.Parameters);
            if(words.Length != 2)
            {
                //  invalid LIST parameters
                RaiseParseError(parameters);
            }

            DataStringCollection list = new DataStringCollection(DefaultCharSet);
            // An empty pattern asks only for the hierarchy delimiter. The reply is one line with
            // \Noselect and an empty name, and the host is not consulted.
            if(StringUtils.IsEmpty(words[1]))
            {
                list.Add(GetMailBoxResponse(parameters, Imap4MailBoxAttributes.Noselect, String.Empty));
            }
            else
            {
                // Here GetMailBoxes gets no name filter, so the host returns all mailboxes and the
                // pattern match happens locally.
                Imap4GetMailBoxesEventArgs execArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList());
                OnGetMailBoxes(execArgs);
                CollectMailBoxesResponse(connection, parameters, execArgs.MailBoxes, words[0], words[1], includeAll, list);
            }

            // The collected untagged lines and the tagged completion line, e.g. 'A01 OK LIST
            // completed', are passed together to SendMultipleData.
            SendMultipleData(connection, list, string.Format("{0} {1} {2} completed", parameters.Tag, OkResponse, parameters.Command));
        }

        private void InternalSelectMailBox(Imap4CommandConnection connection, Imap4CommandParams parameters, bool readOnly)
        {
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] {
                                 Imap4ConnectionState.Authenticated,
                                 Imap4ConnectionState.Selected });

            string[] words = StringUtils.ExtractQuotedWords(parameters.Parameters);
            if(words.Length != 1 || StringUtils.IsEmpty(words[0]))
            {
                RaiseParseError(parameters);
            }

            Imap4GetMailBoxesEventArgs mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), words[0]);
            OnGetMailBoxes(mailBoxesArgs);
            if(mailBoxesArgs.MailBoxes.Count != 1)
            {
                //  mailbox does not exist
                RaiseImapNoResponse(parameters, "Mailbox does not exist");
            }
            Imap4MessagesEventArgs messagesArgs = new Imap4MessagesEventArgs(connection, words[0], new Imap4MessageList());
            OnGetMessages(messagesArgs);
            if(!messagesArgs.Success)
            {
                //  permission denied -- may be secured mailbox
                RaiseImapNoResponse(parameters, "Access denied");
            }

            // Counters are computed and the mailbox saved before the state change, so a failure
            // here leaves the previous selection and state unchanged.
            Imap4MailBoxInfo mailBoxInfo = GetActualMailBoxInfo(connection, parameters, mailBoxesArgs.MailBoxes[0], messagesArgs.Messages);
            DataStringCollection list = new DataStringCollection(DefaultCharSet);
            CollectMailBoxInfoResponse(mailBoxInfo, list);

            // ChangeState must come before currentMailBox is set, because switching from
            // Authenticated to Selected clears currentMailBox and would erase the new name.
            // Re-selecting while already Selected causes no state change, so the old name is
            // simply overwritten.
            ChangeState(connection, Imap4ConnectionState.Selected);
            connection.readOnlyAccess = readOnly;
            connection.currentMailBox = words[0];
            // The tagged line carries READ-ONLY for EXAMINE and READ-WRITE for SELECT, e.g. 'A02
            // OK [READ-WRITE] SELECT completed'.
            SendMultipleData(connection, list, string.Format("{0} {1} [{2}] {3} completed", parameters.Tag, OkResponse, readOnly ? "READ-ONLY" : "READ-WRITE", parameters.Command));
        }

        private void InternalHandleSearch(Imap4CommandConnection connection, Imap4CommandParams parameters, bool useUid)
        {
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] {
                                 Imap4ConnectionState.Selected });

            // SEARCH works only on the selected mailbox and reports any lookup failure as 'NO
            // SEARCH error'.
            Imap4GetMailBoxesEventArgs mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), connection.CurrentMailBox);
            OnGetMailBoxes(mailBoxesArgs);
            if(mailBoxesArgs.MailBoxes.Count != 1)
            {
                RaiseImapNoResponse(parameters, "SEARCH error");
            }

            Imap4MessagesEventArgs messagesArgs = new Imap4MessagesEventArgs(connection, connection.CurrentMailBox, new Imap4MessageList());
            OnGetMessages(messagesArgs);
            if(!messagesArgs.Success)
            {
                RaiseImapNoResponse(parameters, "SEARCH error");
            }

            string searchResult = "";
            // Sequence numbers are 1-based positions in the message list. They advance for every
            // message, including those skipped for having no UID, so later numbers stay aligned
            // with the list.
            int msgID = 1;
            foreach(Imap4MessageItem message in messagesArgs.Messages)
            {
                if(message.UID > -1)
                {
                    // Each candidate's source is loaded before matching. A message whose source
                    // cannot be loaded is neither matched nor reported.
                    Imap4GetMessageSourceEventArgs sourceArgs = new Imap4GetMessageSourceEventArgs(connection, connection.CurrentMailBox, message.Name, new DataStringCollection(DefaultCharSet));
                    OnGetMessageSource(sourceArgs);
                    if(sourceArgs.Success)
                    {
                        Imap4SearchMessageEventArgs searchArgs = new Imap4SearchMessageEventArgs(connection, parameters.Parameters, message, sourceArgs.MessageSource);
                        OnSearchMessage(searchArgs);
                        // A host SearchMessage handler that sets Handled supplies its own Matches;
                        // otherwise the built-in matcher in CheckSearchCriteria decides.
                        if(!searchArgs.Handled)
                        {
                            CheckSearchCriteria(searchArgs);
                        }

                        if(searchArgs.Matches)
                        {
                            if(useUid)
                            {
                                searchResult += " " + message.UID.ToString();
                            }
                            else
                            {
                                searchResult += " " + msgID.ToString();
                            }
                        }
                    }
                }
                msgID++;
            }

            // Each match is appended with a leading space and the result is trimmed. Matches at 1
            // and 3 give '* SEARCH 1 3', and no matches give '* SEARCH'.
            SendTaggedResponse(connection, "*", parameters.Command, "SEARCH " + searchResult.Trim());
            SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " SEARCH completed");
        }

        private void InternalHandleCOPY(Imap4CommandConnection connection, Imap4CommandParams parameters, bool useUid)
        {
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] {
                                 Imap4ConnectionState.Selected });

            // COPY takes a message set and a target mailbox name. Parse failures use COPY's own
            // BAD text rather than RaiseParseError.
            string[] words = StringUtils.ExtractQuotedWords(parameters.Parameters);
            if((words.Length != 2) || StringUtils.IsEmpty(words[0]) || StringUtils.IsEmpty(words[1]))
            {
                //  there is error within specified commands
                RaiseImapError(parameters, "COPY parse error");
            }

            Imap4GetMailBoxesEventArgs mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), connection.CurrentMailBox);
            OnGetMailBoxes(mailBoxesArgs);
            if(mailBoxesArgs.MailBoxes.Count != 1)
            {
                RaiseImapNoResponse(parameters, "Mailbox does not exist");
            }
            mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), words[1]);
            OnGetMailBoxes(mailBoxesArgs);
            // A missing target returns [TRYCREATE], so the client can create the mailbox and
            // retry.
            if(mailBoxesArgs.MailBoxes.Count != 1)
            {
                RaiseImapNoResponse(parameters, "[TRYCREATE] Mailbox does not exist");
            }

            Imap4MessagesEventArgs messagesArgs = new Imap4MessagesEventArgs(connection, connection.CurrentMailBox, new Imap4MessageList());
            OnGetMessages(messagesArgs);
            if(!messagesArgs.Success)
            {
                RaiseImapNoResponse(parameters, "COPY error");
            }
            // SelectMessages receives useUid to decide whether the set names UIDs or sequence
            // numbers.
            Imap4MessageList copiedMessages = messagesArgs.Messages.SelectMessages(words[0], useUid);
            foreach(Imap4MessageItem message in copiedMessages)
            {
                Imap4GetMessageSourceEventArgs sourceArgs = new Imap4GetMessageSourceEventArgs(connection, connection.CurrentMailBox, message.Name, new DataStringCollection(DefaultCharSet));
                OnGetMessageSource(sourceArgs);
                // Messages whose source cannot be loaded are skipped without an error.
                if(sourceArgs.Success)
                {
                    // Each copy is an AppendMessage to the target with the original flags and
                    // date. The first rejected append ends the command with NO; messages appended
                    // before it remain in the target.
                    Imap4AppendMessageEventArgs appendArgs = new Imap4AppendMessageEventArgs(connection, words[1], message.Flags, message.Date, sourceArgs.MessageSource);
                    OnAppendMessage(appendArgs);
                    if(!appendArgs.Success)
                    {
                        RaiseImapNoResponse(parameters, "COPY error");
                    }
                }
            }

            SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " COPY completed");
        }

        private void InternalHandleSTORE(Imap4CommandConnection connection, Imap4CommandParams parameters, bool useUid)
        {
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] { Imap4ConnectionState.Selected });

            if(connection.ReadOnlyAccess)
            {
                RaiseImapNoResponse(parameters, "Mailbox is read-only");
            }

            // Expects the set, the item name and the flag list, e.g. 'STORE 2 +FLAGS.SILENT
            // (\Deleted)'. Each of the three must be non-empty.
            string[] words = StringUtils.ExtractQuotedWords(parameters.Parameters, ' ', new char[] { '\"', '(' }, new char[] { '\"', ')' }, false);
            if((words.Length != 3) || StringUtils.IsEmpty(words[0]) || StringUtils.IsEmpty(words[1]) || StringUtils.IsEmpty(words[2]))
            {
                //  there is error within specified commands
                RaiseImapError(parameters, "STORE parse error");
            }

            SetFlagsMethod method = SetFlagsMethod.Replace;
            // The first character of the item name picks the mode: '+' adds, '-' removes and
            // anything else replaces. '.SILENT' anywhere in the name, in any case, suppresses the
            // FETCH replies.
            if(words[1][0] == '+')
            {
                method = SetFlagsMethod.Add;
            }
            else if(words[1][0] == '-')
            {
                method = SetFlagsMethod.Remove;
            }
            bool silentMode = words[1].ToUpper(CultureInfo.InvariantCulture).IndexOf(".SILENT") > -1;
            // Flag names are upper-cased before conversion, so '\seen' and '\SEEN' give the same
            // flag.
            MailMessageFlags flags = ImapUtils.GetImapMessageFlagsByStr(words[2].ToUpper(CultureInfo.InvariantCulture));

            Imap4GetMailBoxesEventArgs mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), connection.CurrentMailBox);
            OnGetMailBoxes(mailBoxesArgs);
            if(mailBoxesArgs.MailBoxes.Count != 1)
            {
                RaiseImapNoResponse(parameters, "STORE error");
            }

            Imap4MessagesEventArgs messagesArgs = new Imap4MessagesEventArgs(connection, connection.CurrentMailBox, new Imap4MessageList());
            OnGetMessages(messagesArgs);
            if(!messagesArgs.Success)
            {
                RaiseImapNoResponse(parameters, "STORE error");
            }
            Imap4MessageList flaggedMessages = messagesArgs.Messages.SelectMessages(words[0], useUid);
            foreach(Imap4MessageItem message in flaggedMessages)
            {
                if(method == SetFlagsMethod.Add)
                {
                    // A message with \Seen given '+FLAGS (\Deleted)' ends with both flags. '-FLAGS
                    // (\Seen)' clears only \Seen, and 'FLAGS (\Deleted)' leaves only \Deleted.
                    message.Flags = message.Flags | flags;
                }
                else if(method == SetFlagsMethod.Remove)
                {
                    message.Flags = message.Flags & ~flags;
                }
                else
                {
                    message.Flags = flags;
                }
                // Each message is saved on its own through UpdateMessages, and only a successful
                // save produces an untagged reply. For UID STORE the reply has the form '* 2 FETCH
                // (FLAGS (<flags>) UID 17)'.
                Imap4MessageList singleMessage = new Imap4MessageList();
                singleMessage.Add(message);
                Imap4MessagesEventArgs updateArgs = new Imap4MessagesEventArgs(connection, connection.CurrentMailBox, singleMessage);
                OnUpdateMessages(updateArgs);
                if(!silentMode && updateArgs.Success)
                {
                    SendResponse(connection, parameters.Command, "* {0} FETCH (FLAGS ({1}){2})", new object[] { message.ID, ImapUtils.GetStrByImapMessageFlags(message.Flags), useUid ? " UID " + message.UID : String.Empty });
                }
            }

            SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " STORE completed");
        }

        private void InternalHandleFETCH(Imap4CommandConnection connection, Imap4CommandParams parameters, bool useUid)
        {
            CheckTlsMode(connection, parameters);
            CheckConnectionState(connection, parameters, new Imap4ConnectionState[] {
                                 Imap4ConnectionState.Selected });

            // Expects a message set and an item list; a parenthesised list stays one word for
            // Imap4FetchList.Parse.
            string[] words = StringUtils.ExtractQuotedWords(parameters.Parameters, ' ', new char[] { '\"', '(' }, new char[] { '\"', ')' }, false);
            if((words.Length != 2) || StringUtils.IsEmpty(words[0]) || StringUtils.IsEmpty(words[1]))
            {
                //  there is error within specified commands
                RaiseImapError(parameters, "FETCH parse error");
            }

            Imap4GetMailBoxesEventArgs mailBoxesArgs = new Imap4GetMailBoxesEventArgs(connection, new Imap4MailBoxList(), connection.CurrentMailBox);
            OnGetMailBoxes(mailBoxesArgs);
            if(mailBoxesArgs.MailBoxes.Count != 1)
            {
                RaiseImapNoResponse(parameters, "FETCH error");
            }
            Imap4MessagesEventArgs messagesArgs = new Imap4MessagesEventArgs(connection, connection.CurrentMailBox, new Imap4MessageList());
            OnGetMessages(messagesArgs);
            if(!messagesArgs.Success)
            {
                RaiseImapNoResponse(parameters, "FETCH error");
            }
            // Fetch items are parsed once and reused for every selected message.
            Imap4MessageList fetchedMessages = messagesArgs.Messages.SelectMessages(words[0], useUid);
            Imap4FetchList fetchItems = new Imap4FetchList();
            fetchItems.Parse(words[1]);
            foreach(Imap4MessageItem message in fetchedMessages)
            {
                Imap4GetMessageSourceEventArgs sourceArgs = new Imap4GetMessageSourceEventArgs(connection, connection.CurrentMailBox, message.Name, new DataStringCollection(DefaultCharSet));
                OnGetMessageSource(sourceArgs);
                if(sourceArgs.Success)
                {
                    // Only the header is loaded, to learn the message charset, which is then set
                    // on the source that FetchMessage builds from. The MailMessage is disposed
                    // immediately.
                    using(MailMessage msg = new MailMessage())
                    {
                        msg.LoadHeader(sourceArgs.MessageSource);
                        sourceArgs.MessageSource.CharSet = msg.CharSet;
                    }
                    FetchMessage(connection, parameters, fetchItems, message, sourceArgs.MessageSource, useUid);
                }
            }

            SendTaggedResponse(connection, parameters, Imap4Server.OkResponse + " FETCH completed");
        }

        // helper functions

        private void GetCapabilities(Imap4CommandConnection connection, StringCollectionEx list)
        {
            // Reply order: IMAP4REV1, then the AUTH= mechanisms allowed by UseAuth and SaslFlags,
            // then STARTTLS while TLS is configured but not yet active, then the configured extra
            // capabilities.
            list.Add("IMAP4REV1");

            if(UseAuth == Imap4AuthMode.UseSASL || UseAuth == Imap4AuthMode.UseBoth)
            {
                if((SaslFlags & ServerSaslFlags.UseCramMD5) > 0)
                {
                    list.Add("AUTH=CRAM-MD5");
                }
                if((SaslFlags & ServerSaslFlags.UseNTLM) > 0)
                {
                    list.Add("AUTH=NTLM");
                }
            }
            if(UseTls != ServerTlsMode.None && !connection.IsTls)
            {
                list.Add("STARTTLS");
            }
            if(Capabilities != null)
            {
                foreach(string cap in Capabilities)
                {
                    list.Add(cap);
                }
            }
        }

        /// <summary>
        /// Decodes one base64 SASL reply; '*' or invalid base64 aborts with BAD. The
        /// Imap4ServerError thrown by RaiseAuthAbort is not an EncoderError, so the catch lets it
        /// pass.
        /// </summary>
        private string GetAuthData(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            string authData = String.Empty;
            try
            {
                if(StringUtils.IsNotEmpty(parameters.Parameters) && parameters.Parameters.Trim() == "*")
                {
                    RaiseAuthAbort(parameters);
                }
                authData = Encoder.Decode(parameters.Parameters, EncodeMethod.Base64);
            }
            catch(EncoderError)
            {
                RaiseAuthAbort(parameters);
            }

            return authData;
        }

        private void CheckTlsMode(Imap4CommandConnection connection, Imap4CommandParams parameters)
        {
            // Only the ExplicitRequire mode blocks commands on a plain connection; other modes let
            // them through.
            if(UseTls == ServerTlsMode.ExplicitRequire && !connection.IsTls)
            {
                RaiseImapError(parameters, "Must issue a STARTTLS command first");
            }
        }

        private void CheckConnectionState(Imap4CommandConnection connection, Imap4CommandParams parameters, Imap4ConnectionState[] checkStates)
        {
            // Any state not listed in checkStates gives 'BAD Bad state for <command>'.
            if(!ImapUtils.IsInState(connection.ConnectionState, checkStates))
            {
                //  check state failed
                RaiseBadStateError(parameters);
            }
        }

        private void CheckAuthorized(Imap4CommandConnection connection, Imap4CommandParams parameters, bool isAuthorized)
        {
            // A Guard, when set, receives the user, the verdict so far, the peer address and the
            // port, and its return value replaces the verdict in either direction.
            if(Guard != null)
            {
                isAuthorized = Guard.Login(connection.userName, isAuthorized, connection.PeerIP, Port);
            }
            if(!isAuthorized)
            {
                // A failed check resets the connection parameters before the NO '<command> failed'
                // is thrown.
                connection.InitParams();
                RaiseImapNoResponse(parameters, parameters.Command + " failed");
            }
        }

        private void CheckSearchCriteria(Imap4SearchMessageEventArgs searchArgs)
        {
            // Built-in fallback matcher that considers only the first search key and its first
            // argument. 'SUBJECT report' matches any message whose Subject header contains
            // 'report' in any case.
            string[] words = StringUtils.ExtractQuotedWords(searchArgs.Criteria);

            if(words.Length == 0)
            {
                //  some strange situation happens, let's search by all
                searchArgs.Matches = true;
                // An empty criteria string matches every message.
                return;
            }

            string searchKey = words[0].ToUpper(CultureInfo.InvariantCulture);
            if(searchKey == "ALL")
            {
                searchArgs.Matches = true;
                return;
            }

            if(searchKey == "FROM" || searchKey == "TO" || searchKey == "SUBJECT")
            {
                // Without an argument, or for any other key, Matches is left as the event
                // arguments hold it.
                if(words.Length > 1)
                {
                    HeaderFieldList headerFields = new HeaderFieldList();
                    HeaderFieldList.GetHeaderFieldList(0, searchArgs.MessageSource, headerFields);

                    string hdrValue = HeaderFieldList.GetHeaderFieldValue(searchArgs.MessageSource, headerFields, searchKey);
                    hdrValue = hdrValue.ToUpper(CultureInfo.InvariantCulture);
                    searchArgs.Matches = hdrValue.IndexOf(words[1].ToUpper(CultureInfo.InvariantCulture)) > -1;
                }
            }
        }

        /// <summary>
        /// The Authenticate handler runs first. If it sets Handled, its IsAuthorized value decides;
        /// otherwise the password is checked against execArgs.Account, which the handler may have
        /// replaced. With no account, IsAuthorized as left in the arguments is returned.
        /// </summary>
        private bool DoLoginAuthenticate(Imap4CommandConnection connection, MailUserAccountItem account, string userName, string password)
        {
            Imap4AuthenticateEventArgs execArgs = new Imap4AuthenticateEventArgs(connection, account, userName);
            OnAuthenticate(execArgs);
            if(!execArgs.Handled && execArgs.Account != null)
            {
                return execArgs.Account.Authenticate(password);
            }

            return execArgs.IsAuthorized;
        }

        private bool DoCramMD5Authenticate(Imap4CommandConnection connection, MailUserAccountItem account, string userName, string key, string hash)
        {
            Imap4AuthenticateEventArgs execArgs = new Imap4AuthenticateEventArgs(connection, account, userName);
            OnAuthenticate(execArgs);
            if(!execArgs.Handled && execArgs.Account != null)
            {
                // The digest computed from the challenge key and the stored password must equal
                // the client's digest string exactly.
                return (CryptHash.HMAC_MD5(key, execArgs.Account.Password) == hash);
            }

            return execArgs.IsAuthorized;
        }

        private bool DoNtlmAuthenticate(Imap4CommandConnection connection, MailUserAccountItem account, string userName)
        {
            Imap4AuthenticateEventArgs execArgs = new Imap4AuthenticateEventArgs(connection, account, userName);
            OnAuthenticate(execArgs);
            // Unless a handler sets Handled, any Windows identity that completed the NTLM
            // handshake counts as authorized, whether or not an account was found. CheckAuthorized
            // still applies the Guard afterwards.
            if(!execArgs.Handled)
            {
                //  authorized anyway
                return true;
            }

            return execArgs.IsAuthorized;
        }

        private string GetHostName()
        {
            // An empty HostName means the DNS host name is used.
            if(StringUtils.IsEmpty(HostName))
            {
                return System.Net.Dns.GetHostName();
            }

            return HostName;
        }

        private void ChangeState(Imap4CommandConnection connection, Imap4ConnectionState newState)
        {
            // Only a real transition clears the current mailbox and raises StateChanged. Selected
            // to Selected changes nothing, which InternalSelectMailBox relies on when
            // re-selecting.
            if(connection.ConnectionState != newState)
            {
                connection.connectionState = newState;
                connection.currentMailBox = String.Empty;
                OnStateChanged(new Imap4ConnectionEventArgs(connection));
            }
        }

        /// <summary>
        /// An empty tag falls back to '*'. For example, tag 'A1' with 'OK NOOP completed' gives 'A1
        /// OK NOOP completed'.
        /// </summary>
        private string GetTaggedResponse(Imap4CommandParams parameters, string response)
        {
            string tag = parameters.Tag;
            if(StringUtils.IsEmpty(tag))
            {
                tag = "*";
            }

            return tag + " " + response;
        }

        // error handling

        private void RaiseImapError(Imap4CommandParams parameters, string message)
        {
            // The thrown error carries the full line '<tag> BAD <message>' with code -1, and
            // RaiseImapNoResponse builds the NO variant the same way. Neither helper returns,
            // which every handler relies on to stop after a failed check.
            throw new Imap4ServerError(parameters.Tag, parameters.Command, parameters.Tag + " " + BadResponse + " " + message, -1);
        }

        private void RaiseImapNoResponse(Imap4CommandParams parameters, string message)
        {
            throw new Imap4ServerError(parameters.Tag, parameters.Command, parameters.Tag + " " + NoResponse + " " + message, -1);
        }

        private void RaiseBadStateError(Imap4CommandParams parameters)
        {
            RaiseImapError(parameters, "Bad state for " + parameters.Command);
        }

        private void RaiseAuthAbort(Imap4CommandParams parameters)
        {
            RaiseImapError(parameters, "Authentication aborted");
        }

        private void RaiseParseError(Imap4CommandParams parameters)
        {
            RaiseImapError(parameters, parameters.Command + " parse error");
        }

        // default settings

        /// <summary>
        /// Assigns default settings.
        /// </summary>
        protected void Init()
        {
            // The default account list starts empty, and user names are matched
            // case-insensitively.
            userAccounts = new MailUserAccountList();
            userAccounts.CaseInsensitive = true;
            Port = MailUtils.DefaultImapPort;
            // ServerName appears in the greeting sent by OnConnectionAccepted.
            ServerName = "Contoso Mail IMAP4 service";
            // Both login paths and both SASL mechanisms are enabled by default, matching the
            // DefaultValue attributes on UseAuth and SaslFlags.
            useAuth = Imap4AuthMode.UseBoth;
            saslFlags = ServerSaslFlags.UseCramMD5 | ServerSaslFlags.UseNTLM;
            mailBoxSeparator = '/';
            hostName = String.Empty;

            FillDefaultCapabilities();
        }

        private void FillDefaultCapabilities()
        {
            capabilities = null;
        }

        /// <summary>
        /// Sends response to connected client.
        /// </summary>
        protected internal override void OnConnectionAccepted(ConnectionEventArgs e)
        {
            base.OnConnectionAccepted(e);

            // The greeting is untagged, e.g. '* OK IMAP4rev1 <ServerName> Ready', and is sent
            // after the base class has handled the new connection.
            SendTaggedResponse((Imap4CommandConnection)e.Connection, "*", String.Empty, OkResponse + " IMAP4rev1 " + ServerName + " Ready");
        }

        /// <summary>
        /// Creates parameters with default values for commands parsing.
        /// </summary>
        protected override void OnCreateCommandParams(CreateCommandParamsEventArgs e)
        {
            base.OnCreateCommandParams(e);
            // A params object already supplied by the base is kept; otherwise an
            // Imap4CommandParams is created, which ProcessUnhandledError casts to.
            if(e.CommandParams == null)
            {
                e.CommandParams = new Imap4CommandParams();
            }
        }

        /// <summary>
        /// Handles all unhandled exceptions within TCP server commands processing
        /// and sends response about it.
        /// </summary>
        protected override void ProcessUnhandledError(CommandConnection connection, TcpCommandParams parameters, System.Exception ex)
        {
            // Any other exception becomes '<tag> BAD <message>', with the exception text trimmed.
            SendTaggedResponse(connection, (Imap4CommandParams)parameters, BadResponse + " " + ex.Message.Trim());
        }

        /// <summary>
        /// Creates client connection object.
        /// </summary>
        protected override UserConnection CreateDefaultConnection()
        {
            // Every connection is an Imap4CommandConnection, which the handlers need for
            // per-connection IMAP state.
            return new Imap4CommandConnection();
        }

        /// <summary>
        /// Allows to configure the list of commands that TCP server can handle.
        /// </summary>
        protected override void GetCommands()
        {
            Commands.Add(new Imap4CommandInfo("LOGIN", new Imap4CommandHandler(HandleLOGIN)));
            Commands.Add(new Imap4CommandInfo("AUTHENTICATE", new Imap4CommandHandler(HandleAUTHENTICATE)));
            Commands.Add(new Imap4CommandInfo("LOGOUT", new Imap4CommandHandler(HandleLOGOUT)));
            Commands.Add(new Imap4CommandInfo("CAPABILITY", new Imap4CommandHandler(HandleCAPABILITY)));
            Commands.Add(new Imap4CommandInfo("LIST", new Imap4CommandHandler(HandleLIST)));
            Commands.Add(new Imap4CommandInfo("CREATE", new Imap4CommandHandler(HandleCREATE)));
            Commands.Add(new Imap4CommandInfo("DELETE", new Imap4CommandHandler(HandleDELETE)));
            Commands.Add(new Imap4CommandInfo("RENAME", new Imap4CommandHandler(HandleRENAME)));
            Commands.Add(new Imap4CommandInfo("LSUB", new Imap4CommandHandler(HandleLSUB)));
            Commands.Add(new Imap4CommandInfo("SUBSCRIBE", new Imap4CommandHandler(HandleSUBSCRIBE)));
            Commands.Add(new Imap4CommandInfo("UNSUBSCRIBE", new Imap4CommandHandler(HandleUNSUBSCRIBE)));
            Commands.Add(new Imap4CommandInfo("SELECT", new Imap4CommandHandler(HandleSELECT)));
            Commands.Add(new Imap4CommandInfo("EXAMINE", new Imap4CommandHandler(HandleEXAMINE)));
            Commands.Add(new Imap4CommandInfo("STATUS", new Imap4CommandHandler(HandleSTATUS)));
            Commands.Add(new Imap4CommandInfo("NOOP", new Imap4CommandHandler(HandleNOOP)));
            Commands.Add(new Imap4CommandInfo("CHECK", new Imap4CommandHandler(HandleCHECK)));
            Commands.Add(new Imap4CommandInfo("STARTTLS", new Imap4CommandHandler(HandleSTARTTLS)));
            Commands.Add(new Imap4CommandInfo("SEARCH", new Imap4CommandHandler(HandleSEARCH)));
            Commands.Add(new Imap4CommandInfo("COPY", new Imap4CommandHandler(HandleCOPY)));
            Commands.Add(new Imap4CommandInfo("STORE", new Imap4CommandHandler(HandleSTORE)));
            Commands.Add(new Imap4CommandInfo("APPEND", new Imap4CommandHandler(HandleAPPEND)));
            Commands.Add(new Imap4CommandInfo("CLOSE", new Imap4CommandHandler(HandleCLOSE)));
            Commands.Add(new Imap4CommandInfo("EXPUNGE", new Imap4CommandHandler(HandleEXPUNGE)));
            Commands.Add(new Imap4CommandInfo("FETCH", new Imap4CommandHandler(HandleFETCH)));
            // UID commands are registered under two-word names and reuse the plain commands'
            // internal methods with useUid set.
            Commands.Add(new Imap4CommandInfo("UID SEARCH", new Imap4CommandHandler(HandleUIDSEARCH)));
            Commands.Add(new Imap4CommandInfo("UID COPY", new Imap4CommandHandler(HandleUIDCOPY)));
            Commands.Add(new Imap4CommandInfo("UID STORE", new Imap4CommandHandler(HandleUIDSTORE)));
            Commands.Add(new Imap4CommandInfo("UID FETCH", new Imap4CommandHandler(HandleUIDFETCH)));
        }

        /// <summary>
        /// Creates information about unhandled command.
        /// </summary>
        protected override TcpCommandInfo GetNullCommand(TcpCommandParams parameters)
        {
            // Unknown commands still get a handler, so the reply is a tagged BAD.
            return new Imap4CommandInfo(parameters.Command, new Imap4CommandHandler(HandleNullCommand));
        }

        /// <summary>
        /// Generates authentication key for CRAM-MD5 authentication.
        /// </summary>
        /// <returns>The key.</returns>
        protected virtual string GenCramMD5Key()
        {
            // The challenge is built from GetHostName, so HostName, or the DNS name when HostName
            // is empty, takes part in it.
            return MailUtils.GenerateCramMD5Key(GetHostName());
        }

        /// <summary>
        /// Raises Authenticate event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnAuthenticate(Imap4AuthenticateEventArgs e)
        {
            // Each On* method looks up its delegate under the matching static key. With no
            // subscriber nothing runs and the arguments keep their initial values; without a
            // GetMailBoxes handler, for example, every lookup yields an empty list and SELECT
            // answers 'Mailbox does not exist'.
            Imap4AuthenticateEventHandler handler = (Imap4AuthenticateEventHandler)Events[Imap4Server.authenticate];
            if(handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises StateChanged event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnStateChanged(Imap4ConnectionEventArgs e)
        {
            // Raised by ChangeState after the new state is stored, so handlers see the new
            // ConnectionState and an empty current mailbox.
            Imap4ConnectionEventHandler handler = (Imap4ConnectionEventHandler)Events[Imap4Server.stateChanged];
            if(handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises GetMailBoxes event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnGetMailBoxes(Imap4GetMailBoxesEventArgs e)
        {
            // Raised with a mailbox name by every command except LIST and LSUB, which request the
            // full list and filter it locally.
            Imap4GetMailBoxesEventHandler handler = (Imap4GetMailBoxesEventHandler)Events[Imap4Server.getMailBoxes];
            if(handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises UpdateMailBox event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnUpdateMailBox(Imap4UpdateMailBoxEventArgs e)
        {
            Imap4UpdateMailBoxEventHandler handler = (Imap4UpdateMailBoxEventHandler)Events[Imap4Server.updateMailBox];
            if(handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises CreateMailBox event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnCreateMailBox(Imap4MailBoxEventArgs e)
        {
            Imap4MailBoxEventHandler handler = (Imap4MailBoxEventHandler)Events[Imap4Server.createMailBox];
            if(handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises DeleteMailBox event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnDeleteMailBox(Imap4MailBoxEventArgs e)
        {
            Imap4MailBoxEventHandler handler = (Imap4MailBoxEventHandler)Events[Imap4Server.deleteMailBox];
            if(handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises RenameMailBox event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnRenameMailBox(Imap4RenameMailBoxEventArgs e)
        {
            Imap4RenameMailBoxEventHandler handler = (Imap4RenameMailBoxEventHandler)Events[Imap4Server.renameMailBox];
            if(handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises GetMessages event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnGetMessages(Imap4MessagesEventArgs e)
        {
            // Handlers fill e.Messages. SEARCH and DoUpdateMessages use list positions as sequence
            // numbers, and a false Success turns the command into NO.
            Imap4MessagesEventHandler handler = (Imap4MessagesEventHandler)Events[Imap4Server.getMessages];
            if(handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises UpdateMessages event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnUpdateMessages(Imap4MessagesEventArgs e)
        {
            // Raised from FetchMessage, DoUpdateMessages and STORE; only STORE checks Success.
            Imap4MessagesEventHandler handler = (Imap4MessagesEventHandler)Events[Imap4Server.updateMessages];
            if(handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises DeleteMessage event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnDeleteMessage(Imap4MessageEventArgs e)
        {
            // Raised once per \Deleted message during EXPUNGE and CLOSE; Success decides whether
            // EXPUNGE sends a reply line.
            Imap4MessageEventHandler handler = (Imap4MessageEventHandler)Events[Imap4Server.deleteMessage];
            if(handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises GetMessageSource event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnGetMessageSource(Imap4GetMessageSourceEventArgs e)
        {
            Imap4GetMessageSourceEventHandler handler = (Imap4GetMessageSourceEventHandler)Events[Imap4Server.getMessageSource];
            if(handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises SearchMessage event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnSearchMessage(Imap4SearchMessageEventArgs e)
        {
            // Raised once for each message that has a UID and a loadable source during SEARCH.
            Imap4SearchMessageEventHandler handler = (Imap4SearchMessageEventHandler)Events[Imap4Server.searchMessage];
            if(handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises AppendMessage event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnAppendMessage(Imap4AppendMessageEventArgs e)
        {
            // Raised by APPEND once the literal has arrived, and by COPY for every copied message.
            Imap4AppendMessageEventHandler handler = (Imap4AppendMessageEventHandler)Events[Imap4Server.appendMessage];
            if(handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Initializes a new instance of the IMAP4 server component with default settings.
        /// </summary>
        /// <remarks>
        /// <p><b>IMAP4 user account.</b></p>
        /// <p>By default the server uses internal MailUserAccountList with IMAP4 user 
        /// accounts. That list is empty by default. And every IMAP4 request for validation 
        /// will be failed. If developer wants to add several IMAP4 user accounts to that list 
        /// it is necessary to add MailUserAccountItem with required settings to the list.
        /// Example:
        /// <code>
        /// imap4Server.UserAccounts.Add("username", "12345");
        /// </code>
        /// If you need more control for users authentication, you can allow some users to access to IMAP4 services 
        /// while denying others without using an external user account list you can use a guard
        /// object assigned to the Guard property. Using a guard takes precedence over the
        /// use of internal UserAccountList logic and allows for an advanced level of control over
        /// server login requests.
        /// </p>
        /// <p><b>Simple example using default settings:</b></p>
        /// <code>
        /// //  creating IMAP4 server object:
        /// Imap4Server imap4Server = new Imap4Server();
        /// 
        /// //  fill the list of user accounts:
        /// imap4Server.UserAccounts.Add("user1", "pwd1");
        /// imap4Server.UserAccounts.Add("user2", "pwd2");
        /// imap4Server.UserAccounts.Add("user3", "pwd3");
        /// 
        /// //  start IMAP4 server:
        /// imap4Server.Start();
        /// </code>
        /// </remarks>
        public Imap4Server() : base()
        {
            // Init sets every default, so a new server needs only accounts or event handlers
            // before it is started.
            Init();
        }

        /// <summary>
        /// Sends tagged response to connection.
        /// </summary>
        /// <param name="connection">Client connection.</param>
        /// <param name="tag">Response tag.</param>
        /// <param name="command">Command name.</param>
        /// <param name="response">Response text.</param>
        public void SendTaggedResponse(CommandConnection connection, string tag, string command, string response)
        {
            // The tag is prefixed unchanged; callers pass '*' for untagged lines.
            SendResponse(connection, command, tag + " " + response);
        }

        /// <summary>
        /// Sends tagged response to the connection using tag and command from command parameters.
        /// </summary>
        /// <param name="connection">Client connection.</param>
        /// <param name="parameters">Command parameters.</param>
        /// <param name="response">Response text.</param>
        public void SendTaggedResponse(CommandConnection connection, Imap4CommandParams parameters, string response)
        {
            // Goes through GetTaggedResponse, so an empty tag becomes '*'.
            SendResponse(connection, parameters.Command, GetTaggedResponse(parameters, response));
        }

        /// <summary>
        /// Sends tagged response to the connection using tag and command from command parameters.
        /// </summary>
        /// <param name="connection">Client connection.</param>
        /// <param name="parameters">Command parameters.</param>
        /// <param name="response">Response mask which possibly has argumset substitutions.</param>
        /// <param name="args">Argument list for substitutions in response.</param>
        public void SendTaggedResponse(CommandConnection connection, Imap4CommandParams parameters, string response, object[] args)
        {
            // The response is a format mask with args substituted by SendResponse, e.g. '{0} {1}
            // completed' with OK and CLOSE gives 'A3 OK CLOSE completed'.
            SendResponse(connection, parameters.Command, GetTaggedResponse(parameters, response), args);
        }

        /// <summary>
        /// Sends tagged response to client connection and closes it.
        /// </summary>
        /// <param name="connection">Client connection.</param>
        /// <param name="parameters">Command parameters.</param>
        /// <param name="response">Response text.</param>
        public void SendTaggedResponseAndClose(CommandConnection connection, Imap4CommandParams parameters, string response)
        {
            // Used by LOGOUT for the final line before the connection closes.
            SendResponseAndClose(connection, parameters.Command, GetTaggedResponse(parameters, response));
        }

        /// <summary>
        /// Gets or sets the authentication method on IMAP4 server.
        /// </summary>
        /// <remarks>
        /// You can choose from the following authentication methods:
        /// Login - using LOGIN command and SASL - using AUTHENTICATE command
        /// or allow both methods at once.
        /// </remarks>
        [DefaultValue(Imap4AuthMode.UseBoth)]
        public Imap4AuthMode UseAuth
        {
            get { return useAuth; }
            set { useAuth = value; }
        }

        /// <summary>
        /// Gets or sets the authentication methods on IMAP4 server to use SASL authentication mode.
        /// </summary>
        [DefaultValue(ServerSaslFlags.UseCramMD5 | ServerSaslFlags.UseNTLM)]
        public ServerSaslFlags SaslFlags
        {
            get { return saslFlags; }
            set { saslFlags = value; }
        }

        /// <summary>
        /// Gets the IMAP4 user accounts.
        /// </summary>
        [
        DesignerSerializationVisibility(DesignerSerializationVisibility.Content)
        ]
        public MailUserAccountList UserAccounts
        {
            get { return userAccounts; }
        }

        /// <summary>
        /// Gets or sets the value that indicates whether client name is case sensitive or not.
        /// </summary>
        [DefaultValue(true)]
        public bool CaseInsensitive
        {
            // Forwards to the account list, so this property and UserAccounts.CaseInsensitive
            // always report the same value.
            get { return UserAccounts.CaseInsensitive; }
            set { UserAccounts.CaseInsensitive = value; }
        }

        /// <summary>
        /// Gets or sets the aditional capabilities of IMAP4 server.
        /// </summary>
        [DefaultValue(null)]
        public string[] Capabilities
        {
            get { return capabilities; }
            set { capabilities = value; }
        }

        /// <summary>
        /// Gets or sets the separating character between mail "boxes". Each mail box can contains
        /// another mail box in the IMAP4 server.
        /// </summary>
        /// <example>
        /// Suppose all mail boxes are stored locally in C:\MailBoxes
        /// and we want to allow our clients use "." as metachar in mail box separating.
        /// 
        /// <code>
        /// imap4Server.MailBoxSeparator = '.';
        /// </code>
        /// 
        /// Suppose there are folowing mailboxes:
        /// "INBOX", "Work\pending", "Work\contracts", "Work\income\invoices".
        /// And a client wants to know all mail boxes he/she has on server:
        /// 
        ///    C: A01 LIST "" "*"<br/>
        ///    S: * LIST (\Noselect) "." ""<br/>
        ///    S: * LIST () "." "INBOX"<br/>
        ///    S: * LIST () "." "Work.pending"<br/>
        ///    S: * LIST () "." "Work.contracts"<br/>
        ///    S: * LIST () "." "Work.income.invoices"<br/>
        ///    S: A01 OK LIST completed<br/>
        /// </example>
        [DefaultValue('/')]
        public char MailBoxSeparator
        {
            // Only LIST/LSUB output and the % wildcard use this character; mailbox names pass
            // through exactly as the host returns them.
            get { return mailBoxSeparator; }
            set { mailBoxSeparator = value; }
        }

        /// <summary>
        /// Gets or sets the host name which is used in SASL auth mode, for example, it is used as hostname
        /// in NTLM-authentication process and as one of components in CRAM-MD5 authentication method.
        /// If the property is set to empty string, Dns.GetHostName function is used to get the host name.
        /// </summary>
        [DefaultValue("")]
        public string HostName
        {
            get { return hostName; }
            set { hostName = value; }
        }

        /// <summary>
        /// Occurs when client requests to authenticate through LOGIN command.
        /// </summary>
        public event Imap4AuthenticateEventHandler Authenticate
        {
            add
            {
                // Stored in the component's Events list under the static key that OnAuthenticate
                // reads; every event below follows the same pattern with its own key.
                Events.AddHandler(authenticate, value);
            }
            remove
            {
                Events.RemoveHandler(authenticate, value);
            }
        }

        /// <summary>
        /// Occurs when connection state is changed.
        /// </summary>
        public event Imap4ConnectionEventHandler StateChanged
        {
            add
            {
                Events.AddHandler(stateChanged, value);
            }
            remove
            {
                Events.RemoveHandler(stateChanged, value);
            }
        }

        /// <summary>
        /// Occurs when client desires to get all mailboxes.
        /// </summary>
        public event Imap4GetMailBoxesEventHandler GetMailBoxes
        {
            add
            {
                Events.AddHandler(getMailBoxes, value);
            }
            remove
            {
                Events.RemoveHandler(getMailBoxes, value);
            }
        }

        /// <summary>
        /// Occurs when client desires to update mailbox information.
        /// </summary>
        public event Imap4UpdateMailBoxEventHandler UpdateMailBox
        {
            add
            {
                Events.AddHandler(updateMailBox, value);
            }
            remove
            {
                Events.RemoveHandler(updateMailBox, value);
            }
        }

        /// <summary>
        /// Occurs when client desires to create a new mailbox.
        /// </summary>
        public event Imap4MailBoxEventHandler CreateMailBox
        {
            add
            {
                Events.AddHandler(createMailBox, value);
            }
            remove
            {
                Events.RemoveHandler(createMailBox, value);
            }
        }

        /// <summary>
        /// Occurs when client desires to delete a mailbox.
        /// </summary>
        public event Imap4MailBoxEventHandler DeleteMailBox
        {
            add
            {
                Events.AddHandler(deleteMailBox, value);
            }
            remove
            {
                Events.RemoveHandler(deleteMailBox, value);
            }
        }

        /// <summary>
        /// Occurs when client desires to rename a mailbox.
        /// </summary>
        public event Imap4RenameMailBoxEventHandler RenameMailBox
        {
            add
            {
                Events.AddHandler(renameMailBox, value);
            }
            remove
            {
                Events.RemoveHandler(renameMailBox, value);
            }
        }

        /// <summary>
        /// Occurs when client desires to get a list of messages of a mailbox.
        /// </summary>
        public event Imap4MessagesEventHandler GetMessages
        {
            add
            {
                Events.AddHandler(getMessages, value);
            }
            remove
            {
                Events.RemoveHandler(getMessages, value);
            }
        }

        /// <summary>
        /// Occurs when client desires to update a list of messages.
        /// </summary>
        public event Imap4MessagesEventHandler UpdateMessages
        {
            add
            {
                Events.AddHandler(updateMessages, value);
            }
            remove
            {
                Events.RemoveHandler(updateMessages, value);
            }
        }

        /// <summary>
        /// Occurs when client desires to delete a message.
        /// </summary>
        public event Imap4MessageEventHandler DeleteMessage
        {
            add
            {
                Events.AddHandler(deleteMessage, value);
            }
            remove
            {
                Events.RemoveHandler(deleteMessage, value);
            }
        }

        /// <summary>
        /// Occurs when client desires to get the source of a message.
        /// </summary>
        public event Imap4GetMessageSourceEventHandler GetMessageSource
        {
            add
            {
                Events.AddHandler(getMessageSource, value);
            }
            remove
            {
                Events.RemoveHandler(getMessageSource, value);
            }
        }

        /// <summary>
        /// Occurs when client performs a message searching.
        /// </summary>
        public event Imap4SearchMessageEventHandler SearchMessage
        {
            add
            {
                Events.AddHandler(searchMessage, value);
            }
            remove
            {
                Events.RemoveHandler(searchMessage, value);
            }
        }

        /// <summary>
        /// Occurs when client requests the mail server to append some message to a mailbox.
        /// </summary>
        public event Imap4AppendMessageEventHandler AppendMessage
        {
            add
            {
                Events.AddHandler(appendMessage, value);
            }
            remove
            {
                Events.RemoveHandler(appendMessage, value);
            }
        }
    }
}
