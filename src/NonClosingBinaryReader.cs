using System.IO;
using System.Text;

namespace Expand.Net
{
	/// <summary>
	/// A BinaryReader that leaves the wrapped stream open: the caller owns the stream and closes it.
	/// </summary>
	public class NonClosingBinaryReader : BinaryReader
	{
		public NonClosingBinaryReader(Stream input)
			: base(input, new UTF8Encoding(), true)
		{
		}

		public bool ReadBool()
		{
			return ReadBoolean();
		}
	}
}
