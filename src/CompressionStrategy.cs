using ICSharpCode.SharpZipLib.Zip.Compression;

namespace Expand.Net
{
	/// <summary>
	/// Specifies the strategy to use on compression.
	/// </summary>
	/// <remarks>
	/// This enum is based on ICSharpCode.SharpZipLib.Zip.Compression.DeflateStrategy.
	/// </remarks>
	public enum CompressionStrategy
	{
		/// <summary>
		/// The default compression strategy (good for most types of data).
		/// </summary>
		Default = DeflateStrategy.Default,

		/// <summary>
		/// Use filtered compression (best for data created by a filter).
		/// </summary>
		Filtered = DeflateStrategy.Filtered,

		/// <summary>
		/// Use Huffman only compression (mostly useless).
		/// </summary>
		Huffman = DeflateStrategy.HuffmanOnly,

		/// <summary>
		/// Use run-length encoding compression (mostly useless).
		/// </summary>
		RLE = 3,

		/// <summary>
		/// Use Huffman fixed tree data.
		/// </summary>
		Fixed = 4
	}
}
