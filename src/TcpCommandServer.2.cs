namespace Expand.Net
{
  using System;
  using System.IO;
  using System.Collections;
  using System.ComponentModel;

  /// <summary>
  /// Implements a tcp command server
  /// </summary>
  public abstract class TcpCommandServer: TcpServer
  {
    private TcpCommandList commands; // available commands
    private string defaultCharSet;
    private int maxDataSize;

    #region Process

    /// <summary>
    /// This routine process command data
    /// </summary>
    /// <param name="connection">Connection</param>
    /// <param name="context">Process context</param>
    private void HandleMultiLineData(CommandConnection connection, ProcessDataContext context)
    {
      // The cast assumes this method is only registered with multi-line and fixed-bytes handlers,
      // whose contexts derive from ProcessMultiLineContext.
      ProcessMultiLineContext ctx = (ProcessMultiLineContext)context;

      // A null Data means no complete block was extracted yet, so nothing is dispatched.
      if (ctx.Data != null)
      {
        TcpCommandParams parameters = DoCreateCommandParams(connection);
        
        parameters.FromRawMultiLine(ctx, DefaultCharSet);
        ProcessCommand(connection, ctx.Command, parameters);
      }
    }
    
    /// <summary>
    /// This routine process command data
    /// </summary>
    /// <param name="connection">Connection</param>
    /// <param name="context">Process context</param>
    private void HandleLineData(CommandConnection connection, ProcessDataContext context)
    {
      // A null Line means the line handler has not seen a full line yet.
      ProcessLineContext ctx = (ProcessLineContext)context;

      if (ctx.Line != null)
      {
        TcpCommandParams parameters = DoCreateCommandParams(connection);
        
        parameters.FromRawLine(ctx, DefaultCharSet);
        ProcessCommand(connection, ctx.Command, parameters);
      }
    }
    
    /// <summary>
    /// This routine process command data
    /// </summary>
    /// <param name="connection">Connection</param>
    /// <param name="context">Process context</param>
    private void HandleCommandData(CommandConnection connection, ProcessDataContext context)
    {
      ProcessCommandContext ctx = (ProcessCommandContext)context;
      int index = 0;

      // One read can carry several pipelined commands; each is dispatched in arrival order.
      foreach (TcpCommandParams cmdParams in ctx.Commands)
      {
        index++;
        // Unknown command names fall back to the subclass's null command, so every entry is
        // executed.
        TcpCommandInfo cmd = Commands[cmdParams.Command];

        if (cmd == null)
        {
          cmd = GetNullCommand(cmdParams);
        }

        ProcessCommand(connection, cmd, cmdParams);
      }
    }

    private TcpCommandParams DoCreateCommandParams(CommandConnection connection)
    {
      CreateCommandParamsEventArgs args = new CreateCommandParamsEventArgs(connection);
      
      OnCreateCommandParams(args);
      // Subscribers may supply a derived params object; otherwise a plain one is used.
      return args.CommandParams != null ? args.CommandParams : new TcpCommandParams();
    }

    private ProcessCommandHandler DoCreateCommandHandler(CommandConnection connection)
    {
      return new ProcessCommandHandler(
        new ProcessDataEventHandler(HandleCommandData),
        new CreateCommandParameterHandler(DoCreateCommandParams)
        );
    }
    
    #endregion

    #region TcpServer

    #region Protected
    
    /// <summary>
    /// This routine reads data from connection and
    /// process it.
    /// </summary>
    /// <param name="connection">User connection</param>
    protected internal override void ReadConnection(UserConnection connection)
    {
      CommandConnection cmdConnection = (CommandConnection)connection;
      ProcessDataContext data = null;
  
      try
      {
        // Locking the connection serializes buffer handling with AcceptData, so a handler switch
        // never happens in the middle of an extraction.
        lock (cmdConnection)
        {
          cmdConnection.ReadData(cmdConnection.RawData);
          OnConnectionRead(new ConnectionDataEventArgs(cmdConnection, cmdConnection.RawData));
          
          long canRead = 0;
  
          try
          {
            // canRead is the count of trailing bytes not consumed by the handler and kept for the
            // next read.
            data = cmdConnection.dataHandler.ExtractData(cmdConnection.RawData, out canRead, MaxDataSize);
          }
          catch
          {
            // A failed extraction leaves the buffer in an unknown state, so the connection is
            // dropped before the error propagates.
            CloseConnection(cmdConnection);
            throw;
          }

          // Everything was consumed, so the buffer is emptied.
          if (canRead <= 0)
          {
            cmdConnection.RawData.SetLength(0);
          }
          else if (canRead < cmdConnection.RawData.Length)
          {
            // Only the unconsumed tail is kept. For example, with 100 buffered bytes and canRead
            // 30, the last 30 bytes move to the start and the length becomes 30.
            cmdConnection.RawData.Seek(-canRead, SeekOrigin.End);
            byte[] memBuffer = new byte[canRead];
          
            cmdConnection.RawData.Read(memBuffer, 0, memBuffer.Length);
            cmdConnection.RawData.SetLength(0);
            cmdConnection.RawData.Write(memBuffer, 0, memBuffer.Length);
          }

          // New socket data must be appended after any leftover bytes.
          cmdConnection.RawData.Seek(0, SeekOrigin.End);
        }
      }
      finally
      {
        // The next receive is posted even when extraction throws, so the socket keeps being read
        // unless it was closed.
        BeginRead(connection);
      }
      
      // Commands run outside the lock and after the next read is posted, so a slow command does
      // not block receiving.
      cmdConnection.dataHandler.ProcessData(data);
    }
  
    /// <summary>
    /// This routine sends "commands" response
    /// </summary>
    protected internal override void OnConnectionWrite(ConnectionEventArgs e)
    {
      // Each completed write pushes the next batch of a pending multi-line reply.
      base.OnConnectionWrite(e);
      ((CommandConnection)e.Connection).NextMultipleLines();
    }

    /// <summary>
    /// This routine creates and accept command connection
    /// </summary>
    protected internal override UserConnection CreateNewConnection()
    {
      CommandConnection res = (CommandConnection)base.CreateNewConnection();
    
      // Every new connection starts in command mode.
      AcceptCommands(res);
      return res;
    }

    #endregion
    
    #region Events
  
    #region CommandReceived Event
    /// <summary>
    /// Static keys identify each event in the shared Events list, so no per-instance delegate
    /// fields are needed.
    /// </summary>
    private static readonly object commandReceived = new Object();

    /// <summary>
    /// This event is raised when new command received
    /// </summary>
    protected virtual void OnCommandReceived(CommandReceivedEventArgs e)
    {  
      CommandReceivedEventHandler handler = 
        (CommandReceivedEventHandler)Events[commandReceived];
    
      if (handler != null)
      {
        handler(this, e);
      }
    }
    #endregion

    #region ResponseSent Event
    private static readonly object responseSent = new Object();

    /// <summary>
    /// This event is raised after succesful response send on commands
    /// input strean.
    /// </summary>
    protected virtual void OnResponseSent(ResponseSentEventArgs e)
    {  
      ResponseSentEventHandler handler = 
        (ResponseSentEventHandler)Events[responseSent];
    
      if (handler != null)
      {
        handler(this, e);
      }
    }
    #endregion

    #region CreateCommandParams Event
    private static readonly object createCommandParams = new Object();

    /// <summary>
    /// This event is raised before new commands arrived
    /// </summary>
    protected virtual void OnCreateCommandParams(CreateCommandParamsEventArgs e)
    {  
      CreateCommandParamsEventHandler handler = 
        (CreateCommandParamsEventHandler)Events[createCommandParams];
    
      if (handler != null)
      {
        handler(this, e);
      }
    }
    #endregion

    #endregion
    #endregion

    #region Constructor
    protected TcpCommandServer()
    {
      // The command list must exist before GetCommands, because the subclass fills it there.
      commands = new TcpCommandList(this);
      GetCommands();
      defaultCharSet = "ASCII";
      // -1 is the default MaxDataSize and is passed to ExtractData unchanged.
      maxDataSize = -1;
    }
    #endregion

    public event CommandReceivedEventHandler CommandReceived
    {
      add
      {
        Events.AddHandler(commandReceived, value);
      }

      remove
      {
        Events.RemoveHandler(commandReceived, value);
      }
    }

    public event ResponseSentEventHandler ResponseSent
    {
      add
      {
        Events.AddHandler(responseSent, value);
      }

      remove
      {
        Events.RemoveHandler(responseSent, value);
      }
    }

    public event CreateCommandParamsEventHandler CreateCommandParams
    {
      add
      {
        Events.AddHandler(createCommandParams, value);
      }

      remove
      {
        Events.RemoveHandler(createCommandParams, value);
      }
    }

    #region Public
    
    /// <summary>
    /// This routine sends response to connection.
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command line</param>
    /// <param name="response">Response line</param>
    public void SendResponse(CommandConnection connection, string command, string response)
    {
      using (MemoryStream memStream = new MemoryStream())
      {
        // Every response is terminated with CRLF and encoded in DefaultCharSet.
        byte[] buffer = Translator.GetBytes(response + "\r\n", DefaultCharSet);
        
        memStream.Write(buffer, 0, buffer.Length);
        memStream.Seek(0, SeekOrigin.Begin);
        connection.WriteData(memStream);
      }

      // ResponseSent fires once the bytes are queued, not when they reach the peer.
      OnResponseSent(new ResponseSentEventArgs(connection, command, response));
    }
    
    /// <summary>
    /// This routine sends response to connection.
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command line</param>
    /// <param name="response">Response line</param>
    /// <param name="args">Response args</param>
    public void SendResponse(CommandConnection connection, string command, string response, object[] args)
    {
      SendResponse(connection, command, String.Format(response, args));
    }

    /// <summary>
    /// This routine sends response to connection and close connection after that.
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command line</param>
    /// <param name="response">Response line</param>
    public void SendResponseAndClose(CommandConnection connection, string command, string response)
    {
      using (MemoryStream memStream = new MemoryStream())
      {
        byte[] buffer = Translator.GetBytes(response + "\r\n", DefaultCharSet);
        
        memStream.Write(buffer, 0, buffer.Length);
        memStream.Seek(0, SeekOrigin.Begin);
        // needClose is set so the connection closes after this write completes.
        connection.WriteDataAndClose(memStream);
      }

      OnResponseSent(new ResponseSentEventArgs(connection, command, response));
    }

    /// <summary>
    /// This routine sends multiple lines
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="lines">Lines</param>
    /// <param name="linesTrailer">Lines trailer</param>
    public void SendMultipleLines(CommandConnection connection, IList lines, string linesTrailer)
    {
      // A linesCount of 0 is passed through to BeginMultipleLines.
      SendMultipleLines(connection, lines, linesTrailer, 0);
    }

    /// <summary>
    /// This routine sends multiple lines
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="lines">Lines</param>
    /// <param name="linesTrailer">Lines trailer</param>
    /// <param name="linesCount">Lines count</param>
    public void SendMultipleLines(CommandConnection connection, IList lines, string linesTrailer, int linesCount)
    {
      DataStringCollection dataLines = new DataStringCollection();

      dataLines.CharSet = DefaultCharSet;

      foreach (string item in lines)
      {
        dataLines.Add(item);
      }

      SendMultipleData(
        connection, 
        dataLines, 
        Translator.GetBytes(linesTrailer, DefaultCharSet),
        linesCount);
    }
    
    /// <summary>
    /// This routine sends multiple data
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="lines">Lines collection</param>
    /// <param name="linesTrailer">Lines tariler</param>
    public void SendMultipleData(CommandConnection connection, DataStringCollection lines, string linesTrailer)
    {
      connection.BeginMultipleLines(lines, Translator.GetBytes(linesTrailer, DefaultCharSet), 0);
    }

    /// <summary>
    /// This routine sends multiple data
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="lines">Lines collection</param>
    /// <param name="linesTrailer">Lines tariler</param>
    public void SendMultipleData(CommandConnection connection, DataStringCollection lines, byte[] linesTrailer)
    {
      connection.BeginMultipleLines(lines, linesTrailer, 0);
    }

    /// <summary>
    /// This routine sends multiple data
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="lines">Lines collection</param>
    /// <param name="linesTrailer">Lines tariler</param>
    /// <param name="linesCount">Lines count</param>
    public void SendMultipleData(CommandConnection connection, DataStringCollection lines, byte[] linesTrailer, int linesCount)
    {
      connection.BeginMultipleLines(lines, linesTrailer, linesCount);
    }
    
    /// <summary>
    /// This routine sets handler for next command data
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="handler">Data handler</param>
    public void AcceptData(CommandConnection connection, ProcessDataHandler handler)
    {
      // Uses the same lock as ReadConnection, so a handler is never replaced during extraction.
      lock (connection)
      {
        connection.SetDataHandler(handler);
      }
    }
    
    /// <summary>
    /// This routine sets handler for next commands.
    /// </summary>
    /// <param name="connection">Command connection</param>
    public void AcceptCommands(CommandConnection connection)
    {
      ProcessCommandHandler handler = DoCreateCommandHandler(connection);

      // New command handlers take the charset current at accept time; later DefaultCharSet changes
      // do not alter existing handlers.
      handler.CharSet = DefaultCharSet;
      AcceptData(connection, handler);
    }
    
    /// <summary>
    /// This routine sets handler to accept command line argument
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command info</param>
    public void AcceptLines(CommandConnection connection, TcpCommandInfo command)
    {
      AcceptData(
        connection,
        new ProcessLineHandler(
          command,
          new ProcessDataEventHandler(HandleLineData)
        )
      );
    }
    
    /// <summary>
    /// This routine sets handler to accept multi-line command
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command info</param>
    public void AcceptMultipleLines(CommandConnection connection, TcpCommandInfo command)
    {
      AcceptData(
        connection,
        new ProcessMultiLineHandler(
          command,
          new ProcessDataEventHandler(HandleMultiLineData)
          )
        );
    }
    
    /// <summary>
    /// This routine sets handler to accept fixed bytes data of specified length
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command info</param>
    /// <param name="size">Data size</param>
    public void AcceptFixedBytes(CommandConnection connection, TcpCommandInfo command, long size)
    {
      AcceptData(
        connection,
        new ProcessFixedBytesHandler(
        command,
        new ProcessDataEventHandler(HandleMultiLineData),
        size)
      );
    }
    
    /// <summary>
    /// This routine executes command with own command params
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command handler</param>
    /// <param name="parameters">Command parameters</param>
    public void ProcessCommand(CommandConnection connection, TcpCommandInfo command, TcpCommandParams parameters)
    {
      try
      {
        // OOB commands skip cmdLock, so they can run while another command on the same connection
        // holds it.
        if (command.IsOOB)
        {
          OnCommandReceived(new CommandReceivedEventArgs(connection, parameters));
          command.Execute(connection, parameters);
        }
        else
        {
          lock (connection.cmdLock)
          {
            OnCommandReceived(new CommandReceivedEventArgs(connection, parameters));
            command.Execute(connection, parameters);
          }
        }
      }
      catch(TcpCommandServerError exc)
      {
        // Protocol errors become replies to the client instead of exceptions.
        if (exc.NeedClose)
        {
          SendResponseAndClose(connection, exc.Command, exc.Message);
        }
        else
        {
          SendResponse(connection, exc.Command, exc.Message);
        }
      }
      catch(Exception exc)
      {
        ProcessUnhandledError(connection, parameters, exc);
        // The error is rethrown after the subclass reports it and reaches the read callback's
        // ServerError handler.
        throw;
      }
    }
    #endregion

    #region Virtuals
      
    /// <summary>
    /// This routine called to create command server commands
    /// </summary>
    protected abstract void GetCommands();
      
    /// <summary>
    /// This routine called when command processing error is detected
    /// </summary>
    protected abstract void ProcessUnhandledError(CommandConnection connection, TcpCommandParams parameters, Exception ex);
      
    /// <summary>
    /// This routine called when command is unknown
    /// </summary>
    protected abstract TcpCommandInfo GetNullCommand(TcpCommandParams parameters);

    #endregion

    #region Properties

    [DefaultValue("ASCII")]
    public string DefaultCharSet
    {
      get
      {
        return defaultCharSet;
      }

      set
      {
        defaultCharSet = value;
      }
    }

    [DefaultValue(-1)]
    public int MaxDataSize
    {
      get
      {
        return maxDataSize;
      }

      set
      {
        maxDataSize = value;
      }
    }

    [Browsable(false)]
    public TcpCommandList Commands
    {
      get
      {
        return commands;
      }
    }

    #endregion
  }
}
