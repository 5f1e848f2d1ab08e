/*
 * Offers static encryption, decryption and file-reading calls that pass caller-supplied byte
 * buffers to a native library, and string helpers that size the buffers and convert the results. A
 * single SecureAgentWrapper is built for the class; its constructor joins FileUtils.ModulePath
 * with the library file name and hands that path and a new SecureAgentLib to ModuleLoad. Each
 * SecureAgent method calls the matching wrapper method, which invokes the matching SecureAgentLib
 * member. Both layers catch exceptions, print the message and report -1. The string and array
 * helpers allocate the input length plus 32 bytes for output and return the input, or an empty
 * string, when a step fails.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

using Dalveren.Common;

namespace Dalveren.Secure
{
    public static class SecureAgent
    {
        /// <summary>
        /// Built once and shared by every static method here, so all calls go through the same
        /// SecureAgentLib instance.
        /// </summary>
        private static SecureAgentWrapper SecureAgentInst = new SecureAgentWrapper();
        
        /// <summary>
        /// Returns whatever the wrapper returns, or -1 if an exception escapes it.
        /// </summary>
        public static int ParseLicenseInfo(byte[] buffer, int bufferSize)
        {
            try
            {
                return SecureAgentInst.ParseLicenseInfo(buffer, bufferSize);
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Like ParseLicenseInfo, but also passes a file name to the native call.
        /// </summary>
        public static int ParseConfigInfo(string fileName, byte[] buffer, int bufferSize)
        {
            try
            {
                return SecureAgentInst.ParseConfigInfo(fileName, buffer, bufferSize);
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// The caller owns the buffer. bufferSize is passed on as given and is not checked against
        /// buffer.Length here.
        /// </summary>
        public static int ReadEncryptFile(string fileName, byte[] buffer, int bufferSize)
        {
            try
            {
                return SecureAgentInst.ReadEncryptFile(fileName, buffer, bufferSize);
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Converts a plain text to encrypted data.
        /// </summary>
        /// <param name="pPlainData">Plain text to be encrypted</param>
        /// <param name="nPlainDataLen">Plain text length</param>
        /// <param name="pCipherData">Buffer to be saved encrypted data</param>
        /// <param name="nCipherDataSize">Buffer size</param>
        /// <returns>the length of encrypted result. -1 if an error occurs.</returns>
        public static int EncryptData(byte[] pPlainData, int nPlainDataLen, byte[] pCipherData, int nCipherDataSize)
        {
            try
            {
                // The returned count is the number of valid bytes in pCipherData. EncryptString
                // relies on it to know how much to Base64-encode.
                return SecureAgentInst.EncryptData(pPlainData, nPlainDataLen, pCipherData, nCipherDataSize);
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Converts string to encrypted string
        /// </summary>
        /// <param name="plainString">Plain text to be encrypted</param>
        /// <returns>Base64 encoded encrypted string. The same as input string if an error occurs</returns>
        public static string EncryptString(string plainString)
        {
            try
            {
                // A null input makes GetBytes throw, and the catch then returns that same null.
                byte[] pPlainData = Encoding.UTF8.GetBytes(plainString);
                int nPlainDataLen = pPlainData.Length;
                // Output room is the plain length plus 32 bytes. For example, "abc" is 3 UTF-8
                // bytes and gets a 35-byte buffer.
                int nCipherDataSize = nPlainDataLen + 32;
                byte[] pCipherData = new byte[nCipherDataSize];
                // If EncryptData reports -1, ToBase64String throws for the negative length, so the
                // catch below hands back the unencrypted input.
                int nCipherDataLen = EncryptData(pPlainData, nPlainDataLen, pCipherData, nCipherDataSize);
                string cipherString = Convert.ToBase64String(pCipherData, 0, nCipherDataLen);

                return cipherString;
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
            }
            return plainString;
        }

        /// <summary>
        /// Same forwarding as EncryptData, and the return value is the count of plain bytes
        /// written.
        /// </summary>
        public static int DecryptData(byte[] pCipherData, int nCipherDataSize, byte[] pPlainData, int nPlainDataSize)
        {
            try
            {
                return SecureAgentInst.DecryptData(pCipherData, nCipherDataSize, pPlainData, nPlainDataSize);
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }

        public static string DecryptString(string cipherString)
        {
            try
            {
                // Text that is not valid Base64 throws FormatException here, and the method then
                // returns the input unchanged.
                byte[] pCipherData = Convert.FromBase64String(cipherString);
                // For example, 24 cipher bytes give a 56-byte plain buffer.
                int nMaxPlainLen = pCipherData.Length + 32;
                byte[] pPlainData = new byte[nMaxPlainLen];
                // A -1 from DecryptData makes GetString throw for the negative count, so the catch
                // returns cipherString.
                int nPlainLen = DecryptData(pCipherData, pCipherData.Length, pPlainData, nMaxPlainLen);
                string plainString = Encoding.UTF8.GetString(pPlainData, 0, nPlainLen);

                return plainString;
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
            }
            return cipherString;

        }

        /// <summary>
        /// Reads a file through the native ReadConfigFile and returns its output as UTF-8 text, or
        /// an empty string.
        /// </summary>
        public static string ReadConfigFile(string fileName)
        {
            try
            {
                long fileSize = 0;
                // A missing file leaves fileSize at 0, so the native call still runs, with a
                // 32-byte buffer.
                if (File.Exists(fileName) == true)
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                    fileSize = fileInfo.Length;
                }

                // For example, a 100-byte file gives a 132-byte buffer.
                int bufferSize = (int)fileSize + 32;
                byte[] buffer = new byte[bufferSize];
                int ret = SecureAgentInst.ReadConfigFile(fileName, buffer, bufferSize);
                // Only a positive count is decoded. Zero, -1 and any exception all end in
                // string.Empty.
                if (ret > 0)
                    return Encoding.UTF8.GetString(buffer, 0, ret);
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Converts a plain text to encrypted data.
        /// </summary>
        /// <param name="pPlainData">Plain text to be encrypted</param>
        /// <param name="nPlainDataLen">Plain text length</param>
        /// <returns>the encrypted result. the same to input array if an error occurs</returns>
        public static byte[] EncryptConfigInfo(byte[] pPlainData, int nPlainDataLen)
        {
            try
            {
                // Sized from the whole array length, not from nPlainDataLen, plus 32 bytes.
                int cipherBuffSize = pPlainData.Length + 32;
                byte[] cipherBuff = new byte[cipherBuffSize];

                int encryptedSiz = SecureAgentInst.EncryptConfigInfo(pPlainData, nPlainDataLen, cipherBuff, cipherBuffSize);
                // On success the cipher bytes are trimmed into an array of exactly encryptedSiz
                // bytes. On zero, a negative count or an exception, the same pPlainData reference
                // is returned, not a copy.
                if (encryptedSiz > 0)
                {
                    byte[] resultArray = new byte[encryptedSiz];
                    Array.Copy(cipherBuff, resultArray, encryptedSiz);
                    return resultArray;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
            }
            return pPlainData;
        }

        /// <summary>
        /// Same sizing, trimming and fallback as EncryptConfigInfo, with fileName also passed to
        /// the native call.
        /// </summary>
        public static byte[] EncryptConfigInfoEx(string fileName, byte[] pPlainData, int nPlainDataLen)
        {
            try
            {
                int cipherBufferSize = pPlainData.Length + 32;
                byte[] cipherBuff = new byte[cipherBufferSize];

                int encryptedSiz = SecureAgentInst.EncryptConfigInfoEx(fileName, pPlainData, nPlainDataLen, cipherBuff, cipherBufferSize);
                if (encryptedSiz > 0)
                {
                    byte[] resultArray = new byte[encryptedSiz];
                    Array.Copy(cipherBuff, resultArray, encryptedSiz);
                    return resultArray;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
            }
            return pPlainData;
        }

        /// <summary>
        /// Decodes Base64 text, lets the native ReadLogData turn those bytes into plain bytes, and
        /// returns them as UTF-8.
        /// </summary>
        public static string ReadLogString(string cipherString)
        {
            try
            {
                byte[] arrCipherData = Convert.FromBase64String(cipherString);
                // The plain buffer is the cipher byte count plus 32. For example, 16 decoded bytes
                // allow up to 48 plain bytes.
                int cipherDataSize = arrCipherData.Length + 32;
                byte[] plainData = new byte[cipherDataSize];
                // ret is not checked here. A -1 makes GetString throw, and the catch returns the
                // original text.
                int ret = SecureAgentInst.ReadLogData(arrCipherData, arrCipherData.Length, plainData, cipherDataSize);
                return Encoding.UTF8.GetString(plainData, 0, ret);
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
            }
            return cipherString;
        }

        /// <summary>
        /// Returns the file's output as Base64, the same text form ReadLogString decodes.
        /// </summary>
        public static string ReadLogFile(string fileName)
        {
            try
            {
                long fileSize = 0;
                if (File.Exists(fileName) == true)
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                    fileSize = fileInfo.Length;
                }

                // A missing file gives fileSize 0 and a 32-byte buffer, exactly as in
                // ReadConfigFile.
                int bufferSize = (int)fileSize + 32;
                byte[] buffer = new byte[bufferSize];
                int ret = SecureAgentInst.ReadLogFile(fileName, buffer, bufferSize);
                // A ret of 0 yields an empty string. A -1 makes ToBase64String throw, and the
                // catch also yields string.Empty.
                return Convert.ToBase64String(buffer, 0, ret);
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the count of cipher bytes written, or -1 when an exception escapes the wrapper.
        /// </summary>
        public static int EncryptLogData(byte[] pPlainData, int nPlainDataLen, byte[] pCipherData, int nCipherDataSize)
        {
            try
            {
                return SecureAgentInst.EncryptLogData(pPlainData, nPlainDataLen, pCipherData, nCipherDataSize);
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Same steps as EncryptString but through EncryptLogData, so a failure returns the plain
        /// input and success returns Base64.
        /// </summary>
        public static string EncryptLogString(string plainString)
        {
            try
            {
                byte[] pPlainData = Encoding.UTF8.GetBytes(plainString);
                int nPlainDataLen = pPlainData.Length;
                int nCipherDataSize = nPlainDataLen + 32;
                byte[] pCipherData = new byte[nCipherDataSize];
                // A -1 here makes ToBase64String throw, which sends control to the catch and the
                // plain-string fallback.
                int nCipherDataLen = EncryptLogData(pPlainData, nPlainDataLen, pCipherData, nCipherDataSize);
                string cipherString = Convert.ToBase64String(pCipherData, 0, nCipherDataLen);

                return cipherString;
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
            }
            return plainString;
        }
    }

    /// <summary>
    /// Holds the SecureAgentLib whose members are called with Invoke. Each method passes its
    /// arguments straight through and turns any exception into -1 after printing its message.
    /// </summary>
    internal class SecureAgentWrapper : LibraryWrapperBase
    {
        /// <summary>
        /// Only a file name. The constructor joins it to FileUtils.ModulePath, so the path given to
        /// ModuleLoad points beside this assembly.
        /// </summary>
        private readonly string moduleName = "SecureAgent.x64.dll";
        
        private SecureAgentLib libSecureAgent = null;

        /// <summary>
        /// libSecureAgent is created before ModuleLoad receives it, so ModuleLoad gets a live
        /// object rather than the null from the field initializer.
        /// </summary>
        public SecureAgentWrapper()
        {
        	var moduleFullpath = Path.Combine(FileUtils.ModulePath, moduleName);
            libSecureAgent = new SecureAgentLib();
            ModuleLoad(moduleFullpath, libSecureAgent);
        }

        /// <summary>
        /// The native return value is passed back as is. Its meaning comes from the library, not
        /// from this code.
        /// </summary>
        public int ParseLicenseInfo(byte[] buffer, int bufferSize)
        {
            try
            {
                return libSecureAgent.ParseLicenseInfo.Invoke(
                    buffer,
                    bufferSize
                    );
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }
        /// <summary>
        /// The file name is passed as a .NET string, with conversion left to SecureAgentLib's
        /// declaration.
        /// </summary>
        public int ParseConfigInfo(string fileName, byte[] buffer, int bufferSize)
        {
            try
            {
                return libSecureAgent.ParseConfigInfo.Invoke(
                    fileName,
                    buffer,
                    bufferSize
                    );
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }
        public int ReadEncryptFile(string fileName, byte[] buffer, int bufferSize)
        {
            try
            {
                return libSecureAgent.ReadEncryptFile.Invoke(
                    fileName,
                    buffer,
                    bufferSize
                    );
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }
        /// <summary>
        /// The return value is the count of bytes written into pCipherData. SecureAgent uses it as
        /// the valid length.
        /// </summary>
        public int EncryptData(byte[] pPlainData, int nPlainDataLen, byte[] pCipherData, int nCipherDataSize)
        { 
            try
            {
                return libSecureAgent.EncryptData.Invoke(
                    pPlainData,
                    nPlainDataLen,
                    pCipherData,
                    nCipherDataSize
                    );
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }
        /// <summary>
        /// Mirrors EncryptData with the roles of the buffers swapped: cipher in, plain out.
        /// </summary>
        public int DecryptData(byte[] pCipherData, int nCipherDataSize, byte[] pPlainData, int nPlainDataSize)
        {
            try
            {
                return libSecureAgent.DecryptData.Invoke(
                    pCipherData,
                    nCipherDataSize,
                    pPlainData,
                    nPlainDataSize
                    );
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }
        /// <summary>
        /// Returns the byte count that SecureAgent.ReadConfigFile decodes only when it is positive.
        /// </summary>
        public int ReadConfigFile(string fileName, byte[] buffer, int bufferSize)
        {
            try
            {
                return libSecureAgent.ReadConfigFile.Invoke(
                    fileName,
                    buffer,
                    bufferSize
                    );
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }
        /// <summary>
        /// The wrapper adds no sizing. The caller's cipherBuff of input length plus 32 goes
        /// straight to the native member.
        /// </summary>
        public int EncryptConfigInfo(byte[] pPlainData, int nPlainDataLen, byte[] pCipherData, int nCipherDataSize)
        {
            try
            {
                return libSecureAgent.EncryptConfigInfo.Invoke(
                    pPlainData,
                    nPlainDataLen,
                    pCipherData,
                    nCipherDataSize
                    );
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }
        /// <summary>
        /// Same as EncryptConfigInfo with a leading file name.
        /// </summary>
        public int EncryptConfigInfoEx(string fileName, byte[] pPlainData, int nPlainDataLen, byte[] pCipherData, int nCipherDataSize)
        {
            try
            {
                return libSecureAgent.EncryptConfigInfoEx.Invoke(
                    fileName,
                    pPlainData,
                    nPlainDataLen,
                    pCipherData,
                    nCipherDataSize
                    );
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }
        /// <summary>
        /// Used by ReadLogString after Base64 decoding. A negative return makes that caller fall
        /// back to its input.
        /// </summary>
        public int ReadLogData(byte[] pCipherData, int nCipherDataSize, byte[] pPlainData, int nPlainDataSize)
        {
            try
            {
                return libSecureAgent.ReadLogData.Invoke(
                    pCipherData,
                    nCipherDataSize,
                    pPlainData,
                    nPlainDataSize
                    );
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Its count becomes the length that ReadLogFile Base64-encodes.
        /// </summary>
        public int ReadLogFile(string fileName, byte[] buffer, int bufferSize)
        {
            try
            {
                return libSecureAgent.ReadLogFile.Invoke(
                    fileName,
                    buffer,
                    bufferSize
                    );
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Used by EncryptLogString. Its count becomes the length that is Base64-encoded.
        /// </summary>
        public int EncryptLogData(byte[] pPlainData, int nPlainDataLen, byte[] pCipherData, int nCipherDataSize)
        {
            try
            {
                return libSecureAgent.EncryptLogData.Invoke(
                    pPlainData,
                    nPlainDataLen,
                    pCipherData,
                    nCipherDataSize
                    );
            }
            catch (Exception ex)
            {
                Console.WriteLine("" + ex.Message);
                return -1;
            }
        }
    }
}
