/*
 * Serves market-data clients over sockets. Each accepted socket is registered in clientsDict, and
 * each message holding '@' is parsed into a NetInfo. The message is then routed by its code to a
 * key exchange, a login with a rights lookup, a contract list, settle prices, a trade list or a
 * subscription change. Subscriptions go through dispatcher and the per-socket send worker,
 * filtered by the SessionStateObj created on a client's first non-heartbeat message. Long '+'
 * requests are subscribed in batches on pool threads, and reqMarketLock keeps those batches apart
 * from live requests. A loop started by CheckClientStatus closes clients that have been silent in
 * both directions for over 65 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AuthCommon;
using CommonClassLib;
using RequestMessages;


namespace EvdeRex
{
    class MarketWaiter : ClientWaiter
    {
        /// <summary>
        /// Set from outside and must be in place before messages arrive, since handleClientMsg uses
        /// it unguarded; only onSocketClosed checks it for null.
        /// </summary>
        public Dispatcher dispatcher;
        public ZDLogger errorLogger;
        public ZDLogger clientInLogger;

        /// <summary>
        /// Held by a MARKET01 request while it changes subscriptions, and around each batch in
        /// delaySubscribe2, so direct and batched subscription changes, across all clients, never
        /// run at the same time.
        /// </summary>
        Object reqMarketLock = new Object();

        /// <summary>
        /// A MARKET01 reply carrying error code 1, built once in the constructor.
        /// </summary>
        byte[] priceNoRightMsg;
        /// <summary>
        /// Static, so all instances share one framed heartbeat reply; each constructor rebuilds it.
        /// </summary>
        static byte[] heartBeatResponse;

        /// <summary>
        /// Set from outside; during login it is asked for a client's rights when doRightCheck is
        /// on.
        /// </summary>
        public PriceRightChecker priceRightChecker;

        /// <summary>
        /// On when DoRightCheck is "Yes" or "XXX". When off, subscription requests are taken as
        /// sent, though wildcards are still expanded.
        /// </summary>
        bool doRightCheck = false;
        /// <summary>
        /// True when SqlGetContracts is "STOCK". "+" and "+T" requests with systemCode "S" are
        /// served only by such an instance, and "D" requests only by the others.
        /// </summary>
        bool isStockInstance = false;
        /// <summary>
        /// Holds each live socket with its last receive time. handleClientMsg ignores sockets not
        /// in it, and the status loop scans it for idle clients.
        /// </summary>
        ConcurrentDictionary<RecvStateObject, RecvStateObjectWrap> clientsDict = new ConcurrentDictionary<RecvStateObject, RecvStateObjectWrap >();

        /// <summary>
        /// Non-null while a status loop runs; CheckClientStatus starts a loop only when it is null.
        /// </summary>
        System.Threading.CancellationTokenSource cancellationToken = null;
        System.Threading.Tasks.Task checkClientStatusTask = null;

        /// <summary>
        /// Command code that turns off right checks for the session that sends it.
        /// </summary>
        private const string CMD_S_CHECK = "xo78";

        /// <summary>
        /// Matches a dot followed by two capital letters at the end of a code, such as ".AB".
        /// </summary>
        Regex contractTypeRgx = new Regex("\\.[A-Z]{2}$");

        /// <summary>
        /// Reads the config once. "Yes" and "XXX" for DoRightCheck both turn right checks on. Only
        /// "XXX" also marks each new session as needing checks in handleClientMsg; with "Yes", a
        /// session becomes checked only after it sends REQ_PUBLIC_KEY.
        /// </summary>
        public MarketWaiter(string hostIP, string hostPort, ZDLogger errorLogger, ZDLogger clientInLogger) :
            base(hostIP, hostPort, clientInLogger, errorLogger, 10000, 1024)
        {
            this.errorLogger = errorLogger;
            this.clientInLogger = clientInLogger;

            NetInfo pMsg = new NetInfo();
            pMsg.code = CommandCode.MARKET01;
            pMsg.errorCode = "1";
            pMsg.errorMsg = "No price right";
            priceNoRightMsg = CommonFunction.ObjectStringToBytes2(pMsg.MyToString());

            var cfg = CfgManager.getInstance();

            if ("Yes".Equals(cfg.DoRightCheck, StringComparison.CurrentCultureIgnoreCase))
            {
                doRightCheck = true;
            }
            else if ("XXX".Equals(cfg.DoRightCheck, StringComparison.CurrentCultureIgnoreCase))
            {
                // censor by test needs.
                doRightCheck = true;
            }

            if ("STOCK".Equals(cfg.SqlGetContracts, StringComparison.CurrentCultureIgnoreCase))
            {
                isStockInstance = true;
            }

            heartBeatResponse = MessagePackage.GetHeartBeatResponse();
        }

        /// <summary>
        /// Switches the socket to non-blocking mode and gives it its own parser. It then registers
        /// the socket with the connect time as its last receive time, so the status loop's idle
        /// clock starts at connect.
        /// </summary>
        public override void onSocketCreated(RecvStateObject orso)
        {
            base.onSocketCreated(orso);

            orso.workSocket.Blocking = false;
            orso.parser = new NetInfoParserV2();

            RecvStateObjectWrap sobj = new RecvStateObjectWrap();
            sobj.lastReceiveTime = DateTime.Now;
            sobj.RecvStateObject = orso;

            clientsDict.TryAdd(orso, sobj);
        }

        /// <summary>
        /// Blocks its thread for 120 seconds, then shuts down and closes the socket of the
        /// RecvStateObject passed as stateInfo, printing any exception to the console. The object
        /// parameter lets it run as a WaitCallback.
        /// </summary>
        public void testSocket(object stateInfo)
        {
            RecvStateObject state = (RecvStateObject)stateInfo;
            Thread.Sleep(1000 * 120);
            try
            {
                state.workSocket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
            }

            try
            {
                state.workSocket.Close();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Logs the disconnect and lets the base class clean up. It then drops the socket from the
        /// dispatcher and from clientsDict, so the status loop no longer sees it.
        /// </summary>
        public override void onSocketClosed(RecvStateObject orso)
        {

            errorLogger.log(CommonClassLib.LogLevel.INFO, orso.remoteIPPort + DateTime.Now.ToString("[yyyyMMdd-HH:mm:ss] ") + "disconnected!");
            base.onSocketClosed(orso);

            if (dispatcher != null)
            {
                dispatcher.removeClient(orso.workSocket);
            }
            RecvStateObjectWrap sobj;
            clientsDict.TryRemove(orso, out sobj);
        }

        /// <summary>
        /// Handles one message on the receive path; any exception is logged and the message is
        /// dropped. A message without '@', or from a socket missing from clientsDict, is ignored
        /// before parsing. The receive time is refreshed for the status loop, and heartbeats are
        /// answered without creating a session. Any other first message creates the SessionStateObj
        /// that the later branches cast without a null check. The big-request shortcut then runs
        /// before the command branches.
        /// </summary>
        public override void handleClientMsg(Socket socket, string msg, RecvStateObject orso)

        {
            try
            {
                if (msg.IndexOf('@') == -1)
                {
                    // not a protocol pacakge
                    return;
                }

                RecvStateObjectWrap sobj;
                if (clientsDict.TryGetValue(orso, out sobj))
                {
                    sobj.lastReceiveTime = DateTime.Now;
                }
                else
                {
                    return;
                }

                var inInfo = new CommonClassLib.NetInfo();

                inInfo.MyReadString(msg);

                if (inInfo.code == CommandCode.HEARTBIT)
                {
                    // The reply is sent asynchronously and failures in the callback are swallowed,
                    // so a failed heartbeat reply stays silent.
                    socket.BeginSend(heartBeatResponse, 0, heartBeatResponse.Length, SocketFlags.None, ar =>
                    {
                        try
                        {
                            socket.EndSend(ar);
                        }
                        catch (Exception)
                        {
                            // ignore
                        }
                        return;
                    }, socket);
                    return;
                }

                // First non-heartbeat message: registers the socket as a market client with the
                // dispatcher and attaches the session. Under "XXX", the session starts out needing
                // right checks.
                if (orso.implProcessState == null)
                {
                    dispatcher.addMarketClient(orso.workSocket, null, sobj);
                    var sessionState = new SessionStateObj();
                    orso.implProcessState = sessionState;
                    //add request right list
                    var cfg = CfgManager.getInstance();
                    if ("XXX".Equals(cfg.DoRightCheck, StringComparison.CurrentCultureIgnoreCase))
                    {
                        sessionState.needCheckRight = true;
                    }
                }

                // Only a long '+' request that needs no right check is subscribed in batches; any other
                // goes through the checks below.
                if (msg.Length > 4096 && msg.StartsWith(CommandCode.MARKET01 + "@") && inInfo.todayCanUse == "+"
                    && !(this.doRightCheck && ((SessionStateObj)orso.implProcessState).needCheckRight))
                {
                    // The raw message is handed over through the send worker, and delaySubscribe2
                    // clears it once read. The handler returns at once while the subscription
                    // happens on a pool thread.
                    var w = dispatcher.getSendWorker(socket);
                    w.bigReqString = msg;
                    
                    ThreadPool.QueueUserWorkItem(new WaitCallback(this.delaySubscribe2), w);

                    return;
                }

                // Starts the key exchange. The session becomes checked, and the RSA modulus and
                // exponent go back in the localSystemCode and systemCode fields. They are sent
                // with syncSend, not the encrypted path, as no AES key exists yet.
                if (inInfo.code == "REQ_PUBLIC_KEY")
                {
                    ((SessionStateObj)orso.implProcessState).needCheckRight = true;
                    inInfo.code = "REPLY_PUBLIC_KEY";
                    inInfo.localSystemCode = rsaUtil.Modulus;
                    inInfo.systemCode = rsaUtil.Exponent;
                    orso.isEncryptedSession = true;
                    byte[] resBytes = CommonFunction.ObjectStringToBytes2(inInfo.MyToString());
                    AuthCommon.NetworkLogic.syncSend(orso.workSocket, resBytes, 0, resBytes.Length);

                }
                else if (inInfo.code == "SEND_KEY")
                {
                    try
                    {
                        inInfo.code = "REPLY_SEND_KEY";
                        // The client's AES key material arrives in the same two fields. If AESUtil
                        // construction throws, the reply still goes out, with errorCode "NG".
                        orso.safeGurad.aesUtil = new AESUtil(inInfo.localSystemCode, inInfo.systemCode, 256);
                        inInfo.errorCode = ErrorCode.SUCCESS;
                    }
                    catch (Exception e)
                    {
                        inInfo.errorCode = "NG";
                        errorLogger.log(LogLevel.ERROR, e.ToString());
                    }

                    NetworkLogic.sendDataByEncrtyped(orso, inInfo.MyToString());

                }
                else if (inInfo.code == CommandCode.LOGIN || inInfo.code == "LOGINHK1")
                {
                    // The login body sits in infoT and only its userId is kept. A session that
                    // does not need checks gets no reply at all.
                    var soreq = new LoginInfo();
                    soreq.MyReadString(inInfo.infoT);

                    var sobj2 = ((SessionStateObj)orso.implProcessState);
                    sobj2.clientID = soreq.userId;

                    if (sobj2.needCheckRight)
                    {
                        inInfo.errorCode = ErrorCode.SUCCESS;

                        if (this.doRightCheck)
                        {
                            var rightReq = new PrxRightCheckMsg();
                            // ClientIP is the part of remoteIPPort before the first ':'. A value
                            // without ':' makes Substring throw, and the login ends in the outer
                            // catch with no reply.
                            int pos = orso.remoteIPPort.IndexOf(':');
                            rightReq.ClientIP = orso.remoteIPPort.Substring(0, pos);
                            rightReq.ClientId = sobj2.clientID;
                            rightReq.ClientType = inInfo.todayCanUse;
                            // Reset before the request so a signal left from an earlier login
                            // cannot end the wait at once. WaitOne then blocks this receive thread
                            // for up to 5000 ms. On a signalled wait, the retRightMsg held by the
                            // session becomes both the reply body and the rights token.
                            sobj2.allDone.Reset();
                            this.priceRightChecker.requestForbiddenExchgs(this.priceRightChecker.getRequestID(), rightReq, sobj2);
                            var r = sobj2.allDone.WaitOne(5 * 1000);
                            if (r == true)
                            {
                                inInfo.infoT = sobj2.retRightMsg;
                                sobj2.setRightTocken(sobj2.retRightMsg);
                            }
                            else
                            {
                                // The session stays checked with no rights, so nothing passes the checks.
                                inInfo.infoT = "";

                                errorLogger.log(LogLevel.WARNING, "Login check server cann't reutrn result in time of 1S");
                            }
                        }
                        else
                        {
                            // Without right checks, every session gets this token. setRightTocken
                            // turns it into stock and future-code sets holding only the empty
                            // string, so each non-empty stock exchange and product code passes.
                            // Future exchanges are still judged against the config lists.
                            inInfo.infoT = "stock|;future|;";
                            sobj2.setRightTocken(inInfo.infoT);
                            // skip all right check.
                        }

                        NetworkLogic.sendDataByEncrtyped(orso, inInfo.MyToString());

                        Console.WriteLine(inInfo.MyToString());
                        // Clears the flag set by REQ_PUBLIC_KEY once the encrypted login reply has
                        // been sent.
                        orso.isEncryptedSession = false;
                    }

                }
                else if (inInfo.code == CommandCode.GETTCONTRACT)
                {
                    Console.WriteLine(msg);

                    var w = dispatcher.getSendWorker(socket);

                    // A todayCanUse of "byte", in any case, selects sendContract(true).
                    if ("byte".Equals(inInfo.todayCanUse, StringComparison.OrdinalIgnoreCase))
                    {
                        w.sendContract(true);
                    }
                    else
                    {
                        w.sendContract(false);
                    }
                }
                else if (inInfo.code == CMD_S_CHECK)
                {
                    ((SessionStateObj)orso.implProcessState).needCheckRight = false;
                }
                else if (inInfo.code == CommandCode.GetSettlePrice)
                {
                    // need right check , or push all result
                    if (inInfo.todayCanUse == "STOCK")
                    {
                        //push right now
                        var w = dispatcher.getSendWorker(socket);
                        // Marks the worker as a stock client before pushAllStockPrx pushes each
                        // recent snapshot on a pool thread. The else branch instead queues each
                        // settlePrxData item on the worker directly.
                        w.isStockClient = true;
                        
                        ThreadPool.QueueUserWorkItem(new WaitCallback(this.pushAllStockPrx), w);
                    }
                    else
                    {
                        var w = dispatcher.getSendWorker(socket);
                        foreach (var bitem in ContractManager.settlePrxData)
                        {
                            w.addData(bitem, 0, "", false);
                        }
                    }
                }
                else if (inInfo.code == "GET_TRADE_LIST")
                {
                    TradeEntryHolder cacheEntry;

                    // todayCanUse is the key into tradeCacheDict; an unknown key sends nothing
                    // back.
                    if (DispatcherImpl.tradeCacheDict.TryGetValue(inInfo.todayCanUse, out cacheEntry))
                    {
                        var flist = cacheEntry.getTradeList( inInfo);
                        dispatcher.getSendWorker(socket).addData(flist, 0, "", false);
                    }
                }
                else if (inInfo.code == CommandCode.MARKET01)
                {
                    var sobj2 = ((SessionStateObj)orso.implProcessState);
                    // The lock spans the whole subscription change, so it cannot interleave with a
                    // batch from delaySubscribe2.
                    lock (reqMarketLock)
                    {
                        byte messageFlag;
                        // The flag comes from errorCode. 1, 5 and 10 are kept, and anything else
                        // becomes 10, including a failed parse that leaves 0. For example, "7"
                        // becomes 10 here, whereas delaySubscribe2 would keep 7.
                        byte.TryParse(inInfo.errorCode, out messageFlag);
                        switch (messageFlag)
                        {
                            case 1:
                            case 5:
                            case 10:
                                break;
                            default:
                                messageFlag = 10;
                                break;
                        }
                        if (inInfo.todayCanUse == "++")
                        {
                            // Subscribing to all contracts needs Form1.CanSubAll. With checks on,
                            // it is refused silently for a checked session.
                            if (Form1.CanSubAll == false)
                            {
                                errorLogger.log(LogLevel.ERROR, "++ is closed");
                                return;
                            }

                            if (this.doRightCheck)
                            {
                                if (sobj2.needCheckRight)
                                {
                                    return;
                                }
                            }

                            // Marks the worker as taking all contracts before subscribing it to
                            // ContractManager.allContracts.
                            dispatcher.getSendWorker(socket).isReqAllContracts = true;
                            dispatcher.subscribeContract(socket, ContractManager.allContracts, messageFlag);
                        }
                        else if (inInfo.todayCanUse == "--")
                        {
                            // Removes all contracts, with no rights check.
                            dispatcher.unsubscribeContract(socket, ContractManager.allContracts);
                        }
                        else if (inInfo.todayCanUse == "+") // plus
                        {

                            // An empty list ends the request. The systemCode tests then reject "S"
                            // on a non-stock instance and "D" on a stock one; any other systemCode
                            // passes and is handled as futures.
                            if (inInfo.infoT.Length == 0)
                            {
                                return;
                            }

                            //if online trade
                            bool isStockIn = false;
                            if (inInfo.systemCode == "S")
                            {
                                if (isStockInstance == false)
                                {
                                    return;
                                }
                                isStockIn = true;
                            }
                            else if (inInfo.systemCode == "D")
                            {
                                if (isStockInstance == true)
                                {
                                    return;
                                }
                                isStockIn = false;
                            }


                            List<string> destContracts = new List<string>();

                            var currentReqs = inInfo.infoT.Split(';');

                            foreach (var creqItem in currentReqs)
                            {
                                // Each ';'-separated entry is "exchange,code". An entry without a
                                // comma makes items[1] throw, so the whole request ends in the
                                // outer catch with nothing subscribed.
                                var items = creqItem.Split(',');
                                // "*" takes all contracts of the exchange in items[0], a code
                                // ending in '*' takes all contracts of that product prefix, and
                                // anything else is one contract. With checks on for a checked
                                // session, stock entries are instead filtered by checkStock on the
                                // exchange and never expanded. Futures are filtered by
                                // checkFutExchange or checkFuture.
                                if (doRightCheck)
                                {
                                    if (sobj2.needCheckRight)
                                    {
                                        if (isStockIn)
                                        {
                                            if (sobj2.checkStock(items[0]))
                                            {
                                                destContracts.Add(items[1]);
                                            }
                                        }
                                        else
                                        {
                                            if (items[1] == "*")
                                            {
                                                if (sobj2.checkFutExchange(items[0]))
                                                {
                                                    // The out argument replaces destContracts with the
                                                    // exchange's list, dropping codes gathered from
                                                    // earlier entries. The break skips all later
                                                    // entries, so an exchange wildcard governs the whole
                                                    // request even when its lookup fails.
                                                    if (ContractManager.prxCheckExchg2Contracts.TryGetValue(items[0], out destContracts) == false)
                                                    {
                                                        errorLogger.log(LogLevel.WARNING, sobj2.clientID + " subscribe by exchange, no targets:" + creqItem);
                                                    }
                                                    break;
                                                }
                                            }
                                            else if (items[1].EndsWith("*"))
                                            {
                                                // Strips the trailing '*', so "ab*" checks and
                                                // expands product "ab".
                                                var productCD = items[1].Substring(0, items[1].Length - 1);

                                                if (sobj2.checkFuture(productCD))
                                                {
                                                    if (ContractManager.prxCheckProudct2Contracts.TryGetValue(productCD, out var innerTargets))
                                                    {
                                                        destContracts.AddRange(innerTargets);
                                                    }
                                                    else
                                                    {
                                                        errorLogger.log(LogLevel.WARNING, sobj2.clientID + " subscribe by product, no targets:" + creqItem);
                                                    }
                                                    
                                                }
                                            }
                                            else
                                            {
                                                // A single futures contract is allowed or refused by
                                                // the product code that getProductCD derives from
                                                // it.
                                                var productCD = getProductCD(items[1]);
                                                if (sobj2.checkFuture(productCD))
                                                {
                                                    destContracts.Add(items[1]);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Session not marked for checks: the same wildcard
                                        // handling, with no filtering.
                                        if (items[1] == "*")
                                        {
                                            if (ContractManager.prxCheckExchg2Contracts.TryGetValue(items[0], out destContracts) == false)
                                            {
                                                errorLogger.log(LogLevel.WARNING, sobj2.clientID + " subscribe by exchange, no targets:" + creqItem);
                                            }
                                            break;
                                        }
                                        else if (items[1].EndsWith("*"))
                                        {
                                            var productCD = items[1].Substring(0, items[1].Length - 1);
                                            if (ContractManager.prxCheckProudct2Contracts.TryGetValue(productCD, out var innerTargets))
                                            {
                                                destContracts.AddRange(innerTargets);
                                            }
                                            else
                                            {
                                                errorLogger.log(LogLevel.WARNING, sobj2.clientID + " subscribe by product, no targets:" + creqItem);
                                            }
                                        }
                                        else
                                        {
                                            destContracts.Add(items[1]);
                                        }
                                    }
                                }
                                else
                                {
                                    // Checks off for the instance: the same handling as for an
                                    // unchecked session.
                                    if (items[1] == "*")
                                    {
                                        if (ContractManager.prxCheckExchg2Contracts.TryGetValue(items[0], out destContracts) == false)
                                        {
                                            errorLogger.log(LogLevel.WARNING, sobj2.clientID + " subscribe by exchange, no targets:" + creqItem);
                                        }
                                        break;
                                    }
                                    else if (items[1].EndsWith("*"))
                                    {
                                        var productCD = items[1].Substring(0, items[1].Length - 1);
                                        if (ContractManager.prxCheckProudct2Contracts.TryGetValue(productCD, out var innerTargets))
                                        {
                                            destContracts.AddRange(innerTargets);
                                        }
                                        else
                                        {
                                            errorLogger.log(LogLevel.WARNING, sobj2.clientID + " subscribe by product, no targets:" + creqItem);
                                        }
                                    }
                                    else
                                    {
                                        destContracts.Add(items[1]);
                                    }
                                }
                            }

                            {
                                var clientWorker = dispatcher.getSendWorker(socket);
                                // An empty, "S" or "D" systemCode sets no interval. Any other
                                // value is parsed as a number, and a non-numeric one makes
                                // Int32.Parse throw, so nothing is subscribed.
                                if (String.IsNullOrEmpty(inInfo.systemCode) || inInfo.systemCode == "S" || inInfo.systemCode == "D")
                                {
                                    clientWorker.dataInterval = 0;
                                }
                                else
                                {
                                    //convert second to millisecond
                                    int v = Int32.Parse(inInfo.systemCode);
                                    clientWorker.dataInterval = v * 10000;
                                }
                                // Clearing the dictionary and then seeding each target with 0
                                // restarts the worker's per-contract times for the new set. It
                                // also drops the times kept for contracts from earlier requests.
                                clientWorker.sendTimesatmpDict.Clear();

                                foreach (var item in destContracts)
                                {
                                    clientWorker.sendTimesatmpDict.TryAdd(item, 0);
                                }

                                dispatcher.subscribeContract(socket, destContracts, messageFlag);
                            }
                        }
                        else if (inInfo.todayCanUse == "-") // minus
                        {

                            if (inInfo.infoT.Length == 0)
                            {
                                return;
                            }

                            List<string> destContracts = new List<string>();
                            var currentReqs = inInfo.infoT.Split(';');

                            for (int i = 0; i < currentReqs.Length; i++)
                            {
                                // Only the code after the first comma of each entry is used; an
                                // entry without a comma throws into the outer catch.
                                destContracts.Add(currentReqs[i].Split(',')[1]);
                            }

                            dispatcher.unsubscribeContract(socket, destContracts);


                        }
                        else if (inInfo.todayCanUse == "+T") // plus
                        {
                            // A HashSet drops repeated codes. Unlike "+", no wildcards are
                            // expanded, and an empty infoT still splits into one entry, which
                            // throws on items[1].
                            var destContracts = new HashSet<string>();

                            //if online trade
                            bool isStockIn = false;
                            if (inInfo.systemCode == "S")
                            {
                                if (isStockInstance == false)
                                {
                                    return;
                                }
                                isStockIn = true;
                            }
                            else if (inInfo.systemCode == "D")
                            {
                                if (isStockInstance == true)
                                {
                                    return;
                                }
                                isStockIn = false;
                            }

                            var currentReqs = inInfo.infoT.Split(';');

                            foreach (var creqItem in currentReqs)
                            {
                                var items = creqItem.Split(',');
                                if (doRightCheck)
                                {
                                    if (sobj2.needCheckRight)
                                    {
                                        if (isStockIn)
                                        {
                                            if (sobj2.checkStock(items[0]))
                                            {
                                                destContracts.Add(items[1]);
                                            }
                                        }
                                        else
                                        {
                                            {
                                                // Checked futures entries are filtered by product
                                                // code only, stock entries by exchange.
                                                var productCD = getProductCD(items[1]);
                                                if (sobj2.checkFuture(productCD))
                                                {
                                                    destContracts.Add(items[1]);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        destContracts.Add(items[1]);
                                    }
                                }
                                else
                                {
                                    destContracts.Add(items[1]);
                                }
                            }

                            // Recent market data for the targets is sent before they are
                            // subscribed.
                            dispatcher.sendRecentMarket(socket, destContracts);

                            {
                                var clientWorker = dispatcher.getSendWorker(socket);
                                if (String.IsNullOrEmpty(inInfo.systemCode) || inInfo.systemCode == "S" || inInfo.systemCode == "D")
                                {
                                    clientWorker.dataInterval = 0;
                                }
                                else
                                {
                                    //convert second to millisecond
                                    int v = Int32.Parse(inInfo.systemCode);
                                    clientWorker.dataInterval = v * 10000;
                                }
                                clientWorker.sendTimesatmpDict.Clear();

                                foreach (var item in destContracts)
                                {
                                    clientWorker.sendTimesatmpDict.TryAdd(item, 0);
                                }

                                dispatcher.subscribeContract(socket, destContracts, messageFlag);
                            }
                        }


                    }
                    
                }
                else if (inInfo.code == CommandCode.SETTLEPRICE)
                {
                    // Answers with a market snapshot from the dispatcher.
                    dispatcher.sendMarketSnapshot(socket);
                }
            }
            catch (Exception ex)
            {
                errorLogger.log(LogLevel.ERROR, ex.ToString());
            }

        }

        /// <summary>
        /// Derives a product code from a contract code by the first rule that applies. Under 3
        /// characters gives "", and 3 leading digits give those digits, so "123456" gives "123". A
        /// "3M" ending is cut off. An option code keeps everything through the first "_S", "_C" or
        /// "_P" found past index 0, tried in that order, so "ab_C100" gives "ab_C". Otherwise the
        /// last 4 characters are dropped, so "ab2405" gives "ab"; a 3-character code reaching this
        /// rule makes Substring throw.
        /// </summary>
        public static String getProductCD(string contractCd)
        {
            if (contractCd.Length < 3)
            {
                return "";
            }

            int pd;
            var pd1 = contractCd.Substring(0, 3);
            if (Int32.TryParse(pd1, out pd))
            {
                return pd1;
            }
            else if (contractCd.EndsWith("3M"))
            {
                //"CFFEX.IF1 3M"
                return contractCd.Substring(0, contractCd.Length - 2);
            }
            else
            {
                int optxt;

                //options
                if ((optxt = contractCd.IndexOf("_S")) > 0
                   || (optxt = contractCd.IndexOf("_C")) > 0
                   || (optxt = contractCd.IndexOf("_P")) > 0
                  )
                {
                    return contractCd.Substring(0, optxt + 2);
                }

                return contractCd.Substring(0, contractCd.Length - 4);
            }
        }


        /// <summary>
        /// Starts a background loop once per cancellation source. Every 10 seconds, it closes each
        /// client whose last receive and last send are both more than 65 seconds old, ignoring
        /// per-client errors. A cancel is seen only at the top of the next pass, so the loop may
        /// run up to 10 seconds after it.
        /// </summary>
        public void CheckClientStatus()
        {

            if (cancellationToken == null)
            {
                cancellationToken = new System.Threading.CancellationTokenSource();

                checkClientStatusTask = System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        if (cancellationToken.Token.IsCancellationRequested)
                        {
                            break;
                        }

                        var t = DateTime.Now;

                        foreach (var item in clientsDict)
                        {
                            try
                            {
                                // Both gaps must pass 65 s: a client that last received 70 s ago
                                // but sent 30 s ago stays open.
                                if ((t - item.Value.lastReceiveTime).TotalSeconds > 65)
                                {
                                    if ((t - item.Value.lastSendTime).TotalSeconds > 65)
                                    {
                                        this.closeSocketConnection(item.Value.RecvStateObject);
                                    }
                                }
                            }
                            catch
                            {
                                // ignore
                            }
                        }

                        Thread.Sleep(10 * 1000);
                    }
                });
            }
        }

        /// <summary>
        /// Needs a prior CheckClientStatus, since it dereferences cancellationToken. Clearing the
        /// fields lets a later CheckClientStatus start a new loop.
        /// </summary>
        public void stopCheckClientStatus()
        {
            this.cancellationToken.Cancel();
            this.cancellationToken = null;
            this.checkClientStatusTask = null;
        }

        /// <summary>
        /// Runs on a pool thread for a long '+' request. It takes the raw message from the send
        /// worker and pulls the code after the comma of each entry. It subscribes the codes in
        /// batches of 15, pausing 5 to 49 ms at random after each full batch and holding
        /// reqMarketLock only around each subscribeContract call. No rights are checked here;
        /// handleClientMsg routes only requests needing no right check this way.
        /// </summary>
        public void delaySubscribe2(Object stateInfo)
        {
            try
            {
                var sendWorker = (SendWorker)stateInfo;
                var finalReqStr = sendWorker.bigReqString;
                sendWorker.bigReqString = null;

                // Scanning starts just after the first '&' of the raw message, or at 0 if there is
                // none.
                int pos1 = finalReqStr.IndexOf('&') + 1;
                var inInfo = new CommonClassLib.NetInfo();
                inInfo.MyReadString(finalReqStr);
                
                byte messageFlag;
                byte.TryParse(inInfo.errorCode, out messageFlag);
                // Any flag from 1 to 10 is kept, and 0, which is also what a failed parse leaves,
                // becomes 10.
                if (messageFlag <= 0 || messageFlag > 10)
                {
                    messageFlag = 10;
                }
                List<string> currentReqs = new List<string>();
                // Example: "&X,a1;Y,b2" yields "a1", then "b2", and stops because no ';' is left.
                // If no comma remains past the current position, the method returns before
                // anything is subscribed.
                while (true)
                {
                    var p1 = finalReqStr.IndexOf(',', pos1);
                    if (p1 == -1)
                    {
                        return;
                    }
                    p1 = p1 + 1;
                    var p2 = finalReqStr.IndexOf(';', p1);

                    if (p2 == -1)
                    {
                        currentReqs.Add(finalReqStr.Substring(p1));
                        break;
                    }
                    else
                    {
                        currentReqs.Add(finalReqStr.Substring(p1, p2 - p1));
                        pos1 = p2 + 1;
                    }

                }

                // For 40 codes, stepCount is 2 and lastStepSize is 10: two batches of 15, each
                // followed by a pause, then one batch of 10.
                var rnd = new Random();
                int stepSize = 15;
                int stepCount = currentReqs.Count / stepSize;
                int lastStepSize = currentReqs.Count % stepSize;

                // tempSubs is cleared and refilled for each batch, so the same list object is
                // passed to each subscribeContract call.
                List<string> tempSubs = new List<string>();
                for (int i = 0; i < stepCount; i++)
                {
                    tempSubs.Clear();
                    for (int j = 0; j < stepSize; j++)
                    {
                        tempSubs.Add(currentReqs[i * stepSize + j]);
                    }

                    lock (reqMarketLock)
                    {
                        dispatcher.subscribeContract(sendWorker.socket, tempSubs, messageFlag);
                    }

                    Thread.Sleep(rnd.Next(5, 50));
                }

                if(lastStepSize != 0)
                {
                    tempSubs.Clear();
                    for (int j = 0; j < lastStepSize; j++)
                    {
                        tempSubs.Add(currentReqs[stepCount * stepSize + j]);
                    }
                    lock (reqMarketLock)
                    {
                        dispatcher.subscribeContract(sendWorker.socket, tempSubs, messageFlag);
                    }
                }


            }
            catch (Exception e)
            {
                errorLogger.log(LogLevel.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// Takes an array of the keys of recentMarket at call time, then pushes the current
        /// snapshot of each contract to the worker. An error stops the push and is logged.
        /// </summary>
        public void pushAllStockPrx(Object stateInfo)
        {
            try
            {
                var allContracts = DispatcherImpl.recentMarket.Keys.ToArray();
                var sendWorker = (SendWorker)stateInfo;
                foreach (var contract in allContracts )
                {
                    DispatcherImpl.PushCurrentSnapToClient(sendWorker, contract);
                }
            }
            catch (Exception e)
            {
                errorLogger.log(LogLevel.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// Returns the exchange shared by every "exchange,code" entry, or null when any entry names
        /// another. "A,x;A,y" gives "A", and "A,x;B,y" gives null.
        /// </summary>
        private string checkPrxRequet(string reqString)
        {
            List<string> currentReqs = new List<string>();


            var items = reqString.Split(';');

            string consexg = null;

            if (items.Length >= 1)
            {
                consexg = items[0].Split(',')[0];
            }
            else
            {
                return null;
            }

            for (int i = 1; i < items.Length; i++)
            {
                if (consexg != items[i].Split(',')[0])
                {
                    return null;
                }
            }

            return consexg;
        }
    }
}
