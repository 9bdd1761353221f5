namespace Expand.Net
{
    /// <summary>
    /// Represents the method that creates a new tcp command parameter instance.
    /// </summary>
    public delegate TcpCommandParams CreateCommandParameterHandler(CommandConnection connection);
}
