namespace Expand.Net
{
  using System;
  using System.IO;

  /// <summary>
  /// This class is user connection implementation
  /// </summary>
  public class UserConnection: Connection
  {
    private byte[] readBuffer;
    private int readBytes;
    private Stream writeData;
    private int writeBytes;
    private long totalWriteBytes;
    private int timeTicks;
    
    private Stream rawData;
    private object data_;

    internal bool needClose;
    internal ServerThread owner;

    /// <summary>
    /// Called by NetworkStream for connect operation.
    /// </summary>
    /// <param name="endPoint">EndPoint</param>
    protected internal override bool NetworkStreamConnect(System.Net.EndPoint endPoint)
    {
      // Server-side connections never connect outward, so connect and datagram operations report
      // failure.
      return false;
    }
    
    /// <summary>
    /// Called by NetworkStream for accept operation.
    /// </summary>
    protected internal override void NetworkStreamAccept()
    {
    }

    /// <summary>
    /// Called by NetworkStream for read operation.
    /// </summary>
    /// <param name="data">Data stream</param>
    protected internal override bool NetworkStreamRead(Stream data)
    {
      lock (this)
      {
        // Only bytes delivered by EndRead are copied, and the count is reset so the same bytes are
        // not delivered twice.
        if (readBytes > 0)
        {
          data.Write(readBuffer, 0, readBytes);
          NetworkStream.UpdateProgress(readBytes);
          DoSleep(readBytes);
          readBytes = 0;
        }
      }
      
      return true;
    }
    
    /// <summary>
    /// Called by NetworkStream for write operation.
    /// </summary>
    /// <param name="data">Data stream</param>
    protected internal override bool NetworkStreamWrite(Stream data)
    {
      lock (this)
      {
        // A nonempty writeData means a send is already running; new data is appended and that send
        // carries it on.
        bool sending = writeData.Length > 0;
        long position = writeData.Position;
      
        writeData.Seek(0, SeekOrigin.End);
        StreamUtils.Copy(data, writeData, 0);
        // The read position is restored so bytes not yet sent are not skipped.
        writeData.Position = position;

        if (!sending)
        {
          InitProgress(0, 0);
          BeginWrite(new AsyncCallback(owner.WriteCallback));
        }
      }
      
      return true;
    }

    /// <summary>
    /// Called by NetworkStream for read operation.
    /// </summary>
    /// <param name="data">Data stream</param>
    protected internal override bool NetworkStreamReadFrom(Stream data, ref System.Net.EndPoint peerEP)
    {
      return false;
    }
    
    /// <summary>
    /// Called by NetworkStream for write operation.
    /// </summary>
    /// <param name="data">Data stream</param>
    /// <param name="peerEP">Peer EndPoint</param>
    protected internal override bool NetworkStreamWriteTo(Stream data, System.Net.EndPoint peerEP)
    {
      return false;
    }

    /// <summary>
    /// This routine constructs object
    /// </summary>
    public UserConnection()
    {
      writeData = new MemoryStream();
      rawData = new MemoryStream();
      UpdateTimeTicks();
    }

    /// <summary>
    /// This routine updates time ticks
    /// </summary>
    public void UpdateTimeTicks()
    {
      // Environment.TickCount wraps around, and the idle check relies on int subtraction across
      // the wrap.
      timeTicks = Environment.TickCount;
    }

    /// <summary>
    /// This routine read data from connection.
    /// </summary>
    /// <param name="data">Data stream</param>
    /// <returns>Next network stream action</returns>
    public override NetworkStreamAction ReadData(Stream data)
    {
      UpdateTimeTicks();
      
      long prevSize = data.Position;
      
      NetworkStream.Read(data);
      // Reads repeat while the network stream keeps producing data, to drain everything buffered
      // before returning.
      while ((data.Position - prevSize) > 0 && !NeedStop())
      {
        prevSize = data.Position;
        NetworkStream.Read(data);
      }

      return NetworkStream.NextAction;
    }
  
    /// <summary>
    /// This routine write data to connection.
    /// </summary>
    /// <param name="data">Data stream</param>
    /// <returns>Next network stream action</returns>
    public override NetworkStreamAction WriteData(Stream data)
    {
      UpdateTimeTicks();
      needClose = false;
      NetworkStream.Write(data);
      return NetworkStream.NextAction;
    }
  
