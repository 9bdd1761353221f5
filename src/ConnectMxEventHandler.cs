/*
 * Declares the delegate signature for MX connection event handlers.
 */
namespace Expand.Net
{
	public delegate void ConnectMxEventHandler(object sender, ConnectMxEventArgs e);
}
