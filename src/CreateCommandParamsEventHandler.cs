namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the CreateCommandParams event.
	/// </summary>
	public delegate void CreateCommandParamsEventHandler(object sender, CreateCommandParamsEventArgs e);
}
