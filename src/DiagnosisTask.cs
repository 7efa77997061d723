/*
 * Writes a periodic trace to Diagnosis.log listing, for each contract, the remote addresses of the
 * senders registered to it. start always sets the running flag, but queues the background loop
 * only when IsSaveDestinationIPTrace is "Yes". The loop waits 1800 seconds, dumps the caller-owned
 * dictionary as it stands at that moment, and repeats until stop clears the flag. The file also
 * declares a holder for bid and ask broker byte arrays.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using AuthCommon;
using System.Text;
using CommonClassLib;

namespace EvdeRex
{
    class DiagnosisTask
    {
        private ZDLogger diagLogger;
        private int intervalInSecond = 1800;
        private bool isStartFlag;
        /// <summary>
        /// Shared with the caller and read live; the inner dictionary acts as a set of senders, and
        /// its byte values are ignored.
        /// </summary>
        private ConcurrentDictionary<String, ConcurrentDictionary<SendWorker,byte>> contractSenderDict;
        public DiagnosisTask(ConcurrentDictionary<String, ConcurrentDictionary<SendWorker,byte>> contractSenderDict)
        {
            this.diagLogger = new SynWriteLogger("Diagnosis.log");
            this.diagLogger.setLogLevel(4);
            this.contractSenderDict = contractSenderDict;
        }

        public void start()
        {
            this.isStartFlag = true;
            CfgManager cfgInst = CfgManager.getInstance();
            if ("Yes".Equals(cfgInst.IsSaveDestinationIPTrace))
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(checkTask));
            }
        }

        public void stop()
        {
            this.isStartFlag = false;
        }

        public void checkTask(Object stateInfo)
        {
            while (this.isStartFlag)
            {
                try
                {
                    // Sleeping in one-second steps lets stop take effect within about a second
                    // instead of after the full 30-minute interval.
                    for (int i = 0; i < this.intervalInSecond; i++)
                    {
                        Thread.Sleep(1000);
                        if (!this.isStartFlag)
                        {
                            return;
                        }
                    }
                    doCheck();
                }
                catch (Exception ex)
                {
                    // An error is logged and the loop continues with the next interval.
                    this.diagLogger.log(LogLevel.ERROR, ex.ToString());
                }
            }
        }

        private void doCheck()
        {
            StringBuilder sb = new StringBuilder();
            foreach (String contract in this.contractSenderDict.Keys)
            {
                sb.Clear();
                sb.Append(contract).Append(": ");
                ConcurrentDictionary<SendWorker,byte> senders = this.contractSenderDict[contract];
                // Contracts with no senders are skipped rather than logged.
                if (senders.Count == 0)
                {
                    continue;
                }
                foreach (SendWorker sender in senders.Keys)
                {
                    sb.Append(sender.remoteAddr).Append(';');
                }
                this.diagLogger.log(LogLevel.INFO, sb.ToString());
            }
        }
    }
    public class HkexBrokerQueue
    {
        public byte[] bidBroker;
        public byte[] askBroker;
    }
}
