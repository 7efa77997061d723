/*
 * Keeps the latest 50 trade records for one trade type in a fixed ring and turns them into one
 * batched message. addData overwrites the oldest slot, and getData copies the records out oldest
 * first. getTradeList parses each record and appends its time, trade flag, price and volume after
 * the header from NetInfo. All ring access is locked on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AuthCommon;
using CommonClassLib;

namespace EvdeRex
{

    /// <summary>
    /// 因100ms的行情太多，直接发给客户端压力太大
    /// 先保留50笔的数据，一次性批量发送给客户端
    /// </summary>
    class TradeEntryHolder
    {
        /// <summary>
        /// Always holds exactly count slots; null slots mark positions not written since
        /// construction or the last clear.
        /// </summary>
        List<byte[]> holdList;
        int idx;
        int count = 50;
        byte tradeType;

        public TradeEntryHolder(byte tradeType)
        {
            this.tradeType = tradeType;
            holdList = new List<byte[]>(count);

            for (int idx = 0; idx < count; idx++)
            {
                holdList.Add(null);
            }
        }

        public void clearPreviousDayData()
        {
            lock (this)
            {
                holdList.Clear();
                for (int idx = 0; idx < count; idx++)
                {
                    holdList.Add(null);
                }

                this.idx = 0;
            }
        }

        public void addData(byte[] data)
        {
            lock (this)
            {
                holdList[idx] = data;

                idx++;

                if (idx == this.count)
                {
                    idx = 0;
                }
            }
        }

        /// <summary>
        /// A null slot at idx means the ring has not wrapped, so slots 0 to idx-1 are returned.
        /// Otherwise the ring is full and is read from idx round to idx-1. Example: after 53 adds,
        /// slots 0–2 hold adds 51–53 and idx is 3, so the result is adds 4–50 followed by 51–53.
        /// </summary>
        public List<byte[]> getData()
        {
            List<byte[]> retList = new List<byte[]>();

            lock (this)
            {
                if (holdList[idx] == null)
                {
                    if (idx <= 0)
                    {
                        return retList;
                    }
                    else
                    {
                        for (int i = 0; i < idx; i++)
                        {
                            retList.Add(holdList[i]);
                        }

                        return retList;
                    }
                }

                if (idx == 0)
                {
                    for (int i = 0; i < this.count; i++)
                    {
                        retList.Add(holdList[i]);
                    }
                    return retList;
                }

                //如果不为空，按顺序将数组idx到Count-1,0到idx-1依次拷贝
                for (int i = idx; i < this.count; i++)
                {
                    retList.Add(holdList[i]);
                }

                for (int i = 0; i < idx; i++)
                {
                    retList.Add(holdList[i]);
                }
            }

            return retList;
        }

        public byte[] getTradeList(NetInfo netInfo)
        {
            List<byte[]> retList = getData();

            MarketInfoX mrkInfoX = new MarketInfoX();

            StringBuilder sb = new StringBuilder(netInfo.MyToString());

            for (int idx = 0; idx < retList.Count; idx++)
            {
                //M4&CC1:TZ1603,3590,7931
                String qsd = System.Text.Encoding.ASCII.GetString(retList[idx]);

                int preIdxOfChar = qsd.IndexOf('&') + 1;
                // Takes the text after the first '&' and drops its last character before parsing.
                String marketQsd = qsd.Substring(preIdxOfChar, qsd.Length - preIdxOfChar - 1);

                mrkInfoX.MyReadString(marketQsd);
                sb.Append(mrkInfoX.time).Append(',').Append(mrkInfoX.tradeFlag).Append(',').Append(mrkInfoX.currPrice).Append(',').Append(mrkInfoX.currNumber).Append(';');
            }

            // Drops the trailing ';' left after the last record.
            return CommonFunction.ObjectStringToBytes(sb.ToString(0, sb.Length - 1));
        }
    }
}
