using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;

namespace Expand.Net
{
  // Defines the file handling methods required by the FTP server.
  [ToolboxBitmap(typeof(FtpFileHandler), "FtpFileHandler.bmp")]
  public class FtpFileHandler : Component
  {
    private FtpServer server;

    private FtpFileInfo GetFtpFileInfo(FileInfo info)
    {
      FtpFileInfo result = new FtpFileInfo();

      result.FileName = info.Name;
      // Directories get no size; Length is read only for files because FileInfo.Length throws for
      // a directory.
      if ((info.Attributes & FileAttributes.Directory) > 0)
        result.IsDirectory = true;
      else
        result.Size = info.Length;
      if ((info.Attributes & FileAttributes.ReadOnly) > 0)
        result.IsReadOnly = true;
      result.ModifiedDate = info.LastWriteTime;

      return result;
    }

    private void DoCreateDir(object sender, FtpNameEventArgs e)
    {
      // An existing folder is reported as a failure here because Directory.CreateDirectory would
      // succeed silently on an existing path and the client would get no error.
      if (Directory.Exists(e.Name))
      {
        e.Success = false;
        e.ErrorMessage = "The directory " + e.Name + " already exists.";
        return;
      }

      try
      {
        Directory.CreateDirectory(e.Name);
      }
      catch (Exception ex)
      {
        e.Success = false;
        e.ErrorMessage = ex.Message;
      }
    }

    private void DoDelete(object sender, FtpNameEventArgs e)
    {
      try
      {
        FileInfo info = new FileInfo(e.Name);
        // A directory is detected through FileInfo attributes, so one FileInfo serves both kinds
        // of entry. Directory.Delete is called with recursive set to false, so a non-empty folder
        // throws and the message is reported to the client instead of removing its contents.
        if ((info.Attributes & FileAttributes.Directory) > 0)
          Directory.Delete(e.Name, false);
        else
          File.Delete(e.Name);
      }
      catch (Exception ex)
      {
        e.Success = false;
        e.ErrorMessage = ex.Message;
      }
    }

    private void DoRename(object sender, FtpRenameEventArgs e)
    {
      try
      {
        // Directories are checked first because File.Move throws for a directory path. If neither
        // exists, File.Move throws and the exception message becomes the error text.
        if (Directory.Exists(e.CurrentName))
          Directory.Move(e.CurrentName, e.NewName);
        else
          File.Move(e.CurrentName, e.NewName);
      }
      catch (Exception ex)
      {
        e.Success = false;
        e.ErrorMessage = ex.Message;
      }
    }

    private void DoPutFile(object sender, FtpPutFileEventArgs e)
    {
      try
      {
        // Overwrite selects FileMode.Create, which truncates an existing file to zero length;
        // otherwise FileMode.Append writes after the current end and creates the file if it is
        // missing. FileShare.Read lets downloads of the same file run while it is being written.
        // After REST the file is kept, and the server writes on from the offset.
        FileMode mode = (e.Connection.DataPosition > 0) ? FileMode.OpenOrCreate : FileMode.Create;
        e.Stream = new FileStream(e.FileName, e.Overwrite ? mode : FileMode.Append, FileAccess.Write, FileShare.Read);
      }
      catch (Exception ex)
      {
        e.Success = false;
        e.ErrorMessage = ex.Message;
      }
    }

