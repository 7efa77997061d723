/*
 * Runs the whole server through TestServer and TestClient. UDP datagrams to port 9800, and
 * relay-format ones to 9801, come out to subscribed TCP clients behind the MARKET01 head. The
 * tests cover the listener and feed ports opening and closing, first-run config defaults and saved
 * settings, heartbeat, stored-snapshot replay, per-contract throttling, unsubscription applied at
 * the 60 s sweep, settle-price dumps, exchange and product filters, redirection, idle-client
 * closing with statistics, and log files. Several tests sleep past a minute to reach the sweep.
 * Each test uses contract names of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using CommonClassLib;
using Xunit;

namespace EvdeRex.Tests
{
    public class ServerTests
    {
        const string M = CommandCode.MARKET01;
        const string Head = "MARKET01@@@@@@&";

        static bool UdpBound(int port)
        {
            // Looks for any active UDP listener on that port, whatever address it is bound to.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == port);
        }

        [Fact]
        public void InitAndFireOpenTheListenerAndFeedPortsAndStopClosesThem()
        {
            // a send pool past 2 GiB can't be made; it fails instead of wrapping to a wrong size
            using (new TestConfig("Max_Connection_Cnt", "4096", "SendBufferSize", "1M"))
            {
                Assert.Throws<OverflowException>(() => SendWorker.SetSendBuffer());
            }
            // Sets the send buffer again from the shipped settings, since the overflowing call
            // above did not set it.
            SendWorker.SetSendBuffer();
            using (var server = new TestServer("DBShare", ""))
            {
                // Connecting and closing at once shows the TCP listener accepts after fire.
                new TestClient().Dispose();
                Assert.True(UdpBound(9800) && UdpBound(9801));
                server.Stop();
                // After stop, nothing accepts on the client port, so connecting throws.
                Assert.Throws<SocketException>(() => new TestClient());
                Assert.False(UdpBound(9800) || UdpBound(9801));
            }
        }

        [Fact]
        public void FirstRunDefaultsHoldEveryKeyTheServerReadsAndSettersStoreAbsentOrLongValues()
        {
            using (new TestConfig())
            {
                XDocument doc = XDocument.Load(TestConfig.own);
                // With appSettings removed, constructing CfgManager has to write the first-run
                // defaults that the next asserts read.
                doc.Root.Elements("appSettings").Remove();
                doc.Save(TestConfig.own);
                new CfgManager();
                CfgManager cfg = CfgManager.getInstance();
                Assert.All(new[] { cfg.MDHubIP, cfg.MDHubPort, cfg.NewMultiCast_IP, cfg.NewMultiCast_Port, cfg.MaxConnectionCnt, cfg.SendBufferSize, cfg.SendThreadCnt, cfg.SendThreadPriority }, Assert.NotEmpty);
                // The written defaults must not contain the word "password" anywhere in the file.
                Assert.DoesNotContain("password", File.ReadAllText(TestConfig.own));

                cfg.SendInterval = "5";
                cfg.FilterExchangeNo = "EXF";
                cfg.DBShare = "Server=127.0.0.1,14330;initial catalog=ForeignShare";
                cfg.saveCredentials();
                // Constructing CfgManager again rereads the file, and getInstance then returns the
                // new settings, so the asserts check what saveCredentials stored.
                new CfgManager();
                cfg = CfgManager.getInstance();
                Assert.Equal(new[] { "5", "EXF", "Server=127.0.0.1,14330;initial catalog=ForeignShare" }, new[] { cfg.SendInterval, cfg.FilterExchangeNo, cfg.DBShare });
            }
        }

        [Fact]
        public void HeartbeatIsAnswered()
        {
            using (new TestServer("DBShare", ""))
            using (var c = new TestClient())
            {
                c.Send(CommandCode.HEARTBIT);
                byte[] response = MessagePackage.GetHeartBeatResponse();
                // 15 is the length of "HEARTBIT@@@@@@&" (8 + 6 + 1); the client gets the body
                // without the braces and len field.
                Assert.Equal("{(len=15)HEARTBIT@@@@@@&}", Encoding.ASCII.GetString(response));
                Assert.Equal("HEARTBIT@@@@@@&", c.Receive());
            }
        }

        [Fact]
        public void SubscribedContractsReceiveDatagramsAndStoredSnapshotComesFirst()
        {
            using (new TestServer("DBShare", ""))
            using (var a = new TestClient())
            {
                a.Subscribe("+", "EXA,SUB2601;EXA,SUB2602");
                // SUB2609 has no subscriber yet, but the server stores it and later gives it to b
                // as its snapshot.
                TestServer.SendUdp(9800, "EXA@SUB2609@7@Z");
                TestServer.SendUdp(9800, "EXA@SUB2601@100@Z");
                TestServer.SendUdp(9800, "EXA@SUB2602@1@2@Y");
                Assert.Equal(Head + "EXA@SUB2601@100@Z", a.Receive());
                Assert.Equal(Head + "EXA@SUB2602@1@2@Y", a.Receive());
                using (var b = new TestClient())
                {
                    b.Send(M, "10", "+", "", "EXA,SUB2609");
                    Assert.Equal(Head + "EXA@SUB2609@7@Z", b.Receive());
                }
                // a never subscribed to SUB2609, so b's subscription brings a nothing.
                Assert.Null(a.Receive(500));
            }
        }

        [Fact]
        public void NumericSystemCodeThrottlesEachContract()
        {
            using (new TestServer("DBShare", ""))
            using (var a = new TestClient())
            {
                // The numeric system code 1000 blocks the second THR2601 datagram sent at once,
                // while THR2602 is throttled separately; after 1.2 s THR2601 passes again.
                a.Subscribe("+", "EXA,THR2601;EXA,THR2602", "10", "1000");
                TestServer.SendUdp(9800, "EXA@THR2601@1@Z");
                TestServer.SendUdp(9800, "EXA@THR2601@2@Z");
                TestServer.SendUdp(9800, "EXA@THR2602@3@Z");
                Assert.Equal(Head + "EXA@THR2601@1@Z", a.Receive());
                Assert.Equal(Head + "EXA@THR2602@3@Z", a.Receive());
                Thread.Sleep(1200);
                TestServer.SendUdp(9800, "EXA@THR2601@4@Z");
                Assert.Equal(Head + "EXA@THR2601@4@Z", a.Receive());
                using (var d = new TestClient())
                {
                    // "D" names the futures instance and sets no interval
                    d.Subscribe("+", "EXA,THR2603", "10", "D");
                    TestServer.SendUdp(9800, "EXA@THR2603@5@Z");
                    Assert.Equal(Head + "EXA@THR2603@5@Z", d.Receive());
                }
            }
        }

        [Fact]
        public void MinusAndPlusTUnsubscribeAtTheSweepAndLongRequestsAreBatched()
        {
            using (new TestServer("DBShare", ""))
            using (var a = new TestClient())
            using (var b = new TestClient())
            using (var big = new TestClient())
            {
                // Marks the start so the wait below can end 62 s later, after the sweep.
                DateTime start = DateTime.Now;
                TestServer.SendUdp(9800, "EXT@PT2601@5@Z");
                a.Subscribe("+", "EXT,MI2601");
                // contracts nobody follows have no bag; the sweep goes on past them
                a.Subscribe("-", "EXT,NOBAG1;EXT,NOBAG2;EXT,NOBAG3;EXT,MI2601;EXT,NOBAG4;EXT,NOBAG5");
                // A raw send without a heartbeat wait; b's first frame is the stored PT2601
                // snapshot.
                b.Send(M, "10", "+T", "", "EXT,PT2601;EXT,PT2602");
                Assert.Equal(Head + "EXT@PT2601@5@Z", b.Receive());
                // Repeating +T with only PT2602 drops PT2601 at the sweep: after it, b's next
                // frame is PT2602 and PT2601's datagram is lost.
                b.Subscribe("+T", "EXT,PT2602");
                string many = string.Join(";", Enumerable.Range(0, 400).Select(i => "EXB,BIG" + i.ToString("0000")));
                big.Send(M, "10", "+", "", many);
                // A 400-contract request is batched, so this pause replaces the heartbeat round
                // trip.
                Thread.Sleep(1000);
                TestServer.SendUdp(9800, "EXB@BIG0399@1@Y");
                Assert.Equal(Head + "EXB@BIG0399@1@Y", big.Receive());
                big.Send(M, "10", "-", "", many);
                TestServer.SendUdp(9800, "EXT@MI2601@1@Y");
                // Before the sweep, a's "-" has not yet taken effect, so MI2601 still arrives.
                Assert.NotNull(a.Receive());

                Thread.Sleep(TimeSpan.FromSeconds(62) - (DateTime.Now - start));
                a.Send(CommandCode.HEARTBIT);
                // The heartbeat answer coming next shows nothing else was queued for a.
                Assert.Equal("HEARTBIT@@@@@@&", a.Receive());
                TestServer.SendUdp(9800, "EXT@MI2601@2@Y");
                TestServer.SendUdp(9800, "EXT@PT2601@3@Y");
                TestServer.SendUdp(9800, "EXT@PT2602@4@Y");
                TestServer.SendUdp(9800, "EXB@BIG0399@2@Y");
                Assert.Equal(Head + "EXT@PT2602@4@Y", b.Receive());
                Assert.Null(a.Receive(500));
                // After the sweep, neither a's MI2601 nor big's contracts are delivered.
                Assert.Null(big.Receive(500));
            }
        }

        [Fact]
        public void SettlePriceSendsEveryStoredEntry()
        {
            using (new TestServer("DBShare", ""))
            using (var a = new TestClient())
            {
                TestServer.SendUdp(9800, "EXS@SET2601@9@Z");
                // Relay-format datagrams with zero valid lengths are stored beside the plain one.
                TestServer.SendUdp(9801, "0B\0\0" + new string('0', 8) + "EXS@SET2601@3@1");
                TestServer.SendUdp(9801, "0C\0\0" + new string('0', 8) + "EXS@SET2601@3@2");
                // a snapshot larger than the send slice (256k) can't go out and is dropped
                DispatcherImpl.recentMarket["EXS@HUGE"] = CommonFunction.ObjectStringToBytes2(Head + "EXS@HUGE@" + new string('1', 300000));
                Thread.Sleep(300);
                a.Send(CommandCode.SETTLEPRICE);
                string got = "";
                // Frames are appended until all three stored entries have appeared; a timed-out
                // Receive returns null, which appends nothing.
                Assert.True(SpinWait.SpinUntil(() => (got += a.Receive(100)).Contains("EXS@SET2601@9@Z") && got.Contains("EXS@SET2601@3@1") && got.Contains("EXS@SET2601@3@2"), 10000));
                // Drains the rest so the huge entry would be seen if it were sent.
                for (string s; (s = a.Receive(500)) != null; got += s) { }
                Assert.DoesNotContain("EXS@HUGE", got);
                // recentMarket is static, so the huge entry is removed before the test ends.
                DispatcherImpl.recentMarket.TryRemove("EXS@HUGE", out _);
            }
        }

        [Fact]
        public void FilterExchangeAndTargetProductDropDatagrams()
        {
            using (var server = new TestServer("DBShare", "", "FilterExchangeNo", "EXF", "TargetProductCode", "TPA"))
            using (var a = new TestClient())
            {
                // EXF is a filtered exchange and TPB is not the target product, so only
                // EXG@TPA2602 gets through.
                a.Subscribe("+", "EXF,TPA2601;EXG,TPA2602;EXG,TPB2601");
                TestServer.SendUdp(9800, "EXF@TPA2601@1@Y");
                TestServer.SendUdp(9800, "EXG@TPB2601@1@Y");
                TestServer.SendUdp(9800, "EXG@TPA2602@1@Y");
                Assert.Equal(Head + "EXG@TPA2602@1@Y", a.Receive());
                // Clearing the exchange filter at run time lets EXF datagrams through.
                server.boot.UpdateFilterExchangeNo("");
                TestServer.SendUdp(9800, "EXF@TPA2601@2@Y");
                Assert.Equal(Head + "EXF@TPA2601@2@Y", a.Receive());
            }
        }

        [Fact]
        public void RedirectAndConnectableFlagsSteerTheFeed()
        {
            using (var main = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9811)))
            using (var bak = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9812)))
            using (var server = new TestServer("DBShare", "", "REDIRECT_SUB2", "127.0.0.1:9811", "REDIRECT_SUB2BAK", "127.0.0.1:9812"))
            using (var a = new TestClient())
            {
                main.Client.ReceiveTimeout = bak.Client.ReceiveTimeout = 3000;
                a.Subscribe("+", "EXR,RED2601");
                // With redirect on, the datagram goes unchanged to both configured endpoints and
                // not to the TCP client.
                server.boot.setRedirectFlag(true, true);
                TestServer.SendUdp(9800, "EXR@RED2601@1@Y");
                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal("EXR@RED2601@1@Y", Encoding.ASCII.GetString(main.Receive(ref from)));
                Assert.Equal("EXR@RED2601@1@Y", Encoding.ASCII.GetString(bak.Receive(ref from)));
                Assert.Null(a.Receive(500));
                // Setting the connectable flag brings delivery to the client back.
                server.boot.setConnectableFlag(true);
                TestServer.SendUdp(9800, "EXR@RED2601@2@Y");
                Assert.Equal(Head + "EXR@RED2601@2@Y", a.Receive());
            }
        }

        [Fact]
        public void SilentClientIsClosedAndLeavesTheStatistics()
        {
            using (var server = new TestServer("DBShare", ""))
            using (var a = new TestClient())
            {
                a.Subscribe("+", "EXQ,STA2601");
                // "--" drops the contracts of the list "++" takes; the sweep at 60 s applies it
                ContractManager.allContracts = new List<string> { "STA2601" };
                // "--" uses allContracts, which is set just above so that it removes STA2601.
                a.Subscribe("--", "");
                // The datagram sent at 63 s, after the sweep, must not reach a.
                var late = new Timer(o => TestServer.SendUdp(9800, "EXQ@STA2601@1@Y"), null, 63000, Timeout.Infinite);
                var stats = server.boot.getStatistics();
                Assert.Equal("1", stats["ClientCount"][0]);
                // Statistics are keyed by the client's endpoint, which is a's local endpoint.
                string[] mine = stats[a.tcp.Client.LocalEndPoint.ToString()];
                Assert.Equal("0", mine[0]);
                Assert.Matches(@"^\d+,\d+$", mine[1]);
                Assert.Matches(@"^\[\d\d:\d\d:\d\d\]$", mine[2]);

                // After Subscribe, a stays silent; Receive returns null on a timeout or when the
                // server closes the link.
                Assert.Null(a.Receive(80 * 1000));
                // Gives the server time to update the client count after closing a.
                Thread.Sleep(500);
                Assert.Equal("0", server.boot.getStatistics()["ClientCount"][0]);
                late.Dispose();
            }
        }

        [Fact]
        public void LogOutDataAndDiagnosisWriteTheirFiles()
        {
            using (var server = new TestServer("DBShare", "", "LogOutData", "Yes"))
            using (var a = new TestClient())
            {
                a.Subscribe("+", "EXL,LOG2601");
                TestServer.SendUdp(9800, "EXL@LOG2601@1@Y");
                Assert.NotNull(a.Receive());
                string addr = a.tcp.Client.LocalEndPoint.ToString();
                string file = addr.Replace('.', '_').Replace(':', '_') + "_0.log";
                Assert.True(TestServer.LogHas(file, addr + " Send : {(len="));

                object diagnosis = TradeDateTests.Field(server.boot.dispatcher, "diagnosisTask");
                // Cutting the diagnosis interval to 1 s makes Diagnosis.log hold the subscription
                // within LogHas's 10 s wait.
                diagnosis.GetType().GetField("intervalInSecond", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(diagnosis, 1);
                Assert.True(TestServer.LogHas("Diagnosis.log", "LOG2601: " + addr + ";"));
            }
        }
    }
}
