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

            // Mono 은 ShowInTaskbar 로 핸들을 다시 만들 때 Load 를 한 번 더 부른다
            if (mSingleServerMgr != null) return;

            mSingleServerMgr = new SingleServerMgr(this);
            if (!mSingleServerMgr.StartServer())
            {
                Console.Error.WriteLine(Resources.ERROR_OCCURRED_WHILE_EXECUTING_WGEAR);
                Close();
            }
        }

        // 숨은 폼은 핸들 없이 닫히면 OnClosed 없이 Dispose 된다: 서버는 여기서 멈춘다
        protected override void Dispose(bool disposing)
        {
            if (disposing && mSingleServerMgr != null)
            {
                mSingleServerMgr.Dispose();
                mSingleServerMgr = null;
            }
            base.Dispose(disposing);
        }
    }
}
