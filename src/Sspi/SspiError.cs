using System;

namespace Expand.Net.Sspi
{
	/// <summary>
	/// The error of an SSPI call. ErrorCode holds the SSPI status, or an SspiReturnCode when the
	/// library itself detected the failure.
	/// </summary>
	[Serializable]
	public class SspiError : Exception
	{
		private int errorCode;

		public int ErrorCode
		{
			get { return errorCode; }
		}

		public SspiError(string message, int errorCode)
			: base(message)
		{
			this.errorCode = errorCode;
		}

		/// <summary>
		/// Maps a status that is not a failure to its SspiReturnCode: SEC_E_INCOMPLETE_MESSAGE
		/// gives MoreDataNeeded, every other status the member of the same value. A failure
		/// status (negative) throws an SspiError.
		/// </summary>
		public static SspiReturnCode CheckSspiError(int status)
		{
			if (status == (int)SspiReturnCode.IncompleteMsg)
				return SspiReturnCode.MoreDataNeeded;
			if (status < 0)
				throw new SspiError(GetSspiErrorMessage(status), status);
			return (SspiReturnCode)status;
		}

		/// <summary>
		/// Throws an SspiError when status is a failure; code names the step that failed.
		/// </summary>
		public static void SetSspiErrorIf(int status, SspiReturnCode code)
		{
			if (status < 0)
				throw new SspiError(code.ToString() + ": " + GetSspiErrorMessage(status), status);
		}

		public static void SetSspiErrorIf(bool condition, SspiReturnCode code)
		{
			if (condition)
				throw new SspiError(code.ToString(), (int)code);
		}

		public static void SetSspiErrorIf(bool condition, int errorCode)
		{
			if (condition)
				throw new SspiError(GetSspiErrorMessage(errorCode), errorCode);
		}

		/// <summary>
		/// The system's text for an SSPI status or a certificate policy error (CERT_E_*).
		/// </summary>
		public static string GetSspiErrorMessage(int status)
		{
			return Win32.GetErrorText(status);
		}
	}
}
