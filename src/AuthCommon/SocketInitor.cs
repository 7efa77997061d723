/*
 * Keeps one outgoing TCP connection alive. A timer retries the connect while it is down, and a
 * second timer drives heartbeats while it is up. Received bytes go through
 * netDataState.networkParser, and each body goes to onMsgReady. stateLock guards the switch
 * between connected and lost, so each connection is reported once as up (1) and at most once as
 * lost (2).
 */
using System;
using System.Net.Sockets;
using System.Threading;
using CommonClassLib;

namespace AuthCommon
{
    /// <summary>
    /// TCP client link: connects to ip:port and tries again every retry period while down, reports
    /// connect (1) and loss (2), calls onTimeSendHeartbeat every heartbeat period while connected and
    /// hands each frame that netDataState.networkParser cuts to onMsgReady.
    /// </summary>
    public abstract class SocketInitor
    {
        public Socket receiveSocket;
        /// <summary>
        /// networkParser must be set before start; while it is null, every read throws and counts
        /// as a loss.
        /// </summary>
        public NetDataState netDataState = new NetDataState();

        private ZDLogger errLogger;
        private string ip;
        private int port;
        private int retryMs;
        private int heartbeatMs;
        private Timer retryTimer;
        private Timer heartbeatTimer;
        private bool running;
        private bool connected;
        private object stateLock = new object();
        private byte[] buffer = new byte[8192];

        public SocketInitor(ZDLogger errLogger, string ip, string port, string retrySeconds, string heartbeatSeconds)
        {
            this.errLogger = errLogger;
            this.ip = ip;
            this.port = Convert.ToInt32(port);
            // The settings are given in seconds; "5" becomes 5000 ms.
            this.retryMs = Convert.ToInt32(retrySeconds) * 1000;
            this.heartbeatMs = Convert.ToInt32(heartbeatSeconds) * 1000;
        }

        public abstract void onConnectStateChange(int code, string state);
        public abstract void onTimeSendHeartbeat();
        public abstract void onMsgReady(byte[] rawMsg);

        public void start()
        {
            running = true;
            // Created stopped; it is started only once a connect succeeds.
            heartbeatTimer = new Timer(sendHeartbeat, null, Timeout.Infinite, Timeout.Infinite);
            // Due at 0, so the first attempt runs at once and then every retryMs.
            retryTimer = new Timer(tryConnect, null, 0, retryMs);
        }

        public void stop()
        {
            lock (stateLock)
            {
                running = false;
                connected = false;
                retryTimer.Dispose();
                heartbeatTimer.Dispose();
            }
            if (receiveSocket != null)
            {
                receiveSocket.Close();
            }
        }

        private void tryConnect(object state)
        {
            // A tick that finds the lock held (an attempt or a loss in progress) is skipped rather
            // than queued.
            if (!Monitor.TryEnter(stateLock))
            {
                return;
            }
            try
            {
                if (!running || connected)
                {
                    return;
                }
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    // The connect blocks inside the lock, so stop waits for it to finish.
                    socket.Connect(ip, port);
                }
                catch (Exception e)
                {
                    socket.Close();
                    errLogger.log(LogLevel.ERROR, "connect " + ip + ":" + port + " failed: " + e.Message);
                    return;
                }
                receiveSocket = socket;
                // connected is set before the callback, so a heartbeat or loss during it sees the
                // link as up.
                connected = true;
                try
                {
                    onConnectStateChange(1, "connected " + ip + ":" + port);
                }
                catch (Exception e)
                {
                    errLogger.log(LogLevel.ERROR, e.ToString());
                }
                heartbeatTimer.Change(heartbeatMs, heartbeatMs);
                // Only one read is pending at a time, because all reads share the single buffer
                // field.
                socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, receiveCallback, socket);
            }
            catch (Exception e)
            {
                errLogger.log(LogLevel.ERROR, e.ToString());
            }
            finally
            {
                Monitor.Exit(stateLock);
            }
        }

        private void receiveCallback(IAsyncResult ar)
        {
            Socket socket = (Socket)ar.AsyncState;
            try
            {
                int count = socket.EndReceive(ar);
                if (count <= 0)
                {
                    lost(socket);
                    return;
                }
                // The parser keeps partial frames between reads.
                foreach (byte[] body in netDataState.networkParser.parse(buffer, 0, count))
                {
                    onMsgReady(body);
                }
                socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, receiveCallback, socket);
            }
            catch (Exception)
            {
                lost(socket);
            }
        }

        private void sendHeartbeat(object state)
        {
            Socket socket = receiveSocket;
            try
            {
                // Exceptions from the heartbeat send are treated as a lost link.
                if (connected)
                {
                    onTimeSendHeartbeat();
                }
            }
            catch (Exception)
            {
                lost(socket);
            }
        }

        private void lost(Socket socket)
        {
            lock (stateLock)
            {
                // A late callback from an older socket, or a second report for the same one, is
                // ignored. After stop, connected is false, so closing the socket reports no loss.
                if (socket != receiveSocket || !connected)
                {
                    return;
                }
                connected = false;
                heartbeatTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            socket.Close();
            // Called outside the lock; the next retry tick reconnects, since connected is now
            // false.
            onConnectStateChange(2, "lost " + ip + ":" + port);
        }
    }

    public class NetDataState
    {
        /// <summary>
        /// Cuts the frames of the current connection; its pending bytes carry over from one read to
        /// the next.
        /// </summary>
        public NetInfoParserV2 networkParser;
    }
}
