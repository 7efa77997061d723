/*
 * Routes market data to connected clients. Each socket gets one SendWorker, and each contract maps
 * to a bag of workers, each keyed with the stage byte it subscribed with; the dispatch methods
 * queue data on the workers in a contract's bag. A configured number of background threads each
 * own one list of workers and keep calling Send on those with buffered data, and each new client
 * goes to the shortest list. Unsubscribing and disconnecting do not edit bags directly: they
 * record "contract,address" keys or an all-contracts sentinel in unsubscribeDict. A pool-thread
 * sweep then rebuilds the affected bags about once a minute, leaving out those workers and any
 * broken ones. The latest snapshot, implied and statistics payloads per contract are cached in
 * static dictionaries and replayed to clients when they subscribe or ask for a snapshot.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System;
using CommonClassLib;

namespace EvdeRex
{

    class DispatcherImpl : Dispatcher
    {

        /// <summary>
        /// Latest snapshot payload per contract; each update replaces the previous array rather
        /// than merging, and no code in this class removes entries.
        /// </summary>
        public static ConcurrentDictionary<String, byte[]> recentMarket = new ConcurrentDictionary<String, byte[]>();
        public static ConcurrentDictionary<String, byte[]> recentStatMarket = new ConcurrentDictionary<String, byte[]>();
        public static ConcurrentDictionary<String, byte[]> recentImpliedMarket = new ConcurrentDictionary<String, byte[]>();
        /// <summary>
        /// Latest broker queue per contract, which this class only reads, in
        /// sendCurrentBrokerQueue.
        /// </summary>
        public static ConcurrentDictionary<String, HkexBrokerQueue> hkexBrokerQueueDcit = new ConcurrentDictionary<String, HkexBrokerQueue>();
        /// <summary>
        /// Maps each contract to its subscribed workers; the inner dictionary works as a set whose
        /// value is the worker's stage byte. The sweep can replace a contract's inner dictionary,
        /// so a dispatch still holding the old one may reach workers that were just dropped.
        /// </summary>
        public ConcurrentDictionary<string, ConcurrentDictionary<SendWorker, byte>> contractSenderDict;
        //plankContract,Worker
        public ConcurrentDictionary<string, ConcurrentBag<SendWorker>> brokerSenderDict;

        /// <summary>
        /// One worker per client socket; removing the entry is what lets removeClient run its
        /// cleanup only once per socket.
        /// </summary>
        public ConcurrentDictionary<Socket, SendWorker> socketSenderDict;

        DiagnosisTask diagnosisTask;
        StockPricePusher stockPrxPusher;

        public AuthCommon.ZDLogger errorLogger;

        /// <summary>
        /// Keys are "contract,remoteAddr" or the all-contracts sentinel; values are unused and
        /// stored as null, and repeated marks collapse into one key.
        /// </summary>
        public ConcurrentDictionary<string, object> unsubscribeDict;

        /// <summary>
        /// Sentinel key that makes the next sweep rebuild every contract's bag instead of only the
        /// marked ones.
        /// </summary>
        public const string UNSUBSCRIBE_ALL_CONTRACTS = "--";
        /// <summary>
        /// Spare bag that unsubscribeTask fills with surviving workers and swaps in for the live
        /// one. A new spare is made after each swap.
        /// </summary>
        private ConcurrentDictionary<SendWorker, byte> backupWorkerBag;
        private ConcurrentBag<SendWorker> backupWorkerBag2;

        //snapshot
        public const byte ZD_ENTRY_SNAPSHOT = 2;

        //PATS 句柄
        public const byte ZD_ENTRY_PATS_OTHER = 90;

        //VR句柄
        public const byte ZD_ENTRY_DIRECT_TRADE = 89;

        public const byte ZD_ENTRY_TRADE_CACHE = 72;

        public const char ZD_BROKER_QUEUE = 'U';

        /// <summary>
        /// Per-contract holders for entries of type ZD_ENTRY_TRADE_CACHE; the constructor assigns a
        /// new dictionary, so building another dispatcher discards what was cached.
        /// </summary>
        public static ConcurrentDictionary<string, TradeEntryHolder> tradeCacheDict = null;

        //延时发送
        private int sendThreadCnt = 1;
        /// <summary>
        /// Pause after each pass of a send thread; if the config value does not parse it stays 0,
        /// and the thread then loops without sleeping.
        /// </summary>
        private int sendIntervalInMs;
        private int realSendCount = 0;
        private int notRealSendCount = 0;
        /// <summary>
        /// Cleared by stop(); the sweep checks it once a second and exits when it is false.
        /// </summary>
        private bool isStartFlag = true;
        private System.Threading.ThreadPriority sendThreadPriority = System.Threading.ThreadPriority.Normal;
        private List<Thread> sendTaskList = new List<Thread>();
        /// <summary>
        /// One list per send thread, in the same order as sendTaskList; each thread locks its list
        /// for a full pass, so every add or remove must take the same lock.
        /// </summary>
        private List<List<SendWorker>> ThreadSendWorkList = new List<List<SendWorker>>();

        private CancellationTokenSource sendTaskCancelToken = new CancellationTokenSource();


        /// <summary>
        /// Starts the diagnosis and stock price tasks, reads the send settings, starts the send
        /// threads and finally queues the unsubscribe sweep. Settings that fail to parse keep their
        /// defaults: one thread, no interval, normal priority.
        /// </summary>
        public DispatcherImpl(AuthCommon.ZDLogger errorLogger)
        {
            this.errorLogger = errorLogger;
            socketSenderDict = new ConcurrentDictionary<Socket, SendWorker>();
            contractSenderDict = new ConcurrentDictionary<string, ConcurrentDictionary<SendWorker, byte>>();
            brokerSenderDict = new ConcurrentDictionary<string, ConcurrentBag<SendWorker>>();
            unsubscribeDict = new ConcurrentDictionary<string, object>();
            backupWorkerBag = new ConcurrentDictionary<SendWorker, byte>();
            diagnosisTask = new DiagnosisTask(contractSenderDict);
            diagnosisTask.start();
            stockPrxPusher = new StockPricePusher(errorLogger, socketSenderDict);
            stockPrxPusher.start();

            var cfg = CfgManager.getInstance();

            if (int.TryParse(cfg.SendThreadCnt, out int threadCnt))
            {
                sendThreadCnt = threadCnt;
            }
            if (int.TryParse(cfg.SendInterval, out int intervalInMs))
            {
                sendIntervalInMs = intervalInMs;
            }
            if (int.TryParse(cfg.SendThreadPriority, out int priority))
            {
                // 0, 1 and 2 map to Normal, AboveNormal and Highest; any other number leaves the
                // priority at Normal.
                if (priority == 0)
                {
                    sendThreadPriority = ThreadPriority.Normal;
                }
                else if (priority == 1)
                {
                    sendThreadPriority = ThreadPriority.AboveNormal;
                }
                else if (priority == 2)
                {
                    sendThreadPriority = ThreadPriority.Highest;
                }
            }

            for (int i = 0; i < sendThreadCnt; i++)
            {
                // The lambda captures the list created in this iteration, so thread i only ever
                // serves ThreadSendWorkList[i].
                List<SendWorker> sendWorkListBag = new List<SendWorker>();
                ThreadSendWorkList.Add(sendWorkListBag);
                var sendTask = new Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            lock (sendWorkListBag)
                            {
                                int cnt = 0;
                                for (int j = 0; j < sendWorkListBag.Count; j++)
                                {
                                    SendWorker sendWorker = sendWorkListBag[j];
                                    // Skips empty slots, workers still mid-send and workers with
                                    // nothing queued, so one pass calls Send at most once per
                                    // worker.
                                    if (sendWorker == null || sendWorker.isSending || !sendWorker.HasBufferData)
                                    {
                                        continue;
                                    }
                                    cnt += sendWorker.Send();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception ends only the current pass: it is logged, workers after
                            // the failing one wait for the next pass, and the loop goes on.
                            errorLogger.log(LogLevel.INFO, "SendThread where " + ex.ToString());
                        }
                        if (sendIntervalInMs > 0)
                        {
                            System.Threading.Thread.Sleep(sendIntervalInMs);
                        }
                    }
                }
                );
                sendTaskList.Add(sendTask);
                sendTask.Priority = sendThreadPriority;
                // Background threads do not keep the process alive when it exits.
                sendTask.IsBackground = true;
                sendTask.Start();
            }

            tradeCacheDict = new ConcurrentDictionary<String, TradeEntryHolder>();
            isStartFlag = true;

            // The sweep runs on a pool thread until isStartFlag is cleared.
            ThreadPool.QueueUserWorkItem(unsubscribeTask);

        }

        /// <summary>
        /// Pre-creates an empty bag for each listed contract so dispatch finds one before anyone
        /// subscribes; TryAdd ignores repeated names.
        /// </summary>
        public DispatcherImpl(List<string> contracts, AuthCommon.ZDLogger errorLogger) : this(errorLogger)
        {
            for (int i = 0; i < contracts.Count; i++)
            {
                var workerBag = new ConcurrentDictionary<SendWorker, byte>();
                contractSenderDict.TryAdd(contracts[i], workerBag);
            }


        }

        #region dispatcher interface
        /// <summary>
        /// Unknown sockets are ignored. The cached data for every contract is queued first, then
        /// the worker joins each contract's bag with the given stage; subscribing again to a
        /// contract only overwrites its stage.
        /// </summary>
        public void subscribeContract(Socket socket, List<string> contracts, byte stage)
        {
            try
            {
                if (!socketSenderDict.TryGetValue(socket, out SendWorker sendWorker))
                {
                    return;
                }

                //推送最新行情
                foreach (string c in contracts)
                {
                    PushCurrentSnapToClient(sendWorker, c);
                }

                // The lock keeps the sweep from swapping a bag out between the lookup and the add.
                lock (contractSenderDict)
                {
                    foreach (string c in contracts)
                    {
                        if (!contractSenderDict.TryGetValue(c, out ConcurrentDictionary<SendWorker, byte> workerBag))
                        {
                            workerBag = new ConcurrentDictionary<SendWorker, byte>();
                            contractSenderDict.TryAdd(c, workerBag);
                        }
                        workerBag.AddOrUpdate(sendWorker, stage, (sender, v1) => { return stage; });
                    }
                }
            }
            catch (Exception e)
            {
                errorLogger.log(LogLevel.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// Replaces the worker's whole subscription with contractSet. Contracts it already holds
        /// are registered again in case their bag was missing. New ones also cancel any pending
        /// unsubscribe for this address. Held contracts missing from the new set are marked for the
        /// sweep. Unlike the list overload, this one queues no cached data.
        /// </summary>
        public void subscribeContract(Socket socket, HashSet<string> contractSet, byte stage)
        {
            if (contractSet == null)
            {
                return;
            }
            if (!socketSenderDict.TryGetValue(socket, out SendWorker sendWorker))
            {
                return;
            }
            string addr = sendWorker.remoteAddr;
            lock (contractSenderDict)
            {
                foreach (string c in contractSet)
                {
                    //当前请求还没有订阅
                    if (!sendWorker.contracts.Contains(c))
                    {
                        if (!contractSenderDict.TryGetValue(c, out ConcurrentDictionary<SendWorker, byte> workerBag))
                        {
                            workerBag = new ConcurrentDictionary<SendWorker, byte>();
                            contractSenderDict.TryAdd(c, workerBag);
                        }
                        workerBag.AddOrUpdate(sendWorker, stage, (sender, v1) => { return stage; });

                        // Example: contract "ABC" from address "peer1" gives the key "ABC,peer1",
                        // the same form unsubscribeContract and removeClient add. Resubscribing
                        // before the next sweep therefore stops the worker from being dropped.
                        string key = c + "," + addr;
                        unsubscribeDict.TryRemove(key, out _);
                    }
                    //客户端已经订阅过，但是行情服务可能被重启过，也要重新注册
                    else
                    {
                        if (!contractSenderDict.TryGetValue(c, out ConcurrentDictionary<SendWorker, byte> workerBag))
                        {
                            workerBag = new ConcurrentDictionary<SendWorker, byte>();
                            contractSenderDict.TryAdd(c, workerBag);
                        }

                        workerBag.AddOrUpdate(sendWorker, stage, (sender, v1) => { return stage; });
                    }
                }
            }
            //比较已经订阅的和现在的订阅

            //客户端已经订阅，但是没有被包含在新的订阅集合中
            foreach (string preContract in sendWorker.contracts)
            {
                // The worker keeps receiving a dropped contract's data until the next sweep
                // removes it from that bag.
                if (!contractSet.Contains(preContract))
                {
                    //还要判断unsubscribeDict中是否存在，如果已经存在停止发送
                    unsubscribeDict.TryAdd(preContract + "," + addr, null);
                }
            }

            // Assigned only after both loops because they read the previous set; the worker now
            // refers to the caller's set object itself.
            sendWorker.contracts = contractSet;
        }


        /// <summary>
        /// Adds the worker to the contract's broker bag if it is not already there; Contains scans
        /// the bag linearly.
        /// </summary>
        public void subscribeBroker(Socket socket, string contract)
        {
            if (string.IsNullOrEmpty(contract))
            {
                return;
            }
            if (!socketSenderDict.TryGetValue(socket, out SendWorker sendWorker))
            {
                return;
            }
            if (!brokerSenderDict.TryGetValue(contract, out ConcurrentBag<SendWorker> workerBag))
            {
                workerBag = new ConcurrentBag<SendWorker>();
                brokerSenderDict.TryAdd(contract, workerBag);
            }
            if (!workerBag.Contains(sendWorker))
            {
                workerBag.Add(sendWorker);
            }
        }

        public void sendCurrentBrokerQueue(Socket socket, string contract)
        {
            if (string.IsNullOrEmpty(contract))
            {
                return;
            }
            if (!socketSenderDict.TryGetValue(socket, out SendWorker sendWorker))
            {
                return;
            }
            HkexBrokerQueue bq = null;
            // Queues the cached bid side, then the ask side, each only when present; nothing is
            // sent if the contract has no cached queue.
            if (hkexBrokerQueueDcit.TryGetValue(contract, out bq))
            {
                if (bq.bidBroker != null)
                {
                    sendWorker.addData(bq.bidBroker, 0, contract, true);
                }
                if (bq.askBroker != null)
                {
                    sendWorker.addData(bq.askBroker, 0, contract, true);
                }
            }
        }

        /// <summary>
        /// Replays the cached data for each contract without changing any subscription.
        /// </summary>
        public void sendRecentMarket(Socket socket, HashSet<string> contractSet)
        {
            if (contractSet == null)
            {
                return;
            }
            if (!socketSenderDict.TryGetValue(socket, out SendWorker sendWorker))
            {
                return;
            }
            int cnt = 0;
            foreach (string c in contractSet)
            {
                //推送最新行情
                PushCurrentSnapToClient(sendWorker, c);
            }
            errorLogger.log(LogLevel.INFO, "req cnt=" + contractSet.Count + "; send cnt=" + cnt);
        }


        /// <summary>
        /// Only records marks: the worker stays in the bags and keeps receiving until the sweep
        /// runs.
        /// </summary>
        public void unsubscribeContract(Socket socket, List<string> contracts)
        {
            try
            {
                if (!socketSenderDict.TryGetValue(socket, out SendWorker sendWorker))
                {
                    return;
                }


                // A reference comparison, so only the exact list instance
                // ContractManager.allContracts adds the sentinel; its contracts are still marked
                // one by one below.
                if (contracts == ContractManager.allContracts)
                {
                    unsubscribeDict.TryAdd(UNSUBSCRIBE_ALL_CONTRACTS, null);
                }
                // The sweep drops a live worker only from the contracts marked with its address.
                string addr = sendWorker.remoteAddr;
                foreach (string c in contracts)
                {
                    unsubscribeDict.TryAdd(c + "," + addr, null);
                }
            }
            catch (Exception e)
            {
                errorLogger.log(LogLevel.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// The worker is registered by socket, then placed on the shortest send list, so its queued
        /// data goes out on that thread's next pass. If either step throws, the socket is shut down
        /// and closed and the error is logged.
        /// </summary>
        public void addMarketClient(Socket socket, List<string> contracts, RecvStateObjectWrap recvStateObjectWrap)
        {
            try
            {
                //新数据不等待，直接发送
                SendWorker worker = new SendWorker(socket, recvStateObjectWrap);
                worker.errorLogger = errorLogger;
                socketSenderDict.TryAdd(socket, worker);
                List<SendWorker> lowBag = GetMinCountSendBag();
                lock (lowBag) //锁住这个Bag
                {
                    lowBag.Add(worker);
                }
            }
            catch (Exception e)
            {
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                }
                catch { }
                errorLogger.log(LogLevel.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// Counts are read without taking the list locks, so the choice is approximate, and ties go
        /// to the lowest index. Example: counts 3, 1, 1 return the list at index 1.
        /// </summary>
        public List<SendWorker> GetMinCountSendBag()
        {
            //找到目前工作队列最少的
            List<SendWorker> lowBag = ThreadSendWorkList[0];
            int minCount = ThreadSendWorkList[0].Count;
            for (int i = 1; i < ThreadSendWorkList.Count; i++)
            {
                if (ThreadSendWorkList[i].Count < minCount)
                {
                    minCount = ThreadSendWorkList[i].Count;
                    lowBag = ThreadSendWorkList[i];
                }
            }
            return lowBag;

        }


        public void dispatchMarket(string contract, byte[] marketData)
        {
            // The type byte sits two bytes before the end, so the payload must be at least two
            // bytes long. Example: a 20-byte array has its type at index 18.
            int dataLen = marketData.Length - 2;
            byte bundleType = marketData[dataLen];
            // ZD_ENTRY_PATS_OTHER payloads refresh the snapshot cache, and ZD_ENTRY_TRADE_CACHE
            // payloads are appended to the contract's trade holder. All types are then sent to
            // every worker in the bag, whatever its stage.
            if (bundleType == ZD_ENTRY_PATS_OTHER)
            {
                UpdateSnapInfo(contract, marketData);
            }
            else if (bundleType == ZD_ENTRY_TRADE_CACHE)
            {
                tradeCacheDict.GetOrAdd(contract, c => new TradeEntryHolder(bundleType)).addData(marketData);
            }

            // A contract with no bag is still cached above but sent to nobody.
            if (!contractSenderDict.TryGetValue(contract, out ConcurrentDictionary<SendWorker, byte> sendWorkerBag))
            {
                return;
            }

            if (sendWorkerBag.Count > 0)
            {
                foreach (var item in sendWorkerBag.Keys)
                {
                    ProcessMarket(contract, sendWorkerBag, item, marketData, bundleType);
                }
            }
        }

        /// <summary>
        /// Same fan-out as dispatchMarket, but with a type and filter flag given by the caller and
        /// without touching the caches.
        /// </summary>
        public void dispatchToAllStageSub(string contract, byte[] marketData, byte dataType, bool needFilter = true)
        {
            if (!contractSenderDict.TryGetValue(contract, out ConcurrentDictionary<SendWorker, byte> sendWorkerBag))
            {
                return;
            }

            if (sendWorkerBag.Count > 0)
            {
                foreach (var item in sendWorkerBag.Keys)
                {
                    ProcessMarket(contract, sendWorkerBag, item, marketData, dataType, needFilter);
                }
            }
        }

        /// <summary>
        /// Walks every contract's bag, so a worker subscribed to three contracts receives the same
        /// data three times; the contract passed is empty.
        /// </summary>
        public void dispatchToAllClient(byte[] marketData, byte dataType)
        {
            foreach (var sendWorkerBag in contractSenderDict.Values)
            {
                foreach (var item in sendWorkerBag.Keys)
                {
                    ProcessMarket("", sendWorkerBag, item, marketData, dataType);
                }
            }
        }

        /// <summary>
        /// Returns the distinct stage values among the contract's subscribers, or null when the
        /// contract has no bag or an empty one. The LINQ result is deferred, so it reads the bag
        /// when enumerated.
        /// </summary>
        public IEnumerable<byte> getClientStages(string contract)
        {
            if (!contractSenderDict.TryGetValue(contract, out ConcurrentDictionary<SendWorker, byte> sendWorkerBag))
            {
                return null;
            }
            if (sendWorkerBag.Count > 0)
            {
                return sendWorkerBag.Select(item => { return item.Value; }).Distinct();
            }
            return null;
        }

        /// <summary>
        /// Only workers whose stored stage equals the given one get the data. Example: with stages
        /// 1, 2 and 2 and stage 2 requested, two workers receive it.
        /// </summary>
        public void dispatchToStageSub(string contract, byte stage, byte[] marketData, byte dataType)
        {
            if (!contractSenderDict.TryGetValue(contract, out ConcurrentDictionary<SendWorker, byte> sendWorkerBag))
            {
                return;
            }

            if (sendWorkerBag.Count > 0)
            {
                foreach (var item in sendWorkerBag.Where(item => item.Value == stage))
                {
                    ProcessMarket(contract, sendWorkerBag, item.Key, marketData, dataType);
                }
            }
        }

        /// <summary>
        /// Last writer wins; the cache stores the caller's array itself.
        /// </summary>
        public void UpdateSnapInfo(string contract, byte[] marketData)
        {
            recentMarket.AddOrUpdate(contract, marketData, (key, old) => { return marketData; });
        }

        public void UpdateImpliedInfo(string contract, byte[] impliedData)
        {
            recentImpliedMarket.AddOrUpdate(contract, impliedData, (key, old) => { return impliedData; });
        }

        public void UpdateStatInfo(string contract, byte[] statData)
        {
            recentStatMarket.AddOrUpdate(contract, statData, (key, old) => { return statData; });
        }

        /// <summary>
        /// Replays every cached contract to one socket: snapshot, then implied, then statistics
        /// data for each. Keys are copied first, so contracts added during the loop are skipped,
        /// and needFilter is false for all three.
        /// </summary>
        public void sendMarketSnapshot(Socket socket)
        {
            SendWorker sendWorker = getSendWorker(socket);
            byte[] data = null;
            string[] contractArr = recentMarket.Keys.ToArray();
            Console.WriteLine("Send snapshot price begin:");
            for (int i = 0; i < contractArr.Length; i++)
            {
                recentMarket.TryGetValue(contractArr[i], out data);
                if (data != null)
                {
                    sendWorker.addData(data, Bootstrap.QuoteSnapData, contractArr[i], false);
                }
                recentImpliedMarket.TryGetValue(contractArr[i], out data);
                if (data != null)
                {
                    sendWorker.addData(data, Bootstrap.QuoteKnockData, contractArr[i], false);
                }
                recentStatMarket.TryGetValue(contractArr[i], out data);
                if (data != null)
                {
                    sendWorker.addData(data, Bootstrap.QuoteCommodityStatus, contractArr[i], false);
                }
            }
            Console.WriteLine("-Send snapshot price end!");
        }
        #region auxiliary private methods" 

        private void ProcessMarket(string contract, ConcurrentDictionary<SendWorker, byte> sendWorkerBag, SendWorker sendWorker, byte[] marketData, byte dataType, bool needFilter = true)
        {
            // Workers that removeClient marked broken can stay in bags until the sweep rebuilds
            // them, so they are skipped here.
            if (sendWorker.isSocketBroken == true)
            {
                return;
            }
            sendWorker.addData(marketData, dataType, contract, needFilter);
        }

        public bool isNoClient()
        {
            if (socketSenderDict.Count == 0)
            {
                return true;
            }
            return false;
        }

        public SendWorker getSendWorker(Socket socket)
        {
            SendWorker sendWorker = null;
            socketSenderDict.TryGetValue(socket, out sendWorker);
            return sendWorker;

        }

        /// <summary>
        /// TryRemove lets only one caller per socket get past this point. The worker is marked
        /// broken first so dispatch stops queuing to it; then it leaves its send process and is
        /// taken off every send list. The finally block always records unsubscribe marks: the
        /// sentinel for an all-contracts client, otherwise one mark per contract, so the sweep
        /// drops the worker from the bags.
        /// </summary>
        public void removeClient(Socket clientSocket)
        {
            if (!socketSenderDict.TryRemove(clientSocket, out SendWorker sendWorker))
            {
                return;
            }

            Console.WriteLine(sendWorker.remoteAddr);

            sendWorker.isSocketBroken = true;
            try
            {

                sendWorker.leaveSendProcess();
                foreach (var workbag in ThreadSendWorkList)
                {
                    // The send thread locks the list for a full pass, so removing takes the same lock.
                    lock (workbag)
                    {
                        if (workbag.Contains(sendWorker))
                        {
                            workbag.Remove(sendWorker);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errorLogger.log(LogLevel.ERROR, e.ToString());
            }
            finally
            {
                try
                {
                    if (sendWorker.isReqAllContracts)
                    {
                        if (!unsubscribeDict.ContainsKey(UNSUBSCRIBE_ALL_CONTRACTS))
                        {
                            unsubscribeDict.TryAdd(UNSUBSCRIBE_ALL_CONTRACTS, null);
                        }
                    }
                    else
                    {
                        string addr = sendWorker.remoteAddr;
                        foreach (string c in sendWorker.contracts)
                        {
                            unsubscribeDict.TryAdd(c + "," + addr, null);
                        }
                    }

                }
                catch (Exception e)
                {
                    errorLogger.log(LogLevel.ERROR, e.ToString());
                }
            }
        }

        /// <summary>
        /// A single result dictionary reused by every call, so a caller holding the previous result
        /// sees it cleared and refilled.
        /// </summary>
        private Dictionary<string, string[]> statis = new Dictionary<string, string[]>();
        /// <summary>
        /// Each entry holds the current pending count, "maxPending,sendCnt" and the time of the
        /// maximum. Dictionary.Add throws ArgumentException if two workers share a remoteAddr or
        /// one equals "ClientCount", and that exception reaches the caller.
        /// </summary>
        public Dictionary<string, string[]> getNowMaxPendingPacket()
        {
            statis.Clear();
            statis.Add("ClientCount", new string[] { socketSenderDict.Count.ToString() });
            foreach (SendWorker sendWorker in socketSenderDict.Values)
            {
                statis.Add(sendWorker.remoteAddr,
                    new string[] {
                        sendWorker.getNowPending().ToString(),
                        sendWorker.maxPending+","+sendWorker.sendCnt,
                        sendWorker.maxPendingTimestamp.ToString("[HH:mm:ss]")
                    });
            }
            return statis;
        }


        public void stop()
        {
            // Clearing the flag ends the sweep within about a second; each client is then removed
            // and its socket closed before the helper tasks and send threads are stopped.
            isStartFlag = false;
            foreach (Socket socket in socketSenderDict.Keys)
            {
                removeClient(socket);
                try
                {
                    socket.Close();
                }
                catch (Exception e)
                {
                    errorLogger.log(LogLevel.ERROR, e.ToString());
                }
            }
            diagnosisTask.stop();
            stockPrxPusher.stop();
            foreach (var task in sendTaskList)
            {
                task.Abort();
            }
            sendTaskList.Clear();
            foreach (var sendworkList in ThreadSendWorkList)
            {
                // A worker already marked broken is being removed by removeClient, which frees it.
                foreach (var sendworker in sendworkList.ToArray())
                {
                    if (!sendworker.isSocketBroken)
                    {
                        sendworker.leaveSendProcess();
                    }
                }
            }
            ThreadSendWorkList.Clear();

        }
        /// <summary>
        /// 给所有连接的客户端发送相同的二进制数据包
        /// </summary>
        /// <param name="netData">二进制数据包</param>
        public void pushData(byte[] netData, byte dataType)
        {
            // Sent to every connected worker except those that asked for all contracts; a failure
            // on one worker is logged and the rest still get the data.
            foreach (SendWorker sendWorker in socketSenderDict.Values)
            {
                //请求全部合约的客户端暂不处理
                if (sendWorker.isReqAllContracts)
                {
                    continue;
                }
                try
                {
                    sendWorker.addData(netData, dataType, "", false);

                }
                catch (Exception e)
                {
                    errorLogger.log(LogLevel.ERROR, e.ToString());
                }
            }
        }

        public void unsubscribeTask(object stateInfo)
        {
            while (isStartFlag)
            {
                try
                {
                    // Sleeping in one-second steps lets stop() end the sweep within about a second
                    // instead of a full minute.
                    for (int i = 0; i < 60; i++)
                    {
                        Thread.Sleep(1000);
                        if (!isStartFlag)
                        {
                            return;//退出工作任务
                        }
                    }

                    if (unsubscribeDict.Count == 0)
                    {
                        continue;
                    }
                    string[] contractArr = null;
                    // Takes out the keys it parses, and the sentinel below, so keys added meanwhile
                    // wait for the next sweep.
                    Dictionary<string, HashSet<string>> contractAddrSetDict = sumUnsubscribeContracts();
                    // With the sentinel, every contract is rebuilt, which also drops broken
                    // workers everywhere; otherwise only the contracts with marks are rebuilt.
                    if (unsubscribeDict.TryRemove(UNSUBSCRIBE_ALL_CONTRACTS, out _))
                    {
                        contractArr = contractSenderDict.Keys.ToArray();
                    }
                    else
                    {
                        contractArr = contractAddrSetDict.Keys.ToArray();
                    }

                    for (int i = 0; i < contractArr.Length; i++)
                    {
                        string c = contractArr[i];
                        // Subscribing takes the same lock, so no worker is added to a bag while it
                        // is copied and swapped out.
                        lock (contractSenderDict)
                        {
                            if (contractSenderDict.TryGetValue(c, out ConcurrentDictionary<SendWorker, byte> workerBag))
                            {
                                contractAddrSetDict.TryGetValue(c, out HashSet<string> unsubAddrSet);
                                // Copies each surviving worker with its stage into the spare bag;
                                // a worker survives if it is not broken and its address is not
                                // marked for this contract. Example: the bag holds workers from
                                // peer1 and peer2 and the marks are {peer1}, so only peer2 is
                                // copied. A contract with no marks loses only its broken workers.
                                foreach (SendWorker worker in workerBag.Keys)
                                {
                                    if (worker.isSocketBroken)
                                    {
                                        continue;
                                    }
                                    if (unsubAddrSet == null || !unsubAddrSet.Contains(worker.remoteAddr))
                                    {
                                        backupWorkerBag.TryAdd(worker, workerBag[worker]);
                                    }
                                }
                            }
                            // Swaps in the filtered bag when the contract has one. The old bag may
                            // still be read by a dispatch, so the next spare is a new bag.
                            if (contractSenderDict.TryUpdate(c, backupWorkerBag, workerBag))
                            {
                                backupWorkerBag = new ConcurrentDictionary<SendWorker, byte>();
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    //出错，清空求交集后的对象
                    try
                    {
                        // Clearing the spare stops a partly filled bag from carrying one
                        // contract's workers into the next swap.
                        backupWorkerBag.Clear();
                    }
                    catch (Exception) { }
                    errorLogger.log(LogLevel.ERROR, e.ToString());
                }

            }
        }

        private void checkBrokerSenderDict()
        {
            try
            {
                var brokerCodeArr = brokerSenderDict.Keys;
                foreach (string brokerCode in brokerCodeArr)
                {
                    if (brokerSenderDict.TryGetValue(brokerCode, out ConcurrentBag<SendWorker> sendWorkBag))
                    {
                        foreach (var item in sendWorkBag)
                        {
                            if (item.isSocketBroken)
                            {
                                continue;
                            }
                            backupWorkerBag2.Add(item);
                        }
                    }
                    brokerSenderDict.TryUpdate(brokerCode, backupWorkerBag2, sendWorkBag);
                    backupWorkerBag2 = sendWorkBag;
                    while (backupWorkerBag2.IsEmpty == false)
                    {
                        backupWorkerBag2.TryTake(out _);
                    }
                }
            }
            catch (Exception e)
            {
                errorLogger.log(LogLevel.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// Removes every "contract,address" key except the sentinel and groups the addresses by
        /// contract. Example: keys "A,p1", "A,p2" and "B,p1" give A -&gt; {p1, p2} and B -&gt;
        /// {p1}.
        /// </summary>
        private Dictionary<string, HashSet<string>> sumUnsubscribeContracts()
        {
            Dictionary<string, HashSet<string>> dict = new Dictionary<string, HashSet<string>>();
            var items = unsubscribeDict.Keys.ToArray();
            foreach (string item in items)
            {
                if (item == UNSUBSCRIBE_ALL_CONTRACTS)
                {
                    continue;
                }
                string[] tArr = item.Split(new char[] { ',' });
                unsubscribeDict.TryRemove(item, out _);
                HashSet<string> tSet = null;
                if (dict.ContainsKey(tArr[0]))
                {
                    tSet = dict[tArr[0]];
                }
                else
                {
                    tSet = new HashSet<string>();
                    dict.Add(tArr[0], tSet);
                }
                tSet.Add(tArr[1]);
            }
            return dict;
        }

        private void checkNoRequestSocket()
        {
            try
            {
                DateTime now = DateTime.Now;
                //检查所有客户端是否超过10秒未请求
                foreach (var worker in socketSenderDict.Values)
                {
                    if (now.Subtract(worker.maxPendingTimestamp).TotalSeconds > 10 && worker.sendCnt == 0)
                    {
                        worker.socket.Shutdown(SocketShutdown.Both);
                    }
                }
            }
            catch (Exception e)
            {
                errorLogger.log(LogLevel.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// Queues up to three cached payloads in a fixed order: the snapshot with type 0, then
        /// implied, then statistics data, all with needFilter false. A contract with no cache
        /// entries queues nothing.
        /// </summary>
        public static void PushCurrentSnapToClient(SendWorker sendWorker, string contract)
        {
            byte[] data;
            //最新vd行情先推送
            recentMarket.TryGetValue(contract, out data);
            if (data != null)
            {
                sendWorker.addData(data, 0, contract, false);
            }
            recentImpliedMarket.TryGetValue(contract, out data);
            if (data != null)
            {
                sendWorker.addData(data, Bootstrap.QuoteKnockData, contract, false);
            }
            recentStatMarket.TryGetValue(contract, out data);
            if (data != null)
            {
                sendWorker.addData(data, Bootstrap.QuoteCommodityStatus, contract, false);
            }
        }
        #endregion
        #endregion
    }
}
