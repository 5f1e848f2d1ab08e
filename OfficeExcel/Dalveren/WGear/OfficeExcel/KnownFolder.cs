/*
 * Declares a known-folder identifier and the shell32 SHGetKnownFolderPath import, which resolves
 * such an identifier to a path returned through an out string.
 */
using System;

using System.Runtime.InteropServices;

namespace Dalveren.WGear.OfficeExcel {
    class KnownFolder {
        internal static readonly Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
    }

    class Shell32 {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);
    }
}
