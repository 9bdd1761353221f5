namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the GetValidationMessage event of the BounceChecker class.
	/// </summary>
	public delegate void ValidationMessageEventHandler(object sender, ValidationMessageEventArgs e);
}
