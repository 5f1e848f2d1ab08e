using System;

namespace Dalveren.WGear
{
    internal static class Program
    {
        /// <summary>
        /// WGear 시작 (인자: 이름=값)
        /// 서비스 관리자가 ExecMode=ServiceServerMgr 로 시작하면 윈도우 서비스로 실행한다.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.UserInteractive == false &&
                Array.Exists(args, x => x.Equals(Parameter.ExecMode + "=" + ExecMode.ServiceServerMgr, StringComparison.OrdinalIgnoreCase)))
            {
                System.ServiceProcess.ServiceBase.Run(new WGearService());
                return;
            }

            using (WGearMain main = new WGearMain())
            {
                main.Start(args);
            }
        }
    }
}
