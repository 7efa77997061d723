/*
 * Receives market datagrams on a UDP port, joining a multicast group when one is given. For each
 * datagram it extracts the contract code and applies the product and exchange filters read from
 * CfgManager. It then forwards the raw bytes to the configured sub2 main and backup endpoints and,
 * when isConnectable, hands a copy to the Dispatcher under that code. start runs onMarketData on
 * its own thread. onMarketData2, onMarketDataFinal, onMarketHighSpeed and onMarketData_toOld are
 * alternative loops with other framings; onMarketData_toOld fills strDataBC, which transformToOld
 * drains into snapshot strings. All loops share the receive buffer, and stop ends them by setting
 * stopFlag before closing the sockets.
 */
using AuthCommon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CommonClassLib;

namespace EvdeRex
{
    public class UDPMarketFeed : MarketFeed
    {
        private Socket receiveSocket;
        private EndPoint endPoint = new IPEndPoint(0, 0);
        private Dispatcher dispatcher;
        /// <summary>
        /// The constructor clears this whenever redirectSub2Bak is configured. Loops that check it
        /// then only forward datagrams and never dispatch them.
        /// </summary>
        public bool isConnectable = true;
        /// <summary>
        /// 接收行情的线程
        /// </summary>
        private Thread dataFeedThread;
        /// <summary>
        /// Starts true, so the loops do nothing until start clears it. It is volatile so the
        /// receive thread sees the write made by stop.
        /// </summary>
        private volatile bool stopFlag = true;
        private List<string> contracts;
        /// <summary>
        /// Exchange codes whose datagrams onMarketData drops. It is never null, because the
        /// initializer, the constructor and UpdateFilterExchangeNo all assign a dictionary.
        /// </summary>
        private ConcurrentDictionary<string, string> filterExchangeNoSet = new ConcurrentDictionary<string, string>();//顶点连接时，不处理该交易所行情
        /// <summary>
        /// Shared 5012-byte receive buffer reused by every loop. Each path copies out of it, into a
        /// new array or a string, before the next ReceiveFrom overwrites it.
        /// </summary>
        private byte[] buffer;

        //29  --->{(len=27)(}UCITS_00@@@@@@&B@@@@@@&MARKET01@@@@@@&AP-L@SPZ-F@0|
        private byte[] oldNetFormat = Encoding.ASCII.GetBytes("{(len=");
        //15 ---->MARKET01@@@@@@&
        private byte[] marketHead = Encoding.ASCII.GetBytes("MARKET01@@@@@@&");
        //8 ---->B@@@@@@&
        private byte[] marketHead2 = Encoding.ASCII.GetBytes("B@@@@@@&");

        /// <summary>
        /// In the wrapped formats, ')' closes the length digits and '}' is the last byte of the
        /// whole frame.
        /// </summary>
        private byte end1 = (byte)')';
        private byte end2 = (byte)'}';
        //'@' = 64
        private byte seperateChar = (byte)'@';
        private byte lastTradeFlgCME = (byte)'Y';
        //"7-8   vTradeExchg    交易所码" = 85 = 'U'(ZDBroker)  || 49 || 50 = '2'
        public byte ZD_BROKER_QUEUE = (byte)'U';
        public byte BROKER_QUEUE_BUY = (byte)'1';

        CommonClassLib.NetInfo netInfo = new CommonClassLib.NetInfo();
        //老行情需要为行情增加各种倒数第二位A~Z
        private Dictionary<string, MarketInfoV2> marketDict = new Dictionary<string, MarketInfoV2>();//只有在布尔行情中使用,AP-L:
        //增加对vTradeTime\vTradeMs的赋值'@@@@@yyyy-MM-dd HH:mm:ss@@@@@@@@@@@@@@@@@@@@@@@V1@id@1506909500@@@@@          @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@1|'
        private byte[] tradeDataTrail = Encoding.ASCII.GetBytes("@@@@@yyyy-MM-dd HH:mm:ss@@@@@@@@@@@@@@@@@@@@@@@" + (char)50);//50=2(VB的布尔也为TRUE)

        /// <summary>
        /// Queue between onMarketData_toOld, which adds, and transformToOld, which takes. stop
        /// calls CompleteAdding to end both.
        /// </summary>
        private BlockingCollection<string> strDataBC = new BlockingCollection<string>();
        //m_transformBuf准备5k，存储最大的行情数据
        private byte[] transformBuf = new byte[5012];
        public ZDLogger errorLogger;

