namespace Expand.Net.ZLib
{
	/// <summary>
	/// 数据校验接口
	/// 由Adler32和Crc32实现
	/// </summary>
	public interface ICheckSum
	{
		/// <summary>
		/// 返回积累的校验和
		/// </summary>
		long Value
		{
			get;
		}

		/// <summary>
		/// 复位校验和
		/// </summary>
		void Reset();

		/// <summary>
		/// 使用一个字节更新校验和
		/// </summary>
		void Update(int bval);

		/// <summary>
		/// 使用字节数据更新校验和
		/// </summary>
		void Update(byte[] buffer);

		/// <summary>
		/// 使用字节数据的一部分更新校验和
		/// </summary>
		void Update(byte[] buf, int off, int len);
	}
}
