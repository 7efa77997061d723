/*
 * Loads contract lists and settlement prices from SQL Server into static fields that other code
 * reads. getAllContract chooses a path from the configured flag. In "STOCK" mode it splits the
 * connection setting into several connection strings and reads prices and contract codes from each
 * one. In any other mode it reads one database: a client contract text blob, prices, and futures
 * contracts grouped by exchange and by product. Both paths split prices into groups of at most
 * 10000 and encode each group as a GetSettlePrice message in settlePrxData. Other methods read
 * last prices and clear or fill the active-option table.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

using CommonClassLib;
using System.Data;

namespace EvdeRex
{
    class ContractManager
    {
        /// <summary>
        /// UTF-8 bytes of the joined client contract rows plus one trailing '}' terminator;
        /// replaced together with the two counts below under contractLock.
        /// </summary>
        public static byte[] clientContracts = new byte[0];
        /// <summary>
        /// Character count of the joined contract text, not counting the '}' terminator.
        /// </summary>
        public static int charCountContracts = 0;
        /// <summary>
        /// Byte count without the one-byte '}' terminator; it exceeds charCountContracts when the
        /// text holds multibyte characters.
        /// </summary>
        public static int byteCountContracts = 0;

        /// <summary>
        /// Replaced by a new list on each load rather than updated in place.
        /// </summary>
        public static List<String> allContracts = new List<string>();
        /// <summary>
        /// Cleared and refilled on each load; each entry is one encoded message carrying up to
        /// SETTLE_PRICE_GROUP_LENGTH prices.
        /// </summary>
        public static List<Byte[]> settlePrxData = new List<Byte[]>();

        /// <summary>
        /// In this class it guards only the three clientContracts fields.
        /// </summary>
        public static object contractLock = new Object();

        /// <summary>
        /// Built once, on the first STOCK-mode call; connection strings containing "Stock" get the
        /// stock queries and all others get the futures queries.
        /// </summary>
        public static List<String> stockDBConnList = null;

        /// <summary>
        /// Futures-only lookups rebuilt by doGetContract; they stay null until the first non-STOCK
        /// load.
        /// </summary>
        public static Dictionary<String, List<String>> prxCheckExchg2Contracts = null;
        public static Dictionary<String, List<String>> prxCheckProudct2Contracts = null;

        const int SETTLE_PRICE_GROUP_LENGTH = 10000;//结算价 每个包数量
        /// <summary>
        /// Read from configuration once, when the type is initialized.
        /// </summary>
        public static string getContractFlag = CfgManager.getInstance().SqlGetContracts;
        /// <summary>
        /// In STOCK mode this value holds several connection strings separated by ':'.
        /// </summary>
        public static string DB_CONN_DESC = CfgManager.getInstance().DBShare;

        /// <summary>
        /// Contract code is commodity number plus contract number. Rows with exchange ID 30 are
        /// always kept. For other exchanges, the first four characters of the contract number plus
        /// '31' must compare above today in style 12 (yymmdd). For example, "2406"+"31" = "240631"
        /// is greater than "240615", so that contract is kept.
        /// </summary>
        public static string SQL_GET_ALL_CONTRACT = "select cm.FCommodityNo+cn.FContractNo,cm.FCommodityType,cm.FCommodityNo" +
                               ", te.FExchangeNo,cm.FExchangeNo2 " +
                               "from TCommodity cm, TContract cn ,TExchange te " +
                               "where cm.FCommodityID = cn.FCommodityID and te.FExchangeID=cm.FExchangeID and (cm.FExchangeID<>30 and left(cn.FContractNo,4)+'31'>CONVERT(varchar(100), GETDATE(), 12) or cm.FExchangeID=30)";

        /// <summary>
        /// Same columns as SQL_GET_ALL_CONTRACT, but option commodities (type 'O') are dropped and
        /// the whole contract number, not its first four characters, is compared.
        /// </summary>
        public static string SQL_GET_CONTRACT_WITHOUT_OPT = "select cm.FCommodityNo+cn.FContractNo,cm.FCommodityType,cm.FCommodityNo, te.FExchangeNo,cm.FExchangeNo2  " +
                                "from TCommodity cm, TContract cn,TExchange te " +
                                "where cm.FCommodityType<>'O' and cm.FCommodityID = cn.FCommodityID and te.FExchangeID=cm.FExchangeID and (cm.FExchangeID<>30 and cn.FContractNo+'31'>CONVERT(varchar(100), GETDATE(), 12) or cm.FExchangeID=30)";
        /// <summary>
        /// The same query result feeds both the price list (columns 0 and 12) and the
        /// comma/semicolon text blob.
        /// </summary>
        const String SQL_CLIENT_CONTRACT = "SELECT code, FExchangeNo, FContractNo, ContractFName, FCommodityNo, CommodityFName, FCommodityType,CommodityFCurrencyNo, CurrencyFName, FProductDot, FUpperTick,  FName, FPrice, FTradeMonth, FDotNum, FLowerTick, FDotNum_Carry, FUpperTick_Carry, FFirstNoticeDay, FFreezenPercent, FFreezenMoney, FFeeMoney, FFeePercent FROM dbo.S_ZD_GetAllUseContract";
        const String SQL_STRATEGY_CONTRACT = "SELECT code, FExchangeNo, FContractNo, ContractFName, FCommodityNo, CommodityFName, FCommodityType,CommodityFCurrencyNo, CurrencyFName, FProductDot, FUpperTick,  FName, FPrice, FTradeMonth, FDotNum, FLowerTick, FDotNum_Carry, FUpperTick_Carry, FFirstNoticeDay, FFreezenPercent, FFreezenMoney, FFeeMoney, FFeePercent FROM dbo.S_ZD_GetAllUseStartegy";
        /// <summary>
        /// Prices from stock databases are keyed by commodity number alone.
        /// </summary>
        const String SQL_STOCK_PRICE = "SELECT FCommodityNo, FPrice FROM dbo.S_ZD_GetAllUseContract";
        /// <summary>
        /// Prices from futures databases are keyed by the full code, with options left out.
        /// </summary>
        const String SQL_FUTURE_PRICE = "SELECT code, FPrice FROM dbo.S_ZD_GetAllUseContract where FCommodityType<>'O'";
        /// <summary>
        /// Returns only commodities whose exchange is enabled.
        /// </summary>
        const String SQL_GET_STOCK_CONTRACT = "SELECT [FCommodityNo] FROM [TCommodity] JOIN TExchange on TCommodity.FExchangeID=TExchange.FExchangeID and TExchange.FEnabled='Y'";

        /// <summary>
        /// Returns only commodities whose FRemark starts with ",0:1,".
        /// </summary>
        const String GET_DB_LAST_PRX = "SELECT px.FExchangeNo, px.FCommodityNo+px.FContractNo, px.FLastPrice " +
                                        "FROM foreigntrade.dbo.TLastPrice px join tcommodity co on px.fcommodityno=co.fcommodityno " +
                                        "where co.FRemark like ',0:1,%'";

        //活跃合约
        const String DELETE_ALL_ACTIVE_OPTION = "DELETE FROM dbo.TActiveOption";
        /// <summary>
        /// insertOneActive appends the caller's VALUES text directly after this prefix.
        /// </summary>
        const String INSERT_ONE_ACTIVE_OPTION = "INSERT INTO dbo.TActiveOption(exchangeNo, commodityNo, contractNo, tradeVol, insertDate) VALUES ";

        /// <summary>
        /// Entry point. The "STOCK" test ignores case. In both branches, prices are loaded before
        /// contracts. In non-STOCK mode an empty connection setting returns an empty list and
        /// leaves all static state untouched.
        /// </summary>
        public static List<String> getAllContract()
        {
            if ("STOCK".Equals(ContractManager.getContractFlag, StringComparison.CurrentCultureIgnoreCase))
            {
                if (ContractManager.stockDBConnList == null)
                {
                    ContractManager.stockDBConnList = new List<string>();
                    // For example, "connA:connB" gives two connection strings, so no single
                    // connection string may contain ':'.
                    string[] connStrs = ContractManager.DB_CONN_DESC.Split(new char[] { ':' });
                    ContractManager.stockDBConnList.AddRange(connStrs);
                }
                doGetAllSettlePrice();
                return doGetAllContract();
            }
            if (string.IsNullOrEmpty(ContractManager.DB_CONN_DESC))
            {
                return new List<string>();
            }
            doGetClientContract2();
            return doGetContract();
        }

        /// <summary>
        /// Picks the query from the flag, returns every contract code, and fills the exchange and
        /// product maps with futures ('F') contracts only.
        /// </summary>
        private static List<string> doGetContract()
        {
            List<string> result = new List<string>();
            String sql = null;
            // Ordinal, case-sensitive match, unlike the case-insensitive "STOCK" test.
            if ("NO_OPT" == (ContractManager.getContractFlag))
            {
                sql = ContractManager.SQL_GET_CONTRACT_WITHOUT_OPT;
            }
            else
            {
                sql = ContractManager.SQL_GET_ALL_CONTRACT;
            }

            // The new empty maps are stored at once and filled in place as rows arrive.
            prxCheckExchg2Contracts = new Dictionary<string, List<string>>();
            prxCheckProudct2Contracts = new Dictionary<string, List<string>>();
            using (SqlConnection conn = new SqlConnection(ContractManager.DB_CONN_DESC))
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                // 0 removes the ADO.NET time limit, so this query may run as long as it needs.
                cmd.CommandTimeout = 0;
                conn.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string contracno = reader.GetString(0);
                        result.Add(contracno);
                        // Every row goes into result, but only non-null type "F" rows go into the
                        // two maps.
                        if (!reader.IsDBNull(1) && reader.GetString(1) == "F")
                        {

                            // FExchangeNo2 wins when it is non-null and non-empty; otherwise the
                            // row's FExchangeNo is used.
                            String exchange_no = (reader.IsDBNull(4) || (String.IsNullOrEmpty(reader.GetString(4)))) ? reader.GetString(3) : reader.GetString(4);

                            List<String> contracts_for_ech;
                            // The first contract seen for an exchange creates its list; later ones
                            // append to it.
                            if (prxCheckExchg2Contracts.TryGetValue(exchange_no, out contracts_for_ech))
                            {
                                contracts_for_ech.Add(contracno);
                            }
                            else
                            {
                                contracts_for_ech = new List<string>();
                                prxCheckExchg2Contracts.Add(exchange_no, contracts_for_ech);
                                contracts_for_ech.Add(contracno);
                            }

                            List<string> contracts_for_product;
                            string product = reader.GetString(2);
                            if (prxCheckProudct2Contracts.TryGetValue(product, out contracts_for_product))
                            {
                                contracts_for_product.Add(contracno);
                            }
                            else
                            {
                                contracts_for_product = new List<string>();
                                prxCheckProudct2Contracts.Add(product, contracts_for_product);
                                contracts_for_product.Add(contracno);
                            }
                        }
                    }
                }
            }
            // Published only after the reader finishes, so allContracts never holds a partial
            // list.
            ContractManager.allContracts = result;
            return result;
        }

        /// <summary>
        /// Runs one view query and builds two outputs from it: the client contract blob (all
        /// columns) and settlement prices (code and FPrice).
        /// </summary>
        private static void doGetClientContract2()
        {
            ContractManager.settlePrxData.Clear();
            List<CommodityPrice> commodityPriceList = new List<CommodityPrice>();
            List<string> rows = new List<string>();
            using (SqlConnection conn = new SqlConnection(ContractManager.DB_CONN_DESC))
            {
                SqlCommand cmd = new SqlCommand(SQL_CLIENT_CONTRACT, conn);
                conn.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        CommodityPrice commodityPrice = new ContractManager.CommodityPrice();
                        commodityPrice.contract = reader.GetString(0);
                        // A null FPrice is sent as 0.
                        commodityPrice.Price = reader.IsDBNull(12) ? 0M : reader.GetDecimal(12);
                        commodityPriceList.Add(commodityPrice);
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        // string.Join turns DBNull into an empty string; commas inside a value are
                        // not escaped, so a field containing ',' would shift the columns.
                        rows.Add(string.Join(",", row));
                    }
                }
            }
            // Rows are separated by ';', fields by ','.
            string list = string.Join(";", rows);
            lock (ContractManager.contractLock)
            {
                // The one-byte '}' marks the end of the blob, which is why byteCountContracts
                // subtracts 1.
                ContractManager.clientContracts = Encoding.UTF8.GetBytes(list + "}");
                ContractManager.byteCountContracts = ContractManager.clientContracts.Length - 1;
                ContractManager.charCountContracts = list.Length;
            }
            List<List<CommodityPrice>> groupList = ConvertToGroupList(commodityPriceList);
            foreach (List<CommodityPrice> groupItem in groupList)
            {
                byte[] bytes = ConvertToSendPriceFormat(groupItem);
                ContractManager.settlePrxData.Add(bytes);
            }
        }

        /// <summary>
        /// 转换结算价为协议格式
        /// </summary>
        /// <param name="groupItem"></param>
        /// <returns></returns>
        private static byte[] ConvertToSendPriceFormat(List<CommodityPrice> groupItem)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (CommodityPrice commodityPrice in groupItem)
            {
                stringBuilder.Append(commodityPrice.contract).Append('@');
                stringBuilder.Append(commodityPrice.Price.ToString("0.#########")).Append('^');
            }
            NetInfo oneSettleData = new NetInfo();
            oneSettleData.code = CommandCode.GetSettlePrice;
            // Safe on length only because ConvertToGroupList never produces an empty group.
            stringBuilder.Remove(stringBuilder.Length - 1, 1);
            oneSettleData.infoT = stringBuilder.ToString();
            return CommonFunction.ObjectStringToBytes2(oneSettleData.MyToString());
        }

        /// <summary>
        /// Reads prices from every configured database in list order and concatenates them into one
        /// list before grouping. Unlike the contract queries, it uses the default command timeout.
        /// </summary>
        private static void doGetAllSettlePrice()
        {
            ContractManager.settlePrxData.Clear();
            List<CommodityPrice> commodityPriceList = new List<CommodityPrice>();
            for (int i = 0; i < ContractManager.stockDBConnList.Count; i++)
            {
                String connStr = ContractManager.stockDBConnList[i];
                String query = null;
                // The "Stock" match is case-sensitive.
                if (connStr.IndexOf("Stock") == -1)
                {
                    query = SQL_FUTURE_PRICE;
                }
                else
                {
                    query = SQL_STOCK_PRICE;
                }
                using (SqlConnection conn = new SqlConnection(ContractManager.stockDBConnList[i]))
                {
                    SqlCommand cmd = new SqlCommand(query, conn);
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            CommodityPrice commodityPrice = new ContractManager.CommodityPrice();
                            commodityPrice.contract = reader.GetString(0);
                            commodityPrice.Price = reader.IsDBNull(1) ? 0M : reader.GetDecimal(1);
                            commodityPriceList.Add(commodityPrice);
                        }
                    }
                }
            }
            List<List<CommodityPrice>> groupList = ConvertToGroupList(commodityPriceList);
            foreach (List<CommodityPrice> groupItem in groupList)
            {
                byte[] bytes = ConvertToSendPriceFormat(groupItem);
                ContractManager.settlePrxData.Add(bytes);
            }
        }

        /// <summary>
        /// 转换所有结算价为发送格式
        /// </summary>
        /// <param name="commodityPriceList"></param>
        /// <returns></returns>
        private static List<List<CommodityPrice>> ConvertToGroupList(List<CommodityPrice> commodityPriceList)
        {
            List<List<CommodityPrice>> groupList = new List<List<CommodityPrice>>();
            int groupCount = (int)Math.Ceiling(commodityPriceList.Count / (double)SETTLE_PRICE_GROUP_LENGTH);
            for (int i = 0; i < groupCount; i++)
            {
                List<CommodityPrice> group = new List<CommodityPrice>();
                // Stops at the end of the list so the last group may be shorter.
                for (int j = i * SETTLE_PRICE_GROUP_LENGTH; (j < commodityPriceList.Count && j < (i + 1) * SETTLE_PRICE_GROUP_LENGTH); j++)
                {
                    group.Add(commodityPriceList[j]);
                }
                groupList.Add(group);
            }
            return groupList;
        }

        /// <summary>
        /// One code/price pair, keyed by contract code or, for stock databases, by commodity
        /// number.
        /// </summary>
        public class CommodityPrice
        {
            public String contract { get; set; }
            public decimal Price { get; set; }
        }

        /// <summary>
        /// Concatenates contract codes from every configured database; codes repeated across
        /// databases are kept. Unlike doGetContract, it does not rebuild the exchange or product
        /// maps.
        /// </summary>
        private static List<string> doGetAllContract()
        {
            List<string> result = new List<string>();

            // Get All contract list
            for (int i = 0; i < ContractManager.stockDBConnList.Count; i++)
            {
                String connStr = ContractManager.stockDBConnList[i];
                String query = null;
                if (connStr.IndexOf("Stock") == -1)
                {
                    query = ContractManager.SQL_GET_CONTRACT_WITHOUT_OPT;
                }
                else
                {
                    query = ContractManager.SQL_GET_STOCK_CONTRACT;
                }
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    SqlCommand cmd = new SqlCommand(query, conn);
                    cmd.CommandTimeout = 0;
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(reader.GetString(0));
                        }
                    }
                }
            }
            ContractManager.allContracts = result;
            return result;
        }

        /// <summary>
        /// Each entry is {exchange number, contract code, price text}. A null price becomes "0";
        /// other prices use the same format as the settlement messages.
        /// </summary>
        public static List<string[]> getLastPrxFromDB()
        {
            List<string[]> result = new List<string[]>();
            using (SqlConnection conn = new SqlConnection(ContractManager.DB_CONN_DESC))
            {
                SqlCommand cmd = new SqlCommand(ContractManager.GET_DB_LAST_PRX, conn);
                conn.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string[] lastPrx = new string[3];

                        lastPrx[0] = reader.GetString(0);
                        lastPrx[1] = reader.GetString(1);
                        lastPrx[2] = reader.IsDBNull(2) ? "0" : reader.GetDecimal(2).ToString("0.#########");
                        result.Add(lastPrx);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Removes every row of TActiveOption.
        /// </summary>
        public static void deleteActiveOption()
        {
            using (SqlConnection conn = new SqlConnection(ContractManager.DB_CONN_DESC))
            {
                SqlCommand cmd = new SqlCommand(ContractManager.DELETE_ALL_ACTIVE_OPTION, conn);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// values must be complete VALUES tuple text, e.g. "('a','b','c',1,'x')", because it is
        /// appended verbatim to the INSERT prefix; each call opens its own connection.
        /// </summary>
        public static void insertOneActive(string values)
        {
            using (SqlConnection conn = new SqlConnection(ContractManager.DB_CONN_DESC))
            {
                SqlCommand cmd = new SqlCommand(ContractManager.INSERT_ONE_ACTIVE_OPTION + values, conn);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
