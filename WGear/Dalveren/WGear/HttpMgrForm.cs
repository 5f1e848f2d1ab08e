/*
 * A hidden form that shows the current process ID and ties an HttpMgr to its own lifetime. Loading
 * the form creates and starts the manager, and closing the form stops it. If the start fails, the
 * error goes to standard error and a message box before mParent.Kill is called.
 */
using System;
using System.Windows.Forms;
using Dalveren.WGear.Properties;

namespace Dalveren.WGear
{
    class HttpMgrForm : BaseForm
    {
        HttpMgr mHttpMgr;
        private System.ComponentModel.IContainer components;
        private Label PID;

        internal HttpMgrForm()
        {
            InitializeComponent();
            PID.Text = string.Format(ST._ᶜ, System.Diagnostics.Process.GetCurrentProcess().Id);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Hiding the form and dropping it from the taskbar before base.OnLoad keeps the window
            // out of sight.
            Visible = false;
            ShowInTaskbar = false;

            base.OnLoad(e);

            mHttpMgr = new HttpMgr(this);
            // Start reports failure through its return value.
            if (!mHttpMgr.Start())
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
            mHttpMgr.Stop();
            base.OnClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            PID = new Label();
            SuspendLayout();
            PID.AutoSize = true;
            PID.Location = new System.Drawing.Point(26, 23);
            PID.Name = "PID";
            PID.Size = new System.Drawing.Size(53, 12);
            PID.TabIndex = 0;
            PID.Text = "PID";
            AutoScaleDimensions = new System.Drawing.SizeF(7f, 12f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(294, 151);
            Controls.Add(PID);
            Name = "HttpMgrForm";
            Text = "HttpMgrForm";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
