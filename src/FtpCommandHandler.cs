namespace Expand.Net
{
    /// <summary>
    /// Represents the method that will handle the FtpCommand event.
    /// </summary>
    public delegate void FtpCommandHandler(FtpCommandConnection connection, string command, TcpCommandParams parameters);
}
