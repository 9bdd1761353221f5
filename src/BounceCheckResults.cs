using System;
using System.ComponentModel;

namespace Expand.Net
{
	/// <summary>Provides data for the ValidationSent event.</summary>
	public class ValidationSentEventArgs : EventArgs
	{
		private string emailToValidate;

		/// <summary>Creates a new ValidationSentEventArgs object.</summary>
		public ValidationSentEventArgs(string emailToValidate) : base() {
			this.emailToValidate = emailToValidate;
		}

		/// <summary>Email address for which the validation was sent.</summary>
		public string EmailToValidate {
			get { return emailToValidate; }
		}
	}

	/// <summary>Provides data for the MessageChecked event.</summary>
	public class MessageCheckedEventArgs : EventArgs
	{
		private DataStringCollection message;
		private BounceReason bounceReason;
		private int messageNo;

		/// <summary>Creates a new MessageCheckedEventArgs object.</summary>
		public MessageCheckedEventArgs(DataStringCollection message,
				BounceReason bounceReason, int messageNo) : base() {
			this.message = message;
			this.bounceReason = bounceReason;
			this.messageNo = messageNo;
		}

		/// <summary>Bounce message downloaded from server.</summary>
		public DataStringCollection Message {
			get { return message; }
		}

		/// <summary>Index of a bounce message retrieved from server.</summary>
		public int MessageNo {
			get { return messageNo; }
		}

		/// <summary>Determines if a given email address is a bounced one.</summary>
		public BounceReason BounceReason {
			get { return bounceReason; }
		}
	}

	/// <summary>Provides data for the CheckingSignature event.</summary>
	public class CheckingSignatureEventArgs : EventArgs
	{
		private DataStringCollection message;
		private string[] signatures;
		private bool isFound;
		/// <summary>
		/// Handled lets a subscriber say it has done the signature check itself. IsFound then
		/// carries its result back to the raiser.
		/// </summary>
		private bool handled;

		/// <summary>Creates a new CheckingSignatureEventArgs object.</summary>
		public CheckingSignatureEventArgs(string[] signatures, DataStringCollection message) {
			this.signatures = signatures;
			this.message = message;
			isFound = false;
			handled = false;
		}

		/// <summary>Bounce message downloaded from server.</summary>
		public DataStringCollection Message {
			get { return message; }
		}

		/// <summary>Bounce signatures to look for.</summary>
		public string[] Signatures {
			get { return signatures; }
		}

		/// <summary>Indicates or determines that a signature was found in the given message.</summary>
		public bool IsFound {
			get { return isFound; }
			set { isFound = value; }
		}

		/// <summary>Get or sets an indication that this argument was handled.</summary>
		public bool Handled {
			get { return handled; }
			set { handled = value; }
		}
	}

	/// <summary>Provides data for the CheckingBounced event.</summary>
	public class CheckingBouncedEventArgs : EventArgs
	{
		private DataStringCollection message;
		private string emailToValidate;
		private BounceReason bounceReason;
		/// <summary>
		/// BounceReason starts as None. A handler that sets Handled is expected to set the reason
		/// as well, or the address stays unclassified.
		/// </summary>
		private bool handled;

		/// <summary>Creates a new CheckingBouncedEventArgs object.</summary>
		public CheckingBouncedEventArgs(string emailToValidate, DataStringCollection message) {
			this.message = message;
			this.emailToValidate = emailToValidate;
			bounceReason = BounceReason.None;

			handled = false;
		}

		/// <summary>Bounce message downloaded from server.</summary>
		public DataStringCollection Message {
			get { return message; }
		}

		/// <summary>E-mail address to check.</summary>
		public string EmailToValidate {
			get { return emailToValidate; }
		}

		/// <summary>Determines if a given email address is a bounced one.</summary>
		public BounceReason BounceReason {
			get { return bounceReason; }
			set { bounceReason = value; }
		}

		/// <summary>Get or sets an indication that this argument was handled.</summary>
		public bool Handled {
			get { return handled; }
			set { handled = value; }
		}
	}

	/// <summary>Provides data for the GetValidationMessage event.</summary>
	public class ValidationMessageEventArgs : EventArgs
	{
		private DataStringCollection message;
		private string emailToValidate;
		private string emailFrom;
		private string subject;
		private string body;

