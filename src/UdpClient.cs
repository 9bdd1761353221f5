using System;
using System.IO;
using System.ComponentModel;

namespace Expand.Net
{
    /// <summary>
    /// Provides common functionality for Udp Clients.
    /// </summary>
    public abstract class UdpClient : Component
    {
        /// <summary>
        /// Changed event
        /// </summary>
        private static readonly object changed = new object();
        /// <summary>
        /// PacketSent event
        /// </summary>
        private static readonly object packetSent = new object();
        /// <summary>
        /// PacketReceived event
        /// </summary>
        private static readonly object packetReceived = new object();

        /// <summary>
        /// Connects to the particular Server and Port.
        /// </summary>
        /// <param name="server">An IP address or host name.</param>
        /// <param name="port">Port number.</param>
        protected virtual void OpenConnection(string server, int port)
        {
            // The server string is turned into an address by Connection.GetIPAddress; the port is
            // passed unchanged.
            Connection.Open(Expand.Net.Connection.GetIPAddress(server), port);
        }

        /// <summary>
        /// Returns the default port number.
        /// </summary>
        protected abstract int GetDefaultPort();
        /// <summary>
        /// Releases the unmanaged resources.
        /// </summary>
        /// <param name="disposing">If <c>true</c> frees all managed resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the disposing path releases the connection; the finalizer path has nothing of
            // its own to free here.
            if (disposing)
            {
                // Close must run before the connection is released, because it goes through the
                // Connection property, which is null afterwards; a second Dispose skips both.
                if (connection != null)
                {
                    Close();
                    connection.Dispose();
                    // Nulling the field keeps a second Dispose from disposing the connection
                    // again.
                    connection = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Invokes the changed event.
        /// </summary>
        /// <param name="e"> A <see cref="PropertyChangedEventArgs"/> that contains the event data.</param>
        protected virtual void OnChanged(PropertyChangedEventArgs e)
        {
            // Handlers are stored in the component's Events list under a static key object, so the
            // keys are shared by all instances while each instance keeps its own handlers.
            PropertyChangedEventHandler eh = (PropertyChangedEventHandler)Events[changed];
            if (eh != null)
            {
                eh(this, e);
            }
        }
        /// <summary>
        /// Invokes the PacketSent event.
        /// </summary>
        /// <param name="e"> A <see cref="UdpPacketEventArgs"/> that contains the event data.</param>
        protected virtual void OnPacketSent(UdpPacketEventArgs e)
        {
            UdpPacketEventHandler eh = (UdpPacketEventHandler)Events[packetSent];
            if (eh != null)
            {
                eh(this, e);
            }
        }
        /// <summary>
        /// Invokes the PacketReceived event.
        /// </summary>
        /// <param name="e"> A <see cref="UdpPacketEventArgs"/> that contains the event data.</param>
        protected virtual void OnPacketReceived(UdpPacketEventArgs e)
        {
            UdpPacketEventHandler eh = (UdpPacketEventHandler)Events[packetReceived];
            if (eh != null)
            {
                eh(this, e);
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="UdpClient"/> class.
        /// </summary>
        protected UdpClient()
        {
            // The connection and its stream must exist before the assignments below, because
            // DatagramSize, TimeOut and BitsPerSec keep their values on the connection rather than
            // in fields of this class.
            connection = new UdpClientConnection();
            connection.NetworkStream = new NetworkStream();
            // These assignments raise Changed, but no handler can be attached yet, so nothing
            // observes them.
            DatagramSize = 8192;
            TimeOut = 5000;
            BitsPerSec = 0;
            // GetDefaultPort is a virtual call made from the base constructor, so the override
            // runs before the derived constructor body and must not depend on fields that body
            // sets.
            port = GetDefaultPort();
            defaultCharSet = "ASCII";
        }

        /// <summary>
        /// Connects to the specified server.
        /// </summary>
        public void Open()
        {
            OpenConnection(Server, Port);
        }
        /// <summary>
        /// Disconnects from the server.
        /// </summary>
        public void Close()
        {
            Connection.Close(false);
        }
        /// <summary>
        /// Sends a datagram.
        /// </summary>
        /// <param name="data">A <see cref="Stream"/> representing the data stream.</param>
        public void SendPacket(Stream data)
        {
            // PacketSent is raised only after WriteData returns without throwing, and gets the
            // same stream in whatever position WriteData left it.
            Connection.WriteData(data);
            OnPacketSent(new UdpPacketEventArgs(data));
        }
        /// <summary>
        /// Sends a datagram.
        /// </summary>
        /// <param name="data">A <see cref="String"/> representing the datagram.</param>
        public void SendPacket(string data)
        {
            using (MemoryStream st = new MemoryStream())
            {
                byte[] bytes = Translator.GetBytes(data, DefaultCharSet);
                st.Write(bytes, 0, bytes.Length);
                // Writing leaves the position at the end; rewinding makes WriteData see the bytes
                // from the start.
                st.Seek(0, SeekOrigin.Begin);
                // The stream is disposed when this method returns, so PacketSent handlers must not
                // keep it.
                SendPacket(st);
            }
        }
        /// <summary>
        /// Receives a datagram.
        /// </summary>
        /// <param name="data"><see cref="Stream"/> object representing the received data stream.</param>
        public void ReceivePacket(Stream data)
        {
            Connection.ReadData(data);
            // Handlers get the stream as ReadData left it and must rewind it themselves before
            // reading.
            OnPacketReceived(new UdpPacketEventArgs(data));
        }
        /// <summary>
        /// Receives a datagram.
        /// </summary>
        /// <returns>The last received datagram.</returns>
        public string ReceivePacket()
        {
            using (MemoryStream st = new MemoryStream())
            {
                ReceivePacket(st);
                // Rewinding makes the decoding independent of where ReadData left the position.
                st.Seek(0, SeekOrigin.Begin);
                byte[] bytes = new byte[st.Length];
                st.Read(bytes, 0, bytes.Length);
                // Decoded with DefaultCharSet, which is ASCII unless changed.
                return Translator.GetString(bytes, DefaultCharSet);
            }
        }

        /// <summary>
        /// <para>
        /// Allows access to the <see cref="Expand.Net.UdpClientConnection"/> wrapped by the current instance.
        /// Cannot be set because it is a child control.
        /// </para>
        /// <para>
        /// Type: <see cref="Expand.Net.UdpClientConnection"/>)
        /// </para>
        /// </summary>
        [Browsable(false)]
        public UdpClientConnection Connection
        {
            get { return connection; }
        }

        /// <summary>
        /// <para>
        /// Gets or sets server's host name or IP.
        /// </para>
        /// <para>
        /// Type: <see cref="System.String"/>
        /// </para>
        /// <para>
        /// Default: empty string
        /// </para>
        /// </summary>
        [DefaultValue("")]
        public string Server
        {
            get { return server; }
            set
            {
                // Changed fires only when the value actually differs; assigning the current value
                // raises nothing.
                if (server != value)
                {
                    server = value;
                    OnChanged(new PropertyChangedEventArgs("Server"));
                }
            }
        }

        /// <summary>
        /// <para>
        /// Gets or sets server's host port number.
        /// </para>
        /// <para>
        /// Type: <see cref="System.Int32"/>
        /// </para>
        /// <para>
        ///  Default: web standard value for the client type
        /// </para>
        /// </summary>
        public int Port
        {
            get { return port; }
            set
            {
                if (port != value)
                {
                    port = value;
                    OnChanged(new PropertyChangedEventArgs("Port"));
                }
            }
        }

        /// <summary>
        /// Gets or sets datagram size.
        /// </summary>
        [DefaultValue(8192)]
        public int DatagramSize
        {
            // There is no backing field: the value lives on Connection.BatchSize, so changing it
            // on Connection directly raises no Changed event.
            get { return Connection.BatchSize; }
            set
            {
                // The comparison reads the getter, that is, the connection's current value.
                if (DatagramSize != value)
                {
                    Connection.BatchSize = value;
                    OnChanged(new PropertyChangedEventArgs("DatagramSize"));
                }
            }
        }
        /// <summary>
        /// Gets or sets time out.
        /// </summary>
        [DefaultValue(5000)]
        public int TimeOut
        {
            get { return Connection.TimeOut; }
            set
            {
                if (TimeOut != value)
                {
                    Connection.TimeOut = value;
                    OnChanged(new PropertyChangedEventArgs("TimeOut"));
                }
            }
        }
        /// <summary>
        /// Gets or sets bits per second. In case of zero property is off.
        /// </summary>
        [DefaultValue(0)]
        public int BitsPerSec
        {
            get { return Connection.BitsPerSec; }
            set
            {
                if (BitsPerSec != value)
                {
                    Connection.BitsPerSec = value;
                    OnChanged(new PropertyChangedEventArgs("BitsPerSec"));
                }
            }
        }
        /// <summary>
        /// Gets or sets host IP to bind client to.
        /// </summary>
        [DefaultValue("")]
        public string LocalBinding
        {
            get { return Connection.LocalBinding; }
            set
            {
                if (LocalBinding != value)
                {
                    Connection.LocalBinding = value;
                    OnChanged(new PropertyChangedEventArgs("LocalBinding"));
                }
            }
        }
        /// <summary>
        /// Gets or sets default character set for packets.
        /// </summary>
        [DefaultValue("ASCII")]
        public string DefaultCharSet
        {
            get { return defaultCharSet; }
            set
            {
                if (defaultCharSet != value)
                {
                    defaultCharSet = value;
                    OnChanged(new PropertyChangedEventArgs("DefaultCharSet"));
                }
            }
        }

        /// <summary>
        /// Occurs when any properties are changed.
        /// </summary>
        public event PropertyChangedEventHandler Changed
        {
            add { Events.AddHandler(changed, value); }
            remove { Events.RemoveHandler(changed, value); }
        }
        /// <summary>
        /// Occurs when datagram is sent.
        /// </summary>
        public event UdpPacketEventHandler PacketSent
        {
            add { Events.AddHandler(packetSent, value); }
            remove { Events.RemoveHandler(packetSent, value); }
        }
        /// <summary>
        /// Occurs when datagram is received.
        /// </summary>
        public event UdpPacketEventHandler PacketReceived
        {
            add { Events.AddHandler(packetReceived, value); }
            remove { Events.RemoveHandler(packetReceived, value); }
        }

        private string server;
        private int port;
        private UdpClientConnection connection;
        private string defaultCharSet;
    }
}
