using ICSharpCode.SharpZipLib.Zip.Compression;

namespace Expand.Net
{
	/// <summary>
	/// Specifies the level of compression to use.
	/// </summary>
	/// <remarks>
	/// This enum is based on ICSharpCode.SharpZipLib.Zip.Compression.Deflater.
	/// </remarks>
	public enum CompressionLevel
	{
		/// <summary>
		/// The default compression level.
		/// </summary>
		Default = Deflater.DEFAULT_COMPRESSION,

		/// <summary>
		/// Use no compression. Store files deflated.
		/// </summary>
		NoCompression = Deflater.NO_COMPRESSION,

		/// <summary>
		/// Use best speed compression.
		/// </summary>
		BestSpeed = Deflater.BEST_SPEED,

		/// <summary>
		/// Use best compression.
		/// </summary>
		BestCompression = Deflater.BEST_COMPRESSION
	}
}
