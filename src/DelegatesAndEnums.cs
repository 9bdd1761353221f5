/*
 * Declares the parsing event-handler delegates and the shared enums for revocation, symbol, RSS
 * and debug log settings; the file holds declarations only, with no logic.
 */
namespace Expand.Net
{
	#region Delegates

	public delegate void ParseTableCellTagEventHandler(object sender, ParseTableCellTagEventArgs e);
	public delegate void ParseTableEventHandler(object sender, ParseTableEventArgs e);
	public delegate void ParseTableRowEventHandler(object sender, ParseTableRowEventArgs e);
	public delegate void ParseTagEventHandler(object sender, ParseTagEventArgs e);

	#endregion

	#region Enums

	/// <summary>
	/// Each nonzero member is a distinct single bit, so members can be combined with bitwise OR;
	/// None sets no bits.
	/// </summary>
	public enum RevocationFlags
	{
		None = 0,
		CheckEndOnly = 0x10000000,
		CheckAll = 0x20000000,
		ExcludeRoot = 0x40000000
	}

	internal enum SymbolType
	{
		DontCare,
		Quote,
		Delimiter,
		WhiteSpace
	}

	public enum RssTextEncoding
	{
		None = 0,
		UseCData
	}

	public enum RssVersion
	{
		/// <summary>
		/// Because Rss091 is zero, an unassigned RssVersion field defaults to Rss091.
		/// </summary>
		Rss091 = 0,
		Rss092,
		Rss20
	}

	#region Debug Enums

	namespace Debug
	{
		public enum LogEntryDirection
		{
			Enter,
			Leave,
			Inside
		}
	}

	#endregion

	#endregion
}
