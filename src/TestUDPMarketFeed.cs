/*
 * A test market feed that receives UDP multicast datagrams and passes each one to an attached
 * dispatcher under the contract name read from it. It also offers a fixed list of three contract
 * names. start runs onMarketData on a new thread, and stop makes that loop end. While no
 * dispatcher is attached or the dispatcher reports no clients, the loop sleeps in 5-second steps
 * instead of receiving.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EvdeRex
{
    class TestUDPMarketFeed : MarketFeed 
    {
        private Logger logger = LogManager.GetCurrentClassLogger();
        private Socket receiveSocket;
        /// <summary>
        /// The flag starts true, so the loop does nothing until start runs; volatile makes a stop
        /// from another thread visible to the feed thread.
        /// </summary>
        volatile bool stopFlag = true;
        public TestUDPMarketFeed(string multicastGroup, int port)
        {
            contracts = new List<string>();
            contracts.Add("GOLD-MAR12");
            contracts.Add("GOLD-APR12");
            contracts.Add("GOLD-MAY12");

            receiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            EndPoint localEndpoint = new IPEndPoint(IPAddress.Any, port);
            receiveSocket.Bind(localEndpoint);
            receiveSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(multicastGroup)));
        }
        private Dispatcher dispatcher;
        public void attachDispatcher(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }
        public void onMarketData()
        {
            try
            {
                // Checking the stored thread makes an older feed thread exit once start has
                // replaced it with a new one.
                while (!stopFlag && dataFeedThread == Thread.CurrentThread)
                {
                    if (dispatcher == null || dispatcher.isNoClient())
                    {
                        Thread.Sleep(5000);
                        continue;
                    }
                    byte[] bytes = new byte[20];
                    EndPoint remoteEP = new IPEndPoint(0, 0);
                    // This call blocks, so a stop takes effect only after the next datagram
                    // arrives.
                    receiveSocket.ReceiveFrom(bytes, ref remoteEP);
                    // The contract name is the ten ASCII bytes at offsets 4 to 13; the whole
                    // 20-byte buffer is forwarded.
                    string contract =Encoding.ASCII.GetString(bytes, MarketConstants.MSG_DATA_OFFSET, 10);
                    dispatcher.dispatchMarket(contract, bytes);
                }
            }
            catch (Exception exc)
            {
                // Any exception ends the loop, and with it this feed thread.
                Console.WriteLine(exc.ToString());
            }
        }
        private List<String> contracts;
        public List<String> getContracts() { return contracts; }
        private Thread dataFeedThread;
        public void start()
        {
            stopFlag = false;
            dataFeedThread = new Thread(onMarketData);
            dataFeedThread.Start();
        }
        public void stop()
        {
            stopFlag = true;
        }
    }
}
