/*
 * Starts the program in a run mode chosen from the command-line arguments, after loading
 * configuration, checking a retry limit and, when configured, relaunching itself elevated. Start
 * parses arguments into ArgsInfo, calls Initialize to load the config and start logging, then
 * dispatches on ArgsInfo.ExecMode to one of the Run methods. The form-based modes block inside
 * Application.Run until their form closes, while the service modes start managers and return. The
 * managers and monitors created in service modes are kept in fields, so SetSessionDescription can
 * forward session logon and logoff events to them and Dispose can stop them.
 */
using Dalveren.Log;
using SecureAgent.NFW;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using Dalveren.Config;

namespace Dalveren.WGear
{
    /// <summary>
    /// Holds the service-mode managers it creates; Dispose must be called when the host stops so
    /// they are stopped and the monitors disposed.
    /// </summary>
    public class WGearMain : IDisposable
    {
        /// <summary>
        /// Assigned only by RunServiceHttpMgr in ServiceServerMgr mode and null in every other
        /// mode, which is why each user of this field checks it for null first.
        /// </summary>
        private ServiceHttpMgr mServiceHttpMgr;
        /// <summary>
        /// Assigned only by RunServiceWebsocketMgr, and it stays assigned even when its Start call
        /// fails, so Dispose will still call Stop on it.
        /// </summary>
        private WebsocketMgr mServiceWebsocketMgr;

        /// <summary>
        /// Created only in ServiceMonitor mode and keyed by the executable name with the monitor
        /// suffix removed; it holds exactly one entry.
        /// </summary>
        private Dictionary<string, ServiceMonitor> mServiceMonitorList;

        public WGearMain()
        {
        }

        /// <summary>
        /// When config is non-null it is JSON text used instead of the config file, and the
        /// working-directory and x86 checks are skipped; main set to true skips the already-running
        /// check for the two main modes.
        /// </summary>
        public void Start(string[] args, string config = null, bool main = false)
        {
            if (config == null)
            {
                var process = System.Diagnostics.Process.GetCurrentProcess();
                // Makes relative paths used later resolve against the executable's folder, however
                // the process was launched.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(process.MainModule.FileName));

                // If the module name contains the WGEARX86 text and no arguments were given, the
                // user is told and nothing runs.
                if (process.MainModule.ModuleName.Contains(StringResource.WGEARX86))
                {
                    if (args == null || args.Length == 0)
                    {
                        MessageBox.Show(Properties.Resources.WGEARX86_CAN_NOT_BE_RUN_ALONE);
                        return;
                    }
                }
            }

            // Must run before Initialize, because ExecMode, LogDate and RetryCnt all come from the
            // parsed arguments.
            ArgsInfo.Parse(args);

            if (!Initialize(config, ArgsInfo.ExecMode, ArgsInfo.LogDate)) return;

            // Config values are only valid here because Initialize returned true after a
            // successful load.
            if (Config.ProcessType == ProcessType.Service && ArgsInfo.ExecMode == ExecMode.WGearMain)
            {
                MessageBox.Show(Properties.Resources.WGEAR_CAN_NOT_BE_RUN_ALONE);
                return;
            }

            // The limit only applies when retry is configured and enabled; with Count 3, a run
            // that parsed RetryCnt 4 stops here with a console error and a message box.
            if (Config.Retry != null && Config.Retry.Enabled && ArgsInfo.RetryCnt > Config.Retry.Count)
            {
                Console.Error.WriteLine(StringResource.WGEAR_CAN_NOT_BE_RUNNING_DUE_TO, ArgsInfo.RetryCnt);
                MessageBox.Show(Properties.Resources.WGEAR_CANNOT_BE_RUNNING);
                return;
            }

            // When admin rights are required and missing, the program starts a copy of itself with
            // the runas verb through the shell so Windows asks for elevation, and this process
            // then returns whether or not that start succeeded.
            if (Config.IsAdmin == true && Util.IsAdministrator() == false)
            {
                try
                {
                    if (Config.Retry != null && Config.Retry.Enabled)
                    {
                        // The count is raised before the relaunch arguments are built on the lines
                        // below.
                        ArgsInfo.RetryCnt++;
                    }

                    GearConsole.WriteLog(LogLevel.Info, string.Format(StringResource.NOT_IN_ADMINISTRATOR_MODE_RUN_WITH_ADMIN, ArgsInfo.ToString(args)));

                    // The exit code of this process is set to the process id of the elevated copy;
                    // if the user declines elevation, Process.Start throws and the catch reports
                    // the message instead.
                    Environment.ExitCode = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                    {
                        UseShellExecute = true,
                        FileName = Application.ExecutablePath,
                        WorkingDirectory = Environment.CurrentDirectory,
                        Verb = StringResource.RUNAS,
                        Arguments = ArgsInfo.ToString(args),
                    }).Id;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    Console.Error.WriteLine(e.StackTrace);

                    MessageBox.Show(e.Message);
                }

                return;
            }

