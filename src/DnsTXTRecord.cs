using System.IO;
using System.Text;

namespace Expand.Net
{
	/// <summary>
	/// Text information. On the wire the text is a row of strings of up to 255 bytes each; they
	/// are joined into one Text when read.
	/// </summary>
	public class DnsTXTRecord : DnsRecord
	{
		private const int MaxStringLength = 255;
		private string text;

		public DnsTXTRecord()
		{
			text = string.Empty;
		}

		internal override void BuildData(DnsMessage message)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(Text);
			int offset = 0;
			do
			{
				int count = System.Math.Min(MaxStringLength, bytes.Length - offset);
				message.WriteBytes(new byte[] {(byte)count});
				byte[] part = new byte[count];
				System.Array.Copy(bytes, offset, part, 0, count);
				message.WriteBytes(part);
				offset += count;
			}
			while (offset < bytes.Length);
		}

		internal override void ParseData(DnsMessage message, int length)
		{
			MemoryStream data = new MemoryStream();
			while (length > 0)
			{
				int count = message.ReadBytes(1)[0];
				data.Write(message.ReadBytes(count), 0, count);
				length -= count + 1;
			}
			Text = Encoding.UTF8.GetString(data.ToArray());
		}

		public override int RecordType
		{
			get { return DnsConstants.TXT_Type; }
		}

		public string Text
		{
			get { return text; }
			set { text = value; }
		}
	}
}
