using System;
using System.ServiceProcess;
using System.Threading;

namespace Dalveren.WGear
{
    /// <summary>
    /// 서비스 감시 (ExecMode=ServiceMonitor) : 이름의 서비스 상태를 주기적으로 확인하고, 중지되면 다시 시작한다
    /// </summary>
    internal class ServiceMonitor : IDisposable
    {
        private const int DEFAULT_INTERVAL = 1000;

        private ServiceController mController;
        private Timer mTimer;
        private bool mRestart;
        private int mRestartCount;
        private string mLastState;
        private readonly object mLock = new object();

        /// <summary>
        /// 감시하는 서비스 이름
        /// </summary>
        internal string Name { get; private set; }

        /// <summary>
        /// 서비스 감시를 시작한다
        /// </summary>
        /// <param name="name">서비스 이름</param>
        /// <param name="restart">중지되면 다시 시작할지 여부</param>
        internal void Start(string name, bool restart)
        {
            Stop();

            lock (mLock)
            {
                Name = name;
                mRestart = restart;
                mRestartCount = 0;
                mLastState = null;
                mController = new ServiceController(name);

                int interval = (Config.Retry != null && Config.Retry.IntervalTime > 0) ? Config.Retry.IntervalTime : DEFAULT_INTERVAL;
                Console.WriteLine("ServiceMonitor start : {0} (restart={1}, interval={2}ms)", name, restart, interval);

                mTimer = new Timer(OnCheck, null, 0, interval);
            }
        }

        private void OnCheck(object state)
        {
            lock (mLock)
            {
                if (mController == null) return;

                try
                {
                    mController.Refresh();
                    ServiceControllerStatus status = mController.Status;
                    Report(status.ToString());

                    if (status == ServiceControllerStatus.Stopped && mRestart)
                    {
                        // 재시작 설정(Retry)이 켜져 있으면 Count 회까지만 다시 시작
                        if (Config.Retry != null && Config.Retry.Enabled && mRestartCount >= Config.Retry.Count)
                        {
                            Report("retry count exceeded : " + mRestartCount);
                            return;
                        }

                        mRestartCount++;
                        Console.WriteLine("ServiceMonitor restart : {0} ({1})", Name, mRestartCount);
                        mController.Start();
                    }
                }
                catch (Exception ex)
                {
                    Report(ex.GetType().Name + " : " + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// 상태가 바뀐 때만 기록한다
        /// </summary>
        private void Report(string state, bool error = false)
        {
            if (state == mLastState) return;
            mLastState = state;

            if (error) Console.Error.WriteLine("ServiceMonitor {0} : {1}", Name, state);
            else Console.WriteLine("ServiceMonitor {0} : {1}", Name, state);
        }

        private void Stop()
        {
            lock (mLock)
            {
                if (mTimer != null)
                {
                    mTimer.Dispose();
                    mTimer = null;
                }

                if (mController != null)
                {
                    mController.Dispose();
                    mController = null;
                    Console.WriteLine("ServiceMonitor stop : {0}", Name);
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
