namespace Expand.Net
{
	public enum WebDavLockScope
	{
		Exclusive,
		Shared
	}
}
