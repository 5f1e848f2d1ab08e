/*
 * Gets license data through SecureAgent, reads it as JSON into LicenseInfo, and sorts it into a
 * LicenseStatus by checking the required fields, the expiry date and the project name in a fixed
 * order. Parse stores its results in the static Info, ExpiryDate and Status fields.
 * ExpiryDateInformation later reads ExpiryDate to print it, so Parse must run first. AESDecrypt256
 * is a separate helper that turns AES-256 ciphertext into a UTF-8 string.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalveren.Secure;
using Dalveren.Log;

namespace Dalveren.WGear
{
    class LicenseInfo
    {
        public string Id;
        public string Project;
        public string ExpiryDate;

        internal LicenseInfo()
        {
            Id = string.Empty;
            Project = string.Empty;
            ExpiryDate = string.Empty;
        }
    }

    static class License
    {
        /// <summary>
        /// This path is added directly to the end of ArgsInfo.WorkingDirectory, so its leading
        /// backslash supplies the separator.
        /// </summary>
        const string LicenseKeyFile = @"\license\license.key";

        /// <summary>
        /// This is the key length in bytes, and the key passed to AESDecrypt256 must be exactly
        /// this long.
        /// </summary>
        const int AES_KEY_LENGTH = 32; // 256 bit

        internal static LicenseInfo Info;
        internal static DateTime ExpiryDate;
        internal static LicenseStatus Status;

        /// <summary>
        /// Every path, including the catch, sets Status before returning it. The checks stop at the
        /// first match, so a license that expires within 30 days reports ExpireSoon even when its
        /// project does not match.
        /// </summary>
        internal static LicenseStatus Parse()
        {
            try
            {
                if (!File.Exists(ArgsInfo.WorkingDirectory + LicenseKeyFile))
                {
                    Status = LicenseStatus.NoFile;
                    return Status;
                }

                byte[] buffer = new byte[4096];
                Dalveren.Secure.SecureAgent.ParseLicenseInfo(buffer, 4096);

                Info = JObject.Parse(Encoding.Default.GetString(buffer)).ToObject<LicenseInfo>();

                // Id is never checked, so only these two fields are required.
                if (string.IsNullOrEmpty(Info.Project) ||
                    string.IsNullOrEmpty(Info.ExpiryDate))
                {
                    Status = LicenseStatus.InvalidData;
                    return Status;
                }

                // The parsed date falls at midnight of the expiry day, but today carries the
                // current time, so the expiry day itself already counts as Expired. A malformed
                // date throws and ends as Error.
                ExpiryDate = DateTime.ParseExact(Info.ExpiryDate, @"yyyyMMdd", null);
                DateTime today = System.DateTime.Now;

                if (ExpiryDate < today)
                {
                    Status = LicenseStatus.Expired;
                    return Status;
                }
                if (ExpiryDate < today.AddDays(30))
                {
                    Status = LicenseStatus.ExpireSoon;
                    return Status;
                }
                if (!Info.Project.Equals(Config.Project))
                {
                    Status = LicenseStatus.InvalidProject;
                    return Status;
                }
                // Only an expiry date of 2099-12-31 counts as full registration, and any other
                // future date is temporary.
                if (!ExpiryDate.Equals(new DateTime(2099, 12, 31)))
                {
                    Status = LicenseStatus.TemporaryRegistered;
                    return Status;
                }

                Status = LicenseStatus.FullRegistered;
                return Status;
            }
            catch (Exception ex)
            {
                // Any exception after the file check, such as malformed JSON or an unparsable
                // date, ends here as Error.
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                Status = LicenseStatus.Error;
                return Status;
            }
        }

        internal static void ExpiryDateInformation(LogLevel level)
        {
            // The same message object is reused for all three writes, and only its value changes.
            // The first write is an empty line.
            LogMessage message = new LogMessage
            {
                level = level,
                value = ""
            };

            Console.WriteLine(message);

            message.value = "WGear 라이선스 유효기간 : " + ExpiryDate.ToString(@"yyyy-MM-dd");
            Console.WriteLine(message);

            message.value = "(만료 7일전 빌드되었기 때문에 메시지에 '(만료 7일전 빌드)'문구를 출력합니다.)\r\n";
            Console.WriteLine(message);
        }

        internal static string AESDecrypt256(byte[] Input, byte[] key)
        {
            try
            {
                RijndaelManaged RijndaelCipher = new RijndaelManaged();
                RijndaelCipher.KeySize = AES_KEY_LENGTH * 8;
                RijndaelCipher.BlockSize = 128;
                RijndaelCipher.Mode = CipherMode.CBC;
                RijndaelCipher.Padding = PaddingMode.PKCS7;
                RijndaelCipher.Key = key;
                RijndaelCipher.IV = new byte[16];

                ICryptoTransform Decryptor = RijndaelCipher.CreateDecryptor();
                byte[] output = null;
                using (MemoryStream msDecrypt = new MemoryStream())
                {
                    // Disposing the CryptoStream flushes the final padded block, so ToArray must
                    // come after this block closes.
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, Decryptor, CryptoStreamMode.Write))
                    {
                        csDecrypt.Write(Input, 0, Input.Length);
                    }

                    output = msDecrypt.ToArray();
                }

                return Encoding.UTF8.GetString(output);
            }
            catch (Exception ex)
            {
                // A wrong key, a wrong key length or bad padding returns null instead of throwing.
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return null;
            }
        }
    }
}
