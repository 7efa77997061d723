/*
 * Receives UDP datagrams on a port, joining a multicast group when one is given, and passes each
 * one to the processData callback from a long-running task. start creates a new cancellation
 * source and task. stop cancels the source, swaps in a fresh one and closes the socket.
 */
using AuthCommon;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CommonClassLib;

namespace EvdeRex
{
    public class SnapMarketFeed:MarketFeed
    {
        private Task receiveUDPDataTask;
        private ZDLogger errorLogger;
        private Dispatcher dispatcher;        
        private byte[] buffer;
        private Socket receiveSocket;
        private Action<byte[], int, int> processData;

        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        EndPoint endPoint = new IPEndPoint(0, 0);

        public SnapMarketFeed(string multicastGroup, int port, ZDLogger errorLogger, Action<byte[], int, int> processData)
        {
            this.errorLogger = errorLogger;
            // One 5012-byte buffer is reused for every datagram, so processData must copy any
            // bytes it wants to keep before it returns.
            buffer = new byte[5012];
            this.processData = processData;

            receiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            receiveSocket.ReceiveBufferSize = 1024 * 1024 * 2;

            EndPoint localEndPoint = new IPEndPoint(IPAddress.Any, port);
            receiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            receiveSocket.Bind(localEndPoint);
            if (!string.IsNullOrEmpty(multicastGroup))
            {
                receiveSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(multicastGroup)));
            }
        }

        private void onMarketData()
        {
            // The token is captured once, so the fresh source that stop installs does not hide the
            // cancellation from this loop.
            var tokenTmp = cancellationTokenSource.Token;
            while (true)
            {
                try
                {
                    if (tokenTmp.IsCancellationRequested)
                    {
                        break;
                    }

                    // When stop closes the socket, this call throws. The catch logs it, and the
                    // next pass sees the cancelled token and leaves the loop.
                    int count = receiveSocket.ReceiveFrom(buffer, ref endPoint);
                    if(null != processData)
                    {
                        processData.Invoke(buffer, 0, count);
                    }
                }
                catch (Exception e)
                {
                    errorLogger.log(LogLevel.ERROR, e.ToString());
                }
            }
        }

        public void attachDispatcher(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// Always returns a new, empty list.
        /// </summary>
        public System.Collections.Generic.List<string> getContracts()
        {
            return new System.Collections.Generic.List<string>();
        }

        public void start()
        {
            cancellationTokenSource = new CancellationTokenSource();
            receiveUDPDataTask = new Task(onMarketData, TaskCreationOptions.LongRunning);
            receiveUDPDataTask.Start();
        }

        public void stop()
        {
            cancellationTokenSource.Cancel();
            cancellationTokenSource = new CancellationTokenSource();
            receiveSocket.Close();
        }
    }
}
