/*
 * Receives quote packets from the server at MDHubIP/MDHubPort over TCP and from a second multicast
 * feed, wraps each one in a "{(len=N)X@...}" frame and hands it to a Dispatcher, which sends it on
 * to client subscribers by contract and stage. Both sources end in ProcessMessage. It reads the
 * kind byte at offset+1 and takes the contract from between the first two '@' after a 12-byte
 * header. For snapshot packets it also builds per-stage copies, trimmed to lengths carried in
 * header bytes 2 and 3. init must run before fire and stop, which use the feeds, listener and
 * dispatcher that init creates; a timer set up in init reconnects to the server and sends a
 * keep-alive every 30 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AuthCommon;
using Cowboy.Sockets;
using System.Net;
using System.Windows.Forms;
using System.Threading;
using NLog;
using System.Data.SqlClient;
using CommonClassLib;

namespace EvdeRex
{
    public class Bootstrap
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private MarketWaiter clientWaiter;
        private UDPMarketFeed marketFeed;
        private SnapMarketFeed snapMarketFeed;
        private TcpSocketClient TcpSocketClient;
        public Dispatcher dispatcher;
        public ZDLogger errorLogger;
        public ZDLogger clientInLogger;
        private PriceRightChecker priceRightChecker;
        private TradeDateGenerator tradeDateGenerator;
        public const string rsaKeyFile = "RSAKeys.xml";
        private System.Threading.Timer retryConnectTimer;
        /// <summary>
        /// Bytes before the '@'-separated body; every '@' search starts here, so offsets from
        /// GetIndexForPositionChar are relative to offset+12.
        /// </summary>
        private const int DataHeaderLength = 12;    //报文头长度

        private const int LogError = 1;
        private const int LogInfo = 4;

        /// <summary>
        /// Values of the byte at offset+1 of an incoming packet. QuoteMinMarketData,
        /// QuoteTMarketData and QuoteM5MarketData are instead values of the byte after the second
        /// '@' in the body, which ConvertAPacket checks and rewrites.
        /// </summary>
        private const byte QuoteHeartBeat = 69;
        internal const byte QuoteSnapData = 65;
        internal const byte QuoteKnockData = 66;
        internal const byte QuoteCommodityStatus = 67;
        private const byte QuoteCommodityIndex = 68;
        private const byte QuoteMinMarketData = 49;
        private const byte QuoteTMarketData = 51;
        private const byte QuoteM5MarketData = 53;

        /// <summary>
        /// Stage keys passed to the dispatcher to pick subscribers; they are not the packet codes
        /// above.
        /// </summary>
        private const byte StageMinMarket = 1;
        private const byte StageM5Market = 5;
        private const byte StageTMarket = 10;

        public static bool stopProcessData = false;  //标记程序是否退出

        public void init(ZDLogger errorLogger, ZDLogger clientInLogger)
        {
            try
            {
                this.errorLogger = errorLogger;

                // Every known contract gets an entry with a null value before any feed starts;
                // TryAdd leaves an entry that is already present.
                List<string> contracts = ContractManager.getAllContract();
                for (int i = 0; i < contracts.Count; i++)
                {
                    DispatcherImpl.recentMarket.TryAdd(contracts[i], null);
                }

                CfgManager cfgMan = CfgManager.getInstance();

                clientWaiter = new MarketWaiter(
                    cfgMan.ListenIP,
                    cfgMan.ListenPort,errorLogger,clientInLogger);                
 
                clientWaiter.setRSAKeyFile(rsaKeyFile);

                dispatcher = new DispatcherImpl(errorLogger);

                clientWaiter.dispatcher = dispatcher;


                int port = Convert.ToInt32(cfgMan.MulticastPort);
                marketFeed = new UDPMarketFeed(cfgMan.MulticastIP, port, errorLogger);


                //第二行情组播
                int secondPort = Convert.ToInt32(cfgMan.NewMultiCast_Port);
                // ProcessMessage is passed as the callback, so packets from this feed take the
                // same parsing path as those from the TCP server.
                snapMarketFeed = new SnapMarketFeed(cfgMan.NewMultiCast_IP, secondPort, errorLogger, ProcessMessage);

                TcpSocketClientConfiguration tcpSocketClientConfiguration = new TcpSocketClientConfiguration();
                // Frames from the server carry a two-byte length field, so each ServerDataReceived
                // event delivers one whole message.
                tcpSocketClientConfiguration.FrameBuilder = new LengthFieldBasedFrameBuilder(LengthField.TwoBytes, false);
                TcpSocketClient = new TcpSocketClient(new IPEndPoint(IPAddress.Parse(cfgMan.MDHubIP), int.Parse(cfgMan.MDHubPort)), tcpSocketClientConfiguration);
                TcpSocketClient.ServerConnected += TcpSocketClient_ServerConnected;
                TcpSocketClient.ServerDisconnected += TcpSocketClient_ServerDisconnected;
                TcpSocketClient.ServerDataReceived += TcpSocketClient_ServerDataReceived;

                // A failed first connect is only logged and init goes on; the timer below keeps
                // retrying.
                try
                {
                    TcpSocketClient.Connect();
                }
                catch (Exception e)
                {
                    errorLogger.log(LogError, "连接" + e.ToString());
                }

                // First run 30 seconds after init, then every 30 seconds: reconnect if not
                // connected, then send a keep-alive. Any exception, including from a send on a
                // dead connection or a null LocalEndPoint, is caught and logged as a reconnect
                // failure, and the next tick tries again.
                retryConnectTimer = new System.Threading.Timer(obj =>
                                                 {
                                                     try
                                                     {
                                                         if (TcpSocketClient != null && TcpSocketClient.State != TcpSocketConnectionState.Connected)
                                                         {
                                                             TcpSocketClient.Connect();
                                                         }
                                                         
                                                         string temp = string.Format("1E--[UNIXEP]{0}@{1}",DateTime.Now,TcpSocketClient.LocalEndPoint.ToString());

                                                         byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes(temp);
                                                         
                                                         // BitConverter gives 8 bytes for the double, which
                                                         // overwrite bytes 4 to 11 of the ASCII text. The
                                                         // message thus keeps its first four characters, then
                                                         // the binary milliseconds since 1970-01-01 08:00,
                                                         // then the rest of the text.
                                                         BitConverter.GetBytes((DateTime.Now - new DateTime(1970, 1, 1, 8, 0, 0)).TotalMilliseconds).CopyTo(sendBytes, 4);

                                                         TcpSocketClient.Send(sendBytes);
                                                     }
                                                     catch (Exception)
                                                     {
                                                          errorLogger.log(LogError, "Reconnect MDServer failed!");
                                                     }
                                                 }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            }
            catch (Exception e)
            {
                errorLogger.log(LogError, e.ToString());
            }
        }

        public void TcpSocketClient_ServerDataReceived(object sender, TcpServerDataReceivedEventArgs e)
        {
            // The first value is milliseconds since the Unix epoch in UTC, computed from DateTime
            // ticks; the payload is logged as UTF-8 text before it is parsed.
            logger.Info("{0},{1}", (DateTime.Now.ToUniversalTime().Ticks - 621355968000000000L) / 10000, System.Text.Encoding.UTF8.GetString(e.Data, e.DataOffset, e.DataLength));

            ProcessMessage(e.Data, e.DataOffset, e.DataLength);
        }


        public void ProcessMessage(byte[] data, int offset, int length)
        {
            try
            {
                // Heartbeats stop here, before any contract parsing. An out-of-range index from a
                // short packet is caught below and logged, and the packet is dropped.
                byte stage = data[offset + 1];

                if (stage == QuoteHeartBeat)
                {
                    return;
                }

                string contract = getContractNoForMarketData(data, offset, length);

                //contract是空，报文存在问题，丢弃
                if (string.IsNullOrEmpty(contract))
                {
                    return;
                }

                // Snapshot packets fan out by subscriber stage: 1-minute and 5-minute subscribers
                // get a copy trimmed to the length in byte 3 or byte 2, and stage-10 subscribers
                // always get the full packet. Example: a 300-byte packet with byte 3 = 120 gives
                // 1-minute subscribers a frame holding its first 120 bytes, with the byte after
                // the second '@' set to 49.
                if (stage == QuoteSnapData)
                {
                    //检测当前有哪些阶段的订阅者
                    IEnumerable<byte> stages = dispatcher.getClientStages(contract);
                    int trueLength = data[offset + 3];
                    int m5Length = data[offset + 2];

                    //1分钟行情真正有效长度data[offset + 3]
                    //5分钟行情真正有效长度data[offset + 2]
                    byte[] trueMarketData = ConvertAPacket(data, offset, length, QuoteSnapData);
                    // trueMarketData was built with stage QuoteSnapData, so ConvertAPacket kept
                    // the full length. It is reused for the cache and for stage 10, and for the
                    // 1-minute or 5-minute stage when that stage's length byte equals the whole
                    // packet.
                    if (stages != null && stages.Contains(StageMinMarket))
                    {
                        //如果与真实数据包一致，不做处理
                        if (trueLength == length)
                        {
                            dispatcher.dispatchToStageSub(contract, StageMinMarket, trueMarketData, stage);
                        }
                        else
                        {
                            byte[] ret = ConvertAPacket(data, offset, length, QuoteMinMarketData);
                            dispatcher.dispatchToStageSub(contract, StageMinMarket, ret, stage);
                        }
                    }

                    if (stages != null && stages.Contains(StageM5Market))
                    {
                        //如果与真实数据包一致，不做处理
                        if (m5Length == length)
                        {
                            dispatcher.dispatchToStageSub(contract, StageM5Market, trueMarketData, stage);
                        }
                        else
                        {
                            byte[] ret = ConvertAPacket(data, offset, length, QuoteM5MarketData);
                            dispatcher.dispatchToStageSub(contract, StageM5Market, ret, stage);
                        }
                    }

                    // The cache gets the untrimmed frame, and is updated before the stage-10 send.
                    dispatcher.UpdateSnapInfo(contract, trueMarketData);
                    dispatcher.dispatchToStageSub(contract, StageTMarket, trueMarketData, stage);
                }
                else if (stage == QuoteKnockData)
                {
                    // Fill, status and index messages go to every stage's subscribers of this
                    // contract. The last argument is true for fill and index and false for status,
                    // and only fill and status update a per-contract cache first.
                    byte[] ret = ConvertPacket(data, offset, length);
                    dispatcher.UpdateImpliedInfo(contract, ret);
                    dispatcher.dispatchToAllStageSub(contract, ret, stage, true);
                }
                else if (stage == QuoteCommodityStatus)
                {
                    byte[] ret = ConvertPacket(data, offset, length);
                    dispatcher.UpdateStatInfo(contract, ret);
                    dispatcher.dispatchToAllStageSub(contract, ret, stage, false);
                }
                else if (stage == QuoteCommodityIndex)
                {
                    byte[] ret = ConvertPacket(data, offset, length);
                    dispatcher.dispatchToAllStageSub(contract, ret, stage, true);
                }
                else
                {
                    // Any other code goes to all clients without contract filtering.
                    byte[] ret = ConvertPacket(data, offset, length);
                    dispatcher.dispatchToAllClient(ret, stage);
                }
            }
            catch (Exception e)
            {
                errorLogger.log(LogError, e.ToString());
            }
        }

        /// <summary>
        /// 添加报文头
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static byte[] ConvertPacket(byte[] data, int offset, int length)
        {
            // Frame layout: "{(len=", then length+2 in decimal, then ")X@", the payload, and "}".
            // Example: length 100 gives "102", so lenLen is 3 and packetLen is 8+3+100+2 = 113;
            // the payload fills bytes 12 to 111 and '}' is byte 112.
            int lenLen = (length + 2).ToString().Length;
            int packetLen = 8 + lenLen + length + 2;

            byte[] packet = new byte[packetLen];
            Encoding.ASCII.GetBytes("{(len=").CopyTo(packet, 0);

            Encoding.ASCII.GetBytes((length + 2).ToString()).CopyTo(packet, 6);
            packet[6 + lenLen] = (byte)')';
            packet[7 + lenLen] = (byte)'X';
            packet[8 + lenLen] = (byte)'@';

            Array.Copy(data, offset, packet, 9 + lenLen, length);

            packet[packetLen - 1] = (byte)'}';

            return packet;
        }
        
        //转换各阶段的行情报文，填写有效长度，替换阶段编号
        public static byte[] ConvertAPacket(byte[] data, int offset, int dataLength, byte stage)
        {
            // A length byte is used only if it is nonzero and not beyond the received data.
            // Otherwise, and for any other stage argument, the whole packet is copied.
            int messageLength = 0;
            if (stage == QuoteMinMarketData && data[offset + 3] != 0 && data[offset + 3] <= dataLength)
            {
                messageLength = data[offset + 3];
            }
            else if (stage == QuoteM5MarketData && data[offset + 2] != 0 && data[offset + 2] <= dataLength)
            {
                messageLength = data[offset + 2];
            }
            else
            {
                messageLength = dataLength;
            }

            int lenLen = (messageLength + 2).ToString().Length;
            int packetLen = 8 + lenLen + messageLength + 2;
            //第2个@的位置
            int secondAtPos = GetIndexForPositionChar(data, offset + DataHeaderLength, messageLength - DataHeaderLength, 2, (byte)'@');

            // secondAtPos is relative to the end of the 12-byte header and is searched only within
            // the chosen message length.
            byte[] packet = new byte[packetLen];
            Encoding.ASCII.GetBytes("{(len=").CopyTo(packet, 0);

            Encoding.ASCII.GetBytes((messageLength + 2).ToString()).CopyTo(packet, 6);
            packet[6 + lenLen] = (byte)')';
            packet[7 + lenLen] = (byte)'X';
            packet[8 + lenLen] = (byte)'@';

            Array.Copy(data, offset, packet, 9 + lenLen, messageLength);

            // The byte after the second '@' becomes the requested stage code, unless it already
            // reads QuoteTMarketData and the target is not the 1-minute stage. So 1-minute copies
            // always carry 49, while 5-minute and snapshot copies keep an existing 51. If no
            // second '@' is found, the byte is left as is.
            if (secondAtPos >= 0 && (packet[9 + lenLen + DataHeaderLength + secondAtPos + 1] != QuoteTMarketData || stage == QuoteMinMarketData))
            {
                packet[9 + lenLen + DataHeaderLength + secondAtPos + 1] = stage;
            }


            packet[packetLen - 1] = (byte)'}';

            return packet;
        }

        /// <summary>
        /// 获取交易所代码
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="dataLen"></param>
        /// <returns></returns>
        public static string getExchangeNoForMarketData(byte[] data, int offset, int dataLen)
        {
            // The exchange code is the body text before the first '@'; both '@' must exist, else
            // the result is an empty string. Example: body "EX@C1@..." yields "EX".
            int firstAte = GetIndexForPositionChar(data, offset + DataHeaderLength, dataLen - DataHeaderLength, 1, (byte)'@');
            int secondAte = GetIndexForPositionChar(data, offset + DataHeaderLength, dataLen - DataHeaderLength, 2, (byte)'@');
            //行情数据错误
            if (firstAte == -1 || secondAte == -1)
            {
                return "";
            }

            return Encoding.ASCII.GetString(data, offset + DataHeaderLength, firstAte);
        }

        //获取合约代码
        public static string getContractNoForMarketData(byte[] data, int offset, int dataLen)
        {
            //合约位于第1个@与第2个@之间
            int firstAte = GetIndexForPositionChar(data, offset + DataHeaderLength, dataLen - DataHeaderLength, 1, (byte)'@');
            // Example: body "EX@C1@..." gives firstAte 2 and secondAte 5, so the contract is the 2
            // bytes from index 3, "C1". An empty result makes ProcessMessage drop the packet.
            int secondAte = GetIndexForPositionChar(data, offset + DataHeaderLength, dataLen - DataHeaderLength, 2, (byte)'@');

            //行情数据错误
            if (firstAte == -1 || secondAte == -1)
            {
                return "";
            }

            return Encoding.ASCII.GetString(data, offset + DataHeaderLength + firstAte + 1, secondAte - firstAte - 1);
        }

        /// <summary>
        /// 寻找第X个指定字符，从1开始
        /// </summary>
        /// <param name="data"></param>
        /// <param name="startIndex"></param>
        /// <param name="length"></param>
        /// <param name="position">第几个</param>
        /// <param name="target">指定字符</param>
        /// <returns></returns>
        public static int GetIndexForPositionChar(byte[] data, int startIndex, int length, int position, byte target)
        {
            // The search starts at i = 1, so the byte at startIndex is never matched. The result
            // is relative to startIndex, and is -1 if fewer than position matches lie in the
            // range, including when length is 1 or less. Example: "X@A@" with position 2 returns
            // 3.
            for (int i = 1; i < length; i++)
            {
                if (data[startIndex + i] == target)
                {
                    if (position == 1)
                    {
                        return i;
                    }

                    position--;
                }
            }

            return -1;
        }
        void TcpSocketClient_ServerConnected(object sender, TcpServerConnectedEventArgs e)
        {
            errorLogger.log(LogInfo, string.Format("{0}与转发服务器{1}连接成功.", e.LocalEndPoint, e.RemoteEndPoint));
        }

        private void TcpSocketClient_ServerDisconnected(object sender, TcpServerDisconnectedEventArgs e)
        {
            errorLogger.log(LogError, "MDHUB disconnected！");
        }
        /// <summary>
        /// Feeds get the dispatcher before they start, so no packet arrives without one, and
        /// priceRightChecker is handed to the listener before clientWaiter.start.
        /// </summary>
        public void fire()
        {
            marketFeed.attachDispatcher(dispatcher);
            marketFeed.start();

            //启动第二条行情
            snapMarketFeed.attachDispatcher(dispatcher);
            snapMarketFeed.start();

            CfgManager cfgMan = CfgManager.getInstance();
            //只在必要时打开
            if ("Yes".Equals(cfgMan.DoRightCheck, StringComparison.CurrentCultureIgnoreCase))
            {
                priceRightChecker = new PriceRightChecker(errorLogger, cfgMan.AuthServerIP, cfgMan.AuthServerPort);
                clientWaiter.priceRightChecker = priceRightChecker;
                priceRightChecker.start();
            }
            
            clientWaiter.start();
            clientWaiter.CheckClientStatus();
            setupTradeDate(0);
        }

        // Sets the trade-date broadcast up for today; its exit event at GetDayDataHour o'clock
        // sets it up again for the new day.
        private void setupTradeDate(int eventID)
        {
            CfgManager cfgMan = CfgManager.getInstance();
            // In STOCK mode DBShare holds several connection strings; the futures one has no "Stock" in it.
            string futureShareDB = cfgMan.DBShare;
            if ("STOCK".Equals(cfgMan.SqlGetContracts, StringComparison.CurrentCultureIgnoreCase))
            {
                // FirstOrDefault returns null when every part contains "Stock", and that null is
                // then passed to TradeDateGenerator.
                futureShareDB = cfgMan.DBShare.Split(':').FirstOrDefault(connStr => connStr.IndexOf("Stock") == -1);
            }
            // Each call replaces the generator field with a new instance. int.Parse throws if
            // GetDayDataHour is not a whole number, and nothing here catches it.
            tradeDateGenerator = new TradeDateGenerator(futureShareDB, errorLogger);
            tradeDateGenerator.setup(dispatcher, DateTime.Today.DayOfWeek, cfgMan.MondayStartTimeSpecial);
            tradeDateGenerator.setExitEvent(new EventDetail() { eventID = -1, timeSpan = new TimeSpan(int.Parse(cfgMan.GetDayDataHour), 0, 0), eventHandler = setupTradeDate });
        }

        public Dictionary<string, string[]> getStatistics()
        {
            return dispatcher.getNowMaxPendingPacket();
        }

        public void stop()
        {
            // The feeds stop first, so no new packets reach the dispatcher while the listener and
            // dispatcher shut down.
            marketFeed.stop();
            snapMarketFeed.stop();

            clientWaiter.stop();
            clientWaiter.stopCheckClientStatus();
            dispatcher.stop();

            if (priceRightChecker != null)
            {
                priceRightChecker.stop();
            }

            // The server client is closed only when the timer exists, that is, when init got as
            // far as creating it.
            if (retryConnectTimer != null)
            {
                retryConnectTimer.Dispose();
                TcpSocketClient.Close();
            }

            // Releases pooled SQL connections for the whole process.
            SqlConnection.ClearAllPools();
        }

        public void setRedirectFlag(bool isRedirectMain, bool isRedirectBak)
        {
            marketFeed.setIsRedirectSub2Main(isRedirectMain);
            marketFeed.setIsRedirectSub2Bak(isRedirectBak);
        }

        public void setConnectableFlag(bool isConnectable)
        {
            marketFeed.isConnectable = isConnectable;
        }

        internal void UpdateFilterExchangeNo(string filterExchangeList)
        {
            // Reading the field once means the null check and the call use the same reference.
            var marketFeedCopy = marketFeed;
            if (marketFeedCopy != null)
            {
                marketFeedCopy.UpdateFilterExchangeNo(filterExchangeList);
            }
        }
    }
}