        /// <summary>
        /// Set only by the four-argument constructor. When true, onMarketData dispatches a plain
        /// copy of each datagram instead of the wrapped frame.
        /// </summary>
        private bool isDirectTransfer;

        /// <summary>
        /// 重定向行情到目标地址
        /// </summary>
        private Socket udpSendSocket;
        /// <summary>
        /// Null unless TargetProductCode is configured. When present, onMarketData drops datagrams
        /// whose getProductCD result is not in it; the other loops use it only to decide whether to
        /// extract the code early.
        /// </summary>
        private HashSet<string> targetProductCdSet;
        /// <summary>
        /// Endpoints parsed from redirectSub2. The array is non-null only when that setting is
        /// present.
        /// </summary>
        EndPoint[] destEndPointArr;
        private bool isRedirectSub2Main;
        /// <summary>
        /// The flag is ignored when no endpoints were configured, so the send loops never iterate a
        /// null array.
        /// </summary>
        public void setIsRedirectSub2Main(bool flag)
        {
            if (destEndPointArr != null)
            {
                isRedirectSub2Main = flag;
            }
        }

        EndPoint[] reidrectSub2BakEndPoint;
        private bool isRedirectSub2Bak;
        /// <summary>
        /// Same guard as setIsRedirectSub2Main, applied to the backup endpoint list.
        /// </summary>
        public void setIsRedirectSub2Bak(bool flag)
        {
            if (reidrectSub2BakEndPoint != null)
            {
                isRedirectSub2Bak = flag;
            }
        }

        /// <summary>
        /// Binds with ReuseAddress so several receivers can share the port, joins the multicast
        /// group when one is given, and then reads CfgManager once. The receive thread is created
        /// here but started only by start.
        /// </summary>
        public UDPMarketFeed(string multicastGroup, int port, ZDLogger errorLogger)
        {
            this.errorLogger = errorLogger;
            buffer = new byte[5012];

            dataFeedThread = new Thread(onMarketData);
            receiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            receiveSocket.ReceiveBufferSize = 1024*1024 * 2;

            EndPoint localEndPoint = new IPEndPoint(IPAddress.Any, port);
            receiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            receiveSocket.Bind(localEndPoint);
            if (!string.IsNullOrEmpty(multicastGroup))
            {
                receiveSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(multicastGroup)));
            }


            CfgManager configer = CfgManager.getInstance();
            // redirectSub2 is a ';'-separated list of entries, each split at ':' into IP and port,
            // so two entries give two endpoints. A malformed entry makes the constructor throw.
            if (null != configer.redirectSub2 && configer.redirectSub2.Length > 0)//可以重定向udp行情
            {
                udpSendSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);