            switch (ArgsInfo.ExecMode)
            {
                case ExecMode.WGearMain:
                case ExecMode.SingleWGearMain:

                    // A second instance of either main mode stops here unless main is true; the
                    // message box appears only when ShowDuplicateRunMessageBox is set.
                    if (main == false && Util.IsAlreadyRunning() == true)
                    {
                        Console.WriteLine(StringResource.WGEAR_IS_ALREADY_RUNNING_IN_EXEC_MODE, ArgsInfo.ExecMode);

                        if (Config.ShowDuplicateRunMessageBox == true)
                        {
                            MessageBox.Show(Properties.Resources.WGEAR_IS_ALREADY_RUNNING);
                        }

                        // Form이 초기화되면서 얼러트가 너무 여러개 노출되는 경우를 방지
                        System.Threading.Thread.Sleep(100);
                        return;
                    }

                    RunWGearMain();

                    break;

                case ExecMode.HttpMgr:

                    // With no HTTP servers configured, this mode starts nothing and Start simply
                    // returns.
                    if (Config.HttpServerList != null && Config.HttpServerList.Count > 0)
                    {
                        RunHttpMgr();
                    }

                    break;

                case ExecMode.WebSocketMgr:

                    if (Config.WebSocketServerList != null && Config.WebSocketServerList.Count > 0)
                    {
                        RunWebsocketMgr();
                    }

                    break;

                case ExecMode.ClientSession:

                    RunClientSession();

                    break;

                case ExecMode.ServiceServerMgr:

                    // 웹소켓은 토큰을 사용하기 때문에 AccessServer가 없어도 실행 가능
                    RunServiceWebsocketMgr();

                    // Runs after the WebSocket manager whether or not that one started, and it
                    // does its own license check.
                    RunServiceHttpMgr();

                    break;

                case ExecMode.ServiceMonitor:

                    RunServiceMonitor();

                    break;

                case ExecMode.SingleServerMgr:

                    RunSingleServerMgr();

                    break;

                case ExecMode.EnvironmentMgr:

                    RunEnvironmentMgr();

                    break;

                default:

                    // An unknown mode only shows its name and runs nothing.
                    MessageBox.Show(ArgsInfo.ExecMode.ToString());

                    break;
            }
        }

