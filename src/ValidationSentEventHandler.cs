namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ValidationSent event of the BounceChecker class.
	/// </summary>
	public delegate void ValidationSentEventHandler(object sender, ValidationSentEventArgs e);
}
