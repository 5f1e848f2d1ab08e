using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Dalveren.Log;
using Xunit;

namespace WGear.Tests
{
    // DalverenConsole is static: each test logs into a log folder of its own temp folder and stops the log again
    public class LogTests : IDisposable
    {
        const string Time = @"\[\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\.\d{3}\] ";
        readonly string mDir = Path.Combine(Path.GetTempPath(), "wgear-log-" + Guid.NewGuid().ToString("N"));
        string LogDir => Path.Combine(mDir, "log");

        // started off the test's SynchronizationContext: xunit waits for the log's endless BackgroundWorkers otherwise
        // the main filter is kept until a StartLog is given another one: each start gives one, as GearConsole does
        void StartLog(Dictionary<string, object> moduleFilters = null, string logFileName = null, string[] mainFilter = null)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try { DalverenConsole.StartLog(LogDir, logFileName, moduleFilters: moduleFilters, mainLogSetting: new { Enabled = true, Filter = mainFilter ?? new string[0] }); }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
        }

        public void Dispose()
        {
            DalverenConsole.StopLog();
            DalverenConsole.Level = LogLevel.Debug;
            DalverenConsole.LogDir = null;
            DalverenConsole.LogFileName = null;
            DalverenConsole.DateFolder = "yyyyMMdd";
            if (Directory.Exists(mDir)) Directory.Delete(mDir, true);
        }

        static string[] ReadLines(string file)
        {
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // waits until the log file holds a line ending with the text, and returns all its lines
        string[] WaitForLine(string text)
        {
            string[] lines = new string[0];
            for (Stopwatch sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 10000; Thread.Sleep(20))
            {
                string[] files = Directory.Exists(LogDir) ? Directory.GetFiles(LogDir, "*.log", SearchOption.AllDirectories) : new string[0];
                // read with FileShare.ReadWrite: a plain read makes the log writer's own open fail and drop the line
                try { lines = files.SelectMany(ReadLines).ToArray(); } catch (IOException) { continue; }
                if (lines.Any(l => l.EndsWith(text))) return lines;
            }
            throw new Exception("not logged: " + text + "\n" + string.Join("\n", lines));
        }

        [Fact]
        public void StartLogWritesConsoleLinesToTheDatedLogFile()
        {
            StartLog();
            Console.WriteLine("out {0}", 1);
            Console.Error.WriteLine("err line");
            DalverenConsole.WriteLog(LogLevel.Info, "info line");
            string[] lines = WaitForLine("info line");
            // other threads of the test run may log too: pick this test's lines
            Assert.Single(lines, l => Regex.IsMatch(l, "^" + Time + @"\[Debug\]-out 1$"));
            Assert.Single(lines, l => Regex.IsMatch(l, "^" + Time + @"\[Error\]-err line$"));
            Assert.Single(lines, l => Regex.IsMatch(l, "^" + Time + @"\[Info\]-info line$"));

            string file = Directory.GetFiles(LogDir, "*.log", SearchOption.AllDirectories).Single();
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), Path.GetFileName(Path.GetDirectoryName(file)));
            string process = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.ModuleName);
            Assert.Matches("^" + Regex.Escape(process) + @"_\d{4}(-\d\d){5}\.log$", Path.GetFileName(file));

            // a browser console line goes to the web log, with its time and without a level
            Console.WriteLine("[WBrowserConsole]page says hi");
            Assert.Single(WaitForLine("page says hi"), l => Regex.IsMatch(l, "^" + Time + "page says hi$"));
        }

        [Fact]
        public void LevelDropsLowerLinesAndStopLogRestartCanLogAgain()
        {
            StartLog();
            DalverenConsole.Level = LogLevel.Info;
            Console.WriteLine("debug dropped");
            DalverenConsole.WriteLog(LogLevel.Info, "info kept");
            Console.Error.WriteLine("error kept");
            string[] lines = WaitForLine("error kept");
            Assert.Contains(lines, l => l.EndsWith("[Info]-info kept"));
            Assert.DoesNotContain(lines, l => l.Contains("debug dropped"));

            DalverenConsole.StopLog();
            Console.WriteLine("[WBrowserConsole]not logged");
            StartLog();
            Console.Error.WriteLine("restarted");
            Assert.DoesNotContain(WaitForLine("restarted"), l => l.Contains("not logged"));
        }

        [Fact]
        public void ModuleFilterBlanksListedFieldsOfMatchingMessages()
        {
            var filters = new Dictionary<string, object> { { "FilteredModule", new { Log = new { Enabled = true, Filter = new[] { "args", "result" } } } } };
            StartLog(filters);
            Console.WriteLine("{\"module\":\"FilteredModule\",\"method\":\"m1\",\"args\":[\"secret1\"],\"result\":\"secret2\"}");
            Console.WriteLine("req {\"module\":\"FilteredModule\",\"method\":\"m2\",\"args\":[\"secret3\"]} end");
            Console.WriteLine("{\"module\":\"OtherModule\",\"method\":\"m3\",\"args\":[\"visible\"]}");
            string[] lines = WaitForLine("\"args\":[\"visible\"]}");

            string first = lines.Single(l => l.Contains("\"m1\""));
            Assert.Contains("\"args\": null", first);
            Assert.DoesNotContain("secret", first);
            Assert.Matches(@"\]-req \{.*""m2"".*\} end$", lines.Single(l => l.Contains("\"m2\"")));
            Assert.DoesNotContain(lines, l => l.Contains("secret"));
        }

        [Fact]
        public void MainFilterBlanksFieldsOfModulesWithoutAFilterOfTheirOwn()
        {
            StartLog(mainFilter: new[] { "args" });
            Console.WriteLine("{\"module\":\"OtherModule\",\"method\":\"m4\",\"args\":[\"secret4\"]}");
            Console.WriteLine("text {0} kept");
            string[] lines = WaitForLine("text {0} kept");
            Assert.Contains("\"args\": null", lines.Single(l => l.Contains("\"m4\"")));
            Assert.DoesNotContain(lines, l => l.Contains("secret4"));
        }

        [Fact]
        public void NullWrittenToTheConsoleDoesNotThrow()
        {
            StartLog();
            Console.Write((object)null);
            Console.WriteLine((object)null);
            Console.WriteLine((string)null);
            Console.Error.WriteLine((object)null);
            Console.WriteLine("after nulls");
            WaitForLine("after nulls");
        }

        [Fact]
        public void DayChangeKeepsTheGivenFileNameAndDateFolder()
        {
            DalverenConsole.DateFolder = "'kept'";
            StartLog(logFileName: "custom");
            DalverenConsole.LogStartTime = DateTime.Now.AddDays(-1);
            typeof(DalverenConsole).GetMethod("OnCheckLogFile", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null });   // the minute timer's check
            Console.WriteLine("next day");
            WaitForLine("next day");
            Assert.Equal(Path.Combine(LogDir, "kept", "custom.log"), Directory.GetFiles(LogDir, "*.log", SearchOption.AllDirectories).Single());
        }

        [Fact]
        public void ReadLogStringGivesTheTextBackWhenTheNativeDecryptFails()
        {
            // SecureAgent.x64.dll is not here: every native call returns -1
            Assert.Equal("QUJD", Dalveren.Secure.SecureAgent.ReadLogString("QUJD"));
        }
    }
}
