/*
 * Provides a designer-placeable component that compresses or decompresses a file or stream. It
 * copies the source in chunks into a GZipDeflateStream or GZipInflateStream wrapped around the
 * destination, raising Progress after each chunk. The file overloads open both files and delegate
 * to the stream overloads, which dispose the wrapping stream when copying ends. Chunk size,
 * compression level, strategy and flags are read at the start of each call, so changing them
 * affects only later calls.
 */
using System;
using System.IO;
using System.Drawing;
using System.ComponentModel;

namespace Expand.Net
{
	/// <include file='Docs/GZip.xml' path='docs/class[@name="GZipProgressEventArgs"]/*' />
	public class GZipProgressEventArgs : EventArgs
	{
		/// <summary>
		/// bytesProceed is the running count of bytes copied so far. totalBytes is what remained in
		/// the source when copying began.
		/// </summary>
		long bytesProceed;
		long totalBytes;

		/// <include file='Docs/GZip.xml' path='docs/property[@name="BytesProceed"]/*' />
		public long BytesProceed 
		{
			get { return bytesProceed; }
		}
		/// <include file='Docs/GZip.xml' path='docs/property[@name="TotalBytes"]/*' />
		public long TotalBytes
		{
			get { return totalBytes; }
		}
		/// <include file='Docs/GZip.xml' path='docs/method[@name="Constructor"]/*' />
		public GZipProgressEventArgs(long bytesProceed, long totalBytes)
		{
			this.bytesProceed = bytesProceed;
			this.totalBytes   = totalBytes;
		}
	}

	/// <include file='Docs/GZip.xml' path='docs/class[@name="GZip"]/*' />
	[ToolboxBitmap(typeof(GZip), "GZip.bmp")]
	public class GZip : Component
	{
		#region Fields
		/// <summary>
		/// Upper bound for each chunk read from the source; CopyFrom shrinks it for shorter inputs.
		/// </summary>
		int batchSize;
		CompressionLevel compressionLevel;
		
		CompressionStrategy strategy;
		int flags;

		/// <summary>
		/// Its identity, not its value, identifies the Progress handlers in the component's Events
		/// list. Because it is static, every instance uses the same key.
		/// </summary>
		static readonly object progress = new object();
		#endregion

		#region Private methods
		void CopyFrom(Stream source, Stream destination)
		{
			// When less data remains than the chunk size, the buffer shrinks to match; a 100-byte
			// source uses a 100-byte buffer. Reading Length and Position requires a seekable
			// source stream.
			int bufferSize = BatchSize;
			long bytesProceed = 0;
      
			long streamSize = source.Length - source.Position;
			if (streamSize < bufferSize)
				bufferSize = (int) streamSize;

			byte[] buffer = new byte[bufferSize];

			int read;
			// Loops until Read returns 0, so an empty source raises no event. Example: 20000 bytes
			// with the default chunk size raises events at 8192, 16384 and 20000, each with a
			// total of 20000.
			do 
			{
				read = source.Read(buffer, 0, bufferSize);

				if( read > 0 )
				{
					destination.Write(buffer, 0, read);
					bytesProceed += read;

					OnProgress(new GZipProgressEventArgs(bytesProceed, streamSize));
				}
			}
			while(read != 0);
		}
		#endregion

		#region Event raising methods
		/// <include file='Docs/GZip.xml' path='docs/method[@name="OnProgress(GZipProgressEventArgs)"]/*' />
		protected virtual void OnProgress(GZipProgressEventArgs e)
		{
			// Handlers are looked up in the component's Events list, and nothing is raised when
			// there are no subscribers.
			GZipProgressEventHandler handler = (GZipProgressEventHandler)Events[progress];
			if(handler != null)
				handler(this, e);
		}
		#endregion

		#region Constructor
		/// <include file='Docs/GZip.xml' path='docs/method[@name="Constructor"]/*' />
		public GZip()
		{
			// 8 KB, matching the DefaultValue attribute on BatchSize.
			batchSize        = 8 * 1024;
			compressionLevel = CompressionLevel.Default;

			strategy = CompressionStrategy.Default;
			flags    = 0;
		}
		#endregion

		#region Public methods
		/// <include file='Docs/GZip.xml' path='docs/method[@name="Compress(String, String)"]/*' />
		public void Compress(string fileSource, string fileDestination)
		{
			// The destination file is created or truncated, and other readers may open both files
			// while the work runs.
			using(Stream source      = new FileStream(fileSource, FileMode.Open, FileAccess.Read, FileShare.Read), 
				         destination = new FileStream(fileDestination, 
				             FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				Compress(source, destination);
			}
		}
		/// <include file='Docs/GZip.xml' path='docs/method[@name="Uncompress(String, String)"]/*' />
		public void Uncompress(string fileSource, string fileDestination)
		{
			using(Stream source      = new FileStream(fileSource, FileMode.Open, FileAccess.Read, FileShare.Read),
				destination          = new FileStream(fileDestination, 
				    FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				Uncompress(source, destination);
			}
		}

		/// <include file='Docs/GZip.xml' path='docs/method[@name="Compress(Stream, Stream)"]/*' />
		public void Compress(Stream source, Stream destination)
		{
			// Plain bytes from the source are written into the deflating stream wrapped around the
			// destination. The using block disposes that wrapper when copying ends.
			using(Stream zipped = new GZipDeflateStream(destination, CompressionLevel, Strategy, Flags))
			{
				CopyFrom(source, zipped);
			}
		}

		/// <include file='Docs/GZip.xml' path='docs/method[@name="Uncompress(Stream, Stream)"]/*' />
		public void Uncompress(Stream source, Stream destination)
		{
			// Decompression happens on write: compressed bytes from the source are pushed into an
			// inflating stream wrapped around the destination.
			using(Stream zipped = new GZipInflateStream(destination))
			{
				CopyFrom(source, zipped);
			}
		}
		#endregion

		#region Public properties
		/// <include file='Docs/GZip.xml' path='docs/property[@name="BatchSize"]/*' />
		[DefaultValue(8192)]
		public int BatchSize 
		{
			get 
			{ 
				return batchSize; 
			}
			set   
			{ 
				batchSize = value; 
			}
		}

		/// <include file='Docs/GZip.xml' path='docs/property[@name="CompressionLevel"]/*' />
		[DefaultValue(CompressionLevel.Default)]
		public CompressionLevel CompressionLevel 
		{
			get 
			{ 
				return compressionLevel; 
			}
			set   
			{ 
				compressionLevel = value; 
			}
		}

		/// <include file='Docs/GZip.xml' path='docs/property[@name="Strategy"]/*' />
		[DefaultValue(CompressionStrategy.Default)]
		public CompressionStrategy Strategy 
		{
			get 
			{ 
				return strategy; 
			}
			set   
			{ 
				strategy = value; 
			}
		}

		/// <include file='Docs/GZip.xml' path='docs/property[@name="Flags"]/*' />
		[DefaultValue(0)]
		public int Flags 
		{
			get 
			{ 
				return flags; 
			}
			set   
			{
				flags = value; 
			}
		}
		#endregion

		#region Public events
		/// <include file='Docs/GZip.xml' path='docs/event[@name="Progress"]/*' />
		public event GZipProgressEventHandler Progress
		{ 
			add     { Events.AddHandler(progress, value);    }
			remove  { Events.RemoveHandler(progress, value); } 
		}
		#endregion
	}
}
