/*
 * This is a window that starts and stops a Bootstrap server instance, shows its statistics, and
 * passes option changes to the saved configuration and to the running instance. Start builds a new
 * Bootstrap each time, reusing loggers made on the first start. Stop drops that instance. The
 * redirect, connectable and filter handlers act on an instance only while one runs. Start reads
 * the redirect and connectable boxes, so changes made while stopped still apply.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AuthCommon;

namespace EvdeRex
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// This is read from the configuration when the type loads. The constructor reads it again,
        /// and the checkbox handler keeps it in step.
        /// </summary>
        public static bool CanSubAll = CfgManager.getInstance().CanSubAll;

        /// <summary>
        /// This flag is static, so the send buffer is set only once per process, however often
        /// Start runs.
        /// </summary>
        private static bool sendBufferSet = false;
        private Bootstrap bootstrap;
        private ZDLogger errorLogger;
        private ZDLogger clientInLogger;

        public Form1()
        {
            InitializeComponent();

            CfgManager cfgMan = CfgManager.getInstance();
            this.Text = cfgMan.AppDesciption;
            CanSubAll = cfgMan.CanSubAll;
            chkCanSubAll.Checked = CanSubAll;
            // The feed is not connectable while a backup redirect is set, until it is switched on.
            chkConnectable.Checked = string.IsNullOrEmpty(cfgMan.redirectSub2Bak);
            txtFilterExchangeNo.Text = cfgMan.FilterExchangeNo;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // The match ignores case, so "yes" also starts at once. Any other value, including a
            // missing one, leaves starting to the user.
            if ("Yes".Equals(CfgManager.getInstance().AutoStart, StringComparison.CurrentCultureIgnoreCase))
            {
                btnStart_Click(sender, e);
            }
        }

        internal void btnStart_Click(object sender, EventArgs e)
        {
            if (!sendBufferSet)
            {
                SendWorker.SetSendBuffer();
                sendBufferSet = true;
            }
            // The loggers are made on the first start and kept, so later stop and start cycles
            // write to the same logger objects.
            if (errorLogger == null)
            {
                errorLogger = new SynWriteLogger("Error.log");
                clientInLogger = new SynWriteLogger("ClientIn.log");
            }

            Bootstrap boot = new Bootstrap();
            boot.init(errorLogger, clientInLogger);
            boot.fire();
            // The flags are taken from the boxes as they are now, so toggles made while stopped
            // reach the new instance.
            boot.setRedirectFlag(chkRedirectMain.Checked, chkRedirectBak.Checked);
            boot.setConnectableFlag(chkConnectable.Checked);
            bootstrap = boot;

            // Disabling Start here prevents a second Bootstrap from being created while one runs.
            btnStart.Enabled = false;
            btnStop.Enabled = true;
        }

        internal void btnStop_Click(object sender, EventArgs e)
        {
            if (bootstrap != null)
            {
                bootstrap.stop();
                bootstrap = null;
            }
            // The timer does nothing while no instance exists, so the list stays empty until the
            // next start.
            lvStatistics.Items.Clear();
            btnStart.Enabled = true;
            btnStop.Enabled = false;
        }

        internal void timerStatistics_Tick(object sender, EventArgs e)
        {
            if (bootstrap == null)
            {
                return;
            }
            // The list is rebuilt on each tick. The key goes in the first column and the array
            // fills the rest, so "A" with {"1","2"} shows as A | 1 | 2.
            Dictionary<string, string[]> statistics = bootstrap.getStatistics();
            lvStatistics.BeginUpdate();
            lvStatistics.Items.Clear();
            foreach (KeyValuePair<string, string[]> kv in statistics)
            {
                ListViewItem item = new ListViewItem(kv.Key);
                item.SubItems.AddRange(kv.Value);
                lvStatistics.Items.Add(item);
            }
            lvStatistics.EndUpdate();
        }

        internal void chkCanSubAll_CheckedChanged(object sender, EventArgs e)
        {
            // Returning here when nothing changed keeps the constructor's setting of the box from
            // saving the configuration again.
            if (CanSubAll == chkCanSubAll.Checked)
            {
                return;
            }
            CanSubAll = chkCanSubAll.Checked;
            CfgManager cfgMan = CfgManager.getInstance();
            cfgMan.CanSubAll = CanSubAll;
            cfgMan.saveCredentials();
        }

        internal void chkRedirect_CheckedChanged(object sender, EventArgs e)
        {
            if (bootstrap != null)
            {
                bootstrap.setRedirectFlag(chkRedirectMain.Checked, chkRedirectBak.Checked);
            }
        }

        internal void chkConnectable_CheckedChanged(object sender, EventArgs e)
        {
            if (bootstrap != null)
            {
                bootstrap.setConnectableFlag(chkConnectable.Checked);
            }
        }

        internal void btnFilterExchangeNo_Click(object sender, EventArgs e)
        {
            CfgManager cfgMan = CfgManager.getInstance();
            // The filter is saved even while stopped. A running instance is also updated at once.
            cfgMan.FilterExchangeNo = txtFilterExchangeNo.Text;
            cfgMan.saveCredentials();
            if (bootstrap != null)
            {
                bootstrap.UpdateFilterExchangeNo(txtFilterExchangeNo.Text);
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The static stop flag is raised before the instance stops, then the normal Stop path
            // runs.
            Bootstrap.stopProcessData = true;
            btnStop_Click(sender, e);
        }
    }
}
