/*
 * Tests the trade-date broadcast end to end. Schedule writes each product's opening time into
 * TCommodity for a minute just ahead, then each test starts a TestServer and TestClients. Expect
 * waits for messages prefixed with M2 and compares their bodies. Field reads private fields by
 * reflection so a test can inspect or move the generator's exit event.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using CommonClassLib;
using Xunit;

namespace EvdeRex.Tests
{
    /// <summary>
    /// The trade-date broadcast, with the products' opening times in the SQL Server stand-in.
    /// </summary>
    public class TradeDateTests
    {
        const string M2 = "M2@@@@@@&";

        /// <summary>
        /// Sets each product's opening time to the next minute plus the given minutes; returns
        /// the time at which that next minute starts.
        /// </summary>
        static DateTime Schedule(params object[] productMinutes)
        {
            DateTime next;
            using (new TestConfig())
            using (var conn = new SqlConnection(CfgManager.getInstance().DBShare))
            {
                conn.Open();
                // Holds off past second 54 so that at least about five seconds remain before the
                // minute turns, and the HHmm values written below stay ahead of the server.
                while (DateTime.Now.Second > 54)
                {
                    Thread.Sleep(500);
                }
                next = DateTime.Now.AddMinutes(1);
                // Arguments alternate a product name and an int offset. At 10:20:30, ("CL", 15)
                // makes next 10:21:30, and "1036" is written.
                for (int i = 0; i < productMinutes.Length; i += 2)
                {
                    var cmd = new SqlCommand("UPDATE TCommodity SET FOpenTime = @t WHERE FCommodityNo = @p", conn);
                    cmd.Parameters.AddWithValue("@t", next.AddMinutes((int)productMinutes[i + 1]).ToString("HHmm"));
                    cmd.Parameters.AddWithValue("@p", productMinutes[i]);
                    cmd.ExecuteNonQuery();
                }
            }
            // Whole seconds are dropped, so 10:21:30 returns as 10:21:00.
            return next.AddSeconds(-next.Second);
        }

        // Waits for the broadcast until a little after the minute starts; on Sundays nothing is sent.
        static void Expect(TestClient c, DateTime at, params string[] bodies)
        {
            foreach (string body in bodies)
            {
                // The timeout is the time left until at plus two seconds, but never under 500 ms.
                // With at 30 s away, the wait is 32000 ms. Later bodies usually get the 500 ms
                // floor.
                string got = c.WaitFor(M2, Math.Max(500, (int)(at - DateTime.Now).TotalMilliseconds + 2000));
                Assert.Equal(DateTime.Today.DayOfWeek == DayOfWeek.Sunday ? null : M2 + body, got);
            }
            // Any further message within 500 ms after the expected ones fails the test.
            Assert.Null(c.WaitFor(M2, 500));
        }

        static string Day(int days)
        {
            return DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
        }

        internal static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void ClientsNotSubscribedWithPlusPlusGetTheTradeDayBeforeTheOpening()
        {
            DateTime at = Schedule("CL", 15, "ES", 15, "CA", 15);
            using (new TestServer())
            using (var plus = new TestClient())
            using (var all = new TestClient())
            {
                plus.Subscribe("+", "CME,*");
                all.Subscribe("++", "");
                // The "+" client gets CL and ES for today and CA for tomorrow. The "++" client
                // receives nothing within 100 ms.
                Expect(plus, at, Day(0) + ":CL,ES", Day(1) + ":CA");
                Assert.Null(all.WaitFor(M2, 100));
            }
        }

        [Fact]
        public void LongListsAreCutAtTheFirstCommaPast200Characters()
        {
            string p = string.Join(",", Enumerable.Range(0, 80).Select(i => "P" + i.ToString("D3")));
            var td = new TradeDate { TradeDay = new DateTime(2030, 1, 2), ContractStr = p };
            // Each entry is four characters plus a comma, so commas sit at 4, 9, …, 199, 204. The
            // first one at or past 200 is at 204, so the first part is characters 0–203 and the
            // rest starts at 205.
            Assert.Equal(new[] { "2030-01-02:" + p.Substring(0, 204), "2030-01-02:" + p.Substring(205) }, td.ToStringList());
        }

        [Fact]
        public void MondayOffsetsMoveTheOpeningSkippedEntriesAndAMalformedListRegisterNothing()
        {
            // HSO is not marked "a"; KRX is skipped by name.
            DateTime at = Schedule("CL", 15, "ES", 75, "HSO", 15, "KRX", 15);
            using (var server = new TestServer("MondayStartTimeSpecial", "ES"))
            using (var c = new TestClient())
            {
                Assert.True(server.log.Has("IndexOutOfRange"));
                c.Subscribe("+", "CME,*");
                var gen = new TradeDateGenerator(CfgManager.getInstance().DBShare, server.log);
                // ES was scheduled 75 minutes out. The -60 offset brings it to the same minute as
                // CL, so both arrive in one body.
                gen.setup(server.boot.dispatcher, DayOfWeek.Monday, "ES:-60");
                // The exit event is placed twelve hours after at, with a no-op handler, so it
                // cannot fire during the wait.
                gen.setExitEvent(new EventDetail { eventID = -1, timeSpan = at.AddHours(12).TimeOfDay, eventHandler = id => { } });
                Expect(c, at, Day(0) + ":CL,ES");
            }
        }

        [Fact]
        public void AtTheExitHourTheGeneratorIsSetUpAgain()
        {
            using (var server = new TestServer("MondayStartTimeSpecial", "ES"))
            {
                object gen = Field(server.boot, "tradeDateGenerator");
                var exit = (EventDetail)Field(Field(gen, "eventTrigger"), "exitEvent");
                Assert.Equal(TimeSpan.FromHours(5), exit.timeSpan);
                // The default exit is 05:00. Moving it two seconds ahead and sleeping four lets it
                // fire, after which boot holds a new generator and the IndexOutOfRange line
                // appears a second time.
                exit.timeSpan = DateTime.Now.TimeOfDay.Add(TimeSpan.FromSeconds(2));
                Thread.Sleep(4000);
                Assert.NotSame(gen, Field(server.boot, "tradeDateGenerator"));
                Assert.Equal(2, server.log.lines.Count(l => l.Contains("IndexOutOfRange")));
            }
        }
    }
}
