/*
 * Runs the listening TCP socket for a TcpServer and tracks the connections it accepts. Start binds
 * the socket, posts the first asynchronous accept and arms the session timer. Stop undoes these
 * and closes every tracked connection. Each accept completion posts the next accept, builds a
 * UserConnection through the server, wires it to this object's read and write callbacks and starts
 * receiving. The server object is the lock guarding the listening socket, the connection list and
 * the timer, so pool-thread callbacks and Stop do not interleave.
 */
namespace Expand.Net
{
  using System;
  using System.Threading;
  using System.Net.Sockets;
  using System.Collections;

  /// <summary>
  /// This class is TCP server engine
  /// </summary>
  class ServerThread: IDisposable
  {
    /// <summary>
    /// Holds every connection that has been registered and not yet closed; CloseConnection raises
    /// ConnectionClosed only for members, so each connection is reported closed at most once.
    /// </summary>
    private ArrayList connections;
    private TcpServer server;
    private Socket serverSocket;
    private Timer sessionTimer;

    private void AcceptCallback(IAsyncResult ar)
    {
      lock (server)
      {
        // Stop clears serverSocket under this same lock, so an accept completing after Stop
        // returns here without touching the closed socket.
        if (serverSocket == null)
        {
          return;
        }

        Socket clientSocket;

        try
        {
          clientSocket = serverSocket.EndAccept(ar);
        }
        catch(SocketException exc)
        {
          // A client that reset before its accept completed is reported, and accepting goes on.
          AcceptConnection();
          server.OnServerError(new ServerErrorEventArgs(exc));
          return;
        }

        // The next accept is posted before this client is set up, so a slow or failing setup does
        // not stop listening; the lock is reentrant, so AcceptConnection can take it again.
        AcceptConnection();

        UserConnection connection = null;

        try
        {
          connection = server.CreateNewConnection();
          // Registered before any other setup step, so a failure at any later step goes through
          // CloseConnection, which reports and removes it.
          connections.Add(connection);
          
          if (server.UseTls == ServerTlsMode.Implicit)
          {
            server.AssignTlsStream(connection);
          }
          else
          {
            connection.NetworkStream = new NetworkStream();
          }

          connection.Socket = clientSocket;
          connection.owner = this;
          connection.BatchSize = server.BatchSize;
          connection.BitsPerSec = server.BitsPerSec;
          // AcceptConnectionDone detaches itself on its first call, so ConnectionAccepted is
          // raised at most once per connection.
          connection.Ready += new EventHandler(AcceptConnectionDone);

          connection.Accept();
          // A Guard refusal throws, and the catch below closes the connection and reports the
          // ConnectionBlocked error.
          if (server.Guard != null && !server.Guard.Connect(connection.PeerIP, server.Port))
          {
            throw new TcpServerError(TcpServerError.ConnectionBlocked, TcpServerError.ConnectionBlockedCode);
          }
          
          connection.BeginRead(new AsyncCallback(ReadCallback));
          connection.AcceptDone();
        }
        catch(Exception exc)
        {
          CloseConnection(connection);
          server.OnServerError(new ServerErrorEventArgs(exc));
        }
      }
    }

    internal void ReadCallback(IAsyncResult ar)
    {
      try
      {
        UserConnection connection = (UserConnection)ar.AsyncState;
        bool hasData;

        try
        {
          hasData = connection.EndRead(ar);
        }
        catch
        {
          // A failed receive (such as a reset by the peer) leaves no read pending, so the
          // connection is closed before the error is reported.
          CloseConnection(connection);
          throw;
        }
        
        // EndRead returns false when zero bytes arrive, which on a TCP socket means the peer has
        // closed its side.
        if (hasData)
        {
          server.ReadConnection(connection);
        }
        else
        {
          CloseConnection(connection);
        }
      }
      catch(Exception exc)
      {
        server.OnServerError(new ServerErrorEventArgs(exc));
      }
    }
    
    internal void WriteCallback(IAsyncResult ar)
    {
      try
      {
        UserConnection connection = (UserConnection)ar.AsyncState;
        
        // EndWrite returns false while buffered data remains and it has posted the next send
        // itself; only after the whole buffer is sent is the write reported and, for
        // WriteDataAndClose, the connection closed.
        if (connection.EndWrite(ar))
        {
          server.OnConnectionWrite(new ConnectionEventArgs(connection));

          if (connection.needClose)
          {
            CloseConnection(connection);
          }
        }
      }
      catch(Exception exc)
      {
        server.OnServerError(new ServerErrorEventArgs(exc));
      }
    }

    internal void CloseConnection(UserConnection connection)
    {
      lock (server)
      {
        if (connection != null)
        {
          try
          {
            // The finally blocks make sure the connection is removed even if a ConnectionClosed
            // handler throws, and that it is aborted and disposed whether or not it was in the
            // list.
            if (connections.IndexOf(connection) > -1)
            {
              try
              {
                server.OnConnectionClosed(new ConnectionEventArgs(connection));
              }
              finally
              {
                connections.Remove(connection);
              }
            }
          }
          finally
          {
            connection.Abort();
            connection.Dispose();
          }
        }
      }
    }
    
