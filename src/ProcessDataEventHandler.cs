/*
 * Signature for handlers that take a command connection and data-processing context.
 */
namespace Expand.Net
{
	public delegate void ProcessDataEventHandler(
		CommandConnection connection,
		ProcessDataContext context);
}