                var addrInfos = configer.redirectSub2.Split(';');
                destEndPointArr = new EndPoint[addrInfos.Length];
                for (int i = 0; i < destEndPointArr.Length; ++i)
                {
                    var subAddrInfo = addrInfos[i].Split(':');
                    destEndPointArr[i] = new IPEndPoint(IPAddress.Parse(subAddrInfo[0]), int.Parse(subAddrInfo[1]));
                }
            }

            //redirectSub2Bak
            if (null != configer.redirectSub2Bak
                && configer.redirectSub2Bak.Length > 0)
            {
                // A backup redirect turns off local dispatch. One send socket serves both redirect
                // lists.
                isConnectable = false;
                if (null == udpSendSocket)
                {
                    udpSendSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                }

                if (!string.IsNullOrEmpty(configer.redirectSub2Bak))
                {
                    List<EndPoint> lstEndPoints = new List<EndPoint>();
                    var tmpPoints = configer.redirectSub2Bak.Split(';');
                    foreach (var tmpInfo in tmpPoints)
                    {
                        var subAddrInfo = tmpInfo.Split(':');
                        lstEndPoints.Add(new IPEndPoint(IPAddress.Parse(subAddrInfo[0]), int.Parse(subAddrInfo[1])));
                    }
                    this.reidrectSub2BakEndPoint = lstEndPoints.ToArray();
                }
            }

            // TargetProductCode is split on ',' and duplicates are added only once.
            if (!string.IsNullOrEmpty(configer.TargetProductCode))
            {
                targetProductCdSet = new HashSet<string>();
                var productCodeArr = configer.TargetProductCode.Split(',');
                foreach (var item in productCodeArr)
                {
                    if (!targetProductCdSet.Contains(item))
                    {
                        targetProductCdSet.Add(item);
                    }
                }
            }


            // Blank items are skipped, and the result replaces the empty default set.
            if (!string.IsNullOrEmpty(configer.FilterExchangeNo))
            {
                filterExchangeNoSet = new ConcurrentDictionary<string, string>();
                var productCodeArr = configer.FilterExchangeNo.Split(',');
                foreach (var item in productCodeArr)
                {
                    if (!string.IsNullOrWhiteSpace(item))
                        filterExchangeNoSet.TryAdd(item, item);
                }
            }
        }

        public UDPMarketFeed(string multicastGroup, int port, ZDLogger errorLogger, bool isDirectTransfer) : this(multicastGroup, port, errorLogger)
        {
            this.isDirectTransfer = isDirectTransfer;
        }
        public void attachDispatcher(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// Builds the new set completely and then swaps the reference, so the receive thread sees
        /// either the old set or the new one, never one that is still being filled. A null argument
        /// throws at Split.
        /// </summary>
        public void UpdateFilterExchangeNo(string filterExchangeList)
        {
            var targetCds = filterExchangeList.Split(',');
            var tmpSet = new ConcurrentDictionary<string, string>();
            foreach (var item in targetCds)
            {
                if (!string.IsNullOrWhiteSpace(item))
                    tmpSet.TryAdd(item, item);
            }
            filterExchangeNoSet = tmpSet;
        }

        long lastTimeStamp;
        int receiveUdpMessageCounter = 0;//统计收取到的udp包个数
        #region 行情处理
        /// <summary>
        /// Main receive loop run by start. Any exception is logged and, unless stopFlag is set,
        /// control jumps back to restart, which also resets the QPS timer.
        /// </summary>
        public void onMarketData()
        {
        restart:
            try
            {
                lastTimeStamp = Stopwatch.GetTimestamp();
                while (!stopFlag)
                {
                    // Without a dispatcher, or while Bootstrap.stopProcessData is set, nothing is
                    // read, so datagrams wait in the socket's 2 MB receive buffer.
                    if (null == dispatcher || Bootstrap.stopProcessData)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    int count = receiveSocket.ReceiveFrom(buffer, ref endPoint);
                    if (count == 0)
                        continue;

                    //计算QPS                    
                    receiveUdpMessageCounter++;
                    // Every 10,000 datagrams the receive rate is logged. For example, 10,000
                    // packets over 2,000 ms elapsed gives 10000*1000/2000 = 5000 per second. Then
                    // the counter and the timer restart.
                    if (receiveUdpMessageCounter % 10000 == 0)
                    {
                        var newTimestamp = Stopwatch.GetTimestamp();
                        var passMillo = (newTimestamp - lastTimeStamp) * 1000 / Stopwatch.Frequency;
                        var qps = receiveUdpMessageCounter * 1000 / passMillo;
                        errorLogger.log(LogLevel.ERROR, $"receive UDP QPS : {qps}");
                        receiveUdpMessageCounter = 0;
                        lastTimeStamp = newTimestamp;
                    }

                    string exchangeNo = null;
                    string productCode = null;
                    // Since filterExchangeNoSet is never null, this block runs for every datagram,
                    // and productCode is always set before the isConnectable block below.
                    if (null != targetProductCdSet || null != filterExchangeNoSet)
                    {
                        #region 提取合约代码
                        countOfAt = 0;
                        firstAtPos = 0;//市场代码的起始位置
                        secondAtPos = 0;//市场代码结束后第二个@的位置
                        int idx = 0;
                        // The contract code lies between the first and second '@'. For
                        // "ABC@XYZ1@..." firstAtPos is 4 and secondAtPos is 8, giving productCode
                        // "XYZ1"; later exchangeNo is "ABC".
                        for (; idx < count; idx++)
                        {
                            if (buffer[idx] == '@')
                            {
                                countOfAt++;
                                if (countOfAt == 1)
                                {
                                    firstAtPos = idx + 1;
                                }
                                else if (countOfAt == 2)
                                {
                                    secondAtPos = idx;
                                    break;
                                }
                            }
                        }
                        //市场合约
                        productCode = Encoding.ASCII.GetString(buffer, firstAtPos, secondAtPos - firstAtPos);

                        var curProductCd = getProductCD(productCode);

                        // With a product set configured, codes not in it are dropped. getProductCD
                        // returns null for codes shorter than three characters, and null is never
                        // in the set, so those datagrams are dropped too.
                        if (null != targetProductCdSet
                            && !targetProductCdSet.Contains(curProductCd))
                        {
                            continue;
                        }

                        // exchangeNo is the text before the first '@'. Datagrams from exchanges in
                        // the filter set are neither forwarded nor dispatched.
                        exchangeNo = Encoding.ASCII.GetString(buffer, 0, firstAtPos - 1);
                        //非目标交易所的行情不发送
                        if (null != filterExchangeNoSet && filterExchangeNoSet.ContainsKey(exchangeNo))
                        {
                            continue;
                        }

                        #endregion
                    }

                    #region 重定向行情到sub2Main
                    // Forwarding sends the untouched datagram after filtering, whatever
                    // isConnectable is.
                    if (isRedirectSub2Main)
                    {
                        for (int i = 0; i < destEndPointArr.Length; ++i)
                        {
                            udpSendSocket.SendTo(buffer, 0, count, SocketFlags.None, destEndPointArr[i]);
                        }
                    }

                    if (isRedirectSub2Bak)
                    {
                        for (int i = 0; i < reidrectSub2BakEndPoint.Length; ++i)
                        {
                            udpSendSocket.SendTo(buffer, 0, count, SocketFlags.None, reidrectSub2BakEndPoint[i]);
                        }
                    }
                    #endregion

                    if (isConnectable)
                    {
                        #region 提取合约代码
                        if (null == productCode)
                        {
                            countOfAt = 0;
                            firstAtPos = 0;//市场代码的起始位置
                            secondAtPos = 0;//市场代码结束后第二个@的位置
                            int idx = 0;
                            for (; idx < count; idx++)
                            {
                                if (buffer[idx] == '@')
                                {
                                    countOfAt++;
                                    if (countOfAt == 1)
                                    {
                                        firstAtPos = idx + 1;
                                    }
                                    else if (countOfAt == 2)
                                    {
                                        secondAtPos = idx;
                                        break;
                                    }
                                }
                            }
                            //市场合约
                            productCode = Encoding.ASCII.GetString(buffer, firstAtPos, secondAtPos - firstAtPos);
                        }

                        #endregion

                        //直传
                        if (isDirectTransfer)
                        {
                            //拷贝有效负载
                            byte[] netMsg = new byte[count];
                            // The copy is needed because the next ReceiveFrom overwrites buffer
                            // while the dispatcher may still hold the array.
                            Buffer.BlockCopy(buffer, 0, netMsg, 0, count);
                            dispatcher.dispatchMarket(productCode, netMsg);
                        }
                        else
                        {
                            // Wrapped frame is "{(len=" + digits + ')' + marketHead + datagram +
                            // '}', where the digits count marketHead plus the datagram. For a
                            // 100-byte datagram the digits are "115" (15 + 100) and the frame is 8
                            // + 3 + 15 + 100 = 126 bytes.
                            var lenghtNum = (marketHead.Length + count).ToString();
                            var fixHeaderLen = 8 + lenghtNum.Length + marketHead.Length + count;

                            var newMsg = new byte[fixHeaderLen];
                            int offsetPos = 6;
                            Buffer.BlockCopy(oldNetFormat, 0, newMsg, 0, offsetPos);
                            Buffer.BlockCopy(Encoding.ASCII.GetBytes(lenghtNum), 0, newMsg, offsetPos, lenghtNum.Length);

                            offsetPos += lenghtNum.Length;
                            newMsg[offsetPos++] = end1;
                            Buffer.BlockCopy(marketHead, 0, newMsg, offsetPos, marketHead.Length);
                            offsetPos += marketHead.Length;
                            Buffer.BlockCopy(buffer, 0, newMsg, offsetPos, count);
                            // The closing '}' takes the last byte, right after the copied
                            // datagram.
                            newMsg[fixHeaderLen - 1] = end2;
                            dispatcher.dispatchMarket(productCode, newMsg);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errorLogger.log(LogLevel.ERROR, e.ToString());
                if (!stopFlag)
                    goto restart;
            }
        }
        #endregion

        /// <summary>
        /// Scan positions kept as fields and shared by onMarketData and onMarketData2.
        /// onMarketDataFinal and onMarketHighSpeed use locals instead: cmpIndex for the start
        /// position and a local secondAtPos.
        /// </summary>
        int countOfAt;
        int firstAtPos;
        int secondAtPos;
        #region 为cme新行情增加老行情长度字段
        /// <summary>
        /// Alternative loop that takes the contract code from byte 7 up to the first '@' at or
        /// after byte 9. The frame appends '@' and a copy of byte 5 of the datagram before '}'.
        /// This loop does not filter on products or exchanges.
        /// </summary>
        public void onMarketData2()
        {
        restart:
            try
            {
                firstAtPos = 7;
                while (!stopFlag)
                {
                    if (null == dispatcher)
                    {
                        Thread.Sleep(5000);
                        continue;
                    }
                    int count = receiveSocket.ReceiveFrom(buffer, ref endPoint);
                    if (count == 0)
                        continue;

                    #region 提取合约代码
                    string productCode = null;
                    if (null != targetProductCdSet)
                    {
                        int idx = 9;
                        for (; idx < count; idx++)
                        {
                            if (buffer[idx] == '@')
                            {
                                secondAtPos = idx;
                                break;
                            }
                        }
                        productCode = Encoding.ASCII.GetString(buffer, firstAtPos, secondAtPos - firstAtPos);
                    }

                    #endregion

                    #region 重定向行情到sub2Main
                    if (isRedirectSub2Main)
                    {
                        for (int i = 0; i < destEndPointArr.Length; ++i)
                        {
                            udpSendSocket.SendTo(buffer, 0, count, SocketFlags.None, destEndPointArr[i]);
                        }
                    }

                    if (isRedirectSub2Bak)
                    {
                        for (int i = 0; i < reidrectSub2BakEndPoint.Length; ++i)
                        {
                            udpSendSocket.SendTo(buffer, 0, count, SocketFlags.None, reidrectSub2BakEndPoint[i]);
                        }
                    }
                    #endregion

                    if (isConnectable)
                    {
                        #region 提取合约代码
                        if (null == productCode)
                        {
                            int idx = 9;
                            for (; idx < count; idx++)
                            {
                                if (buffer[idx] == '@')
                                {
                                    secondAtPos = idx;
                                    break;
                                }
                            }
                            productCode = Encoding.ASCII.GetString(buffer, firstAtPos, secondAtPos - firstAtPos);
                        }
                        #endregion

                        // The digits count the datagram plus the two appended bytes. For 50 bytes
                        // they are "52", and the total is 10 + 2 + 50 = 62: 6 prefix bytes, 2
                        // digits, ')', 50 bytes, '@', the copied byte and '}'.
                        var lenghtNum = (count + 2).ToString();
                        var fixHeaderLen = 10 + lenghtNum.Length + count;

                        var newMsg = new byte[fixHeaderLen];
                        int offsetPos = 6;
                        Buffer.BlockCopy(oldNetFormat, 0, newMsg, 0, offsetPos);
                        Buffer.BlockCopy(Encoding.ASCII.GetBytes(lenghtNum), 0, newMsg, offsetPos, lenghtNum.Length);

                        offsetPos += lenghtNum.Length;
                        newMsg[offsetPos++] = end1;
                        Buffer.BlockCopy(buffer, 0, newMsg, offsetPos, count);
                        newMsg[fixHeaderLen - 3] = seperateChar;
                        newMsg[fixHeaderLen - 2] = buffer[5];
                        newMsg[fixHeaderLen - 1] = end2;

                        dispatcher.dispatchMarket(productCode, newMsg);
                    }
                }
            }
            catch (Exception e)
            {
                errorLogger.log(LogLevel.ERROR, e.ToString());
                if (!stopFlag)
                    goto restart;
            }
        }

        #endregion

        #region 香港行情 add &&Y to VB New

        /// <summary>
        /// Same framing as onMarketData2, but the code lies between the first two '@' found from
        /// byte 5 on, and the appended byte is the one two places before the code. For example,
        /// with '@' at 10 and 16, the code is bytes 11 to 15 and byte 9 is appended.
        /// </summary>
        public void onMarketDataFinal()
        {
        restart:
            try
            {
                while (!stopFlag)
                {
                    if (null == dispatcher)
                    {
                        Thread.Sleep(5000);
                        continue;
                    }
                    int count = receiveSocket.ReceiveFrom(buffer, ref endPoint);
                    if (count == 0)
                        continue;
                    #region 提取合约代码

                    string productCode = null;
                    // Declared outside the filter block so that a position found there is reused
                    // when the frame is built.
                    int cmpIndex = 0;//市场代码的起始位置
                    if (null != targetProductCdSet)
                    {
                        int idx = 5; int secondAtPos = 0;
                        for (; idx < count; idx++)
                        {
                            if (buffer[idx] == '@')
                            {
                                if (cmpIndex == 0)
                                {
                                    cmpIndex = idx + 1;
                                }
                                else
                                {
                                    secondAtPos = idx; break;
                                }
                            }
                        }
                        productCode = Encoding.ASCII.GetString(buffer, cmpIndex, secondAtPos - cmpIndex);
                    }
                    #endregion


                    #region 重定向行情到sub2Main
                    if (isRedirectSub2Main)
                    {
                        for (int i = 0; i < destEndPointArr.Length; ++i)
                        {
                            udpSendSocket.SendTo(buffer, 0, count, SocketFlags.None, destEndPointArr[i]);
                        }
                    }

                    if (isRedirectSub2Bak)
                    {
                        for (int i = 0; i < reidrectSub2BakEndPoint.Length; ++i)
                        {
                            udpSendSocket.SendTo(buffer, 0, count, SocketFlags.None, reidrectSub2BakEndPoint[i]);
                        }
                    }
                    #endregion

                    if (isConnectable)
                    {
                        #region 提取合约代码
                        if (null == productCode)
                        {
                            int idx = 5; int secondAtPos = 0;
                            for (; idx < count; idx++)
                            {
                                if (buffer[idx] == '@')
                                {
                                    if (cmpIndex == 0)
                                    {
                                        cmpIndex = idx + 1;
                                    }
                                    else
                                    {
                                        secondAtPos = idx; break;
                                    }
                                }
                            }
                            productCode = Encoding.ASCII.GetString(buffer, cmpIndex, secondAtPos - cmpIndex);
                            Console.Write(productCode);
                        }
                        #endregion

                        var lenghtNum = (count + 2).ToString();
                        var fixHeaderLen = 10 + lenghtNum.Length + count;

                        var newMsg = new byte[fixHeaderLen];
                        int offsetPos = 6;
                        Buffer.BlockCopy(oldNetFormat, 0, newMsg, 0, offsetPos);
                        Buffer.BlockCopy(Encoding.ASCII.GetBytes(lenghtNum), 0, newMsg, offsetPos, lenghtNum.Length);

                        offsetPos += lenghtNum.Length;
                        newMsg[offsetPos++] = end1;
                        Buffer.BlockCopy(buffer, 0, newMsg, offsetPos, count);
                        newMsg[fixHeaderLen - 3] = seperateChar;//倒数第三是@
                        newMsg[fixHeaderLen - 2] = buffer[cmpIndex - 2];//尾部字段，不知道是什么，B==66，Y也通过
                        newMsg[fixHeaderLen - 1] = end2;//倒数第一字节是}

                        dispatcher.dispatchMarket(productCode, newMsg);
                    }
                }
            }
            catch (Exception e)
            {
                errorLogger.log(LogLevel.ERROR, e.ToString());
                if (!stopFlag)
                    goto restart;
            }
        }
        #endregion


        #region cbest --只能复制行情不能过滤 增加字节数 MT44B 快照看盘行情

        /// <summary>
        /// Copy-only loop with no redirect, no filter and no isConnectable check. Each datagram is
        /// prefixed with its length as 4 bytes from BitConverter in the machine's byte order; for
        /// example, 300 becomes 2C 01 00 00 on a little-endian host.
        /// </summary>
        public void onMarketHighSpeed()
        {
        restart:
            try
            {
                firstAtPos = 7;
                var lenSec = 4;
                while (!stopFlag)
                {
                    if (null == dispatcher)
                    {
                        Thread.Sleep(5000);
                        continue;
                    }
                    int count = receiveSocket.ReceiveFrom(buffer, ref endPoint);
                    if (count == 0)
                        continue;
                    var newMsg = new byte[lenSec + count];
                    Array.Copy(BitConverter.GetBytes(count), 0, newMsg, 0, lenSec);
                    Array.Copy(buffer, 0, newMsg, lenSec, count);


                    #region 提取合约代码
                    int cmpIndex = 0;//市场代码的起始位置
                    int secondAtPos = 0;
                    int idx = 5;
                    for (; idx < count; idx++)
                    {
                        if (buffer[idx] == '@')
                        {
                            if (cmpIndex == 0)
                            {
                                cmpIndex = idx + 1;
                            }
                            else
                            {
                                secondAtPos = idx;
                                break;
                            }
                        }
                    }
                    // The code is scanned in the raw buffer, between the first two '@' from byte 5
                    // on. newMsg already holds its own copy of the datagram.
                    string productCode = Encoding.ASCII.GetString(buffer, cmpIndex, secondAtPos - cmpIndex);
                    dispatcher.dispatchMarket(productCode, newMsg);
                    #endregion
                }
            }
            catch (Exception e)
            {
                errorLogger.log(LogLevel.ERROR, e.ToString());
                if (!stopFlag)
                    goto restart;
            }
        }
        #endregion

        #region CTP 多余增加的社保&&Y
        /// <summary>
        /// Producer for transformToOld: each datagram is decoded as ASCII and queued. After stop
        /// calls CompleteAdding, Add throws, and with stopFlag set the catch ends the loop.
        /// </summary>
        public void onMarketData_toOld()
        {
        restart:
            try
            {
                while (!stopFlag)
                {
                    if (null == dispatcher)
                    {
                        Thread.Sleep(5000);
                        continue;
                    }
                    int count = receiveSocket.ReceiveFrom(buffer, ref endPoint);
                    if (count == 0)
                        continue;

                    string databuf = Encoding.ASCII.GetString(buffer, 0, count);
                    strDataBC.Add(databuf);
                }
            }
            catch (Exception e)
            {
                errorLogger.log(LogLevel.ERROR, e.ToString());
                if (!stopFlag)
                    goto restart;
            }
        }
        #endregion

        #region V2版老行情-布尔

        /// <summary>
        /// Returns the contracts field itself, not a copy.
        /// </summary>
        public List<string> getContracts()
        {
            return contracts;
        }


        /// <summary>
        /// stopFlag is cleared before the thread starts, so the loop condition holds on entry. The
        /// Thread object is created once in the constructor, so a second call to start throws.
        /// </summary>
        public void start()
        {
            stopFlag = false;
            dataFeedThread.Start();
        }

        /// <summary>
        /// stopFlag is set before the sockets close, so the exception that unblocks ReceiveFrom is
        /// logged but does not restart the loop. CompleteAdding then releases transformToOld.
        /// </summary>
        public void stop()
        {
            stopFlag = true;
            try
            {
                receiveSocket.Close();
                if (null != udpSendSocket)
                    udpSendSocket.Close();
            }
            catch (Exception e)
            {
                errorLogger.log(LogLevel.ERROR, e.ToString());
            }
            //停止输出
            if(null != strDataBC)
                strDataBC.CompleteAdding();
        }

        /// <summary>
        /// Maps a contract code to a product code by the first rule that matches. A code starting
        /// "101", "201" or "301" keeps those three characters, and "ABC3M" gives "ABC". "XY_C123"
        /// gives "XY_C", though a marker at index 0 does not count. Otherwise the last four
        /// characters are removed, so "ABCD2312" gives "ABCD" and a 3- or 4-character code gives
        /// "". Codes shorter than three characters give null.
        /// </summary>
        public string getProductCD(string contractCd)
        {
            if (contractCd.Length < 3)
            {
                return null;
            }
            //"AP-L:"
            if (contractCd.Substring(0, 3) == "101" || contractCd.Substring(0, 3) == "201" || contractCd.Substring(0, 3) == "301")
            {
                return contractCd.Substring(0, 3);
            };
            //"3M"
            if (contractCd.EndsWith("3M"))
            {
                return contractCd.Substring(0, contractCd.Length - 2);
            }

            //"_S","_C","_P"
            int idx = 0;
            if ((idx = contractCd.IndexOf("_S")) > 0 || (idx = contractCd.IndexOf("_C")) > 0 || (idx = contractCd.IndexOf("_P")) > 0)
            {
                return contractCd.Substring(0, idx + 2);
            }

            //"FIX"
            return contractCd.Substring(0, Math.Max(0, contractCd.Length - 4));
        }

        //V2版老行情-布尔
        public void transformToOld(object stateInfo)
        {
            // Consumer of strDataBC that sends only to the redirect endpoints, never to the
            // dispatcher. Take blocks while the queue is empty and throws once the queue is
            // completed and drained, which ends the loop through the catch.
            try
            {
                while (!strDataBC.IsAddingCompleted)
                {
                    var oneStr = strDataBC.Take();
                    #region 为老行情计算倒数第二位A-Z的值
                    // The symbol is the text from index 7 up to the first '@' at or after index 9.
                    // marketDict is a plain Dictionary used only here, and MarketInfoV2 keeps the
                    // running state for each symbol.
                    var symbol = oneStr.Substring(7, oneStr.IndexOf('@', 9) - 7);
                    MarketInfoV2 marketInfo;
                    if (!marketDict.TryGetValue(symbol, out marketInfo))
                    {
                        marketInfo = new MarketInfoV2();
                        marketDict.Add(symbol, marketInfo);
                    }
                    marketInfo.MyReadString(oneStr);
                    var curTick = DateTime.Now.Ticks;
                    // Ticks are 100 ns each. A snapshot is built only when that gap has passed
                    // since this symbol's lastSentTick, and lastSentTick moves forward only when
                    // one is built.
                    if ((curTick - marketInfo.lastSentTick) > 4900000)//如果间隔超过490ms，需要算一帧快照并发送
                    {
                        var snapMarketInfo = marketInfo.MyToString_Z();
                        Console.WriteLine(snapMarketInfo);
                        var tmpLen = snapMarketInfo.Length;
                        // The ASCII bytes go into the shared 5012-byte transformBuf; a longer
                        // string makes GetBytes throw, which ends the loop through the catch.
                        Encoding.ASCII.GetBytes(snapMarketInfo, 0, tmpLen, transformBuf, 0);
                        #region 重定向老行情到sub2Main
                        if (isRedirectSub2Main)
                        {
                            for (int i = 0; i < destEndPointArr.Length; ++i)
                            {
                                udpSendSocket.SendTo(transformBuf, 0, tmpLen, SocketFlags.None, destEndPointArr[i]);
                            }
                        }

                        if (isRedirectSub2Bak)
                        {
                            for (int i = 0; i < reidrectSub2BakEndPoint.Length; ++i)
                            {
                                udpSendSocket.SendTo(transformBuf, 0, tmpLen, SocketFlags.None, reidrectSub2BakEndPoint[i]);
                            }
                        }
                        #endregion

                        marketInfo.lastSentTick = curTick;
                    }
                    #endregion

                    // Records of type "Y" also produce a trade line, sent for every such record
                    // whether or not a snapshot went out.
                    if (marketInfo.type == "Y")
                    {
                        var tradeInfo = marketInfo.MyToString_Y();
                        Console.WriteLine(tradeInfo);
                        var tmpLen = tradeInfo.Length;
                        Encoding.ASCII.GetBytes(tradeInfo, 0, tmpLen, transformBuf, 0);
                        #region 重定向老行情到sub2Main
                        if (isRedirectSub2Main)
                        {
                            for (int i = 0; i < destEndPointArr.Length; ++i)
                            {
                                udpSendSocket.SendTo(transformBuf, 0, tmpLen, SocketFlags.None, destEndPointArr[i]);
                            }
                        }

                        if (isRedirectSub2Bak)
                        {
                            for (int i = 0; i < reidrectSub2BakEndPoint.Length; ++i)
                            {
                                udpSendSocket.SendTo(transformBuf, 0, tmpLen, SocketFlags.None, reidrectSub2BakEndPoint[i]);
                            }

                        }
                        #endregion
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
        #endregion
    }
}
