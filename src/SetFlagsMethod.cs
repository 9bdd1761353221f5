namespace Expand.Net
{
	/// <summary>
	/// Replace discards all existing flags, while Add and Remove change only the named flags.
	/// </summary>
	public enum SetFlagsMethod
	{
		/// <summary>
		/// Overrides all the flags with the new value.
		/// </summary>
		Replace,
		/// <summary>
		/// Adds the new flag value to the existing flags.
		/// </summary>
		Add,
		/// <summary>
		/// Removes the specified flag from the existing flags.
		/// </summary>
		Remove
	}
}