    /// <summary>
    /// This routine write data to connection.
    /// </summary>
    /// <param name="data">Data stream</param>
    public void WriteDataAndClose(Stream data)
    {
      UpdateTimeTicks();
      needClose = true;
      NetworkStream.Write(data);
    }
    
    /// <summary>
    /// This routine accepts client socket and set it into async mode.
    /// </summary>
    public void Accept()
    {
      NetworkStream.Accept();
      SetActive(true);
    }

    /// <summary>
    /// This routine called after complete connection accept
    /// </summary>
    public void AcceptDone()
    {
      NetworkStream.StreamReady();
    }
    
    /// <summary>
    /// This routine called after complete connection accept
    /// </summary>
    public void OpenSession()
    {
      NetworkStream.OpenServerSession();
    }

    /// <summary>
    /// This routine called when data receives.
    /// </summary>
    public void BeginRead(AsyncCallback readCallback)
    {
      System.Net.Sockets.Socket socket = null;

      lock (this)
      {
        InitProgress(0, 0);
        
        if (Socket != null)
        {
          // A fresh buffer is allocated for each receive, so a buffer is never reused while it is
          // still in flight.
          readBuffer = new byte[NetworkStream.GetBatchSize()];
          readBytes = 0;
          socket = Socket;
        }
      }

      // BeginReceive is called outside the lock to avoid holding it during the socket call.
      if (socket != null)
      {
        socket.BeginReceive(readBuffer, 0, readBuffer.Length, System.Net.Sockets.SocketFlags.None, readCallback, this);
      }
    }

    /// <summary>
    /// This routine called to complete read operation.
    /// </summary>
    public bool EndRead(IAsyncResult ar)
    {
      lock (this)
      {
        readBytes = 0;

        if (Socket != null)
        {
          readBytes = Socket.EndReceive(ar);
        }
      }

      // Zero bytes means the peer closed the connection.
      return readBytes > 0;
    }

    /// <summary>
    /// This routine called when data write.
    /// </summary>
    public void BeginWrite(AsyncCallback writeCallback)
    {
      lock (this)
      {
        writeBytes = NetworkStream.GetBatchSize();

        // A batch size of 0 or less stops sending entirely.
        if (writeBytes <= 0)
        {
          return;
        }

        if (writeBytes > (writeData.Length - totalWriteBytes))
        {
          writeBytes = (int)(writeData.Length - totalWriteBytes);
        }

        if (writeBytes > 0 && Socket != null)
        {
          byte[] buffer = new byte[writeBytes];
          
          writeData.Read(buffer, 0, writeBytes);
          Socket.BeginSend(buffer, 0, writeBytes, System.Net.Sockets.SocketFlags.None,
            new AsyncCallback(writeCallback), this);
        }
      }
    }

    /// <summary>
    /// This routine called to complete write operation.
    /// </summary>
    public bool EndWrite(IAsyncResult ar)
    {
      lock (this)
      {
        int sendBytes = 0;
        
        if (Socket != null)
        {
          sendBytes = Socket.EndSend(ar);
          DoSleep(sendBytes);
        }

        totalWriteBytes += sendBytes;
        if (sendBytes < writeBytes)
        {
          // On a partial send, the stream is rewound to the first unsent byte. For example, with
          // writeBytes 100 and sendBytes 60, it moves back 40.
          writeData.Seek(writeData.Position - writeBytes + sendBytes, SeekOrigin.Begin);
        }
        
        NetworkStream.UpdateProgress(sendBytes);

        // Sending continues until the whole queued buffer has gone out; only then is the buffer
        // reset.
        if (totalWriteBytes < writeData.Length && !NeedStop())
        {
          BeginWrite(new AsyncCallback(owner.WriteCallback));
          return false;
        }

        totalWriteBytes = 0;
        writeBytes = 0;
        writeData.SetLength(0);
      }
      
      return true;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (writeData != null)
        {
          writeData.Close();
          writeData = null;
        }

        if (rawData != null)
        {
          rawData.Close();
          rawData = null;
        }
      }
      
      base.Dispose(disposing);
    }
    
    /// <summary>
    /// This property contains true if TLS is used
    /// </summary>
    public bool IsTls
    {
      get
      {
        return NetworkStream is TlsNetworkStream;
      }
    }
    
    public int TimeTicks
    {
      get
      {
        return timeTicks;
      }
    }
    
    public object Data
    {
      get
      {
        return data_;
      }

      set
      {
        data_ = value;
      }
    }
     
    public Stream RawData
    {
      get
      {
        return rawData;
      }
    }
  }
}
