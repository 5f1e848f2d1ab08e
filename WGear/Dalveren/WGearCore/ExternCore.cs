namespace Dalveren.WGearCore
{
    using System;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// 확장 코어
    /// </summary>
    internal class ExternCore : IDisposable
    {
        #region ■ 외부에 노출되지 않는 멤버
        /// <summary>
        /// 확장 설정 정보
        /// </summary> 
        internal ExternItem mExternItem;

        /// <summary>
        /// 확장 폼
        /// </summary>
        internal ExternForm mExternForm = null;

        /// <summary>
        /// 확장 쓰레드
        /// </summary>
        internal Thread mThread = null;

        /// <summary>
        /// 확장 단위 Live Class 이름
        /// </summary>
        internal String mName = String.Empty;
        #endregion

        #region ▶▶▶ EC_Open, _Run, _Close, Dispose

        /// <summary>
        /// 확장 생성자
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Item"></param>
        internal ExternCore(String Name, ExternItem Item)
        {
            this.mName = Name;
            this.mExternItem = Item;
            this.mExternForm = new ExternForm(this.mName, this.mExternItem);
        }
        
        /// <summary>
        /// 확장 작동
        /// 폼이 Visible = false 일때는 폼이 그려지지 않으면서 동작함
        /// 다른 방법으로 Vivible=true 이지만 화면 밖 위치에서 동작시키는 것도 필요할 때 방법으로 
        /// 사용 할 수 있음.
        /// </summary>
        /// <returns></returns>
        internal Boolean EC_Open()
        {
            // Starts the form on its own STA thread and blocks the caller until the form sets its
            // status to TRUE or FALSE; any other status keeps this loop waiting with no timeout.
            mThread = new Thread(new ThreadStart(EC_Run));
            // Windows Forms needs a single-threaded apartment for its message loop, so this must
            // be set before Start.
            mThread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive once the main threads end.
            mThread.IsBackground = true;
            mThread.Priority = ThreadPriority.AboveNormal;
            mThread.Name = this.GetType().Name + global::WGearCore.StringDecryptor.D("7") + mThread.ManagedThreadId;

            mThread.Start();

            while (true)
            {
                if (mExternForm != null)
                {
                    if (mExternForm.mStatus == ModuleStatus.TRUE)
                    {
                        return true;
                    }
                    else if (mExternForm.mStatus == ModuleStatus.FALSE)
                    {
                        return false;
                    }
                }

                // Sleeping one millisecond yields the processor while the form thread updates its
                // status.
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// 확장
        /// </summary>
        private void EC_Run()
        {
            Application.EnableVisualStyles();
            // Runs the message loop on this thread until the form closes; the thread ends with it.
            Application.Run(this.mExternForm);
        }

        /// <summary>
        /// 확장 작동 중지
        /// </summary>
        private void EC_Close()
        {
            if (mExternForm != null)
            {
                mExternForm.Close();
            }

            // Clearing the reference makes repeated close calls do nothing.
            mExternForm = null;
        }
        bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {

                }

                // Closes the form on both the dispose and finalizer paths; the flag keeps it to
                // one time.
                this.EC_Close();

                disposedValue = true;
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
        } 
        #endregion
    }    
}
