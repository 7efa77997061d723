/*
 * Tests the key exchange and login. A client fetches the server's RSA public key, sends its AES
 * key and IV encrypted under it, then exchanges base64 AES messages, and market data afterwards
 * flows in plain frames. KeyClient adds these steps to TestClient. SendKey or Exchange must come
 * before any AES message, since the server learns the IV and key only through SEND_KEY.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CommonClassLib;
using Xunit;

namespace EvdeRex.Tests
{
    /// <summary>
    /// A client doing the key exchange: REQ_PUBLIC_KEY, SEND_KEY under RSA, then AES.
    /// </summary>
    public class KeyClient : TestClient
    {
        /// <summary>
        /// Each client gets a fresh random AES key and IV.
        /// </summary>
        public Aes aes = Aes.Create();

        /// <summary>
        /// Builds the plain text of a NetInfo message with only these four fields set.
        /// </summary>
        public static string Text(string code, string systemCode = "", string localSystemCode = "", string infoT = "")
            => new NetInfo { code = code, systemCode = systemCode, localSystemCode = localSystemCode, infoT = infoT }.MyToString();

        public NetInfo PublicKey()
        {
            Send("REQ_PUBLIC_KEY");
            var pk = new NetInfo();
            pk.MyReadString(Receive());
            return pk;
        }

        /// <summary>
        /// Encrypted messages travel as base64 text, framed by ObjectStringToBytes2.
        /// </summary>
        void SendB64(byte[] b) => SendRaw(CommonFunction.ObjectStringToBytes2(Convert.ToBase64String(b)));

        public void SendAes(string text) => SendB64(aes.CreateEncryptor().TransformFinalBlock(Encoding.UTF8.GetBytes(text), 0, Encoding.UTF8.GetByteCount(text)));

        /// <summary>
        /// Returns null for a null body, so a login that goes unanswered yields null.
        /// </summary>
        public string Decrypt(string body)
        {
            byte[] c = body == null ? null : Convert.FromBase64String(body);
            return c == null ? null : Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(c, 0, c.Length));
        }

        /// <summary>
        /// SEND_KEY with this key and our IV; the reply body as it comes.
        /// </summary>
        public string SendKey(string key)
        {
            NetInfo pk = PublicKey();
            var rsa = new RSACryptoServiceProvider();
            // The public key arrives with the modulus in localSystemCode and the exponent in
            // systemCode, both base64.
            rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(pk.localSystemCode), Exponent = Convert.FromBase64String(pk.systemCode) });
            // With PKCS#1 v1.5 padding (false), the whole SEND_KEY text must fit in one block,
            // which is at most 245 bytes for a 2048-bit key.
            SendB64(rsa.Encrypt(Encoding.UTF8.GetBytes(Text("SEND_KEY", Convert.ToBase64String(aes.IV), key)), false));
            return Receive();
        }

        public string Exchange() => Decrypt(SendKey(Convert.ToBase64String(aes.Key)));

        public string Login(string userId, int timeoutMs = 10000)
        {
            // The user ID is sent in infoT followed by '@'.
            SendAes(Text(CommandCode.LOGIN, infoT: userId + "@"));
            return Decrypt(Receive(timeoutMs));
        }
    }

    public class LoginTests
    {
        const string Data = "MARKET01@@@@@@&EXA@LGN2601@1@Z";

        [Fact]
        public void PublicKeyIsAnsweredPlainAndTheNextStartReadsTheSameKeyBack()
        {
            // Deleting the key file makes the first start create a new key, which the second start
            // must read back from the same file.
            File.Delete(Bootstrap.rsaKeyFile);
            for (int i = 0; i < 2; i++)
            {
                using (new TestServer("DBShare", ""))
                using (var c = new KeyClient())
                {
                    NetInfo pk = c.PublicKey();
                    Assert.Equal("REPLY_PUBLIC_KEY", pk.code);
                    // A 256-byte modulus means a 2048-bit key.
                    Assert.Equal(256, Convert.FromBase64String(pk.localSystemCode).Length);
                    string xml = File.ReadAllText(Bootstrap.rsaKeyFile);
                    // On both starts the XML key file holds exactly the modulus and exponent that
                    // were sent.
                    Assert.Contains("<Modulus>" + pk.localSystemCode + "</Modulus><Exponent>" + pk.systemCode + "</Exponent>", xml);
                }
            }
        }

        [Fact]
        public void SendKeyIsAnsweredUnderAesAndAKeyThatMakesNoAesGetsNG()
        {
            using (new TestServer("DBShare", ""))
            using (var a = new KeyClient())
            using (var b = new KeyClient())
            {
                // Status 0 means accepted. A key from which no AES can be made gets NG, and that
                // reply is checked as plain text without Decrypt.
                Assert.StartsWith("REPLY_SEND_KEY@0@", a.Exchange());
                Assert.StartsWith("REPLY_SEND_KEY@NG@", b.SendKey("c2hvcnQ="));
            }
        }

        [Fact]
        public void LoginIsAnsweredUnderAesAndThenTheSessionIsPlain()
        {
            using (new TestServer("DBShare", ""))
            using (var c = new KeyClient())
            {
                c.Exchange();
                // After login, Subscribe and Receive work without encryption.
                Assert.Equal("LOGIN@0@@@@@&stock|;future|;", c.Login("u1"));
                c.Subscribe("+", "EXA,LGN2601");
                TestServer.SendUdp(9800, "EXA@LGN2601@1@Z");
                Assert.Equal(Data, c.Receive());
            }
        }

        [Fact]
        public void SCheckClearsTheRightCheckSoALaterLoginIsNotAnswered()
        {
            using (new TestServer("DBShare", ""))
            using (var c = new KeyClient())
            {
                c.Exchange();
                // xo78 sent under AES is expected to stop the server answering the login below
                // within one second.
                c.SendAes(KeyClient.Text("xo78"));
                Assert.Null(c.Login("u1", 1000));
            }
        }

        [Fact]
        public void LoginWithoutKeyExchangeIsNotAnsweredAndServingGoesOn()
        {
            using (new TestServer("DBShare", ""))
            using (var a = new TestClient())
            using (var b = new TestClient())
            {
                // A plain LOGIN without key exchange gets no reply, yet this client can still
                // subscribe and receive, as can the other one.
                a.Send(CommandCode.LOGIN, infoT: "u1@");
                Assert.Null(a.Receive(1000));
                a.Subscribe("+", "EXA,LGN2601");
                b.Subscribe("+", "EXA,LGN2601");
                TestServer.SendUdp(9800, "EXA@LGN2601@1@Z");
                Assert.Equal(Data, a.Receive());
                Assert.Equal(Data, b.Receive());
            }
        }
    }
}
