/*
 * Runs a TCP server for client connections on one IPv4 endpoint. Each accepted socket gets a
 * RecvStateObject with its own buffers and is kept in clients. Its reads are fed to that
 * connection's parser, and each cut frame is decoded by readBody and passed to the subclass's
 * handleClientMsg. Every way a connection ends goes through closeSocketConnection, which runs its
 * cleanup and onSocketClosed once. setRSAKeyFile must run before an encrypted session's first
 * frame can be decrypted.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CommonClassLib;

namespace AuthCommon
{
    /// <summary>
    /// TCP listener for the client link: accepts clients, reads each one with its parser and calls
    /// handleClientMsg once per frame.
    /// </summary>
    public abstract class ClientWaiter
    {
        private string hostIP;
        private int hostPort;
        private ZDLogger inLogger;
        private ZDLogger errLogger;
        private int maxClient;
        private int bufferSize;
        private Socket listenSocket;
        /// <summary>
        /// Used as a concurrent set: the byte value is ignored. Its Count is what maxClient limits.
        /// </summary>
        private ConcurrentDictionary<RecvStateObject, byte> clients = new ConcurrentDictionary<RecvStateObject, byte>();
        /// <summary>
        /// Stays null until setRSAKeyFile is called.
        /// </summary>
        public RSAUtil rsaUtil;

        public ClientWaiter(string hostIP, string hostPort, ZDLogger clientInLogger, ZDLogger errorLogger, int maxClient, int bufferSize)
        {
            this.hostIP = hostIP;
            // A port string that is not a number throws here, so bad settings fail at construction
            // rather than at start.
            this.hostPort = Convert.ToInt32(hostPort);
            this.inLogger = clientInLogger;
            this.errLogger = errorLogger;
            this.maxClient = maxClient;
            this.bufferSize = bufferSize;
        }

        /// <summary>
        /// Loads the key pair from the file, or makes a 2048-bit pair and writes it there.
        /// </summary>
        public void setRSAKeyFile(string keyFile)
        {
            rsaUtil = new RSAUtil(keyFile);
        }

        public void start()
        {
            listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listenSocket.Bind(new IPEndPoint(IPAddress.Parse(hostIP), hostPort));
            // The backlog of 100 only bounds connections waiting to be accepted; maxClient bounds
            // the accepted ones.
            listenSocket.Listen(100);
            // Only one accept is pending at a time; acceptCallback requests the next.
            listenSocket.BeginAccept(acceptCallback, listenSocket);
        }

        public void stop()
        {
            try
            {
                listenSocket.Close();
            }
            catch (Exception e)
            {
                errLogger.log(LogLevel.ERROR, e.ToString());
            }
            // Enumerating the concurrent dictionary stays valid while closeSocketConnection
            // removes entries from it.
            foreach (RecvStateObject orso in clients.Keys)
            {
                closeSocketConnection(orso);
            }
        }

        private void acceptCallback(IAsyncResult ar)
        {
            Socket listener = (Socket)ar.AsyncState;
            Socket socket;
            try
            {
                // EndAccept throws once stop has closed the listener; returning without a new
                // BeginAccept ends the accept loop.
                socket = listener.EndAccept(ar);
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                // With maxClient 100 and 100 connections registered, the 101st is closed as soon
                // as it is accepted.
                if (clients.Count >= maxClient)
                {
                    socket.Close();
                }
                else
                {
                    RecvStateObject orso = new RecvStateObject();
                    orso.workSocket = socket;
                    orso.remoteIPPort = socket.RemoteEndPoint.ToString();
                    orso.buffer = new byte[bufferSize];
                    orso.sendBuffer = new byte[bufferSize];
                    // The connection is registered before its first read is requested, so a close
                    // caused by that read finds it in clients.
                    clients.TryAdd(orso, 0);
                    onSocketCreated(orso);
                    // The receive buffer belongs to this connection, so only one read may be
                    // pending; receiveCallback requests the next.
                    socket.BeginReceive(orso.buffer, 0, orso.buffer.Length, SocketFlags.None, receiveCallback, orso);
                }
            }
            catch (Exception e)
            {
                errLogger.log(LogLevel.ERROR, e.ToString());
            }
            try
            {
                // The next accept is requested whether or not this client was set up.
                listener.BeginAccept(acceptCallback, listener);
            }
            catch (Exception)
            {
                // the listener is closed
            }
        }

        private void receiveCallback(IAsyncResult ar)
        {
            RecvStateObject orso = (RecvStateObject)ar.AsyncState;
            try
            {
                int count = orso.workSocket.EndReceive(ar);
                // A read of 0 bytes means the peer closed its side.
                if (count <= 0)
                {
                    closeSocketConnection(orso);
                    return;
                }
                // The parser keeps a partial frame until later reads complete it, so one read can
                // yield no bodies or several.
                foreach (byte[] body in orso.parser.parse(orso.buffer, 0, count))
                {
                    string msg;
                    try
                    {
                        msg = readBody(orso, body);
                    }
                    catch (Exception e)
                    {
                        errLogger.log(LogLevel.ERROR, orso.remoteIPPort + " bad frame: " + e.Message);
                        // A frame that fails to decode is logged and skipped; the connection stays
                        // open.
                        continue;
                    }
                    // The handler runs on the receive thread and the next read is requested only
                    // after it returns. Messages of one connection are therefore handled in order,
                    // and an exception from the handler closes the connection.
                    handleClientMsg(orso.workSocket, msg, orso);
                }
                orso.workSocket.BeginReceive(orso.buffer, 0, orso.buffer.Length, SocketFlags.None, receiveCallback, orso);
            }
            catch (Exception)
            {
                closeSocketConnection(orso);
            }
        }

        /// <summary>
        /// In an encrypted session a body is base64 of ciphertext: RSA until the session has an
        /// AES key, AES after.
        /// </summary>
        private string readBody(RecvStateObject orso, byte[] body)
        {
            if (!orso.isEncryptedSession)
            {
                return Encoding.UTF8.GetString(body);
            }
            byte[] cipher = Convert.FromBase64String(Encoding.ASCII.GetString(body));
            AESUtil aes = orso.safeGurad.aesUtil;
            // If setRSAKeyFile was never called, rsaUtil is null and this throws, so the frame is
            // logged as bad.
            return Encoding.UTF8.GetString(aes == null ? rsaUtil.decrypt(cipher) : aes.decrypt(cipher));
        }

        public void closeSocketConnection(RecvStateObject orso)
        {
            // Only the first caller sees 0 and goes on; later or concurrent callers return at
            // once.
            if (Interlocked.Exchange(ref orso.closed, 1) == 1)
            {
                return;
            }
            try
            {
                // Shutdown can throw when the peer has already gone; Close below still runs.
                orso.workSocket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // already closed
            }
            orso.workSocket.Close();
            // Removal frees a slot under maxClient.
            clients.TryRemove(orso, out _);
            onSocketClosed(orso);
        }

        public virtual void onSocketCreated(RecvStateObject orso)
        {
            inLogger.log(LogLevel.INFO, orso.remoteIPPort + " connected");
        }

        public virtual void onSocketClosed(RecvStateObject orso)
        {
            inLogger.log(LogLevel.INFO, orso.remoteIPPort + " closed");
        }

        /// <summary>
        /// Called for each decoded frame on the connection's receive thread.
        /// </summary>
        public abstract void handleClientMsg(Socket socket, string msg, RecvStateObject orso);
    }
}
