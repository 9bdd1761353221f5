namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the EppConnection event.
	/// </summary>
	public delegate void EppConnectionEventHandler(object sender, EppConnectionEventArgs e);
}
