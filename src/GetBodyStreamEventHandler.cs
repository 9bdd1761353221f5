namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the GetBodyStream event.
	/// </summary>
	public delegate void GetBodyStreamEventHandler(object sender, GetBodyStreamEventArgs e);
}
