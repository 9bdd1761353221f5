namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the BodyEncodingProgress event.
	/// </summary>
	public delegate void BodyEncodingProgressEventHandler(object sender, BodyEncodingProgressEventArgs e);
}
