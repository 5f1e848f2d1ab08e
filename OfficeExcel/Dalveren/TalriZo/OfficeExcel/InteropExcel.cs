/*
 * Drives a single hidden Excel instance over COM to apply workbook options and to strip a known
 * password from a workbook. The application and the open workbook live in static fields: the Get
 * methods create them on first use and hand back the same objects afterwards, and the Release
 * methods close and null them. Each public method releases the workbook first and then the
 * application, on success and on failure, so no Excel process or file handle is left behind.
 * Because only one workbook can be held at a time, these methods are not meant to run at the same
 * time.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using OfficeExcel;
using Dalveren.WGear.OfficeExcel;

namespace Dalveren.TalriZo.OfficeExcel
{
    /// <summary>
    /// Static-only helper; the Excel objects it holds are shared by every caller in the process.
    /// </summary>
    internal class InteropExcel
    {
        /// <summary>
        /// Null until GetExcelAppInstance runs, and null again after ReleaseExcelApp.
        /// </summary>
        private static Excel.Application mXlApp;
        /// <summary>
        /// Only one workbook is held; while it is non-null, both GetExcelWorkbook overloads return
        /// it and ignore the file name they are given.
        /// </summary>
        private static Excel.Workbook mWorkbook;

        private static Excel.Application GetExcelAppInstance()
        {
            if (mXlApp == null)
            {
                // Creates the application late-bound from a CLSID built from the StringDecryptor.D
                // value, instead of going through a registered ProgID.
                mXlApp = (Excel::Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid(StringDecryptor.D(""))));
                // Hidden and with alerts off, so the later Open, Save and Close calls run without
                // dialogs waiting for a user.
                mXlApp.Visible = false;
                mXlApp.DisplayAlerts = false;
                Console.WriteLine(StringDecryptor.D(""), mXlApp.Version, mXlApp.Path);
            }
            return mXlApp;
        }

        /// <summary>
        /// Quit runs before ReleaseComObject so Excel shuts down while the proxy is still valid;
        /// GC.Collect then gathers any leftover runtime wrappers that still hold the process.
        /// </summary>
        private static void ReleaseExcelApp()
        {
            if (mXlApp != null)
            {
                mXlApp.Quit();
                Marshal.ReleaseComObject(mXlApp);
                mXlApp = null;
                GC.Collect();
            }
        }

        /// <summary>
        /// Opens the file with default arguments, so a password-protected workbook would fail here;
        /// use the overload that takes pwd for those.
        /// </summary>
        private static Excel.Workbook GetExcelWorkbook(string fileName)
        {
            if (mWorkbook == null)
                mWorkbook = GetExcelAppInstance().Workbooks.Open(fileName);
            return mWorkbook;
        }

        /// <summary>
        /// Close(true) saves pending changes, so the password set in TrySetOptions reaches the file
        /// here even though that method never calls Save.
        /// </summary>
        private static void ReleaseWorkbook()
        {
            if (mWorkbook != null)
            {
                mWorkbook.Close(true);
                Marshal.ReleaseComObject(mWorkbook);
                mWorkbook = null;
            }
        }

        /// <summary>
        /// Applies the optional macro and password settings and returns true once both are done;
        /// any exception releases the Excel objects, is logged and becomes false.
        /// </summary>
        internal static bool TrySetOptions(ExcelExportData exportData, string fileName)
        {
            try
            {
                if (exportData.Options.useMacro)
                {
                    // Builds the registry subkey name from the running Excel version, which starts
                    // Excel if it isn't already running.
                    string msVersion = string.Format(StringDecryptor.D(""), GetExcelAppInstance().Version);
                    // The bool this returns is not checked, so a failed registry write still lets
                    // the password step run.
                    TrySetRegistry(StringDecryptor.D(""), msVersion, StringDecryptor.D(""), 1);
                }

                if (!string.IsNullOrEmpty(exportData.Options.pwd))
                {
                    Excel::Workbook workbook = GetExcelWorkbook(fileName);
                    workbook.Password = exportData.Options.pwd;
                }

                // The workbook must be closed, and so saved, before the application quits; the
                // reverse order would drop the open workbook.
                ReleaseWorkbook();
                ReleaseExcelApp();
                return true;
            }
            catch (Exception ex)
            {
                ReleaseWorkbook();
                ReleaseExcelApp();
                Console.Error.WriteLine(StringDecryptor.D(""));
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Picks a registry hive by comparing the upper-cased root name with two accepted spellings
        /// per hive, then writes a single value; an unknown root name is logged and returns false
        /// without writing anything.
        /// </summary>
        private static bool TrySetRegistry(string rootkeyName, string subkeyName, string valueName, object value)
        {
            try
            {
                RegistryKey key;
                string rootName = rootkeyName.ToUpper();
                if (rootName == StringDecryptor.D("") || rootName == StringDecryptor.D(""))
                {
                    // CreateSubKey opens the key when it already exists and creates it otherwise,
                    // so repeated calls just overwrite the value.
                    key = Registry.ClassesRoot.CreateSubKey(subkeyName);
                }
                else if (rootName == StringDecryptor.D("") || rootName == StringDecryptor.D(""))
                {
                    key = Registry.LocalMachine.CreateSubKey(subkeyName);
                }
                else if (rootName == StringDecryptor.D("") || rootName == StringDecryptor.D(""))
                {
                    key = Registry.CurrentUser.CreateSubKey(subkeyName);
                }
                else if (rootName == StringDecryptor.D("") || rootName == StringDecryptor.D(""))
                {
                    key = Registry.Users.CreateSubKey(subkeyName);
                }
                else if (rootName == StringDecryptor.D("") || rootName == StringDecryptor.D(""))
                {
                    key = Registry.CurrentConfig.CreateSubKey(subkeyName);
                }
                else
                {
                    Console.Error.WriteLine(StringDecryptor.D(""), rootkeyName);
                    return false;
                }

                // An int value such as the 1 passed by TrySetOptions is stored by SetValue as a
                // DWORD.
                key.SetValue(valueName, value);
                key.Close();
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(StringDecryptor.D(""));
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Returns false with newRawData left null when pwd is null or empty; otherwise it
        /// round-trips the bytes through a temp file so Excel can open, unlock and save them.
        /// </summary>
        internal static bool TryCreateTempFileWithoutPassword(string pwd, byte[] rawData, out byte[] newRawData)
        {
            Console.WriteLine(StringDecryptor.D(""));
            
            newRawData = null;
            if (string.IsNullOrEmpty(pwd))
                return false;

            string tempFile = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(tempFile, rawData);
                // Fills mWorkbook as a side effect, which the next lines then use directly.
                GetExcelWorkbook(tempFile, pwd);
                mWorkbook.Password = null;

                mWorkbook.Save();
                ReleaseWorkbook();
                ReleaseExcelApp();

                // The bytes are read only after Excel has released the file, so they include the
                // saved change.
                newRawData = File.ReadAllBytes(tempFile);
                File.Delete(tempFile);

                Console.WriteLine(StringDecryptor.D(""));
                return true;
            }
            catch (Exception ex)
            {
                ReleaseWorkbook();
                ReleaseExcelApp();
                // The temp file is deleted on failure too, so no unprotected copy is left behind.
                File.Delete(tempFile);
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// On empty pwd, newFilePath stays equal to srcFilePath and the result is false; on success
        /// it points to an unprotected temp copy that this method does not delete, so the caller
        /// owns it.
        /// </summary>
        internal static bool TryCreateTempFileWithoutPassword(string pwd, string srcFilePath, out string newFilePath)
        {
            Console.WriteLine(StringDecryptor.D(""));

            newFilePath = srcFilePath;
            if (string.IsNullOrEmpty(pwd))
                return false;

            try
            {
                newFilePath = Path.GetTempFileName();
                // The source is copied so the original file keeps its password.
                File.Copy(srcFilePath, newFilePath, true);
                GetExcelWorkbook(newFilePath, pwd);
                mWorkbook.Password = null;

                mWorkbook.Save();
                ReleaseWorkbook();
                ReleaseExcelApp();

                Console.WriteLine(StringDecryptor.D(""));
                return true;
            }
            catch (Exception ex)
            {
                ReleaseWorkbook();
                ReleaseExcelApp();
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Passes pwd as the fifth Open argument, the password, with ReadOnly false so the workbook
        /// can be saved; the other arguments are left as Type.Missing.
        /// </summary>
        private static Excel.Workbook GetExcelWorkbook(string fileName, string pwd)
        {
            if (mWorkbook == null)
                mWorkbook = GetExcelAppInstance().Workbooks.Open(fileName, Type.Missing, false, Type.Missing, pwd);
            return mWorkbook;
        }
    }
}
