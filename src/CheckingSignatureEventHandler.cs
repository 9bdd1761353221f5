namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the CheckingSignature event.
	/// </summary>
	public delegate void CheckingSignatureEventHandler(object sender, CheckingSignatureEventArgs e);
}
