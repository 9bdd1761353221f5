/*
 * POP3 session phases that decide which commands a connection may run.
 */
namespace Expand.Net
{
	public enum Pop3ConnectionState
	{
		Authorization,
		Transaction,
		/// <summary>
		/// Reached only by QUIT from Transaction.
		/// </summary>
		Update
	}
}
