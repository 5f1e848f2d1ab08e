namespace Dalveren.WGearCore
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    internal static class CWin32
    {
        [DllImport("oleaut32.dll", PreserveSig = false)]
        internal static extern ITypeLib LoadTypeLib([In][MarshalAs(UnmanagedType.LPWStr)] string typeLib);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        internal static extern bool FreeLibrary(IntPtr hModule);
    }
}

namespace WGearCore
{
    internal static class StringDecryptor
    {
        private static readonly byte[] Key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        public static string D(string value)
        {
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = (char)(chars[i] ^ Key[i % Key.Length]);
            }
            return new string(chars);
        }
    }
}
