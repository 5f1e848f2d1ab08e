using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Dalveren.WGear
{
    /// <summary>
    /// WGear 윈도우 서비스 : WGearMain 을 ExecMode=ServiceServerMgr 로 시작하고, 사용자 세션 변경을 넘긴다
    /// </summary>
    internal class WGearService : ServiceBase
    {
        private WGearMain mMain;

        internal WGearService()
        {
            ServiceName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;
            CanStop = true;
        }

        protected override void OnStart(string[] args)
        {
            List<string> list = new List<string>(args ?? new string[0]);
            list.RemoveAll(x => x.StartsWith(Parameter.ExecMode + "="));
            list.Add(Parameter.ExecMode + "=" + ExecMode.ServiceServerMgr);

            mMain = new WGearMain();
            mMain.Start(list.ToArray());
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            if (mMain != null)
            {
                mMain.SetSessionDescription(changeDescription);
            }
        }

        protected override void OnStop()
        {
            if (mMain != null)
            {
                mMain.Dispose();
                mMain = null;
            }
        }

        protected override void OnShutdown()
        {
            OnStop();
        }
    }
}
