/*
 * Declares P/Invoke bindings to user32.dll window functions and the Win32 constants passed to
 * them. The file-dialog helpers call SetWindowPos with HWND_TOPMOST and SWP_NOMOVE | SWP_NOSIZE |
 * SWP_SHOWWINDOW, then BringWindowToTop, on a hidden owner form so the dialog opens above other
 * windows.
 */
using System;
using System.Runtime.InteropServices;
namespace Dalveren.WGear.OfficeExcel
{
    internal class User32
    {
        internal static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        internal static readonly IntPtr HWND_NONTOPMOST = new IntPtr(-2);
        internal const uint SWP_NOSIZE = 0x0001;
        internal const uint SWP_NOMOVE = 0x0002;
        internal const uint SWP_SHOWWINDOW = 0x0040;
        internal const int SW_RESTORE = 9;
        internal const int SW_SHOWNORMAL = 1;

        /// <summary>
        /// Only this import sets SetLastError, so Marshal.GetLastWin32Error gives a failure reason
        /// after BringWindowToTop alone.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool BringWindowToTop(IntPtr hwnd);
        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        internal static extern bool IsIconic(IntPtr handle);
        [DllImport("user32.dll")]
        internal static extern IntPtr SetActiveWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr HwndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    }
}
