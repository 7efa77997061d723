namespace EvdeRex
{
    partial class Form1
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnStart = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.chkCanSubAll = new System.Windows.Forms.CheckBox();
            this.chkRedirectMain = new System.Windows.Forms.CheckBox();
            this.chkRedirectBak = new System.Windows.Forms.CheckBox();
            this.chkConnectable = new System.Windows.Forms.CheckBox();
            this.lblFilterExchangeNo = new System.Windows.Forms.Label();
            this.txtFilterExchangeNo = new System.Windows.Forms.TextBox();
            this.btnFilterExchangeNo = new System.Windows.Forms.Button();
            this.lvStatistics = new System.Windows.Forms.ListView();
            this.colClient = new System.Windows.Forms.ColumnHeader();
            this.colPending = new System.Windows.Forms.ColumnHeader();
            this.colMaxSent = new System.Windows.Forms.ColumnHeader();
            this.colTime = new System.Windows.Forms.ColumnHeader();
            this.timerStatistics = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // btnStart
            // 
            this.btnStart.Location = new System.Drawing.Point(12, 12);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(75, 23);
            this.btnStart.TabIndex = 0;
            this.btnStart.Text = "Start";
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnStop
            // 
            this.btnStop.Enabled = false;
            this.btnStop.Location = new System.Drawing.Point(93, 12);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(75, 23);
            this.btnStop.TabIndex = 1;
            this.btnStop.Text = "Stop";
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // chkCanSubAll
            // 
            this.chkCanSubAll.AutoSize = true;
            this.chkCanSubAll.Location = new System.Drawing.Point(190, 16);
            this.chkCanSubAll.Name = "chkCanSubAll";
            this.chkCanSubAll.TabIndex = 2;
            this.chkCanSubAll.Text = "Subscribe all";
            this.chkCanSubAll.CheckedChanged += new System.EventHandler(this.chkCanSubAll_CheckedChanged);
            // 
            // chkRedirectMain
            // 
            this.chkRedirectMain.AutoSize = true;
            this.chkRedirectMain.Location = new System.Drawing.Point(12, 45);
            this.chkRedirectMain.Name = "chkRedirectMain";
            this.chkRedirectMain.TabIndex = 3;
            this.chkRedirectMain.Text = "Redirect main";
            this.chkRedirectMain.CheckedChanged += new System.EventHandler(this.chkRedirect_CheckedChanged);
            // 
            // chkRedirectBak
            // 
            this.chkRedirectBak.AutoSize = true;
            this.chkRedirectBak.Location = new System.Drawing.Point(130, 45);
            this.chkRedirectBak.Name = "chkRedirectBak";
            this.chkRedirectBak.TabIndex = 4;
            this.chkRedirectBak.Text = "Redirect backup";
            this.chkRedirectBak.CheckedChanged += new System.EventHandler(this.chkRedirect_CheckedChanged);
            // 
            // chkConnectable
            // 
            this.chkConnectable.AutoSize = true;
            this.chkConnectable.Location = new System.Drawing.Point(260, 45);
            this.chkConnectable.Name = "chkConnectable";
            this.chkConnectable.TabIndex = 5;
            this.chkConnectable.Text = "Connectable";
            this.chkConnectable.CheckedChanged += new System.EventHandler(this.chkConnectable_CheckedChanged);
            // 
            // lblFilterExchangeNo
            // 
            this.lblFilterExchangeNo.AutoSize = true;
            this.lblFilterExchangeNo.Location = new System.Drawing.Point(12, 77);
            this.lblFilterExchangeNo.Name = "lblFilterExchangeNo";
            this.lblFilterExchangeNo.TabIndex = 6;
            this.lblFilterExchangeNo.Text = "Filtered exchanges";
            // 
            // txtFilterExchangeNo
            // 
            this.txtFilterExchangeNo.Location = new System.Drawing.Point(130, 74);
            this.txtFilterExchangeNo.Name = "txtFilterExchangeNo";
            this.txtFilterExchangeNo.Size = new System.Drawing.Size(250, 20);
            this.txtFilterExchangeNo.TabIndex = 7;
            // 
            // btnFilterExchangeNo
            // 
            this.btnFilterExchangeNo.Location = new System.Drawing.Point(390, 72);
            this.btnFilterExchangeNo.Name = "btnFilterExchangeNo";
            this.btnFilterExchangeNo.Size = new System.Drawing.Size(75, 23);
            this.btnFilterExchangeNo.TabIndex = 8;
            this.btnFilterExchangeNo.Text = "Apply";
            this.btnFilterExchangeNo.Click += new System.EventHandler(this.btnFilterExchangeNo_Click);
            // 
            // lvStatistics
            // 
            this.lvStatistics.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvStatistics.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colClient,
            this.colPending,
            this.colMaxSent,
            this.colTime});
            this.lvStatistics.FullRowSelect = true;
            this.lvStatistics.Location = new System.Drawing.Point(12, 105);
            this.lvStatistics.Name = "lvStatistics";
            this.lvStatistics.Size = new System.Drawing.Size(560, 245);
            this.lvStatistics.TabIndex = 9;
            this.lvStatistics.UseCompatibleStateImageBehavior = false;
            this.lvStatistics.View = System.Windows.Forms.View.Details;
            // 
            // colClient
            // 
            this.colClient.Text = "Client";
            this.colClient.Width = 180;
            // 
            // colPending
            // 
            this.colPending.Text = "Pending";
            this.colPending.Width = 100;
            // 
            // colMaxSent
            // 
            this.colMaxSent.Text = "Max,Sent";
            this.colMaxSent.Width = 150;
            // 
            // colTime
            // 
            this.colTime.Text = "Time";
            this.colTime.Width = 100;
            // 
            // timerStatistics
            // 
            this.timerStatistics.Enabled = true;
            this.timerStatistics.Interval = 3000;
            this.timerStatistics.Tick += new System.EventHandler(this.timerStatistics_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(584, 362);
            this.Controls.Add(this.lvStatistics);
            this.Controls.Add(this.btnFilterExchangeNo);
            this.Controls.Add(this.txtFilterExchangeNo);
            this.Controls.Add(this.lblFilterExchangeNo);
            this.Controls.Add(this.chkConnectable);
            this.Controls.Add(this.chkRedirectBak);
            this.Controls.Add(this.chkRedirectMain);
            this.Controls.Add(this.chkCanSubAll);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.btnStart);
            this.Name = "Form1";
            this.Text = "Form1";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        internal System.Windows.Forms.Button btnStart;
        internal System.Windows.Forms.Button btnStop;
        internal System.Windows.Forms.CheckBox chkCanSubAll;
        internal System.Windows.Forms.CheckBox chkRedirectMain;
        internal System.Windows.Forms.CheckBox chkRedirectBak;
        internal System.Windows.Forms.CheckBox chkConnectable;
        private System.Windows.Forms.Label lblFilterExchangeNo;
        internal System.Windows.Forms.TextBox txtFilterExchangeNo;
        internal System.Windows.Forms.Button btnFilterExchangeNo;
        internal System.Windows.Forms.ListView lvStatistics;
        private System.Windows.Forms.ColumnHeader colClient;
        private System.Windows.Forms.ColumnHeader colPending;
        private System.Windows.Forms.ColumnHeader colMaxSent;
        private System.Windows.Forms.ColumnHeader colTime;
        private System.Windows.Forms.Timer timerStatistics;
    }
}
