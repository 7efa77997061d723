using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AuthCommon;
using CommonClassLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdeRex.Tests
{
    /// <summary>
    /// Gives this process the shipped settings (EvdeRex.exe.config) with overrides, in the config
    /// file that CfgManager opens, and puts the shipped settings back on Dispose.
    /// </summary>
    public class TestConfig : IDisposable
    {
        static readonly string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvdeRex.exe.config");

        static TcpListener oneRunAtATime;

        // The config file that CfgManager opens.
        public static readonly string own = Path.Combine(Environment.CurrentDirectory, Environment.GetCommandLineArgs()[0]) + ".config";

        public TestConfig(params string[] keyValues)
        {
            // Test runs share the ports and this config file, so a run waits for any other one.
            while (oneRunAtATime == null)
            {
                try
                {
                    oneRunAtATime = new TcpListener(IPAddress.Loopback, 8685);
                    oneRunAtATime.Start();
                }
                catch (SocketException)
                {
                    oneRunAtATime = null;
                    Thread.Sleep(1000);
                }
            }
            Apply(keyValues);
        }

        public static void Apply(string[] keyValues)
        {
            XElement settings = XDocument.Load(shipped).Root.Element("appSettings");
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                settings.Elements("add").Where(e => (string)e.Attribute("key") == keyValues[i]).Remove();
                settings.Add(new XElement("add", new XAttribute("key", keyValues[i]), new XAttribute("value", keyValues[i + 1])));
            }
            XDocument doc = XDocument.Load(own);
            doc.Root.Elements("appSettings").Remove();
            doc.Root.Add(settings);
            doc.Save(own);
            new CfgManager();
            ReloadContractSettings();
        }

        /// <summary>
        /// ContractManager reads these settings once, when the program starts; a method of its own
        /// so that the JIT starts ContractManager only after the file is written.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ReloadContractSettings()
        {
            ContractManager.DB_CONN_DESC = CfgManager.getInstance().DBShare;
            ContractManager.getContractFlag = CfgManager.getInstance().SqlGetContracts;
            ContractManager.stockDBConnList = null;
        }

        public void Dispose()
        {
            Apply(new string[0]);
        }
    }

    /// <summary>
    /// The server as the main window starts it: Bootstrap.init and fire with the given settings.
    /// </summary>
    public class TestServer : IDisposable
    {
        static bool bufferSet;
        public Bootstrap boot = new Bootstrap();
        public MemoryLogger log = new MemoryLogger();
        TestConfig config;

        public TestServer(params string[] settings)
        {
            config = new TestConfig(settings);
            if (!bufferSet)
            {
                // The program's long-running loops each hold a pool thread; a test process
                // starts many servers, so the pool starts with room for them.
                ThreadPool.SetMinThreads(64, 64);
                SendWorker.SetSendBuffer();
                bufferSet = true;
            }
            boot.init(log, new ZDLogger());
            boot.fire();
        }

        bool stopped;

        public void Stop()
        {
            if (!stopped)
            {
                stopped = true;
                boot.stop();
            }
        }

        public void Dispose()
        {
            Stop();
            config.Dispose();
        }

        /// <summary>
        /// Reads a log file that the program still holds open.
        /// </summary>
        public static string ReadLog(string path)
        {
            using (var r = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return r.ReadToEnd();
            }
        }

        /// <summary>
        /// Waits, within a bound, for a log file that the program writes on another thread to hold the text.
        /// </summary>
        public static bool LogHas(string path, string text)
        {
            return SpinWait.SpinUntil(() => File.Exists(path) && ReadLog(path).Contains(text), 10000);
        }

        public static void SendUdp(int port, string datagram)
        {
            using (var udp = new UdpClient())
            {
                byte[] b = Encoding.ASCII.GetBytes(datagram);
                udp.Send(b, b.Length, "127.0.0.1", port);
            }
        }
    }

    public class MemoryLogger : ZDLogger
    {
        public List<string> lines = new List<string>();

        protected override void write(string line)
        {
            lines.Add(line);
            Console.WriteLine(line);
        }

        public bool Has(string text)
        {
            lock (logLock)
            {
                return lines.Exists(l => l.Contains(text));
            }
        }
    }

    /// <summary>
    /// A client of the client link: sends NetInfo frames and reads frame bodies.
    /// Reads wait up to 10 s: Mono adds a pool thread only each half second, so the first server of a run may take seconds to answer.
    /// </summary>
    public class TestClient : IDisposable
    {
        public TcpClient tcp;
        NetworkStream stream;
        NetInfoParserV2 parser = new NetInfoParserV2();
        Queue<byte[]> frames = new Queue<byte[]>();

        public TestClient(int port = 8686)
        {
            tcp = new TcpClient("127.0.0.1", port);
            stream = tcp.GetStream();
        }

        public void Send(string code, string errorCode = "", string todayCanUse = "", string systemCode = "", string infoT = "")
        {
            var ni = new NetInfo { code = code, errorCode = errorCode, todayCanUse = todayCanUse, systemCode = systemCode, infoT = infoT };
            SendRaw(CommonFunction.ObjectStringToBytes2(ni.MyToString()));
        }

        /// <summary>
        /// Sends a MARKET01 request and waits for a heartbeat round trip, so the request is done.
        /// </summary>
        public void Subscribe(string todayCanUse, string infoT, string stage = "10", string systemCode = "")
        {
            Send(CommandCode.MARKET01, stage, todayCanUse, systemCode, infoT);
            Send(CommandCode.HEARTBIT);
            Assert.NotNull(WaitFor(CommandCode.HEARTBIT + "@"));
        }

        public void SendRaw(byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// The next frame body, or null when none comes within the time.
        /// </summary>
        public byte[] ReceiveBytes(int timeoutMs = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            byte[] buf = new byte[65536];
            while (frames.Count == 0)
            {
                int left = (int)(end - DateTime.Now).TotalMilliseconds;
                if (left <= 0)
                {
                    return null;
                }
                tcp.Client.ReceiveTimeout = left;
                int n;
                try
                {
                    n = stream.Read(buf, 0, buf.Length);
                }
                catch (IOException)
                {
                    return null;
                }
                if (n == 0)
                {
                    return null;
                }
                foreach (byte[] f in parser.parse(buf, 0, n))
                {
                    frames.Enqueue(f);
                }
            }
            return frames.Dequeue();
        }

        public string Receive(int timeoutMs = 10000)
        {
            byte[] b = ReceiveBytes(timeoutMs);
            return b == null ? null : Encoding.UTF8.GetString(b);
        }

        /// <summary>
        /// Reads until a body contains the text; returns it, or null.
        /// </summary>
        public string WaitFor(string text, int timeoutMs = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end)
            {
                string s = Receive((int)Math.Max(1, (end - DateTime.Now).TotalMilliseconds));
                if (s != null && s.Contains(text))
                {
                    return s;
                }
            }
            return null;
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
