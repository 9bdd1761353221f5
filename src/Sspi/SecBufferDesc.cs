using System;
using System.Runtime.InteropServices;

namespace Expand.Net.Sspi
{
	/// <summary>
	/// The native SecBufferDesc {ulVersion, cBuffers, pBuffers}. The constructor allocates one
	/// native block that holds the SecBuffer array followed by a copy of each buffer's data;
	/// DisposeMembers frees that block. Memory the package allocates into the buffers is not
	/// part of it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SecBufferDesc
	{
		public int ulVersion;
		public int cBuffers;
		public IntPtr pBuffers;

		public SecBufferDesc(int version, SecBuffer buffer)
			: this(version, new SecBuffer[] { buffer })
		{
		}

		public SecBufferDesc(int version, SecBuffer[] buffers)
		{
			ulVersion = version;
			cBuffers = buffers.Length;
			int dataSize = 0;
			foreach (SecBuffer buffer in buffers)
				if (buffer.Buffer != null)
					dataSize += buffer.Buffer.Length;

			pBuffers = Marshal.AllocHGlobal(SecBuffer.Size * cBuffers + dataSize);
			int dataOffset = SecBuffer.Size * cBuffers;
			for (int n = 0; n < cBuffers; n++)
			{
				IntPtr data = IntPtr.Zero;
				int size = 0;
				if (buffers[n].Buffer != null)
				{
					data = new IntPtr(pBuffers.ToInt64() + dataOffset);
					size = buffers[n].Buffer.Length;
					Marshal.Copy(buffers[n].Buffer, 0, data, size);
					dataOffset += size;
				}
				Marshal.WriteInt32(pBuffers, SecBuffer.Size * n, size);
				Marshal.WriteInt32(pBuffers, SecBuffer.Size * n + 4, buffers[n].BufferType);
				Marshal.WriteIntPtr(pBuffers, SecBuffer.Size * n + 8, data);
			}
		}

		public void DisposeMembers()
		{
			if (pBuffers != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pBuffers);
				pBuffers = IntPtr.Zero;
			}
		}
	}
}
