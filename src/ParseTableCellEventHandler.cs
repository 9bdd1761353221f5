namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ParseTableCell event.
	/// </summary>
	public delegate void ParseTableCellEventHandler(object sender, ParseTableCellEventArgs e);
}
