/*
 * Keeps one outgoing queue per client socket and sends its contents in batches. The static
 * SetSendBuffer must run first: it builds the shared BufferManager pool, each constructor takes
 * one slice of it for its SocketAsyncEventArgs, and leaveSendProcess returns that slice. Producers
 * call addData, which filters by message type and per-contract interval before enqueueing; a
 * sender calls Send, which packs queued messages into the slice and issues SendAsync. The volatile
 * isSending and isSocketBroken flags are shared between Send and the completion callback, so a new
 * batch starts only after the previous one finished.
 */
using AuthCommon;
using CommonClassLib;
using NLog;
using RequestMessages;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using LogLevel = CommonClassLib.LogLevel;

namespace EvdeRex
{
    public class SendWorker
    {
        static CfgManager cfgManger = CfgManager.getInstance();
        /// <summary>
        /// Defaults only; SetSendBuffer replaces both from configuration before any worker exists.
        /// </summary>
        static int numConnections = 1000;
        static int m_sendBufferSize = 1024 * 1024;

        public static long TotalDropMessageCount = 0;

        Logger logger = NLog.LogManager.GetCurrentClassLogger();

        int contractAddNum = 0;
        int contractRemoveNum = 0;

        public DateTime maxPendingTimestamp = DateTime.Now;

        public uint sendCnt = 0;
        public int maxPending = 0;
        ConcurrentQueue<byte[]> cq;
        BlockingCollection<byte[]> marketDataBC;
        private byte[] buffer;                   //发送线程共有的发送缓存
        public Socket socket;                       //对应的socket
        public RecvStateObjectWrap recvStateObjectWrap;
        public string remoteAddr;                   //对端地址，作为发送线程的标示

        public HashSet<string> contracts;           //客户端订阅的合约数量，用于定时发送数量
        public bool isReqAllContracts = false;
        public string bigReqString;

        private int bulkCount = 8;
        private int warningCount = 100;
        public const int MSG_DATA_OFFSET = 4;
        public const string CLASS_NM = "SendWorker";

        public bool isStockClient = false;

        public const Byte LAST_TRADE_FLAG = 0x32;
        private const int opsToPreAlloc = 1;            //每个消息分配的buffer数
        private static BufferManager m_bufferManager;

        public bool isSetBufferSuccess = false;         //是否分配buffer成功
        public volatile bool isSending = false;         //是否正在发送
        /// <summary>
        /// Starts true so an instance is unusable until the constructor finishes; the constructor
        /// sets it to false.
        /// </summary>
        public volatile bool isSocketBroken = true;     //socket是否断开

        private SocketAsyncEventArgs sendSASE = new SocketAsyncEventArgs();
        //sendTimesatmpDict发送合约时间戳，用于控制发送频率
        public ConcurrentDictionary<string, long> sendTimesatmpDict = new ConcurrentDictionary<string, long>();
        private Encoding latin1Encoding = Encoding.GetEncoding("iso-8859-1");
        public long currentDropCount = 0;
        public long dataInterval = 0;
        /// <summary>
        /// Any positive dataInterval marks the client as mobile, which turns on both the
        /// message-type filter and the per-contract throttle in addData.
        /// </summary>
        public bool IsMobileClient
        {
            get
            {
                return dataInterval > 0;
            }
        }

        /// <summary>
        /// Message taken from the queue that did not fit in the last batch; Send puts it at the
        /// start of the next batch, so it is counted as pending here.
        /// </summary>
        private byte[] notSendItem;
        public bool HasBufferData
        {
            get
            {
                return (marketDataBC.Count > 0 || notSendItem != null);
            }
        }

        /// <summary>
        /// checked makes an oversized pool throw OverflowException instead of wrapping: a 1 MB
        /// slice times 1000 connections is 1,048,576,000 bytes and fits, but 3000 connections would
        /// overflow.
        /// </summary>
        public static void SetSendBuffer()
        {
            CfgManager cfg = CfgManager.getInstance();
            numConnections = Convert.ToInt32(cfg.MaxConnectionCnt);
            m_sendBufferSize = GetSendBufferSize(cfg.SendBufferSize);
            m_bufferManager = new BufferManager(checked(m_sendBufferSize * numConnections), m_sendBufferSize);
            m_bufferManager.InitBuffer();         
        }

