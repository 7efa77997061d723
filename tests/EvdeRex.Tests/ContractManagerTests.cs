/*
 * Checks how the server loads contracts, settle prices, last prices and active options from the
 * database, and how clients subscribe to market data against that contract list. Each test starts
 * a TestServer or applies a TestConfig with key/value overrides. It then drives the server through
 * TestClient sockets or UDP datagrams to port 9800 and asserts on the framed replies or on the
 * server's log. Static state such as ContractManager.allContracts, DispatcherImpl.recentMarket and
 * Form1.CanSubAll is shared across tests, so it is cleared or set back where a test depends on it.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using AuthCommon;
using CommonClassLib;
using Xunit;

namespace EvdeRex.Tests
{
    /// <summary>
    /// The contract data, read from the SQL Server stand-in (stubs/sqlserver, seeded from its .sql files).
    /// </summary>
    public class ContractManagerTests
    {
        /// <summary>
        /// M is the command for the subscription requests below. Head is the prefix each pushed
        /// market frame is expected to carry: the command, empty fields, and the '&amp;' that opens
        /// the body.
        /// </summary>
        const string M = CommandCode.MARKET01;
        const string Head = "MARKET01@@@@@@&";
        /// <summary>
        /// A database name is appended to this prefix to form a connection string; the stock test
        /// joins two such strings with ':' in DBShare.
        /// </summary>
        const string Db = "Server=127.0.0.1,14330;user id=sa;password=standin;initial catalog=";
        /// <summary>
        /// Settle prices of the four futures contracts, each as code@price^, in the order
        /// GetSettlePrice is expected to list them ahead of the remaining entries.
        /// </summary>
        const string Settle = "CL3012@71.25^CL3101@70.5^ES3012@5012.75^HSI3012@19850^";

        [Fact]
        public void InitLoadsTheCurrentContractsAndNoOptLeavesOptionsOut()
        {
            // recentMarket is static and may hold entries from earlier tests, so it is emptied
            // first; the key comparison below then sees only what this start loaded.
            DispatcherImpl.recentMarket.Clear();
            using (new TestServer())
            {
                // With default settings the option HSO3012C20000 is left out of the list; the ALL
                // setting below brings it in, between HSI3012 and CA3M.
                Assert.Equal(new[] { "CL3012", "CL3101", "ES3012", "HSI3012", "CA3M" }, ContractManager.allContracts);
                // Each loaded contract gets a recentMarket entry at start-up; sorting both sides
                // makes the comparison ignore order.
                Assert.Equal(ContractManager.allContracts.OrderBy(c => c), DispatcherImpl.recentMarket.Keys.OrderBy(c => c));
            }
            // No server runs here; getAllContract is called with only the configuration override
            // in place.
            using (new TestConfig("SQL_GET_CONTRACTS", "ALL"))
            {
                Assert.Equal(new[] { "CL3012", "CL3101", "ES3012", "HSI3012", "HSO3012C20000", "CA3M" }, ContractManager.getAllContract());
            }
        }

        [Fact]
        public void PlusSubscribesByExchangeOrProductAndPlusPlusFollowsCanSubAll()
        {
            using (var server = new TestServer())
            using (var cme = new TestClient())
            using (var nymex = new TestClient())
            using (var hsi = new TestClient())
            using (var unknown = new TestClient())
            using (var all = new TestClient())
            using (var refused = new TestClient())
            {
                // '+' subscribes by exchange and product pattern: CME with '*' for all its
                // products, HKEX with an HSI prefix, and XXX, an exchange that has no contracts.
                cme.Send(M, "10", "+", "", "CME,*");
                nymex.Send(M, "10", "+", "", "NYMEX,*");
                hsi.Send(M, "10", "+", "", "HKEX,HSI*");
                unknown.Send(M, "10", "+", "", "XXX,*");
                // '++' asks for every contract and is honoured only while Form1.CanSubAll is true.
                all.Send(M, "10", "++");
                // The pauses let the server register each subscription before the flag changes and
                // before any datagram arrives.
                Thread.Sleep(300);
                Form1.CanSubAll = false;
                refused.Send(M, "10", "++");
                Thread.Sleep(300);
                // CanSubAll is static, so it is set back before later tests run.
                Form1.CanSubAll = true;
                // Each datagram is exchange@contract@fields and should reach only the clients
                // whose subscription matches it.
                TestServer.SendUdp(9800, "NYMEX@CL3101@1@Y");
                TestServer.SendUdp(9800, "CME@ES3012@2@Y");
                TestServer.SendUdp(9800, "HKEX@HSI3012@3@Y");
                Assert.Equal(Head + "CME@ES3012@2@Y", cme.Receive());
                Assert.Equal(Head + "NYMEX@CL3101@1@Y", nymex.Receive());
                Assert.Equal(Head + "HKEX@HSI3012@3@Y", hsi.Receive());
                // The '++' client follows every contract, so its first frame is the first datagram
                // sent, the NYMEX one.
                Assert.Equal(Head + "NYMEX@CL3101@1@Y", all.Receive());
                // A timed Receive returns null when nothing arrives, which shows that the
                // unmatched and refused clients got no data.
                Assert.Null(unknown.Receive(300));
                Assert.Null(refused.Receive(300));
                Assert.True(server.log.Has("subscribe by exchange, no targets:XXX,*"));
                Assert.True(server.log.Has("++ is closed"));
            }
        }

        [Fact]
        public void GetSettlePriceSendsTheSettlePrices()
        {
            using (new TestServer())
            using (var c = new TestClient())
            {
                // The reply is expected to list the option HSO3012C20000 even though it is absent
                // from allContracts under default settings; the last entry has no trailing '^'.
                c.Send(CommandCode.GetSettlePrice);
                Assert.Equal("GetSettlePrice@@@@@@&" + Settle + "HSO3012C20000@412^CA3M@9120.5", c.Receive());
            }
        }

        [Fact]
        public void GetTContractCountsTheListInBytesOrInCharacters()
        {
            using (new TestServer())
            using (var bytes = new TestClient())
            using (var chars = new TestClient())
            {
                // The first client adds "byte" to its request; the second sends none, and its
                // frame is read raw below so that the len field can be checked.
                bytes.Send(CommandCode.GETTCONTRACT, "", "byte");
                chars.Send(CommandCode.GETTCONTRACT);
                string body = bytes.Receive();
                Assert.StartsWith(CommandCode.GETTCONTRACT + "@", body);
                // The body starts after the first '&'. It holds six ';'-separated rows, one more
                // than the default contract list because the option is included, and each row has
                // 23 comma-separated fields.
                string[] rows = body.Substring(body.IndexOf('&') + 1).Split(';');
                Assert.Equal(6, rows.Length);
                Assert.StartsWith("CL3012,CME,3012,原油3012,CL,原油,F,USD,美元,1000,", rows[0]);
                Assert.All(rows, r => Assert.Equal(23, r.Split(',').Length));

                var raw = new List<byte>();
                byte[] buf = new byte[65536];
                chars.tcp.ReceiveTimeout = 3000;
                // A frame can span several reads, so bytes are gathered until the last one is the
                // closing '}'.
                while (raw.Count == 0 || raw[raw.Count - 1] != '}')
                {
                    int n = chars.tcp.GetStream().Read(buf, 0, buf.Length);
                    Assert.True(n > 0);
                    raw.AddRange(buf.Take(n));
                }
                // Without "byte", len equals body.Length, a count of UTF-16 characters. Because
                // the rows contain non-ASCII product names, this is smaller than the body's UTF-8
                // byte count.
                Assert.Equal("{(len=" + body.Length + ")" + body + "}", Encoding.UTF8.GetString(raw.ToArray()));
            }
        }

        [Fact]
        public void StockModeReadsBothDatabasesAndStockClientsGetEverySnapshot()
        {
            // In STOCK mode DBShare names two databases separated by ':', and the stock codes
            // 00005 and 00700 follow the futures contracts in the list.
            using (var server = new TestServer("SQL_GET_CONTRACTS", "STOCK", "DBShare", Db + "ForeignShare:" + Db + "Stock"))
            using (var c = new TestClient())
            using (var s = new TestClient())
            {
                Assert.Equal(new[] { "CL3012", "CL3101", "ES3012", "HSI3012", "CA3M", "00005", "00700" }, ContractManager.allContracts);
                // the trade-date setup reads its products from the futures database
                var products = (List<TradeDate>)TradeDateTests.Field(TradeDateTests.Field(server.boot, "tradeDateGenerator"), "GlobalContractInfo");
                Assert.Contains(products, p => p.ContractStr == "CL");
                // Neither database may produce a SqlException during start-up.
                Assert.False(server.log.Has("SqlException"));
                c.Send(CommandCode.GetSettlePrice);
                // In stock mode the settle reply carries CA3M and the two stocks but not the
                // option.
                Assert.Equal("GetSettlePrice@@@@@@&" + Settle + "CA3M@9120.5^00700@380.2^00005@65.15", c.Receive());

                // These snapshots are sent before s asks for anything, yet s is expected to
                // receive both afterwards.
                TestServer.SendUdp(9800, "SEHK@00700@1@Z");
                TestServer.SendUdp(9800, "CME@ES3012@2@Z");
                Thread.Sleep(300);
                // A GetSettlePrice request carrying STOCK makes s a stock client. Without any
                // subscription it then gets every snapshot, including the futures one for ES3012.
                s.Send(CommandCode.GetSettlePrice, "", "STOCK");
                var got = new List<string>();
                // Frames are collected until none arrives for 500 ms. Contains is used because the
                // settle reply and the snapshots can arrive in any order.
                for (string f; (f = s.Receive(500)) != null;)
                {
                    got.Add(f);
                }
                Assert.Contains(Head + "SEHK@00700@1@Z", got);
                Assert.Contains(Head + "CME@ES3012@2@Z", got);
            }
        }

        [Fact]
        public void LastPricesAndActiveOptionsGoThroughTheDatabase()
        {
            using (new TestConfig())
            {
                // getLastPrxFromDB returns one row per contract with three fields: exchange,
                // contract and last price.
                Assert.Equal(new[] { "CME,CL3012,71.32", "HKEX,HSI3012,19872" }, ContractManager.getLastPrxFromDB().Select(r => string.Join(",", r)));
                // Deleting first empties the table, whatever earlier runs left in it, so the
                // insert below produces the only row.
                ContractManager.deleteActiveOption();
                Assert.Equal("", ActiveOptions());
                // insertOneActive takes a complete SQL values tuple as text, with the quotes
                // included.
                ContractManager.insertOneActive("('HKEX','HSO','3012C20000',55,'261213')");
                Assert.Equal("HKEX,HSO,3012C20000,55,261213", ActiveOptions());
            }
        }

        /// <summary>
        /// Reads TActiveOption directly from the database named by DB_CONN_DESC. It joins each
        /// row's fields with ',' and the rows with ';', giving an empty string for an empty table.
        /// </summary>
        static string ActiveOptions()
        {
            using (var conn = new SqlConnection(ContractManager.DB_CONN_DESC))
            {
                conn.Open();
                var rows = new List<string>();
                using (SqlDataReader r = new SqlCommand("SELECT * FROM TActiveOption", conn).ExecuteReader())
                {
                    while (r.Read())
                    {
                        object[] row = new object[r.FieldCount];
                        r.GetValues(row);
                        rows.Add(string.Join(",", row));
                    }
                }
                return string.Join(";", rows);
            }
        }

        [Fact]
        public void WithoutADatabaseTheProgramStartsAndADatabaseDownIsLogged()
        {
            // An empty DBShare leaves the contract list empty, yet the server still starts.
            using (new TestServer("DBShare", ""))
            {
                Assert.Empty(ContractManager.getAllContract());
                // The constructor succeeding shows the server accepts connections; the client is
                // closed at once.
                new TestClient().Dispose();
            }
            // Port 1 combined with a two-second connect timeout makes the connection fail quickly.
            using (new TestConfig("DBShare", "Server=127.0.0.1,1;user id=sa;password=standin;initial catalog=ForeignShare;Connect Timeout=2"))
            {
                var log = new MemoryLogger();
                // init must log the SqlException rather than throw it, otherwise the assertion
                // below is never reached.
                new Bootstrap().init(log, new ZDLogger());
                Assert.True(log.Has("SqlException"));
            }
        }
    }
}
