namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the GZipProgress event.
	/// </summary>
	public delegate void GZipProgressEventHandler(object sender, GZipProgressEventArgs e);
}
