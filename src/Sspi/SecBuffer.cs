using System;
using System.Runtime.InteropServices;

namespace Expand.Net.Sspi
{
	/// <summary>
	/// The managed side of a native SecBuffer {cbBuffer, BufferType, pvBuffer}. A buffer built
	/// from a byte array keeps that array, and SecBufferDesc copies it to native memory when the
	/// descriptor is built; a buffer read back from native memory copies the native bytes.
	/// </summary>
	public struct SecBuffer
	{
		public int cBuffer;
		public int BufferType;
		/// <summary>
		/// The native pvBuffer read back; the caller frees it with FreeContextBuffer when the
		/// package allocated it.
		/// </summary>
		public IntPtr pBuffer;
		private byte[] buffer;

		/// <summary>
		/// The size of a native SecBuffer: 12 bytes in a 32-bit process, 16 in a 64-bit one.
		/// </summary>
		public static int Size
		{
			get { return 8 + IntPtr.Size; }
		}

		public SecBuffer(int type, byte[] data)
		{
			BufferType = type;
			buffer = data;
			cBuffer = data == null ? 0 : data.Length;
			pBuffer = IntPtr.Zero;
		}

		public SecBuffer(IntPtr pBuffers)
			: this(pBuffers, 0)
		{
		}

		/// <summary>
		/// Reads the native SecBuffer at byteOffset in the array pBuffers and copies its data.
		/// </summary>
		public SecBuffer(IntPtr pBuffers, int byteOffset)
		{
			cBuffer = Marshal.ReadInt32(pBuffers, byteOffset);
			BufferType = Marshal.ReadInt32(pBuffers, byteOffset + 4);
			pBuffer = Marshal.ReadIntPtr(pBuffers, byteOffset + 8);
			buffer = null;
			if (pBuffer != IntPtr.Zero && cBuffer > 0)
			{
				buffer = new byte[cBuffer];
				Marshal.Copy(pBuffer, buffer, 0, cBuffer);
			}
		}

		public byte[] Buffer
		{
			get { return buffer; }
		}
	}
}