    private void AcceptConnectionDone(object sender, EventArgs e)
    {
      UserConnection connection = (UserConnection)sender;
      
      server.OnConnectionAccepted(new ConnectionEventArgs(connection));
      connection.Ready -= new EventHandler(AcceptConnectionDone);
    }

    private void AcceptConnection()
    {
      lock (server)
      {
        if (serverSocket != null)
        {
          serverSocket.BeginAccept(new AsyncCallback(AcceptCallback), this);
        }
      }
    }

    private void OpenServerSocket()
    {
      if (server.Port <= 0)
      {
        throw new SocketError("Invalid port number", -3);
      }

      try
      {
        serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        serverSocket.Blocking = false;

        serverSocket.Bind(NetworkStream.CreateEndPoint(server.LocalBindingIP, server.Port));
        serverSocket.Listen(server.MaxConnectionQueue);
      }
      catch(SocketException exc)
      {
        throw new SocketError(exc.Message, exc.ErrorCode, exc);
      }
    }

    private void CloseServerSocket()
    {
      lock (server)
      {
        if (serverSocket != null)
        {
          serverSocket.Close();
          serverSocket = null;
        }
      }
    }
    
    private void ClearConnections()
    {
      lock (server)
      {
        // Walks backwards because CloseConnection removes the entry at index i.
        for (int i = Connections.Count - 1; i >= 0; i--)
        {
          CloseConnection((UserConnection)Connections[i]);
        }
      }
    }

    private void SessionTimerCallback(Object state)
    {
      // Setting SessionTimeOut below 1 while running disposes the timer; only StartSessionTimer
      // arms it again.
      if (server.SessionTimeOut < 1)
      {
        StopSessionTimer();
        return;
      }

      lock (server)
      {
        int timeOut = server.SessionTimeOut;
        int ticks = Environment.TickCount;

        for (int i = Connections.Count - 1; i >= 0; i--)
        {
          UserConnection conn = (UserConnection)Connections[i];
          // Integer subtraction keeps the elapsed time correct when TickCount wraps, as long as
          // the idle time is under about 24.8 days.
          int delta = ticks - conn.TimeTicks;

          // With SessionTimeOut 60000 ms, a connection idle 59000 ms is closed now if
          // MinSessionTimeout exceeds 1000, instead of waking for a shorter interval than the
          // minimum.
          if ((delta + TcpServer.MinSessionTimeout) > server.SessionTimeOut)
          {
            CloseConnection(conn);
          }
          else if (server.SessionTimeOut - delta < timeOut)
          {
            // timeOut becomes the time until the first surviving connection reaches
            // SessionTimeOut, the next timer due time.
            timeOut = server.SessionTimeOut - delta;
          }
        }

        if (sessionTimer != null)
        {
          if (timeOut < TcpServer.MinSessionTimeout)
          {
            timeOut = TcpServer.MinSessionTimeout;
          }

          // A period of 0 makes the timer one-shot; each callback schedules the next run itself.
          sessionTimer.Change(timeOut, 0);
        }
      }
    }

    private void StartSessionTimer()
    {
      lock (server)
      {
        StopSessionTimer();

        if (server.SessionTimeOut > 0)
        {
          // All connections are fresh at start, so the first check comes after one full
          // SessionTimeOut.
          sessionTimer = new Timer(new TimerCallback(SessionTimerCallback), null,
            server.SessionTimeOut, 0);
        }
      }
    }
    
    private void StopSessionTimer()
    {
      lock (server)
      {
        if (sessionTimer != null)
        {
          sessionTimer.Dispose();
          sessionTimer = null;
        }
      }
    }

    /// <summary>
    /// This routine constructs object.
    /// </summary>
    public ServerThread(TcpServer server)
    {
      connections = new ArrayList();
      serverSocket = null;
      this.server = server;
    }

    ~ServerThread()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    
    void Dispose(bool disposing)
    {
      // The finalizer path does nothing; only an explicit Dispose stops the server and closes its
      // sockets.
      if (disposing)
      {
        Stop();
      }
    }

    /// <summary>
    /// This routine starts server.
    /// </summary>
    public void Start()
    {
      OpenServerSocket();
      AcceptConnection();
      StartSessionTimer();
    }

    /// <summary>
    /// This routine stops server.
    /// </summary>
    public void Stop()
    {
      StopSessionTimer();
      // The listening socket is closed before the list is cleared, so an accept that completes
      // meanwhile sees a null socket and cannot add a connection after clearing.
      CloseServerSocket();
      ClearConnections();
    }

    /// <summary>
    /// This property contains user connections.
    /// </summary>
    public ArrayList Connections
    {
      get
      {
        return connections;
      }
    }
  }
}
