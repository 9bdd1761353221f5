using System;
using System.Globalization;

namespace Expand.Net
{
	public class DnsUtils
	{
		public const int DefaultDnsPort = 53;

		private DnsUtils()
		{
		}

		/// <summary>
		/// Gives the type's name ("MX"), or its number for a type that has no name, so every type
		/// gives a usable file name part.
		/// </summary>
		public static string GetRecordTypeStr(int recordType)
		{
			return ((DnsRecordType)recordType).ToString();
		}

		/// <summary>
		/// The reverse of GetRecordTypeStr; a name that is neither a type name nor a number gives
		/// -1, which matches no type.
		/// </summary>
		public static int GetRecordTypeInt(string recordType)
		{
			if (Enum.IsDefined(typeof(DnsRecordType), recordType))
			{
				return (int)Enum.Parse(typeof(DnsRecordType), recordType);
			}
			int result;
			if (int.TryParse(recordType, NumberStyles.None, CultureInfo.InvariantCulture, out result))
			{
				return result;
			}
			return -1;
		}
	}
}
