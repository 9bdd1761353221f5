/*
 * Converts between a host and port and the comma-separated form used in FTP address exchange: four
 * address numbers followed by the port's high and low bytes. The private constructor keeps this
 * static helper class from being instantiated.
 */
using System;
using System.Net;

namespace Expand.Net
{
	/// <include file='Docs/FtpUtils.xml' path='docs/class[@name="FtpUtils"]/*' />
	sealed public class FtpUtils
	{
		/// <include file='Docs/FtpUtils.xml' path='docs/property[@name="DefaultFtpPort"]/*' />
		public const int DefaultFtpPort = 21;

		/// <include file='Docs/FtpUtils.xml' path='docs/property[@name="DefaultFtpProxyPort"]/*' />
		public const int DefaultFtpProxyPort = 21;

		/// <include file='Docs/FtpUtils.xml' path='docs/method[@name="Constructor"]/*' />
		private FtpUtils()
		{
		}

		/// <include file='Docs/FtpUtils.xml' path='docs/method[@name="GetFtpHostStr(String, Int32)"]/*' />
		static public string GetFtpHostStr(string host, int port)
		{
			IPAddress ip = Connection.GetIPAddress(host);
			if (ip != null) 
			{
				host = Connection.GetIPAddressStr(ip);
			}
			// A host name that resolves to an address is replaced by its dotted form first. The
			// port is split into two bytes; for example, 1025 becomes "4,1", because 4*256+1 =
			// 1025.
			return String.Format( "{0},{1},{2}", host.Replace('.',','), port / 256, port % 256);
		}

		/// <include file='Docs/FtpUtils.xml' path='docs/method[@name="ParseFtpHostStr(String, String, Int32)"]/*' />
		static public void ParseFtpHostStr(string source, ref string host, ref int port)
		{
			port = 0;
			string[] parts = StringUtils.ExtractWords( source, new char[]{','});
			host = String.Join( ".", parts, 0, 4);
			port = ((parts.Length > 4) ? StringUtils.StrToIntDef(parts[4], 0) :0) << 8;
			port = port + ((parts.Length > 5) ? StringUtils.StrToIntDef(parts[5], 0) :0);
		}

	}
}
