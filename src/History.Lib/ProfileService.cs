using System.Collections.Generic;
using System.Data.SqlClient;

namespace History.Lib
{
    /// <summary>
    /// The connection strings of the futures database and the stock database.
    /// </summary>
    public class DBProfileSupport
    {
        public string FutureDBStr;
        public string StockDBStr;

        public DBProfileSupport(string futureDb, string stockDb)
        {
            this.FutureDBStr = futureDb;
            this.StockDBStr = stockDb;
        }

        /// <summary>
        /// Adds each product of the futures database with the code of its exchange.
        /// </summary>
        public void InitProductProfile(Dictionary<string, ProductData> productData)
        {
            foreach (object[] row in ProfileService.Query(this.FutureDBStr, "SELECT cm.FCommodityNo, te.FExchangeNo FROM TCommodity cm JOIN TExchange te ON te.FExchangeID = cm.FExchangeID", null))
            {
                productData[row[0].ToString()] = new ProductData { ExchangeID = row[1].ToString() };
            }
        }
    }

    public class ProductData
    {
        public string ExchangeID;
    }

    public class ProfileService
    {
        public static ProfileService Instance = new ProfileService();

        // One string per product, fields joined by ',': [0] product code, [3] "a" for a product
        // whose trade date is sent, [5] opening time HHmm, [8] days the session crosses.
        const string SQL_COMMODITY_SUMMARY = "SELECT cm.FCommodityNo, cm.FCommodityType, te.FExchangeNo, cm.FTradeDateFlag, cm.FExchangeNo2, " +
            "cm.FOpenTime, cm.FCommodityID, te.FEnabled, cm.FCrossDay FROM TCommodity cm JOIN TExchange te ON te.FExchangeID = cm.FExchangeID";

        private DBProfileSupport support;
        private bool withStock;

        /// <summary>
        /// Uses the futures database, and the stock database too when withStock is set, until Stop
        /// (after which a query throws).
        /// </summary>
        public void Start(DBProfileSupport support, bool withStock)
        {
            this.support = support;
            this.withStock = withStock;
        }

        public void Stop()
        {
            this.support = null;
        }

        public List<string> GetTCommoditySummerStrings(bool withStock)
        {
            List<string> list = new List<string>();
            foreach (string db in Databases(withStock))
            {
                foreach (object[] row in Query(db, SQL_COMMODITY_SUMMARY, null))
                {
                    list.Add(string.Join(",", row));
                }
            }
            return list;
        }

        /// <summary>
        /// "product,contract" for each main contract, of the given product or of all when it is empty.
        /// </summary>
        public List<string> GetTMainContractStrings(string product)
        {
            List<string> list = new List<string>();
            foreach (string db in Databases(false))
            {
                foreach (object[] row in Query(db, "SELECT FCommodityNo, FContractNo FROM TMainContract WHERE @product = '' OR FCommodityNo = @product", product))
                {
                    list.Add(string.Join(",", row));
                }
            }
            return list;
        }

        private List<string> Databases(bool stock)
        {
            List<string> dbs = new List<string>();
            dbs.Add(this.support.FutureDBStr);
            if (stock && this.withStock)
            {
                dbs.Add(this.support.StockDBStr);
            }
            return dbs;
        }

        internal static List<object[]> Query(string connStr, string sql, string product)
        {
            List<object[]> rows = new List<object[]>();
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                if (product != null)
                {
                    cmd.Parameters.AddWithValue("@product", product);
                }
                conn.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }
    }
}