    private void DoGetFile(object sender, FtpGetFileEventArgs e)
    {
      try
      {
        // FileShare.Read allows several clients to download the same file at once, but an upload
        // opened with write access elsewhere would make this open fail and set Success to false.
        e.Stream = new FileStream(e.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
      }
      catch (Exception ex)
      {
        e.Success = false;
        e.ErrorMessage = ex.Message;
      }
    }

    private void DoGetFileList(object sender, FtpFileListEventArgs e)
    {
      try
      {
        if (Directory.Exists(e.PathName))
        {
          // The mask is applied by the file system, so a mask such as "*.txt" returns only
          // matching entries, directories included when their names match.
          string[] fileList = Directory.GetFileSystemEntries(e.PathName, e.FileMask);
          foreach (string fileName in fileList)
          {
            FileInfo info = new FileInfo(fileName);
            // Hidden entries are skipped unless the request asks for them; entries without the
            // Hidden attribute are always listed.
            if (!e.IncludeHidden && (info.Attributes & FileAttributes.Hidden) > 0)
              continue;
            e.FileList.Add(GetFtpFileInfo(info));
          }
        }
        else
        {
          // A path that names a single file yields a one-item list, so listing a file returns just
          // that file. A path that is neither a folder nor a file leaves the list empty and
          // Success unchanged.
          if (File.Exists(e.PathName))
            e.FileList.Add(GetFtpFileInfo(new FileInfo(e.PathName)));
        }
      }
      catch (Exception ex)
      {
        e.Success = false;
        e.ErrorMessage = ex.Message;
      }
    }

    protected override void Dispose(bool disposing)
    {
      // Only on explicit disposal are the handlers removed from the server, so the server stops
      // calling into a disposed component.
      if (disposing)
        CleanEventHandlers();

      base.Dispose(disposing);
    }

    protected virtual void CleanEventHandlers()
    {
      // Removal works with a new delegate instance because delegates to the same method on the
      // same target compare equal.
      if (Server != null)
      {
        Server.CreateDir -= new FtpNameEventHandler(DoCreateDir);
        Server.Delete -= new FtpNameEventHandler(DoDelete);
        Server.Rename -= new FtpRenameEventHandler(DoRename);
        Server.PutFile -= new FtpPutFileEventHandler(DoPutFile);
        Server.GetFile -= new FtpGetFileEventHandler(DoGetFile);
        Server.GetFileList -= new FtpFileListEventHandler(DoGetFileList);
      }
    }

    protected virtual void InitEventHandlers()
    {
      if (Server != null)
      {
        Server.CreateDir += new FtpNameEventHandler(DoCreateDir);
        Server.Delete += new FtpNameEventHandler(DoDelete);
        Server.Rename += new FtpRenameEventHandler(DoRename);
        Server.PutFile += new FtpPutFileEventHandler(DoPutFile);
        Server.GetFile += new FtpGetFileEventHandler(DoGetFile);
        Server.GetFileList += new FtpFileListEventHandler(DoGetFileList);
      }
    }

    // Creates an instance of the FtpFileHandler component.
    public FtpFileHandler()
    {
    }

    /// <summary>
    /// Gets or sets the reference to an instance of the FtpServer component.
    /// </summary>
    public FtpServer Server
    {
      get
      {
        return server;
      }
      set
      {
        // Handlers are detached from the old server before the field changes and attached to the
        // new one after, so assigning the same server twice never registers them twice. Assigning
        // null only detaches.
        CleanEventHandlers();
        server = value;
        InitEventHandlers();
      }
    }
  }
}

namespace Expand.Net
{
  [Serializable]
  public class FtpServerError : TcpCommandServerError
  {
    public FtpServerError(string message, int errorCode) : base(message, errorCode)
    {
    }

    public FtpServerError(string command, string message, int errorCode) : base(command, message, errorCode)
    {
    }

    public FtpServerError(string command, string message, int errorCode, bool needClose) : base(command, message, errorCode, needClose)
    {
    }

    public FtpServerError(string command, string message, int errorCode, Exception exception) : base(command, message, errorCode, exception)
    {
    }

    public FtpServerError(string command, string message, int errorCode, Exception exception, bool needClose) :
      base(command, message, errorCode, exception, needClose)
    {
    }
  }
}

namespace Expand.Net
{
  // Base class for the event arguments that carry the current connection.
  public class FtpConnectionEventArgs : EventArgs
  {
    private FtpCommandConnection connection;

    // Creates an instance of the FtpConnectionEventArgs class.
    public FtpConnectionEventArgs(FtpCommandConnection connection)
    {
      this.connection = connection;
    }

    /// <summary>
    /// Gets the current connection.
    /// </summary>
    public FtpCommandConnection Connection
    {
      get
      {
        return connection;
      }
    }
  }

  public class FtpStatusEventArgs : FtpConnectionEventArgs
  {
    private bool success;
    private string errorMessage;

