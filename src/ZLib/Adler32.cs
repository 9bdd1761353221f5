/*
 * Computes the Adler-32 checksum incrementally: the low 16 bits of checksum hold the running byte
 * sum and the high 16 bits the sum of those sums, both modulo 65521, starting from 1.
 */
using System;

namespace Expand.Net.ZLib
{
	/// <summary>
	/// 这个类Adler32数据校验
	/// Adler32校验是在RFC1950中作了定义
	/// </summary>
	public sealed class Adler32 : ICheckSum
	{
		// 当前校验和
		private uint checksum;

		/// <summary>
		/// 返回积累的校验和
		/// </summary>
		public long Value
		{
			get {
				return checksum;
			}
		}

		/// <summary>
		/// 初始化校验和
		/// </summary>
		public Adler32()
		{
			Reset();
		}
		
		/// <summary>
		/// 复位Adler32参数
		/// </summary>
		public void Reset()
		{
			checksum = 1;
		}
		
		/// <summary>
		/// 更新校验和 
		/// </summary>
		public void Update(int bval)
		{
			// E.g. from the reset value 1, byte 0x61 gives s1 = 98 and s2 = 98, so checksum
			// becomes 98 * 65536 + 98.
			uint s1 = checksum & 0xFFFF;
			uint s2 = checksum >> 16;

			s1 = (s1 + ((uint)bval & 0xFF)) % BASE;
			s2 = (s1 + s2) % BASE;

			checksum = (s2 << 16) + s1;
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
			
			uint s1 = checksum & 0xFFFF;
			uint s2 = checksum >> 16;
			
			while (len > 0) {
				// 在溢出序列之前，可以计算多个 字节
				int n = 3800;
				
				if (n > len) {
					n = len;
				}
				
				len -= n;

				// With 3800 bytes per block both sums stay below about 2.1 billion, under the uint
				// limit, so the modulo is needed only once per block.
				while (--n >= 0) {
					s1 = s1 + (uint)(buf[off++] & 0xFF);
					s2 = s2 + s1;
				}

				s1 %= BASE;
				s2 %= BASE;
			}

			checksum = (s2 << 16) | s1;
		}

		private static readonly uint BASE = 65521; // 最大素数小于65536
	}
}