        /// <summary>
        /// Parses a size with an optional k/K or m/M suffix, falling back to 1048576 on any bad
        /// input. Examples: "64k" gives 65536, "2M" gives 2097152, "-5" or "abc" or "0" give
        /// 1048576, and "k" alone or "3000m" throw inside and are caught, also giving 1048576.
        /// </summary>
        public static int GetSendBufferSize(string sendBufferSize)
        {
            try
            {
                if (String.IsNullOrEmpty(sendBufferSize) || sendBufferSize[0] == '-')
                {
                    return 1048576;
                }
                char c = sendBufferSize.Last();
                if (c == 'k' || c == 'K')
                {
                    return checked(Int32.Parse(sendBufferSize.Substring(0, sendBufferSize.Length - 1)) * 1024);
                }
                if (c == 'm' || c == 'M')
                {
                    return checked(Int32.Parse(sendBufferSize.Substring(0, sendBufferSize.Length - 1)) * 1024 * 1024);
                }

                if (Int32.TryParse(sendBufferSize, out int result) && result > 0)
                {
                    return result;
                }
                return 1048576;
            }
            catch (Exception)
            {
                return 1048576;
            }
        }

        public SendWorker(Socket socket, RecvStateObjectWrap recvStateObjectWrap)
        {
            // Guards against construction before SetSendBuffer has built the pool.
            if (m_bufferManager == null)
            {
                throw new InvalidOperationException("BufferManager isn't init");
            }
            CfgManager cfg = CfgManager.getInstance();
            bulkCount = Convert.ToInt32(cfg.SendBulkCnt);
            warningCount = Convert.ToInt32(cfg.SendWarningCnt);
            remoteAddr = socket.RemoteEndPoint.ToString();
            this.socket = socket;
            this.recvStateObjectWrap = recvStateObjectWrap;
            this.isSocketBroken = false;
            this.cq = new ConcurrentQueue<byte[]>();
            this.marketDataBC = new BlockingCollection<byte[]>(cq);
            this.buffer = recvStateObjectWrap.RecvStateObject.sendBuffer;
            this.contracts = new HashSet<string>();

            // Fails when every slice is already held by another worker; the constructor then
            // throws BusinessException and no Completed handler is attached.
            isSetBufferSuccess = m_bufferManager.SetBuffer(sendSASE);
            if (!isSetBufferSuccess)
            {
                throw new BusinessException("run out of buffer.");
            }
            sendSASE.Completed += new EventHandler<SocketAsyncEventArgs>(SaseT_Completed);
        }

        /// <summary>
        /// Handles asynchronous completions only. On success it clears isSending so the next Send
        /// can start; on error it marks the socket broken and closes it, and isSending stays set,
        /// which no longer matters because Send checks isSocketBroken too.
        /// </summary>
        private void SaseT_Completed(object sender, SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                recvStateObjectWrap.lastSendTime = DateTime.Now;
                isSending = false;
                sendCnt++;
            }
            else
            {
                errorLogger.log(LogLevel.INFO, string.Format("Error, SocketError: {0}", e.SocketError));
                isSocketBroken = true;
                try
                {
                    this.socket.Shutdown(SocketShutdown.Both);
                    this.socket.Close();
                }
                catch (Exception ee)
                {
                    //关闭失败
                }
            }
        }

        public void addData(byte[] data, byte messageType, string contract = "", bool needFilter = true)
        {
            // For mobile clients three message types are dropped outright before any throttling.
            if (NotNeedSendType(IsMobileClient, messageType))
            {
                return;
            }
            // Throttling applies only to contracts already present in sendTimesatmpDict; this
            // method never adds keys. With dataInterval = 10,000,000 ticks (one second), a second
            // update for the same contract within that second is discarded.
            if (needFilter && dataInterval != 0 && sendTimesatmpDict.ContainsKey(contract))
            {
                long prevTimestamp = sendTimesatmpDict[contract];
                long nowTimestamp = DateTime.Now.Ticks;
                if (nowTimestamp - prevTimestamp < dataInterval)
                {
                    //时间未到，丢弃数据
                    return;
                }
                // Compares against prevTimestamp, so if another thread updated the entry meanwhile
                // this update is skipped, though the data is still enqueued.
                sendTimesatmpDict.TryUpdate(contract, nowTimestamp, prevTimestamp);
            }
            int nowQueueCount = marketDataBC.Count;
            // Once the queue holds warningCount messages, or the socket is broken, new data is
            // dropped without notice.
            if (!isSocketBroken && nowQueueCount < warningCount)
            {
                marketDataBC.Add(data);
                // Tracks the queue's high-water mark and when it was reached.
                if (maxPending <= marketDataBC.Count)
                {
                    maxPending = marketDataBC.Count;
                    maxPendingTimestamp = DateTime.Now;
                }
                if (cfgManger.LogOutData)
                {
                    writeLog(socket.RemoteEndPoint.ToString() + " Send : " + latin1Encoding.GetString(data));
                }
            }
        }

