/*
 * Outcomes for received message data: Ok, or one of four failures.
 */
namespace Expand.Net
{
	public enum SmtpMailDataAction
	{
		Ok,
		MailBoxFull,
		SystemFull,
		ProcessingError,
		TransactionFailed
	}
}
