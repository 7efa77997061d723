/*
 * Exercises the market-data feeds: the UDP feed's loop variants and their output formats,
 * redirection to an older format, trade lists, stock pushes, broker queues, other feed types, and
 * the warning mail. Most tests subscribe a TestClient, send datagrams and compare what the client
 * receives, framed through TestClient or as raw bytes through Raw. FeedRun attaches a separate
 * UDPMarketFeed on a free port to the server's dispatcher and sets the static
 * Bootstrap.stopProcessData, which its Dispose clears. The mail test runs a small in-process SMTP
 * server that records the session and switches to TLS using a certificate made by openssl.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonClassLib;
using Xunit;

namespace EvdeRex.Tests
{
    public class FeedTests
    {
        /// <summary>
        /// Latin-1 maps each byte to one char, so raw frames with binary length prefixes compare as
        /// strings byte for byte.
        /// </summary>
        static Encoding L1 = Encoding.GetEncoding(28591);

        static int Port(UdpClient u) => ((IPEndPoint)u.Client.LocalEndPoint).Port;

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port; the socket is closed again before
        /// the port is returned.
        /// </summary>
        static int FreePort()
        {
            using (var u = new UdpClient(0))
            {
                return Port(u);
            }
        }

        // n bytes as the client gets them, unframed
        static string Raw(TestClient c, int n)
        {
            // One Read can return fewer bytes than requested, so the loop continues until n bytes
            // arrive or the stream ends. Bytes that never arrive stay zero, and a read with no
            // data for 3 s throws.
            var b = new byte[n];
            c.tcp.Client.ReceiveTimeout = 3000;
            for (int got = 0, r; got < n && (r = c.tcp.GetStream().Read(b, got, n - got)) > 0; got += r) { }
            return L1.GetString(b);
        }

        // Keeps the stack depth at which each line is logged.
        class DepthLog : MemoryLogger
        {
            /// <summary>
            /// Holds one entry per logged line: the number of stack frames at the moment that line
            /// was written.
            /// </summary>
            public List<int> depths = new List<int>();

            protected override void write(string line)
            {
                // new StackTrace() captures the current thread's stack, so FrameCount is the depth
                // of this write call.
                depths.Add(new StackTrace().FrameCount);
                base.write(line);
            }
        }

        // A UDPMarketFeed on a free port: with a loop, that loop reads while stopProcessData parks the
        // onMarketData that start runs; without one, a direct-transfer feed.
        class FeedRun : IDisposable
        {
            /// <summary>
            /// Each run gets its own port, so its datagrams reach this feed rather than the
            /// server's feed on 9800.
            /// </summary>
            public int port = FreePort();
            public UDPMarketFeed feed;
            public DepthLog log = new DepthLog(); // the feed's own

            public FeedRun(TestServer s, Action<UDPMarketFeed> loop)
            {
                // The flag is set before the feed is built and started, so it is already in place
                // when start runs.
                Bootstrap.stopProcessData = loop != null;
                // The last argument enables direct transfer only when no loop is given.
                feed = new UDPMarketFeed(null, port, log, loop == null);
                feed.attachDispatcher(s.boot.dispatcher);
                feed.start();
                if (loop != null)
                {
                    // The loop runs on a background thread, so while it keeps reading it blocks
                    // neither the test nor process exit.
                    new Thread(() => loop(feed)) { IsBackground = true }.Start();
                }
            }

            public void Dispose()
            {
                // stopProcessData is static, so it is cleared after the feed stops to keep later
                // tests unaffected.
                feed.stop();
                Bootstrap.stopProcessData = false;
            }
        }

        [Fact]
        public void TradeListIsLastFiftyOldestFirst()
        {
            using (new TestServer())
            using (var c = new TestClient())
            {
                c.Subscribe("+", "EXA,TRD2601");
                // Sends 52 trades numbered 0 to 51, with the third field running from 100 to 151.
                for (int i = 0; i < 52; i++)
                {
                    TestServer.SendUdp(9800, "EXA@TRD2601@" + i + "@B@" + (100 + i) + "@1@H");
                }
                // Waiting for trade 51's frame ensures all 52 were processed before the list is
                // requested.
                Assert.NotNull(c.WaitFor("@51@B@"));
                c.Send("GET_TRADE_LIST", "", "TRD2601");
                // Only the last 50 are expected, oldest first: trades 0 and 1 drop out, so the
                // list starts at 2,B,102,1 and ends at 51,B,151,1.
                string list = string.Join(";", Enumerable.Range(2, 50).Select(i => i + ",B," + (100 + i) + ",1"));
                Assert.Equal("GET_TRADE_LIST@@@TRD2601@@@&" + list, c.WaitFor("GET_TRADE_LIST"));
                // A contract that has no trades gets no reply at all.
                c.Send("GET_TRADE_LIST", "", "NONE2601");
                Assert.Null(c.WaitFor("GET_TRADE_LIST", 500));
            }
        }

        [Fact]
        public void ToOldRedirectsMergedSnapshotsAndTrades()
        {
            using (var target = new UdpClient(0))
            using (var server = new TestServer("REDIRECT_SUB2", "127.0.0.1:" + Port(target)))
            using (var run = new FeedRun(server, f => f.onMarketData_toOld()))
            {
                // With redirect-to-main on, transformToOld runs on a pool thread and sends to the
                // REDIRECT_SUB2 address, which here is the target socket.
                run.feed.setIsRedirectSub2Main(true);
                ThreadPool.QueueUserWorkItem(run.feed.transformToOld);
                target.Client.ReceiveTimeout = 3000;
                var from = new IPEndPoint(0, 0);
                Func<string> next = () => Encoding.ASCII.GetString(target.Receive(ref from));
                // The second datagram carries only its middle field; the others are left empty.
                TestServer.SendUdp(run.port, "MT44BZ@V2X2601@1@2@3");
                TestServer.SendUdp(run.port, "MT44BY@V2X2601@@5@");
                // The first two datagrams are forwarded exactly as they arrived.
                Assert.Equal("MT44BZ@V2X2601@1@2@3", next());
                Assert.Equal("MT44BY@V2X2601@@5@", next());
                // After the pause, a snapshot carrying only the third field is expected to come
                // out merged with earlier values: 1 from the first datagram, 5 from the second,
                // which replaced 2, and 9 from this one.
                Thread.Sleep(500);
                TestServer.SendUdp(run.port, "MT44BZ@V2X2601@@@9");
                Assert.Equal("MT44BZ@V2X2601@1@5@9", next());
            }
        }

        /// <summary>
        /// Each row pairs a loop with its output. onMarketData2 and onMarketDataFinal append a
        /// field and frame the text as {(len=20)...}, 20 being its character count.
        /// onMarketHighSpeed puts a 4-byte little-endian length, 0x12 = 18, before the unchanged
        /// datagram. "direct" passes the datagram through untouched.
        /// </summary>
        [Theory]
        [InlineData("onMarketData2", "MT44BZ@V3A2601@1@2", "{(len=20)MT44BZ@V3A2601@1@2@Z}")]
        [InlineData("onMarketDataFinal", "HKEXBY@V3B2601@1@2", "{(len=20)HKEXBY@V3B2601@1@2@Y}")]
        [InlineData("onMarketHighSpeed", "MT44BZ@V3C2601@1@2", "\u0012\0\0\0MT44BZ@V3C2601@1@2")]
        [InlineData("direct", "EXA@V3D2601@1@2@Z", "EXA@V3D2601@1@2@Z")]
        public void FeedLoopsDispatchInTheirFormats(string loop, string datagram, string expected)
        {
            // GetMethod finds nothing for "direct", so FeedRun receives no loop and builds a
            // direct-transfer feed.
            var m = typeof(UDPMarketFeed).GetMethod(loop);
            using (var server = new TestServer())
            using (var run = new FeedRun(server, m == null ? null : (Action<UDPMarketFeed>)(f => m.Invoke(f, null))))
            using (var c = new TestClient())
            {
                // Subscribes under exchange EXA to the datagram's contract code, its second
                // '@'-separated field.
                c.Subscribe("+", "EXA," + datagram.Split('@')[1]);
                // a datagram with one '@' fails each loop; it goes on at the same depth
                TestServer.SendUdp(run.port, "BROKEN@");
                TestServer.SendUdp(run.port, "BROKEN@");
                // Waits up to 10 s for two log lines, one per broken datagram, before their depths
                // are compared.
                Assert.True(SpinWait.SpinUntil(() => run.log.depths.Count == 2, 10000));
                Assert.Equal(run.log.depths[0], run.log.depths[1]);
                TestServer.SendUdp(run.port, datagram);
                // Reads exactly the expected number of bytes, so output with different framing
                // either fails the comparison or times out.
                Assert.Equal(expected, Raw(c, expected.Length));
            }
        }

        [Fact]
        public void StockClientGetsSnapshotsEachInterval()
        {
            // StockPushIntervalSec set to 1 is expected to push a stock client's snapshots every
            // second.
            using (new TestServer("StockPushIntervalSec", "1"))
            using (var c = new TestClient())
            {
                c.Subscribe("+", "EXA,STK2601");
                TestServer.SendUdp(9800, "EXA@STK2601@1@Z");
                // The ordinary subscription delivers the snapshot once before the STOCK request is
                // sent.
                Assert.NotNull(c.WaitFor("STK2601"));
                c.Send(CommandCode.GetSettlePrice, "", "STOCK");
                // No new datagram is sent, so three more copies arriving within 2.5 s each show
                // the snapshot is pushed again every interval.
                for (int i = 0; i < 3; i++)
                {
                    Assert.NotNull(c.WaitFor("EXA@STK2601@1@Z", 2500));
                }
            }
        }

        [Fact]
        public void BrokerQueueIsSentToSubscriber()
        {
            using (var server = new TestServer())
            using (var c = new TestClient())
            {
                c.Subscribe("+", "HKEX,BRK2601");
                var d = (DispatcherImpl)server.boot.dispatcher;
                // The one connected client is the only key in socketSenderDict, which yields its
                // server-side socket.
                Socket s = d.socketSenderDict.Keys.Single();
                // Seeds the static broker-queue table for BRK2601 with a bid frame and an ask
                // frame.
                DispatcherImpl.hkexBrokerQueueDcit["BRK2601"] = new HkexBrokerQueue { bidBroker = Frame("bid"), askBroker = Frame("ask") };
                d.subscribeBroker(s, "BRK2601");
                // subscribeBroker adds the client's send worker to the subscribers of BRK2601.
                Assert.Contains(d.getSendWorker(s), d.brokerSenderDict["BRK2601"]);
                d.sendCurrentBrokerQueue(s, "BRK2601");
                // The bid frame comes first and the ask frame second, each decoded back to its
                // text by Receive.
                Assert.Equal("bid", c.Receive());
                Assert.Equal("ask", c.Receive());
            }
        }

        [Fact]
        public void OtherFeedsFeedSubscribers()
        {
            using (var server = new TestServer())
            using (var c = new TestClient())
            {
                // Two subscriptions separated by ';': exchange RJO with an empty product, and
                // EXA,GOLD-MAR12.
                c.Subscribe("+", "RJO,;EXA,GOLD-MAR12");
                var rjo = new RJOMarketFeed();
                rjo.attachDispatcher(server.boot.dispatcher);
                rjo.start();
                // onMarketData is called directly, and the 8 bytes reach the client unframed.
                rjo.onMarketData(Encoding.ASCII.GetBytes("RJO-DATA"));
                Assert.Equal("RJO-DATA", Raw(c, 8));

                int port = FreePort();
                var udp = new TestUDPMarketFeed("225.0.0.1", port);
                udp.attachDispatcher(server.boot.dispatcher);
                udp.start();
                // A 4-byte little-endian length of 16 precedes the 16-character text, and the
                // client gets all 20 bytes unchanged.
                TestServer.SendUdp(port, "\u0010\0\0\0GOLD-MAR12@1@2@Z");
                Assert.Equal("\u0010\0\0\0GOLD-MAR12@1@2@Z", Raw(c, 20));
                // This checks that the feed can be stopped and started again. The datagram sent
                // while it is stopped is for a contract nobody follows, so it cannot appear in the
                // next read.
                udp.stop();
                TestServer.SendUdp(port, "\u0010\0\0\0GOLD-NONE0@1@2@Z");
                udp.start();
                TestServer.SendUdp(port, "\u0010\0\0\0GOLD-MAR12@1@2@Z");
                Assert.Equal("\u0010\0\0\0GOLD-MAR12@1@2@Z", Raw(c, 20));
                udp.stop();
                TestServer.SendUdp(port, "\u0010\0\0\0GOLD-NONE0@1@2@Z");

                // TestMarketFeed produces data by itself once started; each 8-byte read must
                // contain "20.", before and after a restart.
                var feed = new TestMarketFeed();
                feed.attachDispatcher(server.boot.dispatcher);
                feed.start();
                Assert.Contains("20.", Raw(c, 8));
                feed.stop();
                feed.start();
                Assert.Contains("20.", Raw(c, 8));
                feed.stop();
            }
        }

        /// <summary>
        /// Builds broker-queue frames that Receive turns back into the original text.
        /// </summary>
        static byte[] Frame(string s) => CommonFunction.ObjectStringToBytes(s);

        // A self-signed certificate for the SMTP server's STARTTLS, made by openssl
        static X509Certificate2 Certificate()
        {
            // First makes a key and a self-signed certificate valid for two days. Then packs both
            // into a PKCS#12 file with an empty password, using -legacy to select the older
            // PKCS#12 algorithms.
            foreach (string args in new[] { "req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 2 -keyout smtp.key -out smtp.crt", "pkcs12 -export -legacy -in smtp.crt -inkey smtp.key -out smtp.pfx -passout pass:" })
            {
                // Each openssl run must finish before the next one reads its files, hence
                // WaitForExit; all files go to the temp folder.
                Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = Path.GetTempPath(), UseShellExecute = false }).WaitForExit();
            }
            return new X509Certificate2(Path.Combine(Path.GetTempPath(), "smtp.pfx"), "");
        }

        /// <summary>
        /// Serves one SMTP session on the listener and returns every command and message line the
        /// client sent, up to but not including QUIT.
        /// </summary>
        static string Smtp(TcpListener l, X509Certificate2 cert)
        {
            using (var c = l.AcceptTcpClient())
            {
                var r = new StreamReader(c.GetStream());
                var w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                var sb = new StringBuilder();
                w.WriteLine("220 localhost");
                // Every command line is recorded, and any command without special handling is
                // answered with 250 ok.
                for (string line; (line = r.ReadLine()) != null && !line.StartsWith("QUIT");)
                {
                    sb.AppendLine(line);
                    if (line.StartsWith("EHLO"))
                    {
                        // The EHLO reply advertises STARTTLS so that the client switches to TLS.
                        w.WriteLine("250-localhost");
                        w.WriteLine("250 STARTTLS");
                        continue;
                    }
                    if (line == "STARTTLS")
                    {
                        w.WriteLine("220 go on");
                        // After the 220 reply, the same connection is wrapped in TLS, and the
                        // reader and writer are replaced so the rest of the session runs
                        // encrypted.
                        var ssl = new SslStream(c.GetStream());
                        ssl.AuthenticateAsServer(cert);
                        r = new StreamReader(ssl);
                        w = new StreamWriter(ssl) { AutoFlush = true, NewLine = "\r\n" };
                        continue;
                    }
                    if (line.StartsWith("DATA"))
                    {
                        w.WriteLine("354 go on");
                        // Message lines up to the lone '.' are recorded as well; the 250 ok below
                        // then accepts the message.
                        while ((line = r.ReadLine()) != null && line != ".")
                        {
                            sb.AppendLine(line);
                        }
                    }
                    w.WriteLine("250 ok");
                }
                w.WriteLine("221 bye");
                return sb.ToString();
            }
        }

        [Fact]
        public void MailGoesToFirstAddressCopiesRestNoneWithoutMailTo()
        {
            // Mailer reads its settings in its static constructor, run again below for each case
            var smtp = new TcpListener(IPAddress.Loopback, 25);
            // Listens on loopback port 25, the standard SMTP port, before any mail is sent.
            smtp.Start();
            X509Certificate2 cert = Certificate();
            // Accepts only the generated certificate, by comparing hashes; the callback is reset
            // in finally.
            ServicePointManager.ServerCertificateValidationCallback = (o, c, ch, e) => c.GetCertHashString() == cert.GetCertHashString();
            try
            {
                using (new TestConfig("MAIL_TO", "a@localhost;b@localhost;c@localhost"))
                {
                    // Reruns Mailer's static constructor so it picks up this MAIL_TO.
                    typeof(Mailer).TypeInitializer.Invoke(null, null);
                    // The SMTP side runs on another thread because it must answer while sendMail
                    // runs on this one.
                    var got = Task.Run(() => Smtp(smtp, cert));
                    Mailer.sendMail("the body");
                    string s = got.Result;
                    // the session turns to TLS before the sender, and so before any credentials
                    Assert.InRange(s.IndexOf("STARTTLS"), 0, s.IndexOf("MAIL FROM"));
                    // The first MAIL_TO address becomes To and the others become Cc, joined by ",
                    // ".
                    Assert.Contains("\nTo: a@localhost\nCc: b@localhost, c@localhost\nSubject: Market Sub2 server warning\n", s);
                    Assert.Contains("\nthe body\n", s);
                }
                using (new TestConfig("MAIL_TO", ""))
                {
                    typeof(Mailer).TypeInitializer.Invoke(null, null);
                    Mailer.sendMail("the body");
                    // With an empty MAIL_TO no connection is attempted, so nothing is waiting on
                    // the listener.
                    Assert.False(smtp.Pending());
                }
            }
            finally
            {
                smtp.Stop();
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
        }
    }
}