        /// <summary>
        /// Acts only in ServiceServerMgr mode, the one mode that fills the manager fields. Logon
        /// and unlock pass the session id to both managers, logoff removes it from both, and all
        /// other reasons, such as lock, are ignored.
        /// </summary>
        public void SetSessionDescription(SessionChangeDescription changeDescription)
        {
            if (ArgsInfo.ExecMode == ExecMode.ServiceServerMgr)
            {
                Console.WriteLine("SetSessionDescription\n    SessionId={0}\n    Reason={1}", changeDescription.SessionId, changeDescription.Reason);

                switch (changeDescription.Reason)
                {
                    // 세션 시작 시
                    case SessionChangeReason.SessionLogon:
                    case SessionChangeReason.SessionUnlock:

                        if (mServiceWebsocketMgr != null)
                        {
                            mServiceWebsocketMgr.AddSessionInfoFactory(changeDescription.SessionId);
                        }

                        if (mServiceHttpMgr != null)
                        {
                            mServiceHttpMgr.AddSessionInfo(changeDescription.SessionId);
                        }

                        break;

                    // 세션 종료 시
                    case SessionChangeReason.SessionLogoff:

                        if (mServiceWebsocketMgr != null)
                        {
                            mServiceWebsocketMgr.RemoveSessionInfoFactory(changeDescription.SessionId);
                        }

                        if (mServiceHttpMgr != null)
                        {
                            mServiceHttpMgr.RemoveSessionInfo(changeDescription.SessionId);
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Returns false only when the config cannot be loaded or applied. FirstRun.InitState is
        /// skipped in EnvironmentMgr mode. Logging starts for both main modes and ServiceServerMgr,
        /// and for ClientSession only when the process type is Service.
        /// </summary>
        private bool Initialize(string config, ExecMode execMode, string log_date)
        {
            if (execMode != ExecMode.EnvironmentMgr)
            {
                FirstRun.InitState();
            }

            EnvironmentUtil.SetEnvironmentVariables();

            ConfigStatus result = ConfigStatus.NONE;

            if (string.IsNullOrEmpty(config))
            {
                result = Config.LoadConfig();
            }
            else
            {
                // Malformed JSON makes JObject.Parse throw out of Start instead of returning a
                // ConfigStatus.
                result = Config.SetConfig(Newtonsoft.Json.Linq.JObject.Parse(config));
            }

            if (result != ConfigStatus.SUCCESS)
            {
                // Shows the resource text, a separator, the status name and a closing quotation
                // mark.
                MessageBox.Show(Properties.Resources.CONFIG_IS_INVALID + StringResource.COLON_WITH_SPACE + result.ToString() + StringResource.DOUBLE_QUOTATION);
                return false;
            }

            switch (execMode)
            {
                case ExecMode.WGearMain:
                case ExecMode.SingleWGearMain:
                case ExecMode.ServiceServerMgr:

                    GearConsole.StartLog(log_date);

                    break;

                case ExecMode.ClientSession:

                    // A client session launched under a service also writes its session ids,
                    // process id and user name to the log, so each spawned process can be told
                    // apart.
                    if (Config.ProcessType == ProcessType.Service)
                    {
                        GearConsole.StartLog(log_date);

                        if (Config.Log != null)
                        {
                            if (Config.Log.Enabled == true)
                            {
                                var process = System.Diagnostics.Process.GetCurrentProcess();

                                Console.WriteLine(StringResource.NEW_PROCESS_STARTUP);
                                Console.WriteLine(StringResource.PROCESS_INFO, process.SessionId, ArgsInfo.SessionID, process.Id, Environment.UserName);
                                Console.WriteLine(StringResource.EXECUTABLE_PATH);
                            }
                        }
                    }

                    break;
            }

            return true;
        }

        /// <summary>
        /// Returns parentName when it is non-empty. Otherwise it returns the name of the first
        /// running process whose name contains keyword, in the order GetProcesses lists them. It
        /// returns null when keyword is empty, nothing matches, or listing processes throws. For
        /// example, an empty parentName with keyword "svc" returns the first process name
        /// containing "svc".
        /// </summary>
        private string GetParentName(string parentName, string keyword)
        {
            if (string.IsNullOrEmpty(parentName) == false)
            {
                return parentName;
            }

            // 서비스 프로세스의 ParentProcess는 null로 표시되기 때문에 처리
            if (string.IsNullOrEmpty(keyword) == false)
            {
                try
                {
                    foreach (var process in System.Diagnostics.Process.GetProcesses())
                    {
                        if (process.ProcessName.Contains(keyword) == true)
                        {
                            return process.ProcessName;
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    Console.Error.WriteLine(e.StackTrace);
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Only a registered or soon-to-expire license reaches the form. ExpireSoon shows the
        /// expiry date and then jumps to the registered case to log system and license information.
        /// Expired or invalid licenses show a message and return without opening any window.
        /// </summary>
        private void RunWGearMain()
        {
            LicenseStatus result = License.Parse();

            switch (result)
            {
                case LicenseStatus.FullRegistered:
                case LicenseStatus.TemporaryRegistered:

                    if (Config.Log != null)
                    {
                        if (Config.Log.Enabled == true)
                        {
                            GearConsole.SystemInformation(LogLevel.Info);
                            GearConsole.WGearInformation(LogLevel.Info);
                            License.ExpiryDateInformation(LogLevel.Info);
                        }
                    }

                    break;

                case LicenseStatus.ExpireSoon:

                    MessageBox.Show(string.Format(Properties.Resources.LICENSE_WILL_EXPIRE_SOON, License.ExpiryDate.ToString(StringResource.DATE_FORMAT)));
                    goto case LicenseStatus.FullRegistered;

                case LicenseStatus.Expired:

                    MessageBox.Show(Properties.Resources.LICENSE_HAS_EXPIRED);
                    return;

                case LicenseStatus.NoFile:
                case LicenseStatus.InvalidData:
                case LicenseStatus.InvalidProject:
                default:

                    Console.Error.WriteLine(StringResource.LICENSE_IS_INVALID, result.ToString());
                    MessageBox.Show(Properties.Resources.LICENSE_IS_INVALID + StringResource.COLON_WITH_SPACE + result.ToString() + StringResource.DOUBLE_QUOTATION);
                    return;
            }

            // These two calls must come before the first window is created, since
            // SetCompatibleTextRenderingDefault throws once any window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until MainForm closes, so Start returns only then.
            Application.Run(new MainForm());
        }

        private void RunHttpMgr()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new HttpMgrForm());
        }

        private void RunWebsocketMgr()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new WebsocketMgrForm());
        }

        private void RunClientSession()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ClientSessionForm());
        }

        /// <summary>
        /// Same license rules as RunWGearMain, but errors go to standard error instead of message
        /// boxes, since this path runs in a service. ExpireSoon still logs system and license
        /// information through the goto.
        /// </summary>
        private void RunServiceWebsocketMgr()
        {
            LicenseStatus result = License.Parse();

            switch (result)
            {
                case LicenseStatus.FullRegistered:
                case LicenseStatus.TemporaryRegistered:

                    if (Config.Log != null)
                    {
                        if (Config.Log.Enabled == true)
                        {
                            GearConsole.SystemInformation(LogLevel.Info);
                            GearConsole.WGearInformation(LogLevel.Info);
                            License.ExpiryDateInformation(LogLevel.Info);
                        }
                    }

                    break;

                case LicenseStatus.ExpireSoon:

                    Console.Error.WriteLine(Properties.Resources.LICENSE_WILL_EXPIRE_SOON);
                    goto case LicenseStatus.FullRegistered;

                case LicenseStatus.Expired:

                    Console.Error.WriteLine(Properties.Resources.LICENSE_HAS_EXPIRED);
                    return;

                case LicenseStatus.NoFile:
                case LicenseStatus.InvalidData:
                case LicenseStatus.InvalidProject:
                default:

                    Console.Error.WriteLine(StringResource.LICENSE_IS_INVALID, result.ToString());

                    return;
            }

            mServiceWebsocketMgr = new WebsocketMgr(null);

            // When Start fails, an error is written and the manager stays in the field.
            if(mServiceWebsocketMgr.Start() == false)
            {
                Console.Error.WriteLine(string.Format(StringResource.DETECT_PORT_MESSAGE, Properties.Resources.ERROR_OCCURRED_WHILE_EXECUTING_WGEAR));
                return;
            }
        }

        private void RunServiceHttpMgr()
        {
            // The null-conditional comparison is false when the list is null, so a missing list
            // and an empty list both skip the HTTP manager and its license check.
            if (Config.HttpServerList?.Count > 0)
            {
                LicenseStatus result = License.Parse();

                switch (result)
                {
                    case LicenseStatus.FullRegistered:
                    case LicenseStatus.TemporaryRegistered:
                        break;

                    // Unlike the other paths, ExpireSoon only warns and breaks, so no system or
                    // license information is logged here.
                    case LicenseStatus.ExpireSoon:
                        Console.Error.WriteLine(Properties.Resources.LICENSE_WILL_EXPIRE_SOON);
                        break;
                    
                    case LicenseStatus.Expired:
                        Console.Error.WriteLine(Properties.Resources.LICENSE_HAS_EXPIRED);
                        return;
                    
                    default:
                        Console.Error.WriteLine(StringResource.LICENSE_IS_INVALID, result.ToString());
                        return;
                }

                mServiceHttpMgr = new ServiceHttpMgr();
                // The return value of Start is not checked, and the field is kept whatever the
                // outcome.
                mServiceHttpMgr.Start();
            }
        }

        /// <summary>
        /// Checks the license like the other service paths, then starts a single monitor for this
        /// executable.
        /// </summary>
        private void RunServiceMonitor()
        {
            LicenseStatus result = License.Parse();

            switch (result)
            {
                case LicenseStatus.FullRegistered:
                case LicenseStatus.TemporaryRegistered:

                    break;

                case LicenseStatus.ExpireSoon:

                    Console.Error.WriteLine(Properties.Resources.LICENSE_WILL_EXPIRE_SOON);

                    goto case LicenseStatus.FullRegistered;

                case LicenseStatus.Expired:

                    Console.Error.WriteLine(Properties.Resources.LICENSE_HAS_EXPIRED);
                    return;

                case LicenseStatus.NoFile:
                case LicenseStatus.InvalidData:
                case LicenseStatus.InvalidProject:
                default:

                    Console.Error.WriteLine(StringResource.LICENSE_IS_INVALID, result.ToString());
                    return;
            }

            mServiceMonitorList = new Dictionary<string, ServiceMonitor>();

            // Removes every occurrence of the WITH_MONITOR text from the file name without
            // extension; for a file named X followed by that text and ".exe", the name becomes X.
            var name = Path.GetFileNameWithoutExtension(Application.ExecutablePath).Replace(StringResource.WITH_MONITOR, "");

            var monitor = new ServiceMonitor();

            monitor.Start(name, true);

            // The dictionary was created just above, so this Add cannot hit a duplicate key.
            mServiceMonitorList.Add(name, monitor);
        }

        private void RunSingleServerMgr()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SingleServerMgrForm());
        }

        private void RunEnvironmentMgr()
        {
            new EnvironmentMgr().Start();
        }


        #region IDisposable Support
        /// <summary>
        /// Set at the end of the first Dispose call, so later calls do nothing.
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// The disposing flag is not consulted, so all resources are released in either case. The
        /// HTTP manager is stopped first, then the WebSocket manager, then every monitor. The
        /// manager fields are set to null, so SetSessionDescription called after disposal finds
        /// nothing to forward to.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if(mServiceHttpMgr != null)
                {
                    mServiceHttpMgr.Stop();
                    mServiceHttpMgr = null;
                }

                if (mServiceWebsocketMgr != null)
                {
                    mServiceWebsocketMgr.Stop();
                    mServiceWebsocketMgr = null;
                }

                if(mServiceMonitorList != null)
                {
                    foreach (var kvp in mServiceMonitorList)
                    {
                        kvp.Value.Dispose();
                    }

                    // Clearing after disposal leaves the dictionary empty but still allocated.
                    mServiceMonitorList.Clear();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
