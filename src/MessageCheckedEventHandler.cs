namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the MessageChecked event
	/// of the BounceChecker class.
	/// </summary>
	public delegate void MessageCheckedEventHandler(object sender, MessageCheckedEventArgs e);
}