    public FtpStatusEventArgs(FtpCommandConnection connection, bool success) : base(connection)
    {
      this.success = success;
      // The error message starts empty instead of null, so callers can send it without a null
      // check.
      this.errorMessage = String.Empty;
    }

    /// <summary>
    /// Gets or sets a boolean value indicating if this operation succeeded.
    /// </summary>
    public bool Success
    {
      get
      {
        return success;
      }
      set
      {
        success = value;
      }
    }

    /// <summary>
    /// Gets or sets the error message in case the operation fails.
    /// </summary>
    public string ErrorMessage
    {
      get
      {
        return errorMessage;
      }
      set
      {
        errorMessage = value;
      }
    }
  }

  public class FtpGetFileEventArgs : FtpStatusEventArgs
  {
    private string fileName;
    private System.IO.Stream stream;

    public FtpGetFileEventArgs(FtpCommandConnection connection, string fileName, bool success) : base(connection, success)
    {
      this.fileName = fileName;
      // The stream starts null; a handler must assign one, and a handler that fails leaves it null
      // and sets Success to false.
      this.stream = null;
    }

    /// <summary>
    /// Gets the name of the file to be sent to the client.
    /// </summary>
    public string FileName
    {
      get
      {
        return fileName;
      }
    }

    /// <summary>
    /// To be assigned by the application.
    /// Gets or sets the Stream object used to send the file contents to the client
    /// </summary>
    public System.IO.Stream Stream
    {
      get
      {
        return stream;
      }
      set
      {
        stream = value;
      }
    }
  }

  public class FtpPutFileEventArgs : FtpGetFileEventArgs
  {
    private bool overwrite;

    public FtpPutFileEventArgs(FtpCommandConnection connection, string fileName, bool overwrite, bool success): base(connection, fileName, success)
    {
      this.overwrite = overwrite;
    }

    /// <summary>
    /// Gets a boolean value with true indicating that the file must be overwritten,
    /// false indicating that the file must be appended
    /// </summary>
    public bool Overwrite
    {
      get
      {
        return overwrite;
      }
    }
  }

  // Contains information for the FileTransferCompleted event.
  public class FtpFileTransferEventArgs : FtpConnectionEventArgs
  {
    private FtpFileTransferStatus status;
    private string errorMessage;
    private string responseMessage;
    private string fileName;

    // Creates an instance of the FtpFileTransferEventArgs class.
    // Specify the transfer status in the status parameter.
    public FtpFileTransferEventArgs(FtpCommandConnection connection, string fileName, FtpFileTransferStatus status, string errorMessage) :
      base(connection)
    {
      this.fileName = fileName;
      this.status = status;
      this.errorMessage = errorMessage;
    }

    public FtpFileTransferEventArgs(FtpCommandConnection connection, string fileName, FtpFileTransferStatus status) : base(connection)
    {
      this.fileName = fileName;
      this.status = status;
      // This overload stores an empty error message; ResponseMessage stays null in both
      // constructors until it is set.
      this.errorMessage = String.Empty;
    }

    /// <summary>
    /// Gets or sets the file transfer status.
    /// </summary>
    public FtpFileTransferStatus Status
    {
      get
      {
        return status;
      }
      set
      {
        status = value;
      }
    }

    /// <summary>
    /// Gets or sets the error message that will be sent to the client in case an error occurs.
    /// </summary>
    public string ErrorMessage
    {
      get
      {
        return errorMessage;
      }
      set
      {
        errorMessage = value;
      }
    }

    /// <summary>
    /// Gets or sets the message that will be sent to the client.
    /// </summary>
    public string ResponseMessage
    {
      get
      {
        return responseMessage;
      }
      set
      {
        responseMessage = value;
      }
    }

    /// <summary>
    /// Gets the file name of the file that we are putting or getting.
    /// </summary>
    public string FileName
    {
      get
      {
        return fileName;
      }
    }
  }

  // Contains the information for the Authenticate event.
  public class FtpAuthenticateEventArgs : FtpConnectionEventArgs
  {
    private FtpUserAccountItem account;
    private string userName;
    private string password;
    private bool isAuthorized;
    private bool handled;

