/*
 * Drives the WinForms main window, Form1, and checks that its buttons, check boxes and filter
 * field start, stop and steer the server. Window builds the form inside Application.Run on its own
 * STA thread and waits for Shown. Every later access goes through Do, which runs on the form's
 * thread via Invoke. Tests set configuration through TestConfig, mostly with AutoStart so the
 * server runs on load. They observe the effects through TestClient connections, UDP datagrams to
 * port 9800 and, for saved settings, a fresh CfgManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EvdeRex.Tests
{
    public class MainWindowTests
    {
        const string Head = "MARKET01@@@@@@&";

        /// <summary>
        /// The main window, run by Application.Run on a thread of its own; Do runs on that thread.
        /// </summary>
        class Window : IDisposable
        {
            public Form1 form;
            Thread thread;

            public Window()
            {
                // Raises the pool minimum to 64 worker and 64 I/O threads, so pool threads start
                // without the pool's gradual growth.
                ThreadPool.SetMinThreads(64, 64);
                var shown = new ManualResetEvent(false);
                Exception error = null;
                // The form is created and run on this thread, since WinForms controls must be used
                // from the thread that created them.
                thread = new Thread(() =>
                {
                    try
                    {
                        form = new Form1();
                        // Shown signals the constructor that the form is up; a failure signals
                        // too, keeping the exception for the check below.
                        form.Shown += (s, e) => shown.Set();
                        Application.Run(form);
                    }
                    catch (Exception e)
                    {
                        error = e;
                        shown.Set();
                    }
                });
                // WinForms requires a single-threaded apartment.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                Assert.True(shown.WaitOne(20000));
                Assert.Null(error);
            }

            public T Do<T>(Func<T> f)
            {
                // Invoke runs f on the form's thread and waits for it, returning the result as
                // object, which is cast back to T.
                return (T)form.Invoke(f);
            }

            public void Do(Action a)
            {
                form.Invoke(a);
            }

            public void Dispose()
            {
                // Closing the form ends Application.Run so the thread can be joined;
                // stopProcessData is static and is reset for later tests.
                Do(() => form.Close());
                thread.Join();
                Bootstrap.stopProcessData = false;
            }
        }

        [Fact]
        public void StartAndStopButtonsRunTheServer()
        {
            using (new TestConfig("DBShare", "", "AppDesciption", "Main window"))
            using (var w = new Window())
            {
                Assert.Equal("Main window", w.Do(() => w.form.Text));
                // Before Start is clicked nothing is listening, so connecting throws
                // SocketException.
                Assert.Throws<SocketException>(() => new TestClient());
                w.Do(() => w.form.btnStart.PerformClick());
                using (var c = new TestClient())
                {
                    // A subscription succeeding shows the started server is serving; the client
                    // closes before Stop is clicked.
                    c.Subscribe("+", "EXW,WIN2601");
                }
                w.Do(() => w.form.btnStop.PerformClick());
                Assert.Throws<SocketException>(() => new TestClient());
            }
        }

        [Fact]
        public void AutoStartStartsOnLoadAndClosingStops()
        {
            using (new TestConfig("DBShare", "", "AutoStart", "Yes"))
            {
                using (var w = new Window())
                {
                    // With AutoStart the server runs once the form loads, and closing the form
                    // through Dispose must stop it.
                    new TestClient().Dispose();
                }
                Assert.Throws<SocketException>(() => new TestClient());
            }
        }

        [Fact]
        public void StatisticsListShowsAConnectedClient()
        {
            using (new TestConfig("DBShare", "", "AutoStart", "Yes"))
            using (var w = new Window())
            using (var c = new TestClient())
            {
                c.Subscribe("+", "EXW,STW2601");
                string me = c.tcp.Client.LocalEndPoint.ToString();
                // Looks up the statistics row whose text is this client's local endpoint, polling
                // for up to 8 s until it appears.
                Func<ListViewItem> row = () => w.Do(() => w.form.lvStatistics.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == me));
                DateTime end = DateTime.Now.AddSeconds(8);
                while (row() == null && DateTime.Now < end)
                {
                    Thread.Sleep(200);
                }
                // This client's row shows 0 in its second column, while the list's first row shows
                // 1.
                Assert.Equal("0", row().SubItems[1].Text);
                Assert.Equal("1", w.Do(() => w.form.lvStatistics.Items[0].SubItems[1].Text));
            }
        }

        [Fact]
        public void SubscribeAllCheckBoxGatesPlusPlusAndIsSaved()
        {
            // allContracts is static; it is swapped for a one-item list so that '++' covers
            // ALL2601, and restored in finally.
            List<string> all = ContractManager.allContracts;
            ContractManager.allContracts = new List<string> { "ALL2601" };
            try
            {
                using (new TestConfig("DBShare", "", "AutoStart", "Yes", "CanSubAll", "No"))
                using (var w = new Window())
                using (var c = new TestClient())
                {
                    Assert.False(w.Do(() => w.form.chkCanSubAll.Checked));
                    // With the box unchecked, '++' is refused and the datagram never arrives.
                    c.Subscribe("++", "");
                    TestServer.SendUdp(9800, "EXA@ALL2601@1@Y");
                    Assert.Null(c.Receive(500));
                    // After the box is checked, a second '++' succeeds and the next datagram
                    // arrives.
                    w.Do(() => w.form.chkCanSubAll.Checked = true);
                    c.Subscribe("++", "");
                    TestServer.SendUdp(9800, "EXA@ALL2601@2@Y");
                    Assert.Equal(Head + "EXA@ALL2601@2@Y", c.Receive());
                    // A freshly constructed CfgManager is expected to report the checked box,
                    // showing the setting was saved.
                    new CfgManager();
                    Assert.True(CfgManager.getInstance().CanSubAll);
                }
            }
            finally
            {
                ContractManager.allContracts = all;
            }
        }

        [Fact]
        public void RedirectConnectableAndFilterControlsSteerTheFeed()
        {
            using (var main = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9811)))
            using (var bak = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9812)))
            using (new TestConfig("DBShare", "", "AutoStart", "Yes", "REDIRECT_SUB2", "127.0.0.1:9811", "REDIRECT_SUB2BAK", "127.0.0.1:9812"))
            using (var w = new Window())
            using (var c = new TestClient())
            {
                // main and bak listen as the targets named by REDIRECT_SUB2 and REDIRECT_SUB2BAK.
                main.Client.ReceiveTimeout = bak.Client.ReceiveTimeout = 3000;
                var from = new IPEndPoint(IPAddress.Any, 0);
                c.Subscribe("+", "EXR,WRD2601");
                // With both redirect boxes checked, each datagram goes unframed to both targets,
                // and the subscribed client receives nothing until Connectable is checked.
                w.Do(() => w.form.chkRedirectMain.Checked = w.form.chkRedirectBak.Checked = true);
                TestServer.SendUdp(9800, "EXR@WRD2601@1@Y");
                Assert.Equal("EXR@WRD2601@1@Y", Encoding.ASCII.GetString(main.Receive(ref from)));
                Assert.Equal("EXR@WRD2601@1@Y", Encoding.ASCII.GetString(bak.Receive(ref from)));
                Assert.Null(c.Receive(500));
                w.Do(() => w.form.chkConnectable.Checked = true);
                TestServer.SendUdp(9800, "EXR@WRD2601@2@Y");
                Assert.Equal(Head + "EXR@WRD2601@2@Y", c.Receive());
                w.Do(() =>
                {
                    // Filtering exchange EXR stops its data reaching the client, and a fresh
                    // CfgManager shows the filter value was saved.
                    w.form.txtFilterExchangeNo.Text = "EXR";
                    w.form.btnFilterExchangeNo.PerformClick();
                });
                TestServer.SendUdp(9800, "EXR@WRD2601@3@Y");
                Assert.Null(c.Receive(500));
                new CfgManager();
                Assert.Equal("EXR", CfgManager.getInstance().FilterExchangeNo);
            }
        }
    }
}
