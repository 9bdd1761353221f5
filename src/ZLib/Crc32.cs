using System;

namespace Expand.Net.ZLib
{
	/// <summary>
	/// 这个类CRC-32数据校验
	/// gzip文件尾的CRC-32校验是在RFC1952中作了定义
	/// </summary>
	public sealed class Crc32 : ICheckSum
	{
		// 生成多项式 (反序)
		private const uint POLYNOMIAL = 0xEDB88320;

		// 每个字节值的余数表
		private static readonly uint[] crcTable = MakeTable();

		// 当前校验和
		private uint crc;

		private static uint[] MakeTable()
		{
			uint[] table = new uint[256];

			for (uint n = 0; n < 256; n++) {
				uint c = n;

				for (int k = 0; k < 8; k++) {
					c = ((c & 1) != 0) ? POLYNOMIAL ^ (c >> 1) : c >> 1;
				}

				table[n] = c;
			}

			return table;
		}

		/// <summary>
		/// 返回积累的校验和
		/// </summary>
		public long Value
		{
			get {
				return crc;
			}
		}

		/// <summary>
		/// 初始化校验和
		/// </summary>
		public Crc32()
		{
			Reset();
		}

		/// <summary>
		/// 复位Crc32参数
		/// </summary>
		public void Reset()
		{
			crc = 0;
		}

		/// <summary>
		/// 更新校验和
		/// </summary>
		public void Update(int bval)
		{
			uint c = ~crc;

			c = crcTable[(c ^ (uint)bval) & 0xFF] ^ (c >> 8);

			crc = ~c;
		}

		/// <summary>
		/// 使用字节数据用于自定义流的更新
		/// </summary>
		public void Update(byte[] buffer)
		{
			Update(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// 使用字节数据用于自定义流的更新
		/// </summary>
		public void Update(byte[] buf, int off, int len)
		{
			if (buf == null) {
				throw new ArgumentNullException("buf");
			}

			if (off < 0 || len < 0 || off + len > buf.Length) {
				throw new ArgumentOutOfRangeException();
			}

			// The register is kept inverted while bytes are added, as RFC 1952 shows.
			uint c = ~crc;

			while (--len >= 0) {
				c = crcTable[(c ^ buf[off++]) & 0xFF] ^ (c >> 8);
			}

			crc = ~c;
		}
	}
}
