namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ParseFormControl event.
	/// </summary>
	public delegate void ParseFormControlEventHandler(object sender, ParseFormControlEventArgs e);
}