    // Creates an instance of the FtpAuthenticateEventArgs class
    // Specify the authentication results as isAuthorized and the Handled value.
    public FtpAuthenticateEventArgs(FtpCommandConnection connection, FtpUserAccountItem account, string userName, string password,
      bool isAuthorized, bool handled) : base(connection)
    {
      this.account = account;
      this.userName = userName;
      this.password = password;
      this.isAuthorized = isAuthorized;
      this.handled = handled;
    }

    /// <summary>
    /// Gets or sets the account associated with the user.
    /// </summary>
    public FtpUserAccountItem Account
    {
      get
      {
        return account;
      }
      set
      {
        account = value;
      }
    }

    /// <summary>
    /// Returns the username sent by the client.
    /// </summary>
    public string UserName
    {
      get
      {
        return userName;
      }
    }

    /// <summary>
    /// Returns the password sent by the client.
    /// </summary>
    public string Password
    {
      get
      {
        return password;
      }
    }

    /// <summary>
    /// Specify or retrieve the authentication status.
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
    /// Set Handled to true if you will authenticate the client.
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

  // Contains the information for the events that require a name.
  public class FtpNameEventArgs : FtpStatusEventArgs
  {
    private string name;

    /// <summary>
    /// Creates an instance of the FtpNameEventArgs class.
    /// Specify in name the file or directory the operation applies to.
    /// </summary>
    public FtpNameEventArgs(FtpCommandConnection connection, string name, bool success) : base(connection, success)
    {
      this.name = name;
    }

    /// <summary>
    /// Returns the name of the file or directory the operation applies to.
    /// </summary>
    public string Name
    {
      get
      {
        return name;
      }
    }
  }

  public class FtpFileListEventArgs : FtpStatusEventArgs
  {
    private string pathName;
    private string fileMask;
    private bool includeHidden;
    private FtpFileInfoList fileList;

    public FtpFileListEventArgs(FtpCommandConnection connection, string pathName, string fileMask, bool includeHidden,
      FtpFileInfoList fileList, bool success) : base(connection, success)
    {
      this.pathName = pathName;
      this.fileMask = fileMask;
      this.includeHidden = includeHidden;
      this.fileList = fileList;
    }

    /// <summary>
    /// Gets the path of the folder to be listed.
    /// </summary>
    public string PathName
    {
      get
      {
        return pathName;
      }
    }

    /// <summary>
    /// Gets the file mask that the file list should match.
    /// </summary>
    public string FileMask
    {
      get
      {
        return fileMask;
      }
    }

    /// <summary>
    /// Indicates if the hidden files and folders should be listed.
    /// </summary>
    public bool IncludeHidden
    {
      get
      {
        return includeHidden;
      }
    }

    /// <summary>
    /// Contains the list of files and folders.
    /// </summary>
    public FtpFileInfoList FileList
    {
      get
      {
        return fileList;
      }
    }
  }

  public class FtpRenameEventArgs : FtpStatusEventArgs
  {
    private string currentName;
    private string newName;

    public FtpRenameEventArgs(FtpCommandConnection connection, string currentName, string newName, bool success) : base(connection, success)
    {
      this.currentName = currentName;
      this.newName = newName;
    }

    /// <summary>
    /// The function retrieves the name of the file or folder that will be renamed.
    /// </summary>
    public string CurrentName
    {
      get
      {
        return currentName;
      }
    }

    /// <summary>
    /// The function retrieves the new name of the file or folder.
    /// </summary>
    public string NewName
    {
      get
      {
        return newName;
      }
    }
  }

  /// <summary>
  /// Contains information for the HelpCommand event.
  /// </summary>
  public class FtpHelpCommandEventArgs : FtpConnectionEventArgs
  {
    private string parameters;
    private string[] helpText;

    public FtpHelpCommandEventArgs(FtpCommandConnection connection, string parameters) : base(connection)
    {
      this.parameters = parameters;
      // HelpText stays null unless a handler assigns it.
      helpText = null;
    }

    /// <summary>
    /// Contains the parameter for the HELP command.
    /// </summary>
    public string Parameters
    {
      get
      {
        return parameters;
      }
    }

