using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Dalveren.Log;

namespace Dalveren.WGear
{
    /// <summary>
    /// WGear 메인 창 (트레이) : 실행 모드의 관리자 프로세스를 하위 프로세스로 시작하고, 종료 시 함께 종료한다
    /// </summary>
    internal class MainForm : Form
    {
        private System.ComponentModel.IContainer components;
        private NotifyIcon TrayIcon;
        private ContextMenuStrip TrayMenu;
        private ToolStripMenuItem TrayLogSettingMenuItem;
        private ToolStripMenuItem TrayExitMenuItem;
        private MenuStrip MainMenu;
        private ToolStripMenuItem WGearMenuItem;
        private ToolStripMenuItem LogSettingMenuItem;
        private ToolStripMenuItem ExitMenuItem;
        private ListBox ManagerListBox;

        /// <summary>
        /// 시작한 관리자 프로세스 (실행 모드별)
        /// </summary>
        internal readonly Dictionary<ExecMode, Process> mManagers = new Dictionary<ExecMode, Process>();

        internal MainForm()
        {
            InitializeComponent();

            // 로그 설정 메뉴는 설정(Log.EnableLogSettingMenu)이 허용할 때만 보인다
            bool logMenu = Config.Log != null && Config.Log.EnableLogSettingMenu;
            LogSettingMenuItem.Visible = logMenu;
            TrayLogSettingMenuItem.Visible = logMenu;

            Text = string.Format("WGear {0} [{1}]", Config.Version, ArgsInfo.ExecMode);
            TrayIcon.Text = string.Format("WGear [{0}]", ArgsInfo.ExecMode);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            StartManagers();
        }

        /// <summary>
        /// 실행 모드의 관리자들을 시작한다 (WGearMain : 설정된 WebSocket / Http 서버, SingleWGearMain : SingleServerMgr)
        /// </summary>
        internal void StartManagers()
        {
            switch (ArgsInfo.ExecMode)
            {
                case ExecMode.WGearMain:

                    if (Config.WebSocketServerList != null && Config.WebSocketServerList.Count > 0)
                    {
                        StartManager(ExecMode.WebSocketMgr);
                    }

                    if (Config.HttpServerList != null && Config.HttpServerList.Count > 0)
                    {
                        StartManager(ExecMode.HttpMgr);
                    }

                    break;

                case ExecMode.SingleWGearMain:

                    StartManager(ExecMode.SingleServerMgr);

                    break;
            }
        }

        /// <summary>
        /// 관리자 프로세스 인자 (ArgsInfo 가 읽는 이름=값)
        /// </summary>
        internal static string GetManagerArguments(ExecMode execMode)
        {
            string logDate = ArgsInfo.LogDate;
            if (string.IsNullOrEmpty(logDate))
            {
                // 하위 프로세스가 같은 날짜 폴더에 로그를 쓰도록 로그 시작 일자를 넘긴다
                DateTime start = DalverenConsole.LogStartTime == default(DateTime) ? DateTime.Now : DalverenConsole.LogStartTime;
                logDate = start.ToString(DalverenConsole.DateFolder ?? "yyyyMMdd");
            }

            return string.Format("{0}={1} {2}={3} {4}={5} {6}={7} \"{8}={9}\"",
                Parameter.ExecMode, execMode,
                Parameter.ParentId, Process.GetCurrentProcess().Id,
                Parameter.LogDate, logDate,
                Parameter.RetryCnt, ArgsInfo.RetryCnt,
                Parameter.WorkingDirectory, ArgsInfo.WorkingDirectory);
        }

        private void StartManager(ExecMode execMode)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo()
                {
                    FileName = System.Reflection.Assembly.GetExecutingAssembly().Location,
                    Arguments = GetManagerArguments(execMode),
                    WorkingDirectory = Environment.CurrentDirectory,
                    UseShellExecute = false,
                };

                Process process = Process.Start(info);
                process.EnableRaisingEvents = true;
                process.Exited += (s, e) => OnManagerExited(execMode, process);
                mManagers[execMode] = process;

                Console.WriteLine("{0} started : {1} {2} [{3}]", execMode, info.FileName, info.Arguments, process.Id);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("{0} start failed : {1}", execMode, ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
            }

            UpdateManagerList();
        }