        private bool NotNeedSendType(bool isMobileClient, byte messageType)
        {
            if (isMobileClient)
            {
                if (messageType == 89 || messageType == 68 || messageType == 70)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Writes outgoing data to a per-client file and starts a new file once the estimated size
        /// passes 40,960,000; the estimate adds 28 bytes per entry for overhead plus the text
        /// length.
        /// </summary>
        public void writeLog(string log)
        {
            if (zdLogger == null)
            {
                // makeLogFile assigns zdLogger itself, so the return value is not needed here.
                makeLogFile();
            }
            if (fileSize > 40960000 && zdLogger != null)
            {
                zdLogger.Dispose();
                zdLogger = makeLogFile();
                fileSize = 0;
            }
            zdLogger.log(LogLevel.INFO, log);
            fileSize += (28 + log.Length);
        }

        AuthCommon.ZDLogger zdLogger;
        long fileSize = 0;
        int dataFileCnt = 0;
        public ZDLogger makeLogFile()
        {
            string ip = remoteAddr.Replace('.', '_');
            string nm = ip.Replace(':', '_') + "_" + dataFileCnt + ".log";
            zdLogger = new SynWriteLogger(nm);
            zdLogger.setLogLevel(LogLevel.WARN);
            dataFileCnt++;
            return zdLogger;
        }

        /// <summary>
        /// Completes the queue and drains it, so IsCompleted becomes true, then returns the buffer
        /// slice to the pool and closes the data log. Calls to addData after this point throw.
        /// </summary>
        public void leaveSendProcess()
        {
            marketDataBC.CompleteAdding();
            while (!marketDataBC.IsCompleted)
            {
                marketDataBC.Take();
            }
            if (isSetBufferSuccess)
            {
                m_bufferManager.FreeBuffer(sendSASE);
            }
            if (zdLogger != null)
            {
                zdLogger.Dispose();
            }
        }

        /// <summary>
        /// Same high-water tracking as addData, for callers that poll the queue size.
        /// </summary>
        public int getNowPending()
        {
            int queueCount = marketDataBC.Count;
            if (queueCount > maxPending)
            {
                maxPending = queueCount;
                maxPendingTimestamp = DateTime.Now;
            }
            return queueCount;
        }

        /// <summary>
        /// Returns the number of messages copied into this batch, or 0 when a batch is still in
        /// flight, the socket is broken, nothing is pending, or the send threw.
        /// </summary>
        public int Send()
        {
            if (isSending || isSocketBroken)
            {
                return 0;
            }

            int sendDataCount = 0;

            // Snapshot of the count; only this many items are taken, so Take never blocks on
            // messages added meanwhile.
            int queueCount = marketDataBC.Count;
            if (queueCount > 0 || notSendItem != null)
            {
                if (queueCount > 500)
                {
                    errorLogger.log(LogLevel.WARN, string.Format("出现一个count > 500的情况,count:{0}。", queueCount));
                }
                isSending = true;
                int sendByteIndex = 0;
                if (notSendItem != null)
                {
                    // The carried-over message was smaller than the slice when stashed, so it
                    // always fits at offset 0.
                    Buffer.BlockCopy(notSendItem, 0, sendSASE.Buffer, sendSASE.Offset + sendByteIndex, notSendItem.Length);
                    sendByteIndex += notSendItem.Length;
                    sendDataCount++;
                    notSendItem = null;
                }
                // Caps the batch by message count; the byte limit below can stop it earlier.
                int maxSendCount = GetMaxSendMessageByQueueCount(queueCount);
                for (int i = 0; i < queueCount && i < maxSendCount; i++)
                {
                    byte[] notConverData = marketDataBC.Take();
                    // A message as large as a slice can never be sent from it, so it is dropped.
                    if (notConverData.Length >= m_sendBufferSize)
                    {
                        continue;
                    }
                    // With a 1,048,576-byte slice, a 600,000-byte message is copied, then a
                    // 500,000-byte one would reach 1,100,000, so it is stashed in notSendItem and
                    // the batch stops.
                    if (sendByteIndex + notConverData.Length >= m_sendBufferSize)
                    {
                        notSendItem = notConverData;
                        break;
                    }
                    sendDataCount++;
                    Buffer.BlockCopy(notConverData, 0, sendSASE.Buffer, sendSASE.Offset + sendByteIndex, notConverData.Length);
                    sendByteIndex += notConverData.Length;
                }

                // Limits the send to the bytes actually packed, starting at this worker's slice
                // offset.
                sendSASE.SetBuffer(sendSASE.Offset, sendByteIndex);
                try
                {
                    // SendAsync returns false when it completed synchronously, and then Completed
                    // is not raised, so the bookkeeping SaseT_Completed would do is done here.
                    if (socket != null && socket.Connected && !socket.SendAsync(sendSASE))
                    {
                        recvStateObjectWrap.lastSendTime = DateTime.Now;
                        sendCnt++;
                        isSending = false;
                    }
                }
                catch (SocketException se)
                {
                    errorLogger.log(LogLevel.INFO, "SocketException:" + se.Message);
                    isSocketBroken = true;
                    try
                    {
                        this.socket.Shutdown(SocketShutdown.Both);
                        this.socket.Close();
                    }
                    catch (Exception e)
                    {
                        //关闭失败
                    }
                    return 0;
                }
                catch (Exception ee)
                {
                    errorLogger.log(LogLevel.INFO, ee.Message);
                    isSocketBroken = true;
                    return 0;
                }
            }

            return sendDataCount;
        }
        /// <summary>
        /// 根据队列中的待发数据数量计算下一组发送的最大发送数量
        /// </summary>
        /// <param name="count">队列中的待发数据量</param>
        /// <returns>发送数量</returns>
        private int GetMaxSendMessageByQueueCount(int count)
        {
            if (count <= 500) return count;
            if (count <= 1500) return 500;
            return count / 3;
        }

        /// <summary>
        /// Send, SaseT_Completed and sendContract log through this without a null check, so it has
        /// to be set before they hit an error.
        /// </summary>
        public ZDLogger errorLogger;

        /// <summary>
        /// Sends a header whose len value counts the contract payload in bytes or in characters as
        /// the flag chooses, then the shared contract bytes, both synchronously. Holding
        /// contractLock keeps clientContracts and its counts consistent while both parts go out;
        /// any error is logged, not thrown.
        /// </summary>
        public void sendContract(bool isCountByByte)
        {
            try
            {
                NetInfo ni = new NetInfo();
                ni.code = CommandCode.GETTCONTRACT;
                ni.errorCode = ErrorCode.SUCCESS;
                StringBuilder sb = new StringBuilder();
                string head = ni.MyToString();
                lock (ContractManager.contractLock)
                {
                    byte[] b = ContractManager.clientContracts;
                    if (isCountByByte)
                    {
                        sb.Append("{(len=").Append(head.Length + ContractManager.byteCountContracts).Append(')').Append(head);
                    }
                    else
                    {
                        sb.Append("{(len=").Append(head.Length + ContractManager.charCountContracts).Append(')').Append(head);
                    }
                    string show = sb.ToString();
                    byte[] bytes = Encoding.UTF8.GetBytes(show);
                    NetworkLogic.syncSend(socket, bytes, 0, bytes.Length);
                    NetworkLogic.syncSend(socket, b, 0, b.Length);
                }
            }
            catch (Exception ee)
            {
                errorLogger.log(LogLevel.ERROR, ee.ToString());
            }
        }

        /// <summary>
        /// Sends a test command synchronously; exceptions from the send reach the caller.
        /// </summary>
        public void sendTest()
        {
            NetInfo ni = new NetInfo();
            ni.code = CommandCode.TESTINFO;
            byte[] tmp = CommonFunction.ObjectStringToBytes(ni.MyToString());
            NetworkLogic.syncSend(socket, tmp, 0, tmp.Length);
        }
    }
    /// <summary>
    /// Thrown by the SendWorker constructor when the shared buffer pool has no free slice.
    /// </summary>
    public class BusinessException : Exception
    {
        public BusinessException()
        { }

        public BusinessException(string message)
            : base(message)
        { }

        public BusinessException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
