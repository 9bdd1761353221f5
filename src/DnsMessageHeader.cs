using System;

namespace Expand.Net
{
	/// <summary>
	/// The flags and the ID of a DNS message; the section counts are taken from the message's lists.
	/// </summary>
	public class DnsMessageHeader
	{
		private static Random random = new Random();

		private int id;
		private bool isQuery;
		private DnsOpCode opCode;
		private bool isAuthoritativeAnswer;
		private bool isRecursionDesired;
		private bool isRecursionAvailable;
		private int responseCode;

		public DnsMessageHeader()
		{
			Clear();
		}

		/// <summary>
		/// Resets the flags to a standard query and draws a new ID.
		/// </summary>
		public void Clear()
		{
			lock (random)
			{
				id = random.Next(0x10000);
			}
			isQuery = true;
			opCode = DnsOpCode.Query;
			isAuthoritativeAnswer = false;
			isRecursionDesired = false;
			isRecursionAvailable = false;
			responseCode = 0;
		}

		public int Id
		{
			get { return id; }
			set { id = value; }
		}

		public bool IsQuery
		{
			get { return isQuery; }
			set { isQuery = value; }
		}

		public DnsOpCode OpCode
		{
			get { return opCode; }
			set { opCode = value; }
		}

		public bool IsAuthoritativeAnswer
		{
			get { return isAuthoritativeAnswer; }
			set { isAuthoritativeAnswer = value; }
		}

		public bool IsRecursionDesired
		{
			get { return isRecursionDesired; }
			set { isRecursionDesired = value; }
		}

		public bool IsRecursionAvailable
		{
			get { return isRecursionAvailable; }
			set { isRecursionAvailable = value; }
		}

		/// <summary>
		/// The RCODE: 0 for no error, else a code of <see cref="DnsError"/>.
		/// </summary>
		public int ResponseCode
		{
			get { return responseCode; }
			set { responseCode = value; }
		}
	}
}
