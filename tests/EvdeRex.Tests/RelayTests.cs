/*
 * Tests the program's link to the relay and its handling of relay payloads. The nested Relay plays
 * the relay's end: the program connects out to its loopback listener, and both sides exchange
 * two-byte length frames. P builds payloads with a 12-byte header. Subscribe registers a client at
 * a stage before any data is sent. The theory sends the same payloads either over that TCP link or
 * as UDP datagrams to port 9801, then checks what each stage's subscriber receives. The remaining
 * facts call Bootstrap's byte helpers directly on arrays, with an offset and a length.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CommonClassLib;
using Cowboy.Sockets;
using Xunit;

namespace EvdeRex.Tests
{
    public class RelayTests
    {
        const string M = CommandCode.MARKET01;

        /// <summary>
        /// The relay's side of the link: accepts the program's connection and speaks two-byte length frames.
        /// </summary>
        class Relay : IDisposable
        {
            /// <summary>
            /// Static, so every Relay shares it; Send encodes with it and Read decodes with it, so
            /// both directions use the same length prefix.
            /// </summary>
            static readonly LengthFieldBasedFrameBuilder framing = new LengthFieldBasedFrameBuilder(LengthField.TwoBytes, false);
            TcpListener listener;
            /// <summary>
            /// Null until Accept succeeds; the reconnect test closes it to make the program see a
            /// lost link.
            /// </summary>
            public TcpClient peer;

            public Relay(int port)
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
            }

            /// <summary>
            /// Fails the test if the program does not connect within timeoutMs; the 3 s receive
            /// timeout keeps Read from blocking forever.
            /// </summary>
            public void Accept(int timeoutMs)
            {
                var accepted = listener.AcceptTcpClientAsync();
                Assert.True(accepted.Wait(timeoutMs), "the program did not connect");
                peer = accepted.Result;
                peer.ReceiveTimeout = 3000;
            }

            public void Send(string payload)
            {
                // Passing payload.Length as the byte count works because ASCII encoding gives one
                // byte per char.
                byte[] frame = framing.EncodeFrame(B(payload), 0, payload.Length);
                peer.GetStream().Write(frame, 0, frame.Length);
            }

            public byte[] Read()
            {
                return framing.ReadFrame(peer.GetStream());
            }

            public void Dispose()
            {
                // The null check lets a Relay be disposed before anything has connected.
                peer?.Close();
                listener.Stop();
            }
        }

        /// <summary>
        /// A relay payload: byte 1 the type, bytes 2 and 3 the five-minute and one-minute valid lengths, 12 header bytes.
        /// </summary>
        static string P(char type, string body, int m5 = 0, int m1 = 0)
        {
            // Chars 0 to 3 are '0', the type and the two valid lengths as raw char codes; the
            // eight '0's complete the 12 header chars, so the body starts at index 12.
            return "0" + type + (char)m5 + (char)m1 + "00000000" + body;
        }

        /// <summary>
        /// Subscribes, then waits for the answer to a heartbeat sent after it, so the subscription is in place.
        /// </summary>
        static void Subscribe(TestClient client, string stage, string contract)
        {
            // TestClient.Send takes the stage in its errorCode slot, "+" in todayCanUse and the
            // contract list in infoT; the heartbeat answer must be the very next frame this client
            // gets.
            client.Send(M, stage, "+", "", "EXR," + contract);
            client.Send(CommandCode.HEARTBIT);
            Assert.Equal("HEARTBIT@@@@@@&", client.Receive());
        }

        static byte[] B(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }

        [Fact]
        public void RelayIsConnectedAtInitAndAfterALossWithinThirtySecondsThenGetsTheKeepalive()
        {
            using (var relay = new Relay(9921))
            using (var server = new TestServer("DBShare", "", "MDHUB_PORT", "9921"))
            {
                relay.Accept(3000);
                Assert.True(server.log.Has("127.0.0.1:9921连接成功"));
                relay.peer.Close();
                // The pause gives the program time to notice the close and log it.
                Thread.Sleep(500);
                Assert.True(server.log.Has("MDHUB disconnected"));

                // The 32 s wait allows for the program's reconnect within thirty seconds.
                relay.Accept(32000);
                byte[] keepalive = relay.Read();
                string text = Encoding.ASCII.GetString(keepalive);
                Assert.StartsWith("1E--", text);
                Assert.EndsWith("@" + relay.peer.Client.RemoteEndPoint, text);
                // now counts milliseconds from 1970-01-01 08:00 to local time; the double at byte
                // 4 of the keepalive must fall within the five seconds before it.
                double now = (DateTime.Now - new DateTime(1970, 1, 1, 8, 0, 0)).TotalMilliseconds;
                Assert.InRange(BitConverter.ToDouble(keepalive, 4), now - 5000, now);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PayloadsReachSubscribersByTypeAndStage(bool snapshotFeed)
        {
            // Each case uses its own contract; in the snapshot case the server's MDHUB_PORT is
            // 9923, where no relay listens.
            string c = snapshotFeed ? "RLU2601" : "RLT2601";
            string snap = P('A', "EXR@" + c + "@3@100@101@102", 33, 29);
            string[] sent =
            {
                snap, P('B', "EXR@" + c + "@3@1"), P('C', "EXR@" + c + "@3@2"), P('D', "EXR@" + c + "@3@3"),
                P('E', "EXR@" + c + "@3@4"), P('B', "EXR" + c + "3"), P('F', "EXR@" + c + "@3@5")
            };
            using (var relay = snapshotFeed ? null : new Relay(9922))
            using (var srv = new TestServer("DBShare", "", "MDHUB_PORT", snapshotFeed ? "9923" : "9922"))
            using (var s1 = new TestClient())
            using (var s5 = new TestClient())
            using (var s10 = new TestClient())
            using (var other = new TestClient())
            {
                relay?.Accept(3000);
                Subscribe(s1, "1", c);
                Subscribe(s5, "5", c);
                Subscribe(s10, "10", c);
                Subscribe(other, "10", "OTH2601");
                foreach (string p in sent)
                {
                    if (snapshotFeed)
                    {
                        TestServer.SendUdp(9801, p);
                    }
                    else
                    {
                        relay.Send(p);
                    }
                }

                // Stage 1 gets the first 29 chars (the one-minute length), stage 5 the first 33,
                // stage 10 everything. With the 37-char body, 29 keeps "EXR@RLT2601@3@100" and 33
                // keeps "EXR@RLT2601@3@100@101"; for stage 1 the stage digit also becomes 1.
                Assert.Equal("X@" + snap.Substring(0, 29).Replace("@3@", "@1@"), s1.Receive());
                Assert.Equal("X@" + snap.Substring(0, 33), s5.Receive());
                Assert.Equal("X@" + snap, s10.Receive());
                foreach (var client in new[] { s1, s5, s10 })
                {
                    // Types B, C, D and F are delivered; type E (index 4) and the B payload
                    // without '@' separators (index 5) reach no one.
                    foreach (int i in new[] { 1, 2, 3, 6 })
                    {
                        Assert.Equal("X@" + sent[i], client.Receive());
                    }
                }
                // The client subscribed only to OTH2601 still gets the F payload, and it is its
                // first frame.
                Assert.Equal("X@" + sent[6], other.Receive());

                using (var late = new TestClient())
                {
                    // No heartbeat wait: the late stage-1 client first gets the untrimmed stored
                    // snapshot, then the stored B and C payloads.
                    late.Send(M, "1", "+", "", "EXR," + c);
                    Assert.Equal("X@" + snap, late.Receive());
                    Assert.Equal("X@" + sent[1], late.Receive());
                    Assert.Equal("X@" + sent[2], late.Receive());
                    srv.Stop(); // before the clients close
                }
            }
        }

        [Fact]
        public void ContractAndExchangeStandAroundTheFirstAtSignAfterTheHeader()
        {
            byte[] d = B("zz" + P('A', "EXR@RLT2601@3@1"));
            // The 12 header bytes after the start are skipped; the exchange is the text before the
            // first '@' and the contract the text between it and the next '@'.
            Assert.Equal("RLT2601", Bootstrap.getContractNoForMarketData(d, 2, d.Length - 2));
            Assert.Equal("EXR", Bootstrap.getExchangeNoForMarketData(d, 2, d.Length - 2));
            byte[] one = B(P('A', "EXR@RLT2601"));
            // With only one '@' after the header, both results are empty.
            Assert.Equal("", Bootstrap.getContractNoForMarketData(one, 0, one.Length));
            Assert.Equal("", Bootstrap.getExchangeNoForMarketData(one, 0, one.Length));
            // d has 29 bytes from offset 2, so length 23 covers the header plus "EXR@RLT2601";
            // with no second '@' in that range the contract is empty.
            Assert.Equal("", Bootstrap.getContractNoForMarketData(d, 2, d.Length - 6));
        }

        [Fact]
        public void GetIndexForPositionCharCountsFromTheByteAfterTheStart()
        {
            byte[] d = B("@a@b@");
            // The result is the offset from start: searching "@a@b@" from 0, the byte at start is
            // not counted, so the first '@' found is at 2 and the second at 4.
            Assert.Equal(2, Bootstrap.GetIndexForPositionChar(d, 0, 5, 1, (byte)'@'));
            Assert.Equal(4, Bootstrap.GetIndexForPositionChar(d, 0, 5, 2, (byte)'@'));
            Assert.Equal(-1, Bootstrap.GetIndexForPositionChar(d, 0, 5, 3, (byte)'@'));
            // With length 4 the range ends before index 4, so there is no second '@'.
            Assert.Equal(-1, Bootstrap.GetIndexForPositionChar(d, 0, 4, 2, (byte)'@'));
            // From start 2 the first counted '@' sits at absolute index 4, which is returned as
            // offset 2.
            Assert.Equal(2, Bootstrap.GetIndexForPositionChar(d, 2, 3, 1, (byte)'@'));
        }

        [Fact]
        public void ConvertPacketFramesThePayloadAfterX()
        {
            byte[] d = B("zz12345678zz");
            // The len field counts the payload plus the two chars of "X@": 7 bytes give len=9.
            Assert.Equal("{(len=9)X@1234567}", Encoding.ASCII.GetString(Bootstrap.ConvertPacket(d, 2, 7)));
            Assert.Equal("{(len=10)X@12345678}", Encoding.ASCII.GetString(Bootstrap.ConvertPacket(d, 2, 8)));
        }

        [Theory]
        [InlineData(49, '3', 0, 28, '1')]
        [InlineData(49, '3', 29, 28, '1')]
        [InlineData(49, '3', 24, 24, '1')]
        [InlineData(53, '3', 24, 24, '3')]
        [InlineData(53, '1', 24, 24, '5')]
        public void ConvertAPacketKeepsTheValidLengthAndSetsTheStage(byte stage, char s, int valid, int kept, char newS)
        {
            // The payload is 28 chars long. Valid length 0, or 29 (past the end), keeps all 28; 24
            // keeps 24.
            string p = P('A', "EXR@C1@" + s + "@100@101", valid, valid);
            byte[] d = B("zzz" + p + "zz");
            char[] expected = p.Substring(0, kept).ToCharArray();
            // Index 19 is the stage digit: 12 header chars plus the 7 of "EXR@C1@". Stage '1'
            // writes '1'; stage '5' leaves a '3' and turns a '1' into '5'.
            expected[19] = newS;
            Assert.Equal("{(len=" + (kept + 2) + ")X@" + new string(expected) + "}", Encoding.ASCII.GetString(Bootstrap.ConvertAPacket(d, 3, p.Length, stage)));
        }
    }
}
