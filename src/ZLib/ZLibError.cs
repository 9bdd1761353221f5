using System;

namespace Expand.Net.ZLib
{
	/// <summary>
	/// 压缩或解压缩gzip数据时的错误
	/// </summary>
	[Serializable]
	public class ZLibError : Exception
	{
		/// <summary>
		/// 用错误信息构造
		/// </summary>
		public ZLibError(string message) : base(message)
		{
		}

		/// <summary>
		/// 用错误信息和内部异常构造
		/// </summary>
		public ZLibError(string message, Exception exception) : base(message, exception)
		{
		}
	}
}