    /// <summary>
    /// Should be assigned in the event.
    /// Contains the help text sent to the client.
    /// </summary>
    public string[] HelpText
    {
      get
      {
        return helpText;
      }
      set
      {
        helpText = value;
      }
    }
  }

  /// <summary>
  /// Contains information for the SiteCommand event.
  /// </summary>
  public class FtpSiteCommandEventArgs : FtpConnectionEventArgs
  {
    private string parameters;
    private string[] response;
    private int statusCode;

    public FtpSiteCommandEventArgs(FtpCommandConnection connection, string parameters) : base(connection)
    {
      this.parameters = parameters;
      // Response stays null unless a handler assigns it.
      this.response = null;
      // 214 is the FTP reply code for help messages, used as the default when the handler does not
      // set one.
      this.statusCode = 214;
    }

    /// <summary>
    /// Contains the parameter for the SITE command.
    /// </summary>
    public string Parameters
    {
      get
      {
        return parameters;
      }
    }

    /// <summary>
    /// Should be assigned in the event.
    /// Contains the response text sent to the client.
    /// </summary>
    public string[] Response
    {
      get
      {
        return response;
      }
      set
      {
        response = value;
      }
    }

    /// <summary>
    /// Should be assigned in the event.
    /// Contains the status code of the response. The default is 214.
    /// </summary>
    public int StatusCode
    {
      get
      {
        return statusCode;
      }
      set
      {
        statusCode = value;
      }
    }
  }

  /// <summary>
  /// Contains information for the GetFullPath event.
  /// </summary>
  public class FtpGetFullPathEventArgs : FtpConnectionEventArgs
  {
    private string rootDir;
    private string currentDir;
    private string pathName;
    private bool handled;
    private string result;

    public FtpGetFullPathEventArgs(FtpCommandConnection connection, string rootDir, string currentDir, string pathName) : base(connection)
    {
      this.rootDir = rootDir;
      this.currentDir = currentDir;
      this.pathName = pathName;
      this.handled = false;
      // Result starts empty and Handled false, so an unhandled event produces no path of its own.
      this.result = String.Empty;
    }

    /// <summary>
    /// The client's login directory.
    /// </summary>
    public string RootDir
    {
      get
      {
        return rootDir;
      }
    }

    /// <summary>
    /// The client's current directory.
    /// </summary>
    public string CurrentDir
    {
      get
      {
        return currentDir;
      }
    }

    /// <summary>
    /// Contains the pathname we are going to convert to its full path.
    /// </summary>
    public string PathName
    {
      get
      {
        return pathName;
      }
    }

    /// <summary>
    /// Should be assigned the full path equivalent of PathName
    /// </summary>
    public string Result
    {
      get
      {
        return result;
      }
      set
      {
        result = value;
      }
    }

    /// <summary>
    /// Should be set to true when the event is handled.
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
}

namespace Expand.Net
{
  public class FtpCommandConnection : CommandConnection
  {
    // Commands
    internal object dataLock;
    internal bool isAuthorized;
    internal string userName;
    internal string rootDir;
    internal FtpTransferMode transferMode;
    internal FtpTransferStructure transferStructure;
    internal FtpTransferType transferType;
    internal long dataPosition;
    internal bool passiveMode;
    internal int dataPort;
    internal IPAddress dataIP;
    private FtpServerPermissions permissions;
    private TcpConnection dataConnection;
    internal string currentDir;
    internal string currentName;    // RNFR

    // Util
    internal bool dataProtection;
    internal int dataBitsPerSec;

