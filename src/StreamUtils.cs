namespace Expand.Net
{
	using System;
	using System.IO;

	/// <summary>
	/// Stream helpers.
	/// </summary>
	public sealed class StreamUtils
	{
		private const int BufferSize = 8192;

		private StreamUtils()
		{
		}

		/// <summary>
		/// Copies count bytes from the current position of source to destination; count 0 copies
		/// up to the end of source. Stops early when source ends.
		/// </summary>
		public static void Copy(Stream source, Stream destination, long count)
		{
			byte[] buffer = new byte[BufferSize];
			bool all = (count <= 0);
			while (all || (count > 0))
			{
				int size = all ? BufferSize : (int)Math.Min(BufferSize, count);
				int read = source.Read(buffer, 0, size);
				if (read <= 0) break;
				destination.Write(buffer, 0, read);
				count -= read;
			}
		}
	}
}