        private void OnManagerExited(ExecMode execMode, Process process)
        {
            try
            {
                Console.WriteLine("{0} exited [{1}] ExitCode={2}", execMode, process.Id, process.ExitCode);
            }
            catch (Exception)
            {
            }

            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(UpdateManagerList));
            }
        }

        private void UpdateManagerList()
        {
            ManagerListBox.Items.Clear();
            foreach (var item in mManagers)
            {
                bool exited = true;
                try { exited = item.Value.HasExited; } catch (Exception) { }
                ManagerListBox.Items.Add(string.Format("{0}  PID {1}  {2}", item.Key, item.Value.Id, exited ? "exited" : "running"));
            }
        }

        /// <summary>
        /// 관리자 프로세스들을 종료한다
        /// </summary>
        internal void StopManagers()
        {
            foreach (var item in mManagers)
            {
                try
                {
                    if (!item.Value.HasExited)
                    {
                        item.Value.Kill();
                        item.Value.WaitForExit(5000);
                    }
                    Console.WriteLine("{0} stopped [{1}]", item.Key, item.Value.Id);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("{0} stop failed : {1}", item.Key, ex.Message);
                }
            }

            mManagers.Clear();
        }

        /// <summary>
        /// 로그 설정 창을 열고, 확인이면 선택한 값을 로그 설정에 적용한다
        /// </summary>
        internal DialogResult ShowLogSetting()
        {
            using (LogSettingForm form = new LogSettingForm())
            {
                DialogResult result = form.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    ApplyLogSetting(form.Log);
                }
                return result;
            }
        }

        /// <summary>
        /// 로그 레벨, 암호화, 필터를 로그 설정에 적용한다 (레벨은 실행 중인 로그에 바로, 암호화와 필터는 다음 로그 시작부터)
        /// </summary>
        internal static void ApplyLogSetting(Dalveren.Config.LogSetting log)
        {
            Config.Log.Level = log.Level;
            Config.Log.Encrypt = log.Encrypt;
            Config.Log.Filter = log.Filter;
            DalverenConsole.Level = log.Level;

            Console.WriteLine("Log setting : Level={0} Encrypt={1} Filter={2}", log.Level, log.Encrypt, string.Join(",", log.Filter ?? new string[0]));
        }

        private void LogSettingMenuItem_Click(object sender, EventArgs e)
        {
            ShowLogSetting();
        }

        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            StopManagers();
            TrayIcon.Visible = false;
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            TrayIcon = new NotifyIcon(components);
            TrayMenu = new ContextMenuStrip(components);
            TrayLogSettingMenuItem = new ToolStripMenuItem();
            TrayExitMenuItem = new ToolStripMenuItem();
            MainMenu = new MenuStrip();
            WGearMenuItem = new ToolStripMenuItem();
            LogSettingMenuItem = new ToolStripMenuItem();
            ExitMenuItem = new ToolStripMenuItem();
            ManagerListBox = new ListBox();
            SuspendLayout();

            TrayLogSettingMenuItem.Text = "Log Setting";
            TrayLogSettingMenuItem.Click += LogSettingMenuItem_Click;
            TrayExitMenuItem.Text = "Exit";
            TrayExitMenuItem.Click += ExitMenuItem_Click;
            TrayMenu.Items.AddRange(new ToolStripItem[] { TrayLogSettingMenuItem, TrayExitMenuItem });

            // 아이콘 파일이 없어 시스템 아이콘을 쓴다
            TrayIcon.Icon = SystemIcons.Application;
            TrayIcon.ContextMenuStrip = TrayMenu;
            TrayIcon.Visible = true;
            TrayIcon.DoubleClick += TrayIcon_DoubleClick;

            LogSettingMenuItem.Text = "Log Setting";
            LogSettingMenuItem.Click += LogSettingMenuItem_Click;
            ExitMenuItem.Text = "Exit";
            ExitMenuItem.Click += ExitMenuItem_Click;
            WGearMenuItem.Text = "WGear";
            WGearMenuItem.DropDownItems.AddRange(new ToolStripItem[] { LogSettingMenuItem, ExitMenuItem });
            MainMenu.Items.Add(WGearMenuItem);
            MainMenu.Name = "MainMenu";

            ManagerListBox.Dock = DockStyle.Fill;
            ManagerListBox.Name = "ManagerListBox";

            ClientSize = new Size(360, 140);
            Controls.Add(ManagerListBox);
            Controls.Add(MainMenu);
            MainMenuStrip = MainMenu;
            Icon = SystemIcons.Application;
            Name = "MainForm";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