    internal void AssignDataConnection(TcpConnection connection)
    {
      // The lock keeps the swap of the data connection and the reset of the position atomic
      // against other threads using dataLock. Any previous connection is disposed before being
      // replaced, and passing null just closes the current one.
      lock (dataLock)
      {
        if (dataConnection != null)
        {
          dataConnection.Dispose();
          dataConnection = null;
        }
        dataConnection = connection;
        // Each new data connection starts from position zero, so a restart offset must be set
        // after the connection is assigned.
        dataPosition = 0;
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        AssignDataConnection(null);

      base.Dispose(disposing);
    }

    public FtpCommandConnection()
    {
      InitParams();
    }

    public void InitParams()
    {
      // The lock object is recreated here, so calling InitParams while another thread holds the
      // old lock leaves the two threads locking different objects.
      dataLock = new object();

      // Initialize the transfer properties

      transferMode = FtpTransferMode.Stream;
      transferStructure = FtpTransferStructure.File;
      transferType = FtpTransferType.Ascii;

      // Initialize the folder properties

      currentDir = "/";

      // Authentication property

      isAuthorized = false;

      // Initialize the permission property

      permissions = FtpServerPermissions.All;

      // Initialize the data connection properties

      dataPosition = 0;

      // All session values return to the state of a fresh, unauthenticated connection: root "/" as
      // the current folder, full permissions, ASCII stream file transfers, active mode and no
      // speed limit.
      currentName = String.Empty;
      userName = String.Empty;
      rootDir = String.Empty;
      dataPort = 0;
      dataIP = null;
      passiveMode = false;

      dataProtection = false;
      // Zero is the default data speed for the connection.
      dataBitsPerSec = 0;
    }

    /// <summary>
    /// Provides a boolean value indicating if the connection signed in correctly.
    /// </summary>
    public bool IsAuthorized
    {
      get
      {
        return isAuthorized;
      }
    }

    /// <summary>
    /// Provides the current directory of the connection.
    /// </summary>
    public string CurrentDir
    {
      get
      {
        return currentDir;
      }
    }

    /// <summary>
    /// Provides the system rootdir as the connection sees it.
    /// </summary>
    public string RootDir
    {
      get
      {
        return rootDir;
      }
    }

    /// <summary>
    /// Provides the current data position.
    /// </summary>
    public long DataPosition
    {
      get
      {
        return dataPosition;
      }
    }

    /// <summary>
    /// Provides the name assigned with the RNFR command.
    /// </summary>
    public string CurrentName
    {
      get
      {
        return currentName;
      }
    }

    /// <summary>
    /// Provides the TcpConnection that should be used to send a data connection.
    /// If in passive mode the user should connect to this connection.
    /// </summary>
    public TcpConnection DataConnection
    {
      get
      {
        return dataConnection;
      }
    }

    /// <summary>
    /// Provides the transfer mode currently active in the connection.
    /// </summary>
    public FtpTransferMode TransferMode
    {
      get
      {
        return transferMode;
      }
    }

    /// <summary>
    /// Provides the transfer structure currently active in the connection.
    /// </summary>
    public FtpTransferStructure TransferStructure
    {
      get
      {
        return transferStructure;
      }
    }

    /// <summary>
    /// Provides the transfer type currently active in the connection.
    /// </summary>
    public FtpTransferType TransferType
    {
      get
      {
        return transferType;
      }
    }

    /// <summary>
    /// Provides the username of the current authenticated connection, if the connection did not authenticate this value will be empty.
    /// </summary>
    public string UserName
    {
      get
      {
        return userName;
      }
    }

    /// <summary>
    /// Gets or sets the permissions assigned to this connection.
    /// </summary>
    public FtpServerPermissions Permissions
    {
      get
      {
        return permissions;
      }
      set
      {
        permissions = value;
      }
    }

    /// <summary>
    /// Provides the IP address used by the client in an active connection. If the connection is in passive mode this is the IP address that the client should connect to.
    /// </summary>
    public IPAddress DataIP
    {
      get
      {
        return dataIP;
      }
    }

    /// <summary>
    /// Provides the data port used in an active connection. If the connection is in passive mode the data port assigned is the one the client should connect to.
    /// </summary>
    public int DataPort
    {
      get
      {
        return dataPort;
      }
    }

    /// <summary>
    /// Provides a boolean value indicating if the connection is in passive mode.
    /// </summary>
    public bool PassiveMode
    {
      get
      {
        return passiveMode;
      }
    }

    /// <summary>
    /// Specifies if the connection is in Private Protection mode. When in this mode the data connection should be SSL encrypted.
    /// </summary>
    public bool DataProtection
    {
      get
      {
        return dataProtection;
      }
    }

    /// <summary>
    /// Provides the current data transfer speed assigned to this connection. Defaults to 0.
    /// </summary>
    public int DataBitsPerSec
    {
      get
      {
        return dataBitsPerSec;
      }
    }
  }
}

namespace Expand.Net
{
  public class FtpUserAccountItem : UserAccountItem
  {
    private FtpServerPermissions permissions;
    private string rootDir;
    private int bitsPerSec;

