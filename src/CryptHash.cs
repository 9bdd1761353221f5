namespace Expand.Net
{
	using System;
	using System.Security.Cryptography;
	using System.Text;

	/// <summary>
	/// Digests for APOP and CRAM-MD5. Text is hashed as UTF-8 and the result is lowercase hex, as
	/// RFC 1939 and RFC 2195 send it.
	/// </summary>
	public sealed class CryptHash
	{
		private CryptHash()
		{
		}

		/// <summary>
		/// Returns the MD5 digest of text as lowercase hex.
		/// </summary>
		public static string MD5(string text)
		{
			using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
			{
				return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
			}
		}

		/// <summary>
		/// Returns the HMAC-MD5 (RFC 2104) of text keyed with key, as lowercase hex.
		/// </summary>
		public static string HMAC_MD5(string text, string key)
		{
			using (HMACMD5 hmac = new HMACMD5(Encoding.UTF8.GetBytes(key)))
			{
				return ToHex(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
			}
		}

		private static string ToHex(byte[] hash)
		{
			return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
		}
	}
}
