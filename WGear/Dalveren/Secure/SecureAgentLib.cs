namespace Dalveren.Secure
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// SecureAgent.x64.dll 함수 목록
    /// LibraryWrapperBase.ModuleLoad 가 필드명으로 GetProcAddress 하여 채운다.
    /// </summary>
    internal class SecureAgentLib
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int BufferFunc(byte[] buffer, int bufferSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal delegate int FileBufferFunc(string fileName, byte[] buffer, int bufferSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int DataFunc(byte[] pInData, int nInDataLen, byte[] pOutData, int nOutDataSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal delegate int KeyDataFunc(string key, byte[] pInData, int nInDataLen, byte[] pOutData, int nOutDataSize);

        internal BufferFunc ParseLicenseInfo;
        internal FileBufferFunc ParseConfigInfo;
        internal FileBufferFunc ReadEncryptFile;
        internal FileBufferFunc ReadConfigFile;
        internal FileBufferFunc ReadLogFile;
        internal DataFunc EncryptData;
        internal DataFunc DecryptData;
        internal DataFunc EncryptConfigInfo;
        internal DataFunc ReadLogData;
        internal DataFunc EncryptLogData;
        internal KeyDataFunc EncryptConfigInfoEx;
    }
}
