/*
 * Works out each group's trading day and broadcasts it shortly before that group's session opens.
 * setup reads product summary rows from the future database and fills GlobalContractInfo with open
 * times and cross-day counts; open times are shifted on Mondays for listed keys. It then registers
 * one timed event per distinct open time. When an event fires, timerEventHandler picks the entries
 * with that open time, computes their trading day and groups them by day. It sends each group
 * through the dispatcher in chunks built by TradeDate.ToStringList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AuthCommon;
using CommonClassLib;
using History.Lib;

namespace EvdeRex
{
    public class TradeDate
    {
        //开盘时间
        public TimeSpan OpenTime { get; set; }
        //跨天数
        public int CrossDay { get; set; }
        //交易日
        public DateTime TradeDay { get; set; }
        //合约字符串，多个以','分隔
        public string ContractStr { get; set; }

        /// <summary>
        /// Splits ContractStr into messages prefixed with the trading day as yyyy-MM-dd and a
        /// colon. Each cut is made at the first comma at or after 200 characters from the chunk
        /// start, and that comma is dropped, so no name is split. Example: with 450 characters and
        /// a comma at index 205, chunk one is indexes 0–204; the next starts at 206 with 244 left,
        /// and the search resumes from 406.
        /// </summary>
        public List<string> ToStringList()
        {
            List<string> list = new List<string>();

            int len = this.ContractStr.Length;

            int maxLen = 200;
            int startIdx = 0;
            int endIdx = maxLen;

            while (true)
            {
                // A remainder shorter than 200 is sent whole; an empty ContractStr still yields
                // one message holding only the date prefix.
                if (len < maxLen)
                {
                    list.Add(this.TradeDay.ToString("yyyy-MM-dd") + ":" + this.ContractStr.Substring(startIdx));
                    break;
                }
                else
                {
                    // With no comma after the cut point, the rest goes out as one chunk even
                    // though it may exceed 200 characters.
                    int commaIdx = this.ContractStr.IndexOf(',', endIdx);
                    if (commaIdx < 0)
                    {
                        list.Add(this.TradeDay.ToString("yyyy-MM-dd") + ":" + this.ContractStr.Substring(startIdx));
                        break;
                    }

                    string onlyConract = this.ContractStr.Substring(startIdx, commaIdx - startIdx);

                    list.Add(this.TradeDay.ToString("yyyy-MM-dd") + ":" + onlyConract);

                    startIdx = commaIdx + 1;
                    endIdx = startIdx + maxLen;
                    len = this.ContractStr.Length - startIdx;
                }

            }

            return list;
        }
    }

    public class TradeDateGenerator
    {
        private ZDLogger errLogger;

        /// <summary>
        /// Maps each registered event ID to the unadjusted open time it stands for; events fire
        /// earlier than this, but the handler matches entries against this value.
        /// </summary>
        Dictionary<int, TimeSpan> eidOpentime = new Dictionary<int, TimeSpan>();
        private EventTriggerV2 eventTrigger;
        private Dispatcher dispatcher;
        private string FutureShareDBStr;
        private string StockShareDBStr;
        //全局的合约信息，用于查询
        private List<TradeDate> GlobalContractInfo = new List<TradeDate>();
  
        public TradeDateGenerator(string FutureShareDBStr, ZDLogger errLogger)
        {
           this.eventTrigger = new EventTriggerV2();
           this.errLogger = errLogger;
           this.FutureShareDBStr = FutureShareDBStr;
        }

        /// <summary>
        /// dayOfWeek picks the event ID range and whether Monday offsets apply;
        /// mondaySpecailProducts is a ';'-separated list of key:minutes pairs. Any exception is
        /// logged and ends setup, leaving later rows and events unregistered.
        /// </summary>
        public void setup(Dispatcher dispatcher, DayOfWeek dayOfWeek, string mondaySpecailProducts)
        {
            this.dispatcher = dispatcher;

            try
            {
                List<TimeSpan> timeSpanList = new List<TimeSpan>();

                Console.WriteLine("从数据库读取交易时间段...begin...");
                //读取数据库的合约信息
                List<string> dbProductStrings = new List<string>();

                DBProfileSupport pfSupport = new DBProfileSupport(this.FutureShareDBStr, "");
                ProfileService.Instance.Start(pfSupport, false);
                dbProductStrings = ProfileService.Instance.GetTCommoditySummerStrings(false);
                ProfileService.Instance.Stop();

                //将数据初始化
                Console.WriteLine("初始化全局合约信息...");

                Dictionary<string, TimeSpan> modifyTimeSpan = new Dictionary<string, TimeSpan>();

                if (!string.IsNullOrWhiteSpace(mondaySpecailProducts))
                {
                    string[] pots = mondaySpecailProducts.Split(';');
                    foreach (string pot in pots)
                    {
                        // For duplicate keys the first pair wins; a pair without ':' or with a
                        // non-integer minute count throws and aborts setup.
                        string[] pns = pot.Split(':');

                        if (!modifyTimeSpan.Keys.Contains(pns[0]))
                        {
                            int minuteOffset = int.Parse(pns[1]);
                            modifyTimeSpan.Add(pns[0], new TimeSpan(0, minuteOffset, 0));

                        }

                    }
                }


                foreach (string item in dbProductStrings)
                {
                   
                    // Row fields used: 0 is the key stored as ContractStr, 3 must be "a", 5 is the
                    // open time as four digits HHmm (so "2100" is 21:00), and 8 is the cross-day
                    // count.
                    string[] items = item.Split(',');

                    if (items[3] != "a")
                    {
                        continue;
                    }

                    if (items[0] == "HKEX" || items[0] == "KRX" || items[0] == "SGXQ")
                    {
                        continue;
                    }

                    TradeDate td = new TradeDate();
                    td.ContractStr = items[0];

                    int hour = int.Parse(items[5].Substring(0, 2));
                    int minute = int.Parse(items[5].Substring(2, 2));
                    TimeSpan ts = new TimeSpan(hour, minute, 0);

                    td.OpenTime = ts;
                    if(modifyTimeSpan.Keys.Contains(td.ContractStr))
                    {
                        // The offset applies only when setup is told the day is Monday; a listed
                        // key with 30 minutes and a 09:00 open is scheduled for 09:30.
                        if(dayOfWeek==DayOfWeek.Monday)
                            td.OpenTime = td.OpenTime.Add(modifyTimeSpan[td.ContractStr]);
                    }
                    td.CrossDay = int.Parse(items[8]);

                    this.GlobalContractInfo.Add(td);

                    // Distinct open times, in first-seen order, become the events; several entries
                    // can share one event.
                    if (!timeSpanList.Contains(td.OpenTime))
                    {
                        timeSpanList.Add(td.OpenTime);
                    }

                }

                //注册定时事件
                Console.WriteLine("初始化EventDetail...");

                int startEid = 0;
                int tradeDateOffset = int.Parse((CfgManager.getInstance()).TradeDateOffsetMinute);

                // DayOfWeek counts Sunday as 0, so Sunday and Monday use IDs from 0 and Tuesday
                // through Saturday use IDs from 100; the handler relies on this split.
                if (dayOfWeek > DayOfWeek.Monday)
                    startEid = 100;

                for (int idx = startEid; idx < startEid + timeSpanList.Count; idx++)
                {
                    EventDetail ed = new EventDetail();
                    ed.eventID = idx;
                    TimeSpan offsetTS = new TimeSpan(0, tradeDateOffset, 0);
                    // Each event fires TradeDateOffsetMinute before its open time: a 21:00 open
                    // with an offset of 5 fires at 20:55.
                    ed.timeSpan = timeSpanList[idx - startEid].Add(-offsetTS);

                    this.eidOpentime.Add(idx, timeSpanList[idx - startEid]);

                    ed.eventHandler = new OnEventFire(timerEventHandler);
                    this.eventTrigger.registerEvent(ed);
                }

                Console.WriteLine("定时任务开始...");

                Console.WriteLine("开始等待定时任务触发完成......");
         
            }
            catch (Exception ex)
            {
                errLogger.log((int)LogType.ERROR, ex.ToString());
            }

        }

        /// <summary>
        /// Registers the exit event and then readies the trigger, so calling it after setup puts
        /// every timed event in place before ready.
        /// </summary>
        public void setExitEvent(EventDetail ed)
        {
            this.eventTrigger.registerExitEvent(ed);
            this.eventTrigger.ready();
        }

        /// <summary>
        /// Returns at once on Sunday, and on Monday for IDs from 100 up, which come from a setup
        /// run on Tuesday through Saturday. IDs not in eidOpentime are logged at info level.
        /// </summary>
        private void timerEventHandler(int eventID)
        {
            try
            {
                if (this.eidOpentime.Keys.Contains(eventID))
                {
                    if (DateTime.Today.DayOfWeek == DayOfWeek.Sunday)
                        return;

                    if (DateTime.Today.DayOfWeek < DayOfWeek.Tuesday && eventID >= 100)
                        return;

                    Console.WriteLine("{0} 事件 eventID: {1},开始执行...", DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss]"), eventID);

                    List<TradeDate> tOtradeDate = new List<TradeDate>();

                    // Entries are matched on the open time stored for the event, which already
                    // includes any Monday offset.
                    var tschstrs = this.GlobalContractInfo.Where(item => item.OpenTime == this.eidOpentime[eventID]).ToList();

                    foreach (var chstr in tschstrs)
                    {
                        var date = DateTime.Today.Date;
                        // The trading day is today plus the cross-day count; a positive count
                        // landing on Saturday moves to Monday, so a Friday entry with CrossDay 1
                        // gets the following Monday.
                        DateTime nightDay = date.AddDays(chstr.CrossDay);

                        if (nightDay.DayOfWeek == DayOfWeek.Saturday && chstr.CrossDay > 0)
                        {
                            nightDay = nightDay.AddDays(2);
                        }

                        if (nightDay.DayOfWeek == DayOfWeek.Friday && chstr.CrossDay > 0)
                        {
                            nightDay.AddDays(3);
                        }

                        // The computed day is written back onto the shared GlobalContractInfo
                        // entry itself.
                        chstr.TradeDay = nightDay;

                        // Entries with the same trading day are merged into one TradeDate whose
                        // ContractStr joins their keys with commas.
                        if (tOtradeDate.Exists(item => item.TradeDay == chstr.TradeDay))
                        {
                            string appendStr = "," + chstr.ContractStr;
                            tOtradeDate.Find(item => item.TradeDay == chstr.TradeDay).ContractStr += appendStr;
                        }
                        else
                        {
                            tOtradeDate.Add(new TradeDate()
                            {
                                TradeDay = chstr.TradeDay,
                                ContractStr = chstr.ContractStr,

                            });
                        }

                    }


                    foreach (TradeDate td in tOtradeDate)
                    {
                        var tssl = td.ToStringList();

                        foreach (string ts in tssl)
                        {
                            //将ts打包发给MarketDispatcher广播给订阅客户端
                            string tssStr = "M2@@@@@@&" + ts;
                            // Each chunk is prefixed with the M2 header, turned to bytes and
                            // pushed through the dispatcher; without a dispatcher it is appended
                            // to result.txt instead. A failure on one chunk is logged and the rest
                            // are still sent.
                            byte[] data = CommonFunction.ObjectStringToBytes2(tssStr);

                            try
                            {
                                if (this.dispatcher == null)
                                {
                                    System.IO.File.AppendAllText("result.txt", DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss]") + " " + eventID + " " + tssStr + "\n");
                                }
                                else
                                {
                                    this.dispatcher.pushData(data, 0);
                                }
                            }
                            catch (Exception ex)
                            {
                                errLogger.log((int)LogType.ERROR, ex.ToString());
                            }

                        }
                    }
                        
                    

                }
                else
                {
                    this.errLogger.log(LogLevel.INFO, "not found key of eventID:" + eventID);
                }
            }
            catch (Exception ex)
            {
                errLogger.log((int)LogType.ERROR, ex.ToString());
            }
        }

        /// <summary>
        /// Builds one line per main contract: the exchange, a comma, the product plus contract
        /// code, and a trailing ';', sorted as strings. Field 0 of each main-contract row is looked
        /// up in the product-to-exchange map built from the product profiles, so a product with no
        /// profile throws KeyNotFoundException.
        /// </summary>
        private List<string> getAllMainContract()
        {
            List<string> ml = new List<string>();

            string futureDBStr = this.FutureShareDBStr;
            string stockDBStr = this.StockShareDBStr;

            DBProfileSupport dbpss = new DBProfileSupport(futureDBStr, stockDBStr);
            ProfileService.Instance.Start(dbpss, true);
            List<string> mainContracts = ProfileService.Instance.GetTMainContractStrings("");

            Dictionary<string, ProductData> productData = new Dictionary<string, ProductData>();
            dbpss.InitProductProfile(productData);

            Dictionary<string, string> product2exchange = new Dictionary<string, string>();
            foreach (KeyValuePair<string, ProductData> kv in productData)
            {
                if (!product2exchange.Keys.Contains(kv.Key))
                    product2exchange.Add(kv.Key, kv.Value.ExchangeID);
            }

            foreach (string mc in mainContracts)
            {
                string[] items = mc.Split(',');

                string exchange = product2exchange[items[0]];
                string contract = items[0] + items[1];

                ml.Add(exchange + "," + contract + ";");

            }

            return ml.OrderBy(item => item).ToList();
        }

        /// <summary>
        /// Same lookup as getAllMainContract, but groups codes by exchange: each line is the
        /// exchange, a comma, then that exchange's codes, each followed by ';'.
        /// </summary>
        private List<string> getAllMainContract2()
        {
            Dictionary<string, string> emcs = new Dictionary<string, string>();

            List<string> retList = new List<string>();

            string futureDBStr = this.FutureShareDBStr;
            string stockDBStr = this.StockShareDBStr;

            DBProfileSupport dbpss = new DBProfileSupport(futureDBStr, stockDBStr);
            ProfileService.Instance.Start(dbpss, true);
            List<string> mainContracts = ProfileService.Instance.GetTMainContractStrings("");

            Dictionary<string, ProductData> productData = new Dictionary<string, ProductData>();
            dbpss.InitProductProfile(productData);

            Dictionary<string, string> product2exchange = new Dictionary<string, string>();
            foreach (KeyValuePair<string, ProductData> kv in productData)
            {
                if (!product2exchange.Keys.Contains(kv.Key))
                    product2exchange.Add(kv.Key, kv.Value.ExchangeID);
            }

            foreach (string mc in mainContracts)
            {
                string[] items = mc.Split(',');

                string exchange = product2exchange[items[0]];
                string contract = items[0] + items[1];

                if (emcs.Keys.Contains(exchange))
                    emcs[exchange] += contract + ";";
                else
                    emcs.Add(exchange, contract + ";");
            }

            foreach (KeyValuePair<string, string> kp in emcs)
            {
                retList.Add(kp.Key + "," + kp.Value);
            }

            return retList;

        }

    }
}
