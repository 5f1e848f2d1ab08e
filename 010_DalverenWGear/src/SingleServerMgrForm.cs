using System;
using System.Windows.Forms;
using Dalveren.WGear.Properties;

namespace Dalveren.WGear
{
    /// <summary>
    /// 단일 프로세스 서버(ExecMode=SingleServerMgr)의 숨은 폼. 열리면 SingleServerMgr 의 서버를 시작하고, 닫히면 멈춘다.
    /// </summary>
    class SingleServerMgrForm : Form
    {
        SingleServerMgr mSingleServerMgr;

        internal SingleServerMgrForm()
        {
            Name = "SingleServerMgrForm";
            Text = "SingleServerMgrForm";
            ClientSize = new System.Drawing.Size(294, 151);
        }

        protected override void OnLoad(EventArgs e)
        {
            Visible = false;
            ShowInTaskbar = false;

            base.OnLoad(e);

            mSingleServerMgr = new SingleServerMgr(this);
            if (!mSingleServerMgr.StartServer())
            {
                Console.Error.WriteLine(Resources.ERROR_OCCURRED_WHILE_EXECUTING_WGEAR);
                Close();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            mSingleServerMgr?.Dispose();
            mSingleServerMgr = null;
            base.OnClosed(e);
        }
    }
}
