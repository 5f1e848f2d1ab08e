using System;
using System.Windows.Forms;
using Dalveren.WGear.Properties;

namespace Dalveren.WGear
{
    class WebsocketMgrForm : BaseForm
    {
        WebsocketMgr mWebsocketMgr;
        private Label PID;

        internal WebsocketMgrForm()
        {
            InitializeComponent();
            PID.Text = string.Format(ST._ᶜ, System.Diagnostics.Process.GetCurrentProcess().Id);
        }

        protected override void OnLoad(EventArgs e)
        {
            Visible = false;
            ShowInTaskbar = false;

            base.OnLoad(e);

            mWebsocketMgr = new WebsocketMgr(this);
            if (!mWebsocketMgr.Start())
            {
                string msg = string.Format(ST._ᶠ, Resources.ERROR_OCCURRED_WHILE_EXECUTING_WGEAR);
                Console.Error.WriteLine(msg);
                MessageBox.Show(this, msg);
                mParent.Kill();
                return;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            mWebsocketMgr?.Stop();
            base.OnClosed(e);
        }

        private void InitializeComponent()
        {
            PID = new Label();
            SuspendLayout();
            PID.AutoSize = true;
            PID.Location = new System.Drawing.Point(26, 23);
            PID.Name = "PID";
            PID.Text = "PID";
            ClientSize = new System.Drawing.Size(294, 151);
            Controls.Add(PID);
            Name = "WebsocketMgrForm";
            Text = "WebsocketMgrForm";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
