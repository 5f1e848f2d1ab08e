using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Dalveren.WGear
{
    /// <summary>
    /// 하위 프로세스(HttpMgr, WebSocketMgr, ClientSession) 폼의 기본 클래스
    /// 부모 프로세스(인자 ParentId)가 종료되면 함께 종료한다.
    /// </summary>
    class BaseForm : Form
    {
        /// <summary>
        /// 부모 프로세스 (ParentId가 없으면 자기 자신: 시작 실패 시 Kill()로 자신이 종료됨)
        /// </summary>
        internal Process mParent;

        private Timer mParentMonitor;

        internal BaseForm()
        {
            try
            {
                mParent = ArgsInfo.ParentID > 0 ? Process.GetProcessById(ArgsInfo.ParentID) : Process.GetCurrentProcess();
            }
            catch (ArgumentException)
            {
                // 부모 프로세스가 이미 종료됨
                Console.Error.WriteLine("Parent process {0} is gone.", ArgsInfo.ParentID);
                mParent = null;
            }

            // 핸들 생성 후 바꾸면 핸들이 다시 만들어져 (Mono) OnLoad 가 한 번 더 불린다
            ShowInTaskbar = false;

            mParentMonitor = new Timer { Interval = 1000 };
            mParentMonitor.Tick += OnParentMonitor;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            mParentMonitor.Start();
            OnParentMonitor(this, EventArgs.Empty);
        }

        internal bool IsParentAlive()
        {
            try
            {
                return mParent != null && !mParent.HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void OnParentMonitor(object sender, EventArgs e)
        {
            if (!IsParentAlive())
            {
                Console.WriteLine("Parent process {0} has exited. {1} ends.", ArgsInfo.ParentID, ArgsInfo.ExecMode);
                mParentMonitor.Stop();
                Close();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            mParentMonitor.Stop();
            base.OnClosed(e);
        }
    }
}
