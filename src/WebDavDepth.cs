namespace Expand.Net
{
	/// <summary>
	/// Default is the first member, so an uninitialized WebDavDepth field is Default rather than
	/// any explicit depth.
	/// </summary>
	public enum WebDavDepth
	{
		Default,
		ResourceOnly,
		ResourceAndChildren,
		Infinity
	}
}
