/*
 * Tests the price-right check against an auth server that runs as a separate dotnet process.
 * AuthStandIn writes a rights file, starts the process, collects its standard-output lines under a
 * lock, and lets a test wait for a line with a given prefix; Restart relaunches it so reconnection
 * can be observed. The tests start a TestServer with DoRightCheck=Yes, log in and subscribe
 * through KeyClient, and check which UDP datagrams reach the client. RightTokenRules checks
 * SessionStateObj's token checks directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace EvdeRex.Tests
{
    /// <summary>
    /// The auth stand-in (stubs/authserver, built by tests/run.sh) as a process, with the lines it prints.
    /// </summary>
    class AuthStandIn : IDisposable
    {
        /// <summary>
        /// The first line is keyed "*" and the second holds user u1's token, which is what u1's
        /// login returns.
        /// </summary>
        const string rights = "authrights.txt";
        Process p;
        List<string> lines = new List<string>();

        public AuthStandIn()
        {
            new TestConfig().Dispose(); // waits for other test runs on the shared ports
            File.WriteAllText(rights, "* stock|;future|;\nu1 stock|XSHE;future|CL;\n");
            Restart();
        }

        public void Restart()
        {
            // Kills any running process first; on the first call p is null and nothing happens.
            // Clearing the lines makes WaitFor match only output from the new process.
            Dispose();
            lines.Clear();
            // The path climbs five levels from the test output folder to reach the authserver
            // build.
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/authserver/bin/Debug/net10.0/authserver.dll");
            p = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + rights + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // e.Data is null when the stream ends; appending "" turns that into an empty line, so
            // StartsWith in WaitFor never gets null.
            p.OutputDataReceived += (s, e) => { lock (lines) lines.Add(e.Data + ""); };
            p.BeginOutputReadLine();
            Assert.True(WaitFor("listening", 10000), "stubs/authserver did not start");
        }

        /// <summary>
        /// Polls until any collected line starts with the prefix; returns false if the timeout
        /// passes first.
        /// </summary>
        public bool WaitFor(string start, int timeoutMs) => SpinWait.SpinUntil(() => { lock (lines) return lines.Exists(l => l.StartsWith(start)); }, timeoutMs);

        public void Dispose()
        {
            if (p != null)
            {
                p.Kill();
                // Waiting for exit ensures the old process is gone before Restart starts a new
                // one.
                p.WaitForExit();
            }
        }
    }

    public class RightCheckTests
    {
        [Fact]
        public void CheckerLogsInAtFireSendsHeartbeatsAndConnectsAgainAfterARestart()
        {
            using (var auth = new AuthStandIn())
            using (var server = new TestServer("DBShare", "", "DoRightCheck", "Yes"))
            {
                // The checker's field is read from the Bootstrap, and its heartbeat method is
                // called directly rather than waiting for its timer.
                Assert.True(auth.WaitFor("login ", 10000));
                ((PriceRightChecker)TradeDateTests.Field(server.boot, "priceRightChecker")).onTimeSendHeartbeat();
                Assert.True(auth.WaitFor("hb ", 10000));
                auth.Restart();
                // After the restart, the checker must log in again on its own within 15 s.
                Assert.True(auth.WaitFor("login ", 15000));
            }
        }

        [Fact]
        public void LoginGetsTheUsersTokenAndSubscriptionsKeepOnlyWhatItAllows()
        {
            using (var auth = new AuthStandIn())
            using (new TestServer("DBShare", "", "DoRightCheck", "Yes", "FutrueForbiddenExchg", "SGX"))
            using (var c = new KeyClient())
            {
                // The exchanges' contracts come from the database; set here.
                ContractManager.prxCheckExchg2Contracts = new[] { "CME_NYMEX", "SGX", "CME" }.ToDictionary(x => x, x => new List<string> { x + "2601" });
                Assert.True(auth.WaitFor("login ", 10000));
                c.Exchange();
                // u1's token lists XSHE and CL, and listed entries are refused.
                Assert.Equal("LOGIN@0@@@@@&stock|XSHE;future|CL;", c.Login("u1"));
                c.Subscribe("+", "EXA,CL2602;EXA,GC2602");
                c.Subscribe("+", "CME_NYMEX,*;SGX,*;CME,*");
                c.Subscribe("+T", "EXA,CL2603;EXA,GC2603");
                // a request too long for one pass is checked all the same
                c.Subscribe("+", string.Join(";", Enumerable.Range(2700, 400).Select(i => "EXA,CL" + i)));
                Thread.Sleep(1000);
                foreach (string k in "CME_NYMEX2601 SGX2601 CME2601 CL2602 GC2602 CL2603 GC2603 CL2700".Split(' '))
                {
                    TestServer.SendUdp(9800, "EXA@" + k + "@1@Z");
                }
                var got = new List<string>();
                for (string s; (s = c.Receive(1000)) != null; )
                {
                    // Splitting "MARKET01@@@@@@&EXA@K@1@Z" on '@' puts the contract K at index 7.
                    got.Add(s.Split('@')[7]);
                }
                // Of the eight contracts, CME_NYMEX2601 and SGX2601 are dropped (SGX is in
                // FutrueForbiddenExchg), and so is every CL contract, including CL2700 from the
                // long request.
                Assert.Equal("CME2601 GC2602 GC2603", string.Join(" ", got.OrderBy(x => x)));
            }
        }

        [Fact]
        public void WithTheStandInDownLoginIsAnsweredAtOnceWithRightsAllowedByDefault()
        {
            using (new TestServer("DBShare", "", "DoRightCheck", "Yes"))
            using (var c = new KeyClient())
            {
                c.Exchange();
                // With nothing listening, login answers within 2 s and gives the default token,
                // which refuses nothing.
                Assert.Equal("LOGIN@0@@@@@&stock|;future|;", c.Login("u1", 2000));
                c.Subscribe("+", "EXA,CL2604");
                TestServer.SendUdp(9800, "EXA@CL2604@1@Z");
                Assert.Equal("MARKET01@@@@@@&EXA@CL2604@1@Z", c.Receive());
            }
        }

        [Fact]
        public void WhenTheRightServerDoesNotAnswerInTimeTheSessionGetsNothing()
        {
            // The checker connects to this listener, which never answers.
            var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 9831);
            silent.Start();
            try
            {
                using (var server = new TestServer("DBShare", "", "DoRightCheck", "Yes"))
                using (var c = new KeyClient())
                {
                    object checker = TradeDateTests.Field(server.boot, "priceRightChecker");
                    Assert.True(SpinWait.SpinUntil(() => (bool)TradeDateTests.Field(checker, "isConnectedRightServer"), 10000));
                    c.Exchange();
                    // The login answer carries an empty token, and the subscribed datagram then
                    // never arrives.
                    Assert.Equal("LOGIN@0@@@@@&", c.Login("u1"));
                    c.Subscribe("+", "EXA,GC2605");
                    TestServer.SendUdp(9800, "EXA@GC2605@1@Z");
                    Assert.Null(c.Receive(1000));
                }
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void RightTokenRules()
        {
            using (new TestConfig("FutrueForbiddenExchg", "SGX"))
            {
                var s = new SessionStateObj[3];
                // Token format is "stock|list;future|list;". Listed codes are refused, and so is
                // an empty code; BAD_USER in a list refuses every code of that kind.
                string[] tokens = { "stock|XSHE,XSHG;future|CL,SC;", "stock|BAD_USER;future|CL;", "stock|;future|BAD_USER;" };
                for (int i = 0; i < 3; i++)
                {
                    s[i] = new SessionStateObj { needCheckRight = true };
                    s[i].setRightTocken(tokens[i]);
                }
                Assert.False(s[0].checkStock("XSHE") || s[0].checkStock("") || s[0].checkFuture("SC") || s[0].checkFutExchange("CME_NYMEX") || s[0].checkFutExchange("SGX"));
                Assert.True(s[0].checkStock("XHKG") && s[0].checkFuture("GC") && s[0].checkFutExchange("CME_COMEX") && s[1].checkFuture("GC"));
                // s[1] still allows future GC, since only its stock list holds BAD_USER; s[2]
                // refuses future GC and exchange CME.
                Assert.False(s[1].checkStock("XHKG") || s[1].checkFuture("CL") || s[2].checkFuture("GC") || s[2].checkFutExchange("CME"));
                s[1].needCheckRight = false;
                // With needCheckRight false, every check passes, even for the listed CL and the
                // forbidden SGX.
                Assert.True(s[1].checkStock("XHKG") && s[1].checkFuture("CL") && s[1].checkFutExchange("SGX"));
            }
        }
    }
}
