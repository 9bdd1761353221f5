/*
 * Runs the control side of an FTP server. GetCommands maps each command name to a handler, and
 * each handler works on the state one FtpCommandConnection keeps: login, current folder, pending
 * rename, REST offset and the prepared data connection. Handlers never touch storage themselves.
 * They turn client names into virtual paths with GetVirtualPath and into storage paths with
 * DoGetFullPath, then raise events whose handlers supply streams, listings or a success flag.
 * Refusals leave a handler by throwing FtpServerError through RaiseFtpError, and transfers need
 * PORT or PASV first, whose data connection TransferData uses once and then drops.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Expand.Net
{
  /// <summary>
  /// FTP server component. Files and folders are reached through its events; the FtpFileHandler
  /// component serves them from disk.
  /// </summary>
  [ToolboxBitmap(typeof(FtpServer), "FtpServer.bmp")]
  public class FtpServer : TcpCommandServer
  {
    /// <summary>
    /// Searched by user name in PASS to find the account that gives a login its password check,
    /// permissions, speed and root folder.
    /// </summary>
    private FtpUserAccountList userAccounts;
    /// <summary>
    /// Storage root given to every login whose account is missing or names no RootDir of its own.
    /// </summary>
    private string rootDir;
    private DirListingStyle dirListingStyle;

    /// <summary>
    /// Keys into the component's Events list, one per event. They are static, so every server
    /// instance uses the same keys.
    /// </summary>
    private static readonly object authenticate = new object();
    private static readonly object stateChanged = new object();
    private static readonly object getFullPath = new object();
    private static readonly object createDir = new object();
    private static readonly object delete = new object();
    private static readonly object rename = new object();
    private static readonly object putFile = new object();
    private static readonly object getFile = new object();
    private static readonly object getFileList = new object();
    private static readonly object fileTransferCompleted = new object();
    private static readonly object helpCommand = new object();
    private static readonly object siteCommand = new object();

    #region Command handlers

    /// <summary>
    /// Reached through GetNullCommand for any command name that GetCommands did not register, so an
    /// unknown command always gets 500.
    /// </summary>
    private void HandleNullCommand(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      RaiseFtpError(parameters, 500, "'" + parameters.Command + "': command not understood.");
    }

    /// <summary>
    /// With ExplicitRequire, a USER on a connection that is not yet TLS is refused with 530 before
    /// anything on the connection changes.
    /// </summary>
    private void HandleUSER(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      if ((UseTls == ServerTlsMode.ExplicitRequire) && !connection.IsTls)
        RaiseFtpError(parameters, 530, "Must issue an AUTH TLS command first.");
      // A new USER signs out whoever was signed in on this connection.
      connection.isAuthorized = false;
      // Any text is taken as the user name here, because the password and the account are checked
      // only in PASS.
      connection.userName = parameters.Parameters;
      SendResponse(connection, command, "331 Password required for " + connection.userName + ".");
    }

    /// <summary>
    /// PASS must follow a USER and is refused with 503 when no user name is stored or the
    /// connection is already logged in.
    /// </summary>
    private void HandlePASS(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      // A second PASS after a successful login gets 503 as well, because isAuthorized is true by
      // then.
      if (StringUtils.IsEmpty(connection.userName) || connection.isAuthorized)
        RaiseFtpError(parameters, 503, "Login with USER first.");

      // The account can be null when the name has no account, and the checks below allow for that.
      FtpAuthenticateEventArgs e = new FtpAuthenticateEventArgs(connection,
        UserAccounts.AccountByUserName(connection.userName), connection.userName, parameters.Parameters, false, false);
      // Decision order: the handler's IsAuthorized first; unless the handler set Handled, an
      // existing account's password check replaces it; Guard has the last word. For example, with
      // no handler and no account IsAuthorized stays false and the login fails.
      OnAuthenticate(e);
      bool isAuthorized = e.IsAuthorized;
      if (!e.Handled && (e.Account != null))
        isAuthorized = e.Account.Authenticate(parameters.Parameters);
      // Guard gets the result so far with the user name, peer IP and port, and whatever it returns
      // becomes the result.
      if (Guard != null)
        isAuthorized = Guard.Login(connection.userName, isAuthorized, connection.PeerIP, Port);
      if (!isAuthorized)
      {
        // InitParams runs before the 530 is thrown, because the throw ends the handler.
        connection.InitParams();
        RaiseFtpError(parameters, 530, "Login incorrect.");
      }

      // The account, when there is one, gives the permissions, the speed and the root folder; an
      // empty account root falls back to the server's RootDir.
      connection.isAuthorized = true;
      // Set on each login, so a later USER/PASS on the same connection picks up the new account's
      // root instead of keeping the old one.
      connection.rootDir = RootDir;
      if (e.Account != null)
      {
        connection.Permissions = e.Account.Permissions;
        connection.dataBitsPerSec = e.Account.BitsPerSec;
        if (!StringUtils.IsEmpty(e.Account.RootDir))
          connection.rootDir = e.Account.RootDir;
      }
      // StateChanged fires before the 230 reply goes out, so its handlers see the connection
      // already authorized.
      OnStateChanged(new FtpConnectionEventArgs(connection));
      SendResponse(connection, command, "230 User " + connection.userName + " logged in.");
    }

    /// <summary>
    /// Refused with 503 when TLS is switched off or this connection already runs TLS.
    /// </summary>
    private void HandleAUTH(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      if ((UseTls == ServerTlsMode.None) || connection.IsTls)
        RaiseFtpError(parameters, 503, "TLS is not available.");
      // The 234 reply goes out in clear text before StartTls, because the client waits for it
      // before it starts the handshake.
      SendResponse(connection, command, "234 AUTH command successful.");
      connection.InitParams();
      StartTls(connection);
    }

    /// <summary>
    /// Sends PBSZ=0 whatever size the client asks for.
    /// </summary>
    private void HandlePBSZ(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      SendResponse(connection, command, "200 PBSZ=0");
    }

    /// <summary>
    /// Only C (clear) and P (private) are accepted. The flag is read in InitDataConnection, so PROT
    /// affects the data connection of the next PORT or PASV and has no effect on one that already
    /// exists.
    /// </summary>
    private void HandlePROT(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      string level = parameters.Parameters.Trim().ToUpper(CultureInfo.InvariantCulture);
      if ((level != "C") && (level != "P"))
        RaiseFtpError(parameters, 504, "PROT " + level + " not supported.");
      connection.dataProtection = (level == "P");
      SendResponse(connection, command, "200 Protection level set to " + level + ".");
    }

    /// <summary>
    /// Only the virtual path changes. No event is raised, so the folder is not checked to exist at
    /// this point.
    /// </summary>
    private void HandleCWD(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.ChangeDir);
      connection.currentDir = GetVirtualPath(connection, parameters.Parameters);
      SendResponse(connection, command, "250 " + command + " command successful.");
    }

    /// <summary>
    /// At "/" this stays "/", because GetVirtualPath never climbs above the root.
    /// </summary>
    private void HandleCDUP(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.ChangeDir);
      connection.currentDir = GetVirtualPath(connection, "..");
      SendResponse(connection, command, "250 CDUP command successful.");
    }

    private void HandlePWD(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.None);
      SendResponse(connection, command, "257 \"" + connection.currentDir + "\" is current directory.");
    }

    /// <summary>
    /// The handler gets the storage path, while the reply shows the virtual path, e.g. "/pub/new".
    /// </summary>
    private void HandleMKD(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.MakeDir);
      FtpNameEventArgs e = new FtpNameEventArgs(connection, DoGetFullPath(connection, parameters.Parameters), true);
      OnCreateDir(e);
      // A handler refuses by clearing Success, and CheckSuccess then throws 550 with its
      // ErrorMessage or the default text.
      CheckSuccess(parameters, e);
      SendResponse(connection, command, "257 \"" + GetVirtualPath(connection, parameters.Parameters) + "\" created.");
    }

    private void HandleRMD(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      // Folders are removed through the Delete event, as FtpFileHandler deletes folders there.
      CheckAuthorized(connection, parameters, FtpServerPermissions.RemoveDir);
      // Same path as DELE; only the permission checked before this call differs.
      DoDelete(connection, command, parameters);
    }

    private void HandleDELE(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.Delete);
      DoDelete(connection, command, parameters);
    }

    /// <summary>
    /// Keeps the storage path for the RNTO that should follow. The name is not looked up here; the
    /// Rename handler checks it.
    /// </summary>
    private void HandleRNFR(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.Rename);
      connection.currentName = DoGetFullPath(connection, parameters.Parameters);
      SendResponse(connection, command, "350 File exists, ready for destination name.");
    }

    /// <summary>
    /// RNTO with no pending RNFR name gets 503.
    /// </summary>
    private void HandleRNTO(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.Rename);
      if (StringUtils.IsEmpty(connection.currentName))
        RaiseFtpError(parameters, 503, "Bad sequence of commands.");
      FtpRenameEventArgs e = new FtpRenameEventArgs(connection, connection.currentName, DoGetFullPath(connection, parameters.Parameters), true);
      // Cleared before the event, so each RNFR serves one RNTO only, whether the rename succeeds
      // or fails.
      connection.currentName = String.Empty;
      OnRename(e);
      CheckSuccess(parameters, e);
      SendResponse(connection, command, "250 RNTO command successful.");
    }

    /// <summary>
    /// Order a client needs: PORT or PASV, then REST if wanted, then RETR. InitDataConnection drops
    /// the REST offset, so a REST sent before PASV is lost.
    /// </summary>
    private void HandleRETR(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.Download);
      CheckDataConnection(connection, parameters);
      FtpGetFileEventArgs e = new FtpGetFileEventArgs(connection, DoGetFullPath(connection, parameters.Parameters), true);
      OnGetFile(e);
      // After this the stream is known to be non-null.
      CheckStream(parameters, e);
      // A REST offset makes the download start there.
      if (connection.dataPosition > 0)
        e.Stream.Position = connection.dataPosition;
      // upload is false, so the file is written to the client; isFile is true, so
      // FileTransferCompleted is raised.
      TransferData(connection, parameters, parameters.Parameters, e.Stream, false, true);
    }

    /// <summary>
    /// overwrite true: after a REST the upload starts at that offset (see DoPutFile).
    /// </summary>
    private void HandleSTOR(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      DoPutFile(connection, parameters, parameters.Parameters, true);
    }

    /// <summary>
    /// overwrite false: the PutFile handler is told to append, and any REST offset is ignored.
    /// </summary>
    private void HandleAPPE(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      DoPutFile(connection, parameters, parameters.Parameters, false);
    }

    private void HandleSTOU(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      // The unique name is new in every folder, so it is made without asking the storage.
      DoPutFile(connection, parameters, Guid.NewGuid().ToString("N"), true);
    }

    /// <summary>
    /// Serves both LIST and NLST; the command text picks the line format below.
    /// </summary>
    private void HandleLIST(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.None);
      CheckDataConnection(connection, parameters);

      // Options such as "-a" or "-la" come before the path, and an "a" among them lists hidden
      // entries too.
      string path = parameters.Parameters.Trim();
      // Each leading option word is read and removed. For "-la pub" the word "-la" has 'a' at
      // index 2, so hidden entries are listed and the path becomes "pub".
      bool includeHidden = false;
      while (path.StartsWith("-"))
      {
        int index = path.IndexOf(' ');
        // The test is > 0, not >= 0, because index 0 holds the '-'.
        includeHidden |= (index < 0 ? path : path.Substring(0, index)).IndexOf('a') > 0;
        path = (index < 0) ? String.Empty : path.Substring(index + 1).Trim();
      }
      // A last step with a wildcard is the mask, e.g. "pub/*.txt" lists "*.txt" in "pub".
      string mask = "*";
      // With no '/' pos is -1, so "*.txt" gives mask "*.txt" and an empty path, which
      // DoGetFullPath resolves to the current folder.
      int pos = path.LastIndexOf('/');
      if (path.Substring(pos + 1).IndexOfAny(new char[] {'*', '?'}) >= 0)
      {
        mask = path.Substring(pos + 1);
        path = path.Substring(0, pos + 1);
      }

      // The handler fills the empty FtpFileInfoList and can refuse through Success.
      FtpFileListEventArgs e = new FtpFileListEventArgs(connection, DoGetFullPath(connection, path), mask, includeHidden, new FtpFileInfoList(), true);
      OnGetFileList(e);
      CheckSuccess(parameters, e);

      // LIST sends one line per entry in DirListingStyle, NLST the bare names.
      StringBuilder list = new StringBuilder();
      foreach (FtpFileInfo info in e.FileList)
        list.Append((command == "LIST" ? info.Build(DirListingStyle) : info.FileName) + EOL);
      // The listing is encoded with DefaultCharSet and sent from memory; isFile is false, so no
      // FileTransferCompleted event.
      TransferData(connection, parameters, "file list", new MemoryStream(Translator.GetBytes(list.ToString(), DefaultCharSet)), false, false);
    }

    /// <summary>
    /// The address and port are parsed from the PORT argument; an ArgumentException from parsing
    /// becomes 501.
    /// </summary>
    private void HandlePORT(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.None);
      string host = String.Empty;
      int port = 0;
      try
      {
        FtpUtils.ParseFtpHostStr(parameters.Parameters, ref host, ref port);
      }
      catch (ArgumentException)
      {
        RaiseFtpError(parameters, 501, "Syntax error in parameters or arguments.");
      }
      // The connection to the client's port is made when a transfer command comes.
      InitDataConnection(connection, new TcpClientConnection());
      connection.passiveMode = false;
      // The host is turned into an address now, so TransferData can connect to dataIP and dataPort
      // later.
      connection.dataIP = Connection.GetIPAddress(host);
      connection.dataPort = port;
      SendResponse(connection, command, "200 PORT command successful.");
    }

    /// <summary>
    /// After PASV the client connects to the server; TransferData waits for that connection with
    /// Accept.
    /// </summary>
    private void HandlePASV(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.None);
      // The data listener takes any free port on the address the client reached the server at.
      TcpServerConnection dataConnection = new TcpServerConnection();
      InitDataConnection(connection, dataConnection);
      connection.passiveMode = true;
      connection.dataIP = connection.IP;
      // Open(0) lets the system choose a free port and returns it, and that port goes into the 227
      // reply.
      connection.dataPort = dataConnection.Open(0);
      SendResponse(connection, command, "227 Entering Passive Mode (" +
        FtpUtils.GetFtpHostStr(Connection.GetIPAddressStr(connection.dataIP), connection.dataPort) + ").");
    }

    /// <summary>
    /// Only the first letter counts: "A N" sets Ascii, "I" sets Binary, and "L 8" gets 504. The
    /// reply repeats the whole upper-cased argument.
    /// </summary>
    private void HandleTYPE(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      string type = parameters.Parameters.Trim().ToUpper(CultureInfo.InvariantCulture);
      if (type.StartsWith("A"))
        connection.transferType = FtpTransferType.Ascii;
      else if (type.StartsWith("I"))
        connection.transferType = FtpTransferType.Binary;
      else
        RaiseFtpError(parameters, 504, "TYPE " + type + " not supported.");
      SendResponse(connection, command, "200 Type set to " + type + ".");
    }

    private void HandleMODE(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      // Data is only sent as a stream, so the other modes are refused.
      if (parameters.Parameters.Trim().ToUpper(CultureInfo.InvariantCulture) != "S")
        RaiseFtpError(parameters, 504, "Only MODE S is supported.");
      connection.transferMode = FtpTransferMode.Stream;
      SendResponse(connection, command, "200 Mode set to S.");
    }

    private void HandleSTRU(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      if (parameters.Parameters.Trim().ToUpper(CultureInfo.InvariantCulture) != "F")
        RaiseFtpError(parameters, 504, "Only STRU F is supported.");
      connection.transferStructure = FtpTransferStructure.File;
      SendResponse(connection, command, "200 Structure set to F.");
    }

    /// <summary>
    /// Anything that does not parse, or is negative, maps to -1 and gets 501; "0" is accepted and
    /// means no seek, since only offsets above zero are applied.
    /// </summary>
    private void HandleREST(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.None);
      long position = StringUtils.StrToInt64Def(parameters.Parameters.Trim(), -1);
      if (position < 0)
        RaiseFtpError(parameters, 501, "Syntax error in parameters or arguments.");
      connection.dataPosition = position;
      SendResponse(connection, command, "350 Restarting at " + position + ". Send STORE or RETRIEVE.");
    }

    /// <summary>
    /// Uses the GetFile event only to read the stream's Length and then closes the stream; no data
    /// connection is needed.
    /// </summary>
    private void HandleSIZE(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.None);
      FtpGetFileEventArgs e = new FtpGetFileEventArgs(connection, DoGetFullPath(connection, parameters.Parameters), true);
      OnGetFile(e);
      CheckStream(parameters, e);
      long size = e.Stream.Length;
      e.Stream.Close();
      SendResponse(connection, command, "213 " + size);
    }

    /// <summary>
    /// Registered with the extra flag in GetCommands, so it can arrive while a transfer runs.
    /// Taking dataLock makes it wait for, or come before, TransferData's final block.
    /// </summary>
    private void HandleABOR(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      // ABOR is out of band. While a transfer command still holds the command lock, its data
      // connection is cut and the transfer answers 426 and 226 itself; otherwise ABOR answers.
      lock (connection.dataLock)
      {
        if (connection.DataConnection != null)
        {
          // TryEnter fails while a transfer command holds cmdLock; the data connection is then
          // aborted and TransferData sends 426 and 226.
          if (!Monitor.TryEnter(connection.cmdLock))
          {
            connection.DataConnection.Abort();
            return;
          }
          // The lock was only tested; it is released at once so the next command is not blocked.
          Monitor.Exit(connection.cmdLock);
        }
        SendResponse(connection, command, "225 ABOR command successful.");
      }
    }

    /// <summary>
    /// Also registered as out of band. There is no login check, so the user name may still be
    /// empty.
    /// </summary>
    private void HandleSTAT(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      SendMultiLineResponse(connection, command, 211, new string[] {ServerName + " status:",
        " Logged in as " + connection.UserName + ", TYPE " + connection.TransferType + ", MODE " + connection.TransferMode,
        "End of status"});
    }

    /// <summary>
    /// The SITE handler must set Response; if it stays null the command gets 502. StatusCode is
    /// used for every line of the reply.
    /// </summary>
    private void HandleSITE(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.None);
      FtpSiteCommandEventArgs e = new FtpSiteCommandEventArgs(connection, parameters.Parameters);
      OnSiteCommand(e);
      if (e.Response == null)
        RaiseFtpError(parameters, 502, "SITE " + parameters.Parameters + " not implemented.");
      SendMultiLineResponse(connection, command, e.StatusCode, e.Response);
    }

    private void HandleHELP(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      FtpHelpCommandEventArgs e = new FtpHelpCommandEventArgs(connection, parameters.Parameters);
      OnHelpCommand(e);
      // A HelpText set by the handler replaces the built-in list completely.
      string[] helpText = e.HelpText;
      // Without a text from the application the known commands are listed.
      if (helpText == null)
      {
        ArrayList names = new ArrayList();
        // Commands holds the registered names as keys; they are sorted so the list does not depend
        // on map order.
        foreach (DictionaryEntry entry in Commands)
          names.Add(entry.Key);
        names.Sort();
        helpText = new string[] {"The following commands are recognized:",
          " " + String.Join(" ", (string[]) names.ToArray(typeof(string))), "HELP command successful."};
      }
      SendMultiLineResponse(connection, command, 214, helpText);
    }

    private void HandleNOOP(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      SendResponse(connection, command, "200 NOOP command successful.");
    }

    private void HandleSYST(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      // Reports UNIX only for the Unix listing style, so clients parse LIST lines in the format
      // they will get.
      SendResponse(connection, command, (DirListingStyle == DirListingStyle.Unix) ? "215 UNIX Type: L8" : "215 Windows_NT");
    }

    /// <summary>
    /// StateChanged fires only for a connection that was logged in, matching the event raised in
    /// PASS.
    /// </summary>
    private void HandleQUIT(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      if (connection.isAuthorized)
      {
        connection.isAuthorized = false;
        OnStateChanged(new FtpConnectionEventArgs(connection));
      }
      // The goodbye is sent before the connection closes.
      SendResponseAndClose(connection, command, "221 Goodbye.");
    }

    #endregion

    #region Helper methods

    /// <summary>
    /// Always throws, so a call ends the handler and the lines after it are not reached. The
    /// message starts with the code, e.g. "530 Login incorrect.".
    /// </summary>
    private void RaiseFtpError(TcpCommandParams parameters, int code, string message)
    {
      throw new FtpServerError(parameters.Command, code + " " + message, code);
    }

    /// <summary>
    /// Login is checked before permissions, so a client that is not logged in always gets 530,
    /// never 550. Every bit of permission must be set in the connection's Permissions.
    /// </summary>
    private void CheckAuthorized(FtpCommandConnection connection, TcpCommandParams parameters, FtpServerPermissions permission)
    {
      if (!connection.IsAuthorized)
        RaiseFtpError(parameters, 530, "Please login with USER and PASS.");
      if ((connection.Permissions & permission) != permission)
        RaiseFtpError(parameters, 550, "Permission denied.");
    }

    /// <summary>
    /// Transfer commands need the data connection made by PORT or PASV; TransferData clears it
    /// after each transfer.
    /// </summary>
    private void CheckDataConnection(FtpCommandConnection connection, TcpCommandParams parameters)
    {
      if (connection.DataConnection == null)
        RaiseFtpError(parameters, 425, "Use PORT or PASV first.");
    }

    /// <summary>
    /// Turns a refusal from an event handler into a 550 with the handler's ErrorMessage, or a
    /// default text when that is empty.
    /// </summary>
    private void CheckSuccess(TcpCommandParams parameters, FtpStatusEventArgs e)
    {
      if (!e.Success)
        RaiseFtpError(parameters, 550, StringUtils.IsEmpty(e.ErrorMessage) ? "Requested action not taken." : e.ErrorMessage);
    }

    private void CheckStream(TcpCommandParams parameters, FtpGetFileEventArgs e)
    {
      // With no handler the stream stays null, which is refused as well.
      if (e.Success && (e.Stream == null))
        e.Success = false;
      CheckSuccess(parameters, e);
    }

    /// <summary>
    /// The reply repeats the command, e.g. "250 RMD command successful.".
    /// </summary>
    private void DoDelete(FtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
      FtpNameEventArgs e = new FtpNameEventArgs(connection, DoGetFullPath(connection, parameters.Parameters), true);
      OnDelete(e);
      CheckSuccess(parameters, e);
      SendResponse(connection, command, "250 " + command + " command successful.");
    }

    /// <summary>
    /// Shared by STOR, APPE and STOU; the name is resolved through DoGetFullPath and the PutFile
    /// handler supplies the stream to write into.
    /// </summary>
    private void DoPutFile(FtpCommandConnection connection, TcpCommandParams parameters, string fileName, bool overwrite)
    {
      CheckAuthorized(connection, parameters, FtpServerPermissions.Upload);
      CheckDataConnection(connection, parameters);
      FtpPutFileEventArgs e = new FtpPutFileEventArgs(connection, DoGetFullPath(connection, fileName), overwrite, true);
      OnPutFile(e);
      CheckStream(parameters, e);
      // After REST, STOR keeps the file's first bytes and writes from the offset on (RFC 3659).
      if (overwrite && (connection.dataPosition > 0))
        e.Stream.Position = connection.dataPosition;
      TransferData(connection, parameters, fileName, e.Stream, true, true);
    }

    /// <summary>
    /// Builds the data connection for PORT or PASV. Settings are taken from the state at this
    /// moment, so later PROT changes do not reach it.
    /// </summary>
    private void InitDataConnection(FtpCommandConnection connection, TcpConnection dataConnection)
    {
      // With PROT P the data goes through TLS as the control connection does.
      if (connection.dataProtection)
      {
        TlsNetworkStream stream = new TlsNetworkStream();
        // The data stream asks for its certificate through the same GetCertificate event as the
        // control connection.
        stream.GetCertificate += new GetCertificateEventHandler(DoGetCertificate);
        stream.TlsFlags = TlsFlags;
        dataConnection.NetworkStream = stream;
      }
      else
        dataConnection.NetworkStream = new NetworkStream();
      // A client that never comes is given up after SessionTimeOut.
      dataConnection.TimeOut = SessionTimeOut;
      // BitsPerSec comes from the account set at PASS, which limits this user's data speed.
      dataConnection.BatchSize = BatchSize;
      dataConnection.BitsPerSec = connection.dataBitsPerSec;
      // Upload data is read until the client closes the connection.
      dataConnection.IsReadUntilClose = true;
      // The data side uses the same local address as the control connection.
      dataConnection.LocalBinding = Connection.GetIPAddressStr(connection.IP);
      // The previous data connection, if any, is dropped, and so is the REST offset.
      connection.AssignDataConnection(dataConnection);
    }

    /// <summary>
    /// Forwards certificate requests from data streams to the server's GetCertificate event.
    /// </summary>
    private void DoGetCertificate(object sender, GetCertificateEventArgs e)
    {
      OnGetCertificate(e);
    }

    /// <summary>
    /// Sends 150, opens the data connection that PASV or PORT prepared, moves the data through it
    /// and closes the data stream. A data connection serves one transfer only.
    /// </summary>
    private void TransferData(FtpCommandConnection connection, TcpCommandParams parameters, string name, Stream data, bool upload, bool isFile)
    {
      TcpConnection dataConnection = connection.DataConnection;
      FtpFileTransferEventArgs e = new FtpFileTransferEventArgs(connection, name, FtpFileTransferStatus.Success);
      // The 150 goes out before the connection is made, because in passive mode the client may
      // connect only after it sees this reply.
      SendResponse(connection, parameters.Command, "150 Opening data connection for " + name + ".");
      try
      {
        // The type matches the one InitDataConnection was given: a listener after PASV, a client
        // connection after PORT.
        if (connection.passiveMode)
          ((TcpServerConnection) dataConnection).Accept();
        else
          ((TcpClientConnection) dataConnection).Open(connection.dataIP, connection.dataPort);
        if (upload)
          dataConnection.ReadData(data);
        else
          dataConnection.WriteData(data);
        dataConnection.Close(true);
      }
      catch (SocketError ex)
      {
        e.Status = FtpFileTransferStatus.Fail;
        e.ErrorMessage = ex.Message;
      }
      finally
      {
        // The stream came from an event handler or the listing, and it is closed here on every
        // path.
        data.Close();
      }

      // The data connection is dropped and the reply sent under the data lock, so an ABOR either
      // cuts the transfer before this or finds it over and answers after the reply.
      lock (connection.dataLock)
      {
        // IsAborted is set by the Abort call in HandleABOR, and it takes precedence over success
        // or failure.
        if (dataConnection.IsAborted)
          e.Status = FtpFileTransferStatus.Abort;
        // The data connection serves this transfer only, so the next transfer needs a new PORT or
        // PASV.
        connection.AssignDataConnection(null);
        if (isFile)
          OnFileTransferCompleted(e);
        switch (e.Status)
        {
          case FtpFileTransferStatus.Success:
            // A ResponseMessage set by a FileTransferCompleted handler replaces the default text.
            SendResponse(connection, parameters.Command, "226 " + (StringUtils.IsEmpty(e.ResponseMessage) ? "Transfer complete." : e.ResponseMessage));
            break;
          case FtpFileTransferStatus.Abort:
            // The transfer command gets 426, then the ABOR that cut it gets 226.
            SendResponse(connection, parameters.Command, "426 Connection closed; transfer aborted.");
            SendResponse(connection, "ABOR", "226 ABOR command successful.");
            break;
          default:
            // Failure: the socket error's message is sent with 426.
            SendResponse(connection, parameters.Command, "426 " + e.ErrorMessage);
            break;
        }
      }
    }

    /// <summary>
    /// For code 211 and lines "a", "b", "c" it sends "211-a", "211-b" and "211 c", each line but
    /// the last ending with EOL; a single line gives just "211 a".
    /// </summary>
    private void SendMultiLineResponse(CommandConnection connection, string command, int code, string[] lines)
    {
      // Every line but the last reads "code-text" and the last "code text" (RFC 959).
      StringBuilder response = new StringBuilder();
      for (int i = 0; i < lines.Length - 1; i++)
        response.Append(code + "-" + lines[i] + EOL);
      SendResponse(connection, command, response.ToString() + code + " " + lines[lines.Length - 1]);
    }

    /// <summary>
    /// Resolves a name against the current folder to a path from the login root. "." and ".."
    /// steps are resolved and never climb above "/", e.g. "/pub" with "../a/./b" gives "/a/b".
    /// </summary>
    private string GetVirtualPath(FtpCommandConnection connection, string pathName)
    {
      ArrayList steps = new ArrayList();
      // A name that does not start with "/" is relative to currentDir. For example, "/pub" with
      // "a/../b" gives "/pub/a/../b", which becomes "/pub/b".
      string path = pathName.StartsWith("/") ? pathName : connection.currentDir + "/" + pathName;
      // Backslashes split steps too, and empty steps from "//" or a trailing "/" are dropped.
      foreach (string step in path.Split('/', '\\'))
      {
        if (step == "..")
        {
          if (steps.Count > 0)
            steps.RemoveAt(steps.Count - 1);
        }
        else if ((step.Length > 0) && (step != "."))
          steps.Add(step);
      }
      return "/" + String.Join("/", (string[]) steps.ToArray(typeof(string)));
    }

    /// <summary>
    /// Gives the storage path for a name the client sent: the GetFullPath event's Result when it
    /// is handled, otherwise the login root followed by the path from it with backslashes.
    /// </summary>
    private string DoGetFullPath(FtpCommandConnection connection, string pathName)
    {
      // The handler gets the login root, the current folder and the raw name, and its Result is
      // used only when it sets Handled.
      FtpGetFullPathEventArgs e = new FtpGetFullPathEventArgs(connection, connection.rootDir, connection.currentDir, pathName);
      OnGetFullPath(e);
      if (e.Handled)
        return e.Result;
      // For example, root "C:\ftp", current folder "/pub" and name "f.txt" give
      // "C:\ftp\pub\f.txt", because the virtual path always starts with "/".
      return connection.rootDir + GetVirtualPath(connection, pathName).Replace('/', '\\');
    }

    #endregion

    /// <summary>
    /// Sends the greeting to a connected client.
    /// </summary>
    protected internal override void OnConnectionAccepted(ConnectionEventArgs e)
    {
      // The 220 greeting with ServerName is the first thing a client receives.
      base.OnConnectionAccepted(e);
      SendResponse((CommandConnection) e.Connection, String.Empty, "220 " + ServerName);
    }

    /// <summary>
    /// Answers an error that escaped a command with 451.
    /// </summary>
    protected override void ProcessUnhandledError(CommandConnection connection, TcpCommandParams parameters, Exception ex)
    {
      // An exception no handler dealt with gets 451 with its trimmed message, so the client still
      // receives a reply.
      SendResponse(connection, parameters.Command, "451 " + ex.Message.Trim());
    }

    /// <summary>
    /// Every connection is an FtpCommandConnection, which the handlers rely on for their
    /// per-connection state.
    /// </summary>
    protected override UserConnection CreateDefaultConnection()
    {
      return new FtpCommandConnection();
    }

    /// <summary>
    /// NLST shares HandleLIST, which checks the command text. The extra true on ABOR and STAT marks
    /// them as out of band.
    /// </summary>
    protected override void GetCommands()
    {
      Commands.Add(new FtpCommandInfo("USER", new FtpCommandHandler(HandleUSER)));
      Commands.Add(new FtpCommandInfo("PASS", new FtpCommandHandler(HandlePASS)));
      Commands.Add(new FtpCommandInfo("AUTH", new FtpCommandHandler(HandleAUTH)));
      Commands.Add(new FtpCommandInfo("PBSZ", new FtpCommandHandler(HandlePBSZ)));
      Commands.Add(new FtpCommandInfo("PROT", new FtpCommandHandler(HandlePROT)));
      Commands.Add(new FtpCommandInfo("CWD", new FtpCommandHandler(HandleCWD)));
      Commands.Add(new FtpCommandInfo("CDUP", new FtpCommandHandler(HandleCDUP)));
      Commands.Add(new FtpCommandInfo("PWD", new FtpCommandHandler(HandlePWD)));
      Commands.Add(new FtpCommandInfo("MKD", new FtpCommandHandler(HandleMKD)));
      Commands.Add(new FtpCommandInfo("RMD", new FtpCommandHandler(HandleRMD)));
      Commands.Add(new FtpCommandInfo("DELE", new FtpCommandHandler(HandleDELE)));
      Commands.Add(new FtpCommandInfo("RNFR", new FtpCommandHandler(HandleRNFR)));
      Commands.Add(new FtpCommandInfo("RNTO", new FtpCommandHandler(HandleRNTO)));
      Commands.Add(new FtpCommandInfo("RETR", new FtpCommandHandler(HandleRETR)));
      Commands.Add(new FtpCommandInfo("STOR", new FtpCommandHandler(HandleSTOR)));
      Commands.Add(new FtpCommandInfo("APPE", new FtpCommandHandler(HandleAPPE)));
      Commands.Add(new FtpCommandInfo("STOU", new FtpCommandHandler(HandleSTOU)));
      Commands.Add(new FtpCommandInfo("LIST", new FtpCommandHandler(HandleLIST)));
      Commands.Add(new FtpCommandInfo("NLST", new FtpCommandHandler(HandleLIST)));
      Commands.Add(new FtpCommandInfo("PORT", new FtpCommandHandler(HandlePORT)));
      Commands.Add(new FtpCommandInfo("PASV", new FtpCommandHandler(HandlePASV)));
      Commands.Add(new FtpCommandInfo("TYPE", new FtpCommandHandler(HandleTYPE)));
      Commands.Add(new FtpCommandInfo("MODE", new FtpCommandHandler(HandleMODE)));
      Commands.Add(new FtpCommandInfo("STRU", new FtpCommandHandler(HandleSTRU)));
      Commands.Add(new FtpCommandInfo("REST", new FtpCommandHandler(HandleREST)));
      Commands.Add(new FtpCommandInfo("SIZE", new FtpCommandHandler(HandleSIZE)));
      Commands.Add(new FtpCommandInfo("ABOR", new FtpCommandHandler(HandleABOR), true));
      Commands.Add(new FtpCommandInfo("STAT", new FtpCommandHandler(HandleSTAT), true));
      Commands.Add(new FtpCommandInfo("SITE", new FtpCommandHandler(HandleSITE)));
      Commands.Add(new FtpCommandInfo("HELP", new FtpCommandHandler(HandleHELP)));
      Commands.Add(new FtpCommandInfo("NOOP", new FtpCommandHandler(HandleNOOP)));
      Commands.Add(new FtpCommandInfo("QUIT", new FtpCommandHandler(HandleQUIT)));
      Commands.Add(new FtpCommandInfo("SYST", new FtpCommandHandler(HandleSYST)));
    }

    /// <summary>
    /// Gives unknown commands a handler that answers 500.
    /// </summary>
    protected override TcpCommandInfo GetNullCommand(TcpCommandParams parameters)
    {
      return new FtpCommandInfo(parameters.Command, new FtpCommandHandler(HandleNullCommand));
    }

    protected virtual void OnAuthenticate(FtpAuthenticateEventArgs e)
    {
      // Each OnX method reads its delegate from Events by key and calls it only when a handler is
      // attached.
      FtpAuthenticateEventHandler handler = (FtpAuthenticateEventHandler) Events[authenticate];
      if (handler != null)
        handler(this, e);
    }

    protected virtual void OnStateChanged(FtpConnectionEventArgs e)
    {
      FtpConnectionEventHandler handler = (FtpConnectionEventHandler) Events[stateChanged];
      if (handler != null)
        handler(this, e);
    }

    protected virtual void OnGetFullPath(FtpGetFullPathEventArgs e)
    {
      FtpGetFullPathEventHandler handler = (FtpGetFullPathEventHandler) Events[getFullPath];
      if (handler != null)
        handler(this, e);
    }

    protected virtual void OnCreateDir(FtpNameEventArgs e)
    {
      FtpNameEventHandler handler = (FtpNameEventHandler) Events[createDir];
      if (handler != null)
        handler(this, e);
    }

    protected virtual void OnDelete(FtpNameEventArgs e)
    {
      FtpNameEventHandler handler = (FtpNameEventHandler) Events[delete];
      if (handler != null)
        handler(this, e);
    }

    protected virtual void OnRename(FtpRenameEventArgs e)
    {
      FtpRenameEventHandler handler = (FtpRenameEventHandler) Events[rename];
      if (handler != null)
        handler(this, e);
    }

    protected virtual void OnPutFile(FtpPutFileEventArgs e)
    {
      FtpPutFileEventHandler handler = (FtpPutFileEventHandler) Events[putFile];
      if (handler != null)
        handler(this, e);
    }

    protected virtual void OnGetFile(FtpGetFileEventArgs e)
    {
      FtpGetFileEventHandler handler = (FtpGetFileEventHandler) Events[getFile];
      if (handler != null)
        handler(this, e);
    }

    protected virtual void OnGetFileList(FtpFileListEventArgs e)
    {
      FtpFileListEventHandler handler = (FtpFileListEventHandler) Events[getFileList];
      if (handler != null)
        handler(this, e);
    }

    protected virtual void OnFileTransferCompleted(FtpFileTransferEventArgs e)
    {
      FtpFileTransferEventHandler handler = (FtpFileTransferEventHandler) Events[fileTransferCompleted];
      if (handler != null)
        handler(this, e);
    }

    protected virtual void OnHelpCommand(FtpHelpCommandEventArgs e)
    {
      FtpHelpCommandEventHandler handler = (FtpHelpCommandEventHandler) Events[helpCommand];
      if (handler != null)
        handler(this, e);
    }

    protected virtual void OnSiteCommand(FtpSiteCommandEventArgs e)
    {
      FtpSiteCommandEventHandler handler = (FtpSiteCommandEventHandler) Events[siteCommand];
      if (handler != null)
        handler(this, e);
    }

    /// <summary>
    /// Sets the defaults: no accounts, empty root, MsDos listing style, and the standard FTP port.
    /// </summary>
    protected void Init()
    {
      userAccounts = new FtpUserAccountList();
      rootDir = String.Empty;
      dirListingStyle = DirListingStyle.MsDos;
      Port = FtpUtils.DefaultFtpPort;
      ServerName = "Contoso FTP service";
    }

    /// <summary>
    /// Creates an instance of the FtpServer component. Until UserAccounts gets accounts or the
    /// Authenticate event accepts users, every login is refused.
    /// </summary>
    public FtpServer() : base()
    {
      // The fields must be set here because the properties and handlers use them.
      Init();
    }

    /// <summary>
    /// Gets the FTP user accounts.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public FtpUserAccountList UserAccounts
    {
      // Read-only: accounts are added to this list rather than replacing it, and the designer
      // serializes its content.
      get
      {
        return userAccounts;
      }
    }

    /// <summary>
    /// Gets or sets the folder that "/" stands for, for users whose account names no RootDir.
    /// </summary>
    [DefaultValue("")]
    public string RootDir
    {
      get
      {
        return rootDir;
      }
      set
      {
        rootDir = value;
      }
    }

    /// <summary>
    /// Gets or sets the format of the LIST lines.
    /// </summary>
    [DefaultValue(DirListingStyle.MsDos)]
    public DirListingStyle DirListingStyle
    {
      get
      {
        return dirListingStyle;
      }
      set
      {
        dirListingStyle = value;
      }
    }

    /// <summary>
    /// Occurs when a client sends its password. Set Handled and IsAuthorized to decide the login
    /// yourself; otherwise the password is checked against Account.
    /// </summary>
    public event FtpAuthenticateEventHandler Authenticate
    {
      // Handlers are kept in the component's Events list under the shared static key.
      add { Events.AddHandler(authenticate, value); }
      remove { Events.RemoveHandler(authenticate, value); }
    }

    /// <summary>
    /// Occurs when a connection logs in or out; see IsAuthorized.
    /// </summary>
    public event FtpConnectionEventHandler StateChanged
    {
      add { Events.AddHandler(stateChanged, value); }
      remove { Events.RemoveHandler(stateChanged, value); }
    }

    /// <summary>
    /// Occurs when a name the client sent is turned into a storage path.
    /// </summary>
    public event FtpGetFullPathEventHandler GetFullPath
    {
      add { Events.AddHandler(getFullPath, value); }
      remove { Events.RemoveHandler(getFullPath, value); }
    }

    /// <summary>
    /// Occurs on MKD.
    /// </summary>
    public event FtpNameEventHandler CreateDir
    {
      add { Events.AddHandler(createDir, value); }
      remove { Events.RemoveHandler(createDir, value); }
    }

    /// <summary>
    /// Occurs on DELE for a file and on RMD for a folder.
    /// </summary>
    public event FtpNameEventHandler Delete
    {
      add { Events.AddHandler(delete, value); }
      remove { Events.RemoveHandler(delete, value); }
    }

    /// <summary>
    /// Occurs on RNTO.
    /// </summary>
    public event FtpRenameEventHandler Rename
    {
      add { Events.AddHandler(rename, value); }
      remove { Events.RemoveHandler(rename, value); }
    }

    /// <summary>
    /// Occurs on STOR, APPE and STOU; assign the Stream the upload is written to.
    /// </summary>
    public event FtpPutFileEventHandler PutFile
    {
      add { Events.AddHandler(putFile, value); }
      remove { Events.RemoveHandler(putFile, value); }
    }

    /// <summary>
    /// Occurs on RETR and SIZE; assign the Stream the file is read from.
    /// </summary>
    public event FtpGetFileEventHandler GetFile
    {
      add { Events.AddHandler(getFile, value); }
      remove { Events.RemoveHandler(getFile, value); }
    }

    /// <summary>
    /// Occurs on LIST and NLST; fill FileList.
    /// </summary>
    public event FtpFileListEventHandler GetFileList
    {
      add { Events.AddHandler(getFileList, value); }
      remove { Events.RemoveHandler(getFileList, value); }
    }

    /// <summary>
    /// Occurs when a download or upload has ended, before the reply is sent.
    /// </summary>
    public event FtpFileTransferEventHandler FileTransferCompleted
    {
      add { Events.AddHandler(fileTransferCompleted, value); }
      remove { Events.RemoveHandler(fileTransferCompleted, value); }
    }

    /// <summary>
    /// Occurs on HELP.
    /// </summary>
    public event FtpHelpCommandEventHandler HelpCommand
    {
      add { Events.AddHandler(helpCommand, value); }
      remove { Events.RemoveHandler(helpCommand, value); }
    }

    /// <summary>
    /// Occurs on SITE.
    /// </summary>
    public event FtpSiteCommandEventHandler SiteCommand
    {
      add { Events.AddHandler(siteCommand, value); }
      remove { Events.RemoveHandler(siteCommand, value); }
    }
  }
}
