/*
 * Gathers Windows helpers that rely on process, registry and network state: an administrator
 * check, single-instance detection, killing same-name processes, silent COM registration through
 * regsvr32, local-address checks, mapping a TCP port to its owning process through netstat, and
 * reading a URL protocol's open command. The members share no state. The port lookups build on one
 * another: GetProcessIdByPort parses the netstat text, and GetSessionIDByPort and GetProcessByPort
 * turn that id into a session id or a Process. Most failures are written to standard error and
 * turned into a default return value instead of being thrown.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Dalveren.WGear
{
    internal class Util
    {
        [DllImport("oleaut32.dll", PreserveSig = false)]
        static extern System.Runtime.InteropServices.ComTypes.ITypeLib LoadTypeLib([In][MarshalAs(UnmanagedType.LPWStr)] string TypeLib);

        internal static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            if (identity == null)
                return false;

            // True only when the current Windows identity is in the built-in Administrators role.
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        internal static bool IsAlreadyRunning()
        {
            Process[] process_array = null;

            try
            {
                process_array = GetProcesses(Application.ExecutablePath);
                // Exactly two copies of this executable might mean an earlier instance is still
                // exiting, so the count is polled before deciding.
                if (process_array.Length == 2)
                {
                    int cnt = 0;

                    // Trace: cnt is checked at 0 through 5 and the loop breaks once cnt reaches 5,
                    // so it sleeps at most five times, about five seconds, while the count stays
                    // at two.
                    while (true)
                    {
                        process_array = GetProcesses(Application.ExecutablePath);

                        if (process_array.Length != 2 || cnt > 4)
                        {
                            break;
                        }

                        Thread.Sleep(1000);
                        cnt++;
                    }
                }

                // Any count above one, including a two that never dropped, means another instance
                // of the same path exists.
                if (process_array.Length > 1)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Any failure, such as a process whose main module cannot be read, makes the
                // method report that no other instance is running.
                Console.Error.WriteLine($"{Application.ExecutablePath} | {process_array?.Length.ToString() ?? "null"}");
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Matches on the full executable path, not just the process name, so a same-named program
        /// in another folder is not counted.
        /// </summary>
        private static Process[] GetProcesses(string path)
        {
            Process[] procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
            List<Process> processes = new List<Process>();

            for (int i = 0; i < procs.Length; i++)
            {
                Process proc = procs[i];

                // Comparing upper-cased strings makes the path match case-insensitive; an
                // exception from reading MainModule is not caught here and reaches the caller.
                if (path.ToUpper() == proc.MainModule.FileName.ToUpper())
                {
                    processes.Add(proc);
                }
            }

            return processes.ToArray();
        }

        internal static void KillProcesses()
        {
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                // Unlike GetProcesses, this matches by process name only, so same-named processes
                // from any path are killed.
                Process[] procs = Process.GetProcessesByName(currentProcess.ProcessName);
                foreach (Process proc in procs)
                {
                    // Skips its own process; an exception from any Kill call ends the loop,
                    // leaving the remaining processes running.
                    if (proc.Id != currentProcess.Id)
                        proc.Kill();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
            }
        }

        internal static bool RegisterFile(string file_path)
        {
            try
            {
                Console.WriteLine("regsvr32.exe 수행 : {0}", Path.GetFileName(file_path));

                Process reg = new Process();
                reg.StartInfo.FileName = "regsvr32.exe";
                reg.StartInfo.Arguments = "/s \"" + file_path + "\""; // /s : silent mode
                // The "runas" verb asks for elevation, and it only takes effect because
                // UseShellExecute is true.
                reg.StartInfo.Verb = "runas"; //Run as Administrator
                reg.StartInfo.UseShellExecute = true;
                reg.StartInfo.CreateNoWindow = true;

                reg.Start();
                // Blocks until regsvr32 exits; the exit code is only logged.
                reg.WaitForExit();

                Console.WriteLine("regsvr32.exe 종료 : {0} | {1}", Path.GetFileName(file_path), reg.ExitCode);
                reg.Close();

                // True means regsvr32 was launched and exited, whatever exit code it returned.
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return false;
            }
        }

        internal static void RegisterFiles(IEnumerable<ExternModule> externModules)
        {
            string file_path = string.Empty;

            foreach (var module in externModules)
            {
                // Modules that do not require registration are skipped.
                if (module.RegisterRequired == true)
                {
                    file_path = Path.Combine(module.Path, module.FileName);

                    if (!Path.IsPathRooted(file_path)) // If file_path is relative path
                    {
                        // Relative paths are resolved against the current working directory, so
                        // the result depends on where the process was started.
                        file_path = Path.Combine(Directory.GetCurrentDirectory(), file_path);
                    }

                    if (File.Exists(file_path))
                    {
                        // The result of each registration is ignored; a failure does not stop the
                        // remaining modules.
                        RegisterFile(file_path);
                    }
                    else
                    {
                        Console.Error.WriteLine("File '{0}' is not exist", file_path);
                    }
                }
            }
        }

        /// <summary>
        /// Return true if the IP address is a local IP address. Otherwise false.
        /// </summary>
        /// <param name="ip">IP address</param>
        /// <returns></returns>
        internal static bool IsLocalIPAddress(string ip)
        {
            if (string.IsNullOrEmpty(ip))
                return false;

            try
            {
                // A host name is accepted as well as a literal address, since every address it
                // resolves to is checked.
                IPAddress[] ip_list = Dns.GetHostAddresses(ip);
                IPAddress[] myip_list = Dns.GetHostAddresses(Dns.GetHostName());

                foreach (IPAddress ipaddress in ip_list)
                {
                    if (IPAddress.IsLoopback(ipaddress))
                        return true;

                    foreach (IPAddress myipaddress in myip_list)
                    {
                        if (ipaddress.Equals(myipaddress))
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
            }

            // Also returned when name resolution throws.
            return false;
        }

        internal static int GetProcessIdByPort(int port)
        {
            try
            {
                using (Process Proc = new Process())
                {
                    ProcessStartInfo Info = new ProcessStartInfo();
                    Info.Arguments = "-p -a -no -o";
                    Info.FileName = "netstat.exe";
                    Info.UseShellExecute = false;
                    Info.CreateNoWindow = true;
                    Info.WindowStyle = ProcessWindowStyle.Hidden;
                    Info.RedirectStandardInput = true;
                    Info.RedirectStandardOutput = true;
                    Info.RedirectStandardError = true;
                    Proc.StartInfo = Info;
                    Proc.Start();

                    StreamReader outputStream = Proc.StandardOutput;
                    StreamReader errorStream = Proc.StandardError;

                    // Standard output is read to its end before standard error, and both are
                    // joined into one text for parsing.
                    string result = outputStream.ReadToEnd() + errorStream.ReadToEnd();
                    string exitCode = Proc.ExitCode.ToString();

                    if (exitCode != "0")
                    {
                        Console.Error.WriteLine("123244 error {0}", exitCode);
                    }

                    string[] resultList = Regex.Split(result, "\r\n");

                    foreach (string line in resultList)
                    {
                        string[] lineArray = Regex.Split(line, @"\s{1,}");

                        if (lineArray.Length > 4)
                        {
                            if (lineArray[1].Equals("TCP") || lineArray[1].Equals("tcp"))
                            {
                                string[] ipStr = Regex.Replace(lineArray[2], @"(\s){2,}", " ").Split(':');

                                if (ipStr[1] == port.ToString())
                                {
                                    // Returns the first TCP row whose local port matches, whatever
                                    // its connection state.
                                    return Convert.ToInt32(lineArray[5]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
            }
                    
            // -1 means no matching row was found or the command or parsing failed.
            return -1;
        }

        internal static int GetSessionIDByPort(int port)
        {
            int processId = GetProcessIdByPort(port);

            if (processId > 0)
            {
                // An exception from GetProcessById, for example if the process has already exited,
                // is not caught here.
                return Process.GetProcessById(processId).SessionId;
            }
            else
            {
                // 0 is returned when no owning process was found.
                return 0;
            }
        }


        internal static Process GetProcessByPort(int port)
        {
            try
            {
                int processId = GetProcessIdByPort(port);
                if (processId > 0)
                {
                    return Process.GetProcessById(processId);
                }
                else
                {
                    // Null means no process owns the port, and the catch below also returns null
                    // on failure.
                    return null;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return null;
            }
        }

        internal static string GetCustomUrl(string urlName)
        {
            try
            {
                string urlPath = null;
                // Under HKEY_CLASSES_ROOT, a URL protocol's shell\open\command key holds the
                // command line run to open that protocol.
                string PROTOCOL_LOCATION = string.Format(@"{0}\shell\open\command", urlName);

                var item = Registry.ClassesRoot.OpenSubKey(PROTOCOL_LOCATION);
                if (item != null)
                {
                    // Reads the key's default value; a missing key or a non-string value leaves
                    // the result null.
                    urlPath = item.GetValue("") as string;
                    item.Close();
                }

                return urlPath;
            }
            catch
            {
                return null;
            }
        }
    }
}
