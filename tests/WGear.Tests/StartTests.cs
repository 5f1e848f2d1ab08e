using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dalveren.WGear;
using Xunit;

namespace WGear.Tests
{
    using Config = Dalveren.WGear.Config;

    [Collection("WGear statics")]
    public class StartTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "wgear-start-" + Guid.NewGuid().ToString("N"));
        readonly string exe = typeof(Config).Assembly.Location;

        public StartTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        [Fact]
        public void ArgumentsAreParsedFromNameValuePairs()
        {
            ArgsInfo.Parse(new[] { "ExecMode=singleservermgr", "ParentId=12", "RetryCnt=2", "LogDate=20261213", "WorkingDirectory=" + dir, "Http=8080" });
            Assert.Equal(ExecMode.SingleServerMgr, ArgsInfo.ExecMode);
            Assert.Equal(12, ArgsInfo.ParentID);
            Assert.Equal(2, ArgsInfo.RetryCnt);
            Assert.Equal("20261213", ArgsInfo.LogDate);
            Assert.Equal(dir, ArgsInfo.WorkingDirectory);
            Assert.Equal(8080, ArgsInfo.Http);

            ArgsInfo.Parse(new[] { "ExecMode=NoSuchMode" });
            Assert.Equal(ExecMode.WGearMain, ArgsInfo.ExecMode);
        }

        [Fact]
        public void SettingsFileIsReadAndBadOnesAreReported()
        {
            ArgsInfo.Parse(new[] { "WorkingDirectory=" + dir });
            Assert.Equal(ConfigStatus.NO_FILE, Config.LoadConfig());

            File.WriteAllText(Path.Combine(dir, Config.FILE_NAME), "{ not json");
            Assert.Equal(ConfigStatus.INVALID_FORMAT, Config.LoadConfig());

            File.WriteAllText(Path.Combine(dir, Config.FILE_NAME), "{ \"HttpServerList\": [1, 2] }");
            Assert.Equal(ConfigStatus.INVALID_VALUE, Config.LoadConfig());

            File.Copy(Path.Combine(Path.GetDirectoryName(exe), Config.FILE_NAME), Path.Combine(dir, Config.FILE_NAME), true);
            Assert.Equal(ConfigStatus.SUCCESS, Config.LoadConfig());
            Assert.Equal("127.0.0.1", Config.WebSocketServerList["WS"].IP);
            Assert.Equal("OfficeExcel.dll", Config.ExternModules.Modules["OfficeExcel"].FileName);
            Assert.Equal("OfficeExcel", Config.ExternModules.Modules["OfficeExcel"].Name);
        }

        [Fact]
        public void InvalidSettingsEndTheStartAfterTheMessage()
        {
            var err = new StringWriter();
            TextWriter old = Console.Error;
            string home = Environment.GetEnvironmentVariable(EnvironmentUtil.WGEAR_HOME);
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); };   // the message
            timer.Start();
            Console.SetError(err);
            try
            {
                using (var main = new Dalveren.WGear.WGearMain())
                    main.Start(new[] { "ExecMode=ServiceMonitor", "WorkingDirectory=" + dir }, "{ \"HttpServerList\": [1, 2] }");
            }
            finally { timer.Dispose(); Console.SetError(old); Environment.SetEnvironmentVariable(EnvironmentUtil.WGEAR_HOME, home); }
            // the service monitor is not run: it would check the licence next
            Assert.DoesNotContain(string.Format(StringResource.LICENSE_IS_INVALID, LicenseStatus.NoFile), err.ToString());
        }

        [Fact]
        public void LicenceCheckRefusesWithoutLicenceFile()
        {
            ArgsInfo.Parse(new[] { "WorkingDirectory=" + dir });
            Assert.Equal(LicenseStatus.NoFile, License.Parse());

            // 서비스 모니터 모드는 라이선스 오류를 출력하고 끝난다
            File.Copy(Path.Combine(Path.GetDirectoryName(exe), Config.FILE_NAME), Path.Combine(dir, Config.FILE_NAME), true);
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" ExecMode=ServiceMonitor WorkingDirectory=" + dir)
            {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = dir
            };
            using (var p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                Assert.Contains(string.Format(StringResource.LICENSE_IS_INVALID, LicenseStatus.NoFile), err);
            }
        }
    }
}
