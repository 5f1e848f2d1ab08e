using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Dalveren.Log;
using Dalveren.WGear;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WGear.Tests
{
    [Collection("WGear statics")]
    public class MainAgentTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "wgear agent " + Guid.NewGuid().ToString("N"));
        readonly string exe = typeof(Dalveren.WGear.Config).Assembly.Location;
        readonly string cwd = Directory.GetCurrentDirectory();

        public MainAgentTests() { Directory.CreateDirectory(dir); }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(cwd);
            try { Directory.Delete(dir, true); } catch { }
        }

        // 배포 설정(WGear.json)을 빈 포트와 함께 작업 폴더에 쓴다 (로그는 끈다: 테스트 프로세스의 콘솔을 바꾸지 않도록)
        string WriteConfig(int ws, int http, bool logMenu = true)
        {
            JObject json = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(exe), Dalveren.WGear.Config.FILE_NAME)));
            json["Log"]["Enabled"] = false;
            json["Log"]["EnableLogSettingMenu"] = logMenu;
            if (ws > 0) json["WebSocketServerList"]["WS"]["Port"] = ws; else json["WebSocketServerList"] = new JObject();
            if (http > 0) json["HttpServerList"]["HTTP"]["Port"] = http; else json["HttpServerList"] = new JObject();
            File.WriteAllText(Path.Combine(dir, Dalveren.WGear.Config.FILE_NAME), json.ToString());
            return json.ToString();
        }

        void Load(params string[] args)
        {
            ArgsInfo.Parse(args.Concat(new[] { "WorkingDirectory=" + dir }).ToArray());
            Assert.Equal(ConfigStatus.SUCCESS, Dalveren.WGear.Config.LoadConfig());
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static bool IsListening(int port)
        {
            using (var client = new TcpClient())
            {
                try { return client.ConnectAsync("127.0.0.1", port).Wait(1000) && client.Connected; }
                catch (Exception) { return false; }
            }
        }

        static bool WaitFor(Func<bool> condition, int ms)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(100);
            }
            return true;
        }

        static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        [Fact]
        public void MainFormStartsTheModeManagersAndStopsThemWhenItCloses()
        {
            int ws = FreePort(), http = FreePort();
            WriteConfig(ws, http);
            Load("ExecMode=WGearMain", "RetryCnt=1");

            var form = new MainForm();
            var started = new List<Process>();
            try
            {
                form.Show();
                Assert.Equal(new[] { ExecMode.WebSocketMgr, ExecMode.HttpMgr }, form.mManagers.Keys.ToArray());
                started.AddRange(form.mManagers.Values);

                // 하위 프로세스가 작업 폴더의 설정을 읽어 서버를 연다
                Assert.True(WaitFor(() => IsListening(ws) && IsListening(http), 60000), "managers did not listen");

                form.Close();
                Assert.Empty(form.mManagers);
                Assert.All(started, p => Assert.True(p.HasExited));
                Assert.False(IsListening(ws));
                Assert.False(IsListening(http));
            }
            finally
            {
                foreach (var p in started) { try { if (!p.HasExited) p.Kill(); } catch { } }
                form.Dispose();
            }
        }

        [Fact]
        public void ManagerArgumentsAreWhatArgsInfoReads()
        {
            WriteConfig(0, 0);
            Load("ExecMode=SingleWGearMain", "LogDate=20261213", "RetryCnt=2");

            string args = MainForm.GetManagerArguments(ExecMode.SingleServerMgr);
            string[] parts = Regex.Matches(args, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray();
            ArgsInfo.Parse(parts);

            Assert.Equal(ExecMode.SingleServerMgr, ArgsInfo.ExecMode);
            Assert.Equal(Process.GetCurrentProcess().Id, ArgsInfo.ParentID);
            Assert.Equal("20261213", ArgsInfo.LogDate);
            Assert.Equal(2, ArgsInfo.RetryCnt);
            Assert.Equal(dir, ArgsInfo.WorkingDirectory); // 공백이 있는 폴더

            // 부모에 로그 일자가 없으면 로그 시작 일자 폴더를 넘긴다 (Parse 는 LogDate 를 지우지 않는다)
            ArgsInfo.LogDate = null;
            DalverenConsole.DateFolder = "yyyyMMdd";
            DalverenConsole.LogStartTime = new DateTime(2026, 1, 2);
            try { Assert.Contains("LogDate=20260102 ", MainForm.GetManagerArguments(ExecMode.SingleServerMgr)); }
            finally { DalverenConsole.LogStartTime = default(DateTime); }
        }

        [Fact]
        public void LogSettingMenuFollowsTheSettingAndNoServersStartNoManagers()
        {
            WriteConfig(0, 0, logMenu: false);
            Load("ExecMode=WGearMain");
            using (var form = new MainForm())
            {
                form.Show();
                Assert.Empty(form.mManagers);
                Assert.False(((ToolStripMenuItem)Field(form, "LogSettingMenuItem")).Available);
                Assert.False(((ToolStripMenuItem)Field(form, "TrayLogSettingMenuItem")).Available);
                form.Close();
            }

            WriteConfig(0, 0, logMenu: true);
            Load("ExecMode=WGearMain");
            using (var form = new MainForm())
            {
                Assert.True(((ToolStripMenuItem)Field(form, "LogSettingMenuItem")).Available);
            }
        }

        // 열린 로그 설정 창에서 값을 고르고 버튼을 누른다
        static DialogResult ShowLogSetting(MainForm main, Action<LogSettingForm> choose, string button)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.OfType<LogSettingForm>().FirstOrDefault();
                if (dialog == null || !dialog.Visible) return;
                timer.Stop();
                choose(dialog);
                ((Button)Field(dialog, button)).PerformClick();
            };
            timer.Start();
            try { return main.ShowLogSetting(); }
            finally { timer.Dispose(); }
        }

        [Fact]
        public void LogSettingDialogShowsTheSettingsAndOkAppliesThem()
        {
            WriteConfig(0, 0);
            Load("ExecMode=WGearMain");
            Dalveren.WGear.Config.Log.Level = LogLevel.Info;
            Dalveren.WGear.Config.Log.Encrypt = true;
            Dalveren.WGear.Config.Log.Filter = null;
            LogLevel level = DalverenConsole.Level;

            using (var main = new MainForm())
            {
                try
                {
                    DialogResult result = ShowLogSetting(main, dialog =>
                    {
                        Assert.True(((CheckBox)Field(dialog, "EncryptCheckBox")).Checked);
                        var levels = (ListBox)Field(dialog, "LevelListBox");
                        Assert.Equal("Info", levels.SelectedItem);
                        Assert.Equal(Enum.GetNames(typeof(LogLevel)), levels.Items.Cast<string>().ToArray());
                        Assert.Equal(2, ((CheckedListBox)Field(dialog, "FilterCheckedListBox")).Items.Count);

                        ((CheckBox)Field(dialog, "EncryptCheckBox")).Checked = false;
                        levels.SelectedItem = "Error";
                    }, "OKButton");

                    Assert.Equal(DialogResult.OK, result);
                    Assert.Equal(LogLevel.Error, Dalveren.WGear.Config.Log.Level);
                    Assert.False(Dalveren.WGear.Config.Log.Encrypt);
                    Assert.Empty(Dalveren.WGear.Config.Log.Filter);
                    Assert.Equal(LogLevel.Error, DalverenConsole.Level);

                    // 취소는 설정을 바꾸지 않는다
                    result = ShowLogSetting(main, dialog =>
                    {
                        ((CheckBox)Field(dialog, "EncryptCheckBox")).Checked = true;
                        ((ListBox)Field(dialog, "LevelListBox")).SelectedItem = "Debug";
                    }, "CancelButton");

                    Assert.Equal(DialogResult.Cancel, result);
                    Assert.Equal(LogLevel.Error, Dalveren.WGear.Config.Log.Level);
                    Assert.False(Dalveren.WGear.Config.Log.Encrypt);
                }
                finally
                {
                    DalverenConsole.Level = level;
                }
            }
        }

        // 서비스 제어 관리자가 부르는 것처럼 WGearService 의 OnStart / OnSessionChange / OnStop 을 부른다
        class TestService
        {
            readonly object service = Activator.CreateInstance(typeof(WGearService), true);
            internal object Main { get { return Field(service, "mMain"); } }
            void Call(string name, params object[] args)
            {
                typeof(WGearService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
            }
            public void Begin(string[] args) { Call("OnStart", new object[] { args }); }
            public void Change(string reason, int id)
            {
                Type type = typeof(WGearService).BaseType.Assembly.GetType("System.ServiceProcess.SessionChangeDescription");
                Type reasons = typeof(WGearService).BaseType.Assembly.GetType("System.ServiceProcess.SessionChangeReason");
                Call("OnSessionChange", Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { Enum.Parse(reasons, reason), id }, null));
            }
            public void End() { Call("OnStop"); }
        }

        [Fact]
        public void ServiceStartsServerModeAndPassesUserSessionChanges()
        {
            int ws = FreePort(), http = FreePort();
            WriteConfig(ws, http);

            var service = new TestService();
            SessionInfo session = null;
            try
            {
                // 서비스 시작 : 라이선스가 없으므로 서버는 열리지 않는다
                service.Begin(new[] { "WorkingDirectory=" + dir });
                Directory.SetCurrentDirectory(cwd);
                Assert.Equal(ExecMode.ServiceServerMgr, ArgsInfo.ExecMode);
                Assert.False(IsListening(ws));
                Assert.False(IsListening(http));

                // 라이선스 뒤 : 라이선스가 지키는 두 관리자를 만들어 서비스의 WGearMain 에 넣는다
                var main = (Dalveren.WGear.WGearMain)service.Main;
                var wsMgr = new WebsocketMgr(null);
                var httpMgr = new ServiceHttpMgr();
                SetField(main, "mServiceWebsocketMgr", wsMgr);
                SetField(main, "mServiceHttpMgr", httpMgr);
                Assert.True(wsMgr.Start());
                Assert.True(httpMgr.Start());
                Assert.True(IsListening(ws) && IsListening(http));

                var sessions = (ConcurrentDictionary<string, SessionInfo>)Field(httpMgr, "mSessionInfoList");
                Func<ConcurrentDictionary<int, SessionInfoFactory>> factories = () =>
                    (ConcurrentDictionary<int, SessionInfoFactory>)Field(Field(wsMgr, "mSessionMgr"), "mSessionInfoFactoryList");

                service.Change("SessionLogon", 7);
                Assert.True(sessions.TryGetValue("CHAE_Server_Pipe_7", out session));
                Assert.True(factories().ContainsKey(7));

                service.Change("SessionLock", 7); // 다른 변경은 무시
                Assert.True(sessions.ContainsKey("CHAE_Server_Pipe_7"));

                service.Change("SessionLogoff", 7);
                Assert.False(sessions.ContainsKey("CHAE_Server_Pipe_7"));
                Assert.False(factories().ContainsKey(7));

                service.Change("SessionUnlock", 8);
                Assert.True(sessions.ContainsKey("CHAE_Server_Pipe_8"));
                session?.Dispose();
                session = sessions["CHAE_Server_Pipe_8"];

                // 서비스 중지 : WGearMain 을 정리하고 서버를 닫는다
                service.End();
                Assert.False(IsListening(ws));
                Assert.False(IsListening(http));
            }
            finally
            {
                session?.Dispose();
                service.End();
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Fact]
        public void ServiceMonitorReportsWhatTheServiceControllerSaysUntilDisposed()
        {
            WriteConfig(0, 0);
            Load("ExecMode=ServiceMonitor");

            TextWriter err = Console.Error, output = Console.Out;
            var errors = new StringWriter();
            var lines = new StringWriter();
            var syncErrors = TextWriter.Synchronized(errors);   // its writes lock it: read under the same lock
            Console.SetError(syncErrors);
            Console.SetOut(TextWriter.Synchronized(lines));
            try
            {
                var monitor = new ServiceMonitor();
                monitor.Start("WGear", true);
                Assert.True(WaitFor(() => { lock (syncErrors) return errors.ToString().Contains("ServiceMonitor WGear : "); }, 10000));
                Thread.Sleep(2500);
                monitor.Dispose();
                Thread.Sleep(1200);

                // 이 플랫폼에는 윈도우 서비스가 없다 : 같은 결과는 한 번만 기록된다
                Assert.Single(Regex.Matches(errors.ToString(), "ServiceMonitor WGear : "));
                Assert.Contains("ServiceMonitor start : WGear (restart=True, interval=1000ms)", lines.ToString());
                Assert.Contains("ServiceMonitor stop : WGear", lines.ToString());
            }
            finally
            {
                Console.SetError(err);
                Console.SetOut(output);
            }
        }

        [Fact]
        public void EnvironmentModeSetsModuleVariablesAndOtherModesInitFirstRun()
        {
            string json = WriteConfig(0, 0);
            string home = Environment.GetEnvironmentVariable(EnvironmentUtil.WGEAR_HOME);
            try
            {
                using (var main = new Dalveren.WGear.WGearMain())
                {
                    main.Start(new[] { "ExecMode=EnvironmentMgr", "WorkingDirectory=" + dir }, json);
                }
                Assert.Equal(Path.Combine(dir, "modules"), Environment.ExpandEnvironmentVariables(Path.Combine("%WGEAR_HOME%", "modules")));
                Assert.False(File.Exists(Path.Combine(dir, FirstRun.FILE_NAME)));

                // 다른 모드는 최초 실행 상태를 만든다 (서비스 모니터는 라이선스에서 멈춘다)
                using (var main = new Dalveren.WGear.WGearMain())
                {
                    main.Start(new[] { "ExecMode=ServiceMonitor", "WorkingDirectory=" + dir }, json);
                }
                Assert.True(FirstRun.IsFirstRun);
                Assert.True(File.Exists(Path.Combine(dir, FirstRun.FILE_NAME)));

                using (var main = new Dalveren.WGear.WGearMain())
                {
                    main.Start(new[] { "ExecMode=ServiceMonitor", "WorkingDirectory=" + dir }, json);
                }
                Assert.False(FirstRun.IsFirstRun);
            }
            finally
            {
                Environment.SetEnvironmentVariable(EnvironmentUtil.WGEAR_HOME, home);
            }
        }
    }
}
