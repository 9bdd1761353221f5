using System.IO;
using System.Text;

namespace Expand.Net
{
	/// <summary>
	/// A BinaryWriter that leaves the wrapped stream open: the caller owns the stream and closes it.
	/// </summary>
	public class NonClosingBinaryWriter : BinaryWriter
	{
		public NonClosingBinaryWriter(Stream output)
			: base(output, new UTF8Encoding(), true)
		{
		}
	}
}
