/*
 * Periodically sends the latest market snapshot of every contract held in
 * DispatcherImpl.recentMarket to each connected stock client. start queues pushTask on the thread
 * pool. That loop wakes once a second and does a full pass only when timeIntervalSec has passed
 * since dtStamp. stop clears the flag the loop checks. runCount acts as a generation number, so a
 * loop started earlier ends once start is called again.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using AuthCommon;
using CommonClassLib;

namespace EvdeRex
{
    class StockPricePusher
    {
        //检查间隔 秒
        private int timeIntervalSec = 300;
        //记录此次检查时间
        private DateTime dtStamp = DateTime.Now;

        private bool isStartFlag;
        private int runCount;
        private ZDLogger errLogger;
        private ConcurrentDictionary<System.Net.Sockets.Socket, SendWorker> socketSenderDict;

        public StockPricePusher(ZDLogger errLogger, ConcurrentDictionary<System.Net.Sockets.Socket, SendWorker> socketSenderDict)
        {
            this.errLogger = errLogger;
            this.socketSenderDict = socketSenderDict;

            try
            {
                CfgManager cfg = CfgManager.getInstance();

                // If the setting is missing or not an integer, the error is logged and the
                // 300-second default stays.
                this.timeIntervalSec = int.Parse(cfg.StockPushIntervalSec);
            }
            catch (Exception ex)
            {
                errLogger.log((int)LogType.ERROR, ex.ToString());
            }
        }

        public void start()
        {
            this.isStartFlag = true;

            // The incremented count is handed to the new loop as its generation; any older loop
            // then sees a different runCount and exits.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.pushTask), ++runCount);
        }

        public void stop()
        {
            this.isStartFlag = false;
        }

        public void pushTask(object stateInfo)
        {
            while (isStartFlag && (int)stateInfo == runCount)
            {
                try
                {
                    Thread.Sleep(1000);

                    if (DateTime.Now.Subtract(dtStamp).TotalSeconds < timeIntervalSec)
                        continue;

                    string[] contracts = DispatcherImpl.recentMarket.Keys.ToArray();

                    foreach (SendWorker sw in socketSenderDict.Values.ToArray())
                    {
                        if (sw.isStockClient && !sw.isSocketBroken)
                        {
                            foreach (string c in contracts)
                            {
                                if (!isStartFlag || (int)stateInfo != runCount)
                                    return;

                                DispatcherImpl.PushCurrentSnapToClient(sw, c);

                                Thread.Sleep(30);
                            }
                        }
                    }

                    // Set only after a pass completes. So the first pass comes one interval after
                    // construction, and a pass cut short by an exception is retried a second
                    // later.
                    dtStamp = DateTime.Now;
                }
                catch (Exception ex)
                {
                    errLogger.log((int)LogType.ERROR, ex.ToString());
                }
            }
        }
    }
}
