// Stands in for Cowboy.Sockets' TcpSocketClient: a TCP client that connects synchronously, then
// receives frames on a background thread and raises ServerDataReceived for each payload.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Cowboy.Sockets
{
    public enum TcpSocketConnectionState
    {
        None = 0,
        Connecting = 1,
        Connected = 2,
        Closed = 5
    }

    /// <summary>
    /// Only the frame builder can be set here, while the library's configuration also holds buffer
    /// sizes, timeouts and SSL settings.
    /// </summary>
    public class TcpSocketClientConfiguration
    {
        public LengthFieldBasedFrameBuilder FrameBuilder { get; set; }

        public TcpSocketClientConfiguration()
        {
            FrameBuilder = new LengthFieldBasedFrameBuilder(LengthField.TwoBytes, false);
        }
    }

    public class TcpServerConnectedEventArgs : EventArgs
    {
        public TcpServerConnectedEventArgs(EndPoint remoteEndPoint, EndPoint localEndPoint)
        {
            RemoteEndPoint = remoteEndPoint;
            LocalEndPoint = localEndPoint;
        }

        public EndPoint RemoteEndPoint { get; private set; }
        public EndPoint LocalEndPoint { get; private set; }
    }

    public class TcpServerDisconnectedEventArgs : EventArgs
    {
    }

    public class TcpServerDataReceivedEventArgs : EventArgs
    {
        public TcpServerDataReceivedEventArgs(byte[] data, int dataOffset, int dataLength)
        {
            Data = data;
            DataOffset = dataOffset;
            DataLength = dataLength;
        }

        public byte[] Data { get; private set; }
        public int DataOffset { get; private set; }
        public int DataLength { get; private set; }
    }

    public class TcpSocketClient
    {
        private readonly IPEndPoint remoteEndPoint;
        private readonly TcpSocketClientConfiguration configuration;
        private readonly object sync = new object();
        private readonly object sendSync = new object();
        private TcpClient tcp;
        private NetworkStream stream;
        private TcpSocketConnectionState state = TcpSocketConnectionState.None;

        public event EventHandler<TcpServerConnectedEventArgs> ServerConnected;
        public event EventHandler<TcpServerDisconnectedEventArgs> ServerDisconnected;
        public event EventHandler<TcpServerDataReceivedEventArgs> ServerDataReceived;

        public TcpSocketClient(IPEndPoint remoteEndPoint, TcpSocketClientConfiguration configuration)
        {
            this.remoteEndPoint = remoteEndPoint;
            this.configuration = configuration ?? new TcpSocketClientConfiguration();
        }

        public TcpSocketConnectionState State
        {
            get { return state; }
        }

        public EndPoint LocalEndPoint { get; private set; }

        // Connects at once (throws when the server cannot be reached), then receives in the background.
        public void Connect()
        {
            TcpClient client;
            lock (sync)
            {
                if (state == TcpSocketConnectionState.Connecting || state == TcpSocketConnectionState.Connected)
                {
                    throw new InvalidOperationException("already " + state);
                }

                state = TcpSocketConnectionState.Connecting;
                client = new TcpClient(remoteEndPoint.AddressFamily);
                try
                {
                    client.Connect(remoteEndPoint);
                }
                catch
                {
                    client.Close();
                    state = TcpSocketConnectionState.Closed;
                    throw;
                }

                tcp = client;
                stream = client.GetStream();
                LocalEndPoint = client.Client.LocalEndPoint;
                state = TcpSocketConnectionState.Connected;
            }

            var connected = ServerConnected;
            if (connected != null)
            {
                connected(this, new TcpServerConnectedEventArgs(remoteEndPoint, LocalEndPoint));
            }

            NetworkStream s = stream;
            Thread receiver = new Thread(() => ReceiveLoop(client, s));
            receiver.IsBackground = true;
            receiver.Start();
        }

        public void Send(byte[] data)
        {
            NetworkStream s;
            TcpClient client;
            lock (sync)
            {
                if (state != TcpSocketConnectionState.Connected)
                {
                    throw new InvalidOperationException("not connected");
                }

                s = stream;
                client = tcp;
            }

            byte[] frame = configuration.FrameBuilder.EncodeFrame(data, 0, data.Length);
            try
            {
                lock (sendSync)
                {
                    s.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception)
            {
                Lost(client);
                throw;
            }
        }

        // Closes the connection as a lost one is closed, raising ServerDisconnected.
        public void Close()
        {
            TcpClient client = tcp;
            if (client != null)
            {
                Lost(client);
            }
        }

        private void ReceiveLoop(TcpClient client, NetworkStream s)
        {
            while (true)
            {
                byte[] payload;
                try
                {
                    payload = configuration.FrameBuilder.ReadFrame(s);
                }
                catch (Exception)
                {
                    payload = null;
                }

                if (payload == null)
                {
                    break;
                }

                var received = ServerDataReceived;
                if (received != null)
                {
                    received(this, new TcpServerDataReceivedEventArgs(payload, 0, payload.Length));
                }
            }

            Lost(client);
        }

        // Closes the given connection once and raises ServerDisconnected; Connect may be called again.
        private void Lost(TcpClient client)
        {
            lock (sync)
            {
                if (tcp != client)
                {
                    return;
                }

                tcp = null;
                stream = null;
                state = TcpSocketConnectionState.Closed;
            }

            client.Close();
            var disconnected = ServerDisconnected;
            if (disconnected != null)
            {
                disconnected(this, new TcpServerDisconnectedEventArgs());
            }
        }
    }
}
