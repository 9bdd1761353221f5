namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the CreateValidator event.
	/// </summary>
	public delegate void CreateValidatorEventHandler(object sender, CreateValidatorEventArgs e);
}