		/// <summary>Creates a new ValidationMessageEventArgs object.</summary>
		public ValidationMessageEventArgs(string emailToValidate,
				string emailFrom, string subject, string body) : base() {
			// Message starts as an empty collection. Handlers fill it through the read-only
			// property, since no setter replaces it.
			message = new DataStringCollection();
			this.emailToValidate = emailToValidate;
			this.emailFrom = emailFrom;
			this.subject = subject;
			this.body = body;
		}

		/// <summary>Message to send to the e-mail address to be validated.</summary>
		public DataStringCollection Message {
			get { return message; }
		}

		/// <summary>E-mail address to be validated.</summary>
		public string EmailToValidate {
			get { return emailToValidate; }
		}

		/// <summary>E-mail address from.</summary>
		public string EmailFrom {
			get { return emailFrom; }
			set { emailFrom = value; }
		}

		/// <summary>Subject of the validation message.</summary>
		public string Subject {
			get { return subject; }
			set { subject = value; }
		}

		/// <summary>Body of the validation message.</summary>
		public string Body {
			get { return body; }
			set { body = value; }
		}
	}

	/// <summary>Provides bounce messages returned by the server.</summary>
	public class BounceCheckResults
	{
		private StringCollectionEx temporaryFailed;
		private StringCollectionEx blocked;
		private StringCollectionEx failed;
		private StringCollectionEx unknownReason;
		/// <summary>
		/// All holds every address found in bounce messages. The other collections sort those same
		/// addresses by failure reason.
		/// </summary>
		private StringCollectionEx all;

		/// <summary>Instance constructor.</summary>
		public BounceCheckResults() : base() {
			temporaryFailed = new StringCollectionEx();
			blocked = new StringCollectionEx();
			failed = new StringCollectionEx();
			unknownReason = new StringCollectionEx();
			all = new StringCollectionEx();
		}

		/// <summary>Clears all the collections of the BounceCheckResults.</summary>
		public virtual void Clear() {
			temporaryFailed.Clear();
			blocked.Clear();
			failed.Clear();
			unknownReason.Clear();
			all.Clear();
		}

		/// <summary>E-mail addresses over the queue time for bounce notification.</summary>
		public StringCollectionEx TemporaryFailed {
			get { return temporaryFailed; }
		}

		/// <summary>E-mail addresses blocked by the receiving server.</summary>
		public StringCollectionEx Blocked {
			get { return blocked; }
		}

		/// <summary>E-mail addresses that failed to be delivered.</summary>
		public StringCollectionEx Failed {
			get { return failed; }
		}

		/// <summary>E-mail addresses that failed to be delivered without a known reason.</summary>
		public StringCollectionEx UnknownReason {
			get { return unknownReason; }
		}

		/// <summary>All the e-mail addresses downloaded from server with bounce messages.</summary>
		public StringCollectionEx All {
			get { return all; }
		}
	}

	/// <summary>Provides bounce signatures to be used to determine if a given message is a bounced message.</summary>
	[TypeConverterAttribute(typeof(ExpandableObjectConverter))]
	public class BounceCheckSignatures
	{
		/// <summary>
		/// A null array means no signatures are set for that category. Clear resets every category
		/// to null, not to empty arrays.
		/// </summary>
		private string[] temporaryFailed;
		private string[] blocked;
		private string[] failed;

		/// <summary>Instance constructor.</summary>
		public BounceCheckSignatures() : base() {
			Clear();
		}

		/// <summary>Resets all the signatures of the BounceCheckSignatures.</summary>
		public virtual void Clear() {
			temporaryFailed = null;
			blocked = null;
			failed = null;
		}

		/// <summary>Get or set bounce signatures for temporary failed delivery bounces.</summary>
		[DefaultValue(null)]
		public string[] TemporaryFailed {
			get { return temporaryFailed;  }
			set { temporaryFailed = value;  }
		}

		/// <summary>Get or set bounce signatures for blocked delivery bounces.</summary>
		[DefaultValue(null)]
		public string[] Blocked {
			get { return blocked;  }
			set { blocked = value;  }
		}

		/// <summary>Get or set bounce signatures for failed delivery bounces.</summary>
		[DefaultValue(null)]
		public string[] Failed {
			get { return failed;  }
			set { failed = value;  }
		}
	}
}
