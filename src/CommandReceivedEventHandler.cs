namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the CommandReceived event.
	/// </summary>
	public delegate void CommandReceivedEventHandler(object sender, CommandReceivedEventArgs e);
}