    /// <summary>
    /// A new account has full permissions and an empty root folder.
    /// </summary>
    public FtpUserAccountItem()
    {
      // A new account has full permissions and an empty root folder; BitsPerSec stays zero.
      this.permissions = FtpServerPermissions.All;
      this.rootDir = String.Empty;
    }

    /// <summary>
    /// Creates an instance of the FtpUserAccountItem class.
    /// </summary>
    public FtpUserAccountItem(string userName, string password, string displayName, string rootDir, FtpServerPermissions permissions) : base(userName, password, displayName)
    {
      // The root folder is stored as given here, without the trailing backslash trimming that the
      // RootDir setter applies.
      this.permissions = permissions;
      this.rootDir = rootDir;
    }

    /// <summary>
    /// Accounts made from a name and password get full permissions and an empty root folder.
    /// </summary>
    public FtpUserAccountItem(string userName, string password) : base(userName, password)
    {
      this.permissions = FtpServerPermissions.All;
      this.rootDir = String.Empty;
    }
    
    [DefaultValue(FtpServerPermissions.All)]
    public FtpServerPermissions Permissions
    {
      get
      {
        return permissions;
      }
      set
      {
        permissions = value;
      }
    }

    [DefaultValue("")]
    public string RootDir
    {
      get
      {
        return rootDir;
      }
      set
      {
        if (rootDir != value)
        {
          rootDir = value;
          // A single trailing backslash is removed, so "C:\ftp\" is stored as "C:\ftp". Only one
          // is removed, so "C:\ftp\\" becomes "C:\ftp\". The comparison with the old value happens
          // before trimming, so setting "C:\ftp\" when "C:\ftp" is stored assigns and trims again
          // to the same value.
          if (!StringUtils.IsEmpty(rootDir) && rootDir[rootDir.Length - 1] == '\\')
            rootDir = rootDir.Remove(rootDir.Length - 1, 1);
        }
      }
    }

    /// <summary>
    /// Zero is the default speed for the account.
    /// </summary>
    [DefaultValue(0)]
    public int BitsPerSec
    {
      get
      {
        return bitsPerSec;
      }
      set
      {
        bitsPerSec = value;
      }
    }
  }
}

namespace Expand.Net
{
  /// <summary>
  /// Manages a list of FtpUserAccountItem objects.
  /// </summary>
  public class FtpUserAccountList : UserAccountList
  {
    /// <summary>
    /// Gets the FtpUserAccountItem at the given index from the collection.
    /// </summary>
    public new FtpUserAccountItem this[int index]
    {
      get
      {
        // The cast throws InvalidCastException if the list holds an item that is not an
        // FtpUserAccountItem.
        return (FtpUserAccountItem)base[index];
      }
    }

    /// <summary>
    /// Retrieves an account with the specified user name from the collection.
    /// </summary>
    public new FtpUserAccountItem AccountByUserName(string userName)
    {
      // The result is cast directly, so an account of another type in the list throws
      // InvalidCastException; a null result passes through the cast unchanged.
      return (FtpUserAccountItem)base.AccountByUserName(userName);
    }
  }
}

namespace Expand.Net
{
  public class FtpCommandInfo : TcpCommandInfo
  {
    private FtpCommandHandler handler;

    public FtpCommandInfo(string name, FtpCommandHandler handler, bool isOOB) : base(name, isOOB)
    {
      this.handler = handler;
    }

    /// <summary>
    /// Creates an instance of the FtpCommandInfo class.
    /// </summary>
    public FtpCommandInfo(string name, FtpCommandHandler handler) : base(name)
    {
      this.handler = handler;
    }

    public override void Execute(CommandConnection connection, TcpCommandParams parameters)
    {
      // The connection is cast without a check, so this command must only run on connections of
      // type FtpCommandConnection or an InvalidCastException is thrown.
      handler((FtpCommandConnection)connection, Name, parameters);
    }
  }
}
