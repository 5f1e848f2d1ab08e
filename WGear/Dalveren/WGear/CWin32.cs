using System;
using System.Runtime.InteropServices;

namespace Dalveren.WGear
{
    /// <summary>
    /// 터미널 세션 열거 (서비스 프로세스에서만 사용, wtsapi32)
    /// </summary>
    internal static class CWin32
    {
        internal enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive, WTSConnected, WTSConnectQuery, WTSShadow, WTSDisconnected, WTSIdle, WTSListen, WTSReset, WTSDown, WTSInit
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WTS_SESSION_INFO
        {
            public int SessionID;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSEnumerateSessionsW(IntPtr hServer, int Reserved, int Version, ref IntPtr ppSessionInfo, ref uint pCount);

        /// <summary>
        /// wtsapi32 가 없는 환경(Windows 외)에서는 false
        /// </summary>
        internal static bool WTSEnumerateSessions(IntPtr hServer, int Reserved, int Version, ref IntPtr ppSessionInfo, ref uint pCount)
        {
            try
            {
                return WTSEnumerateSessionsW(hServer, Reserved, Version, ref ppSessionInfo, ref pCount);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                Console.Error.WriteLine(ex.Message);
                return false;
            }
        }
    }
}
