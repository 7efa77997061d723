/*
 * Holds one session's rights. A login stores a token listing forbidden stock exchanges and future
 * product codes, and forbidden future exchanges are added from the config. The check methods then
 * judge each subscribed code against these sets. needCheckRight gates all checks: while false
 * every check passes, and while true a missing set or an empty code fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EvdeRex
{
    public class SessionStateObj
    {
        public bool isRightOk = false;
        public string retRightMsg;
        public string clientID;

        public bool needCheckRight = false;

        HashSet<string> forbiddenStockExchgs;
        HashSet<string> forbiddenFutureCodes;
        HashSet<string> forbiddenFutureExchgs;

        /// <summary>
        /// Reset before a rights request; the login handler waits on it for up to 5 seconds.
        /// </summary>
        public ManualResetEvent allDone = new ManualResetEvent(false);

        /// <param name="rightToken">stock|XSHE,XSHG;future|CF,SC;</param>
        public void setRightTocken(string rightToken)
        {

            // A section holding "BAD_USER" skips creating its set, so on a first login the set
            // stays null and a checked session fails every check of that kind.
            // "stock|A,B;future|C;" gives stock exchanges {A,B} and future codes {C}.
            if ( rightToken.IndexOf("stock|BAD_USER") == -1)
            {
                forbiddenStockExchgs = new HashSet<string>();
            }

            if (rightToken.IndexOf("future|BAD_USER") == -1)
            {
                forbiddenFutureCodes = new HashSet<string>();
                forbiddenFutureExchgs = new HashSet<string>();
            }
            

            int fromIndex = 0;
            int pos = 0;

            if (forbiddenStockExchgs != null)
            {
                // The stock part runs from the first '|' to the next ';', so the token must start
                // with the stock section. A missing ';' makes Substring throw.
                fromIndex = rightToken.IndexOf("|") + 1;
                pos = rightToken.IndexOf(";", fromIndex);

                foreach (var exItem in rightToken.Substring(fromIndex, pos - fromIndex).Split(','))
                {
                    if (forbiddenStockExchgs.Contains(exItem) == false)
                    {
                        forbiddenStockExchgs.Add(exItem);
                    }
                }
            }

            if (forbiddenFutureCodes != null)
            {
                fromIndex = rightToken.IndexOf("future|") + 7;
                pos = rightToken.IndexOf(";", fromIndex);

                foreach (var exItem in rightToken.Substring(fromIndex, pos - fromIndex).Split(','))
                {
                    if (forbiddenFutureCodes.Contains(exItem) == false)
                    {
                        forbiddenFutureCodes.Add(exItem);
                    }
                }
            }

            //add future forbidden exchange
            if (forbiddenFutureExchgs != null)
            {
                // Each exchange in FutrueForbiddenExchg is forbidden. Each "code:exchange" entry
                // of FutrueFeeCheckExchg forbids its exchange when the code is a forbidden
                // product. An error is printed and leaves the sets as filled so far.
                var mgr = CfgManager.getInstance();
                try
                {
                    foreach (var item in mgr.FutrueForbiddenExchg.Split(';'))
                    {
                        forbiddenFutureExchgs.Add(item);
                    }

                    foreach (var item in mgr.FutrueFeeCheckExchg.Split(';'))
                    {
                        var kv = item.Split(':');
                        if (forbiddenFutureCodes.Contains(kv[0]) == true)
                        {
                            forbiddenFutureExchgs.Add(kv[1]);
                        }
                    }
                }
                catch(Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
        }

        /// <summary>
        /// All three checks follow one pattern: pass when checks are off, and fail for an empty
        /// code or a set never created. Otherwise they pass unless the code is in the set.
        /// </summary>
        public bool checkStock(string exchangeID)
        {
            if (needCheckRight == false)
            {
                return true;
            }

            if (String.IsNullOrEmpty(exchangeID) || forbiddenStockExchgs == null)
            {
                return false;
            }

            if (forbiddenStockExchgs.Contains(exchangeID))
            {
                return false;
            }

            return true;
        }

        public bool checkFuture(string productCd)
        {
            if (needCheckRight == false)
            {
                return true;
            }

            if (String.IsNullOrEmpty(productCd) || forbiddenFutureCodes == null)
            {
                return false;
            }

            if (forbiddenFutureCodes.Contains(productCd))
            {
                return false;
            }

            return true;
        }

        public bool checkFutExchange(string exchgCode)
        {
            if (needCheckRight == false)
            {
                return true;
            }

            if (String.IsNullOrEmpty(exchgCode) || forbiddenFutureExchgs == null)
            {
                return false;
            }

            if (forbiddenFutureExchgs.Contains(exchgCode))
            {
                return false;
            }

            return true;
        }

    }
}
