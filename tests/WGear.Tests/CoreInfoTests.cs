using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalveren.WGear;
using Dalveren.WGearCore;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WGear.Tests
{
    /// <summary>
    /// Extern modules through SingleSessionInfo → CoreInfo → InterfaceCore → ModuleCore → ExternCore → ExternForm,
    /// with settings that point at the built OfficeExcel.dll and at the small TestModule.dll (a property and an event).
    /// </summary>
    public class CoreInfoTests : IDisposable
    {
        private static readonly string Bin = Path.GetDirectoryName(typeof(CoreInfoTests).Assembly.Location);
        private readonly string mDir = Path.Combine(Path.GetTempPath(), "wgear-core-" + Guid.NewGuid().ToString("N"));
        private readonly List<SingleSessionInfo> mSessions = new List<SingleSessionInfo>();
        private readonly List<KeyValuePair<string, string>> mMessages = new List<KeyValuePair<string, string>>();

        public CoreInfoTests()
        {
            Directory.CreateDirectory(mDir);
            // HTTP-only and static modules are copies of TestModule under their own file names, found beside the settings (Path "").
            File.Copy(Path.Combine(Bin, "TestModule.dll"), Path.Combine(mDir, "HttpProbe.dll"));
            File.Copy(Path.Combine(Bin, "TestModule.dll"), Path.Combine(mDir, "StaticProbe.dll"));
            ArgsInfo.WorkingDirectory = mDir;
            ArgsInfo.ExecMode = ExecMode.SingleServerMgr;
            File.WriteAllText(Path.Combine(mDir, Dalveren.WGear.Config.FILE_NAME), new JObject
            {
                ["Project"] = "CoreTest",
                ["ExternModules"] = new JObject
                {
                    ["OfficeExcel"] = new JObject { ["FileName"] = "OfficeExcel.dll", ["Path"] = Bin, ["Config"] = new JObject { ["downloadpath"] = mDir } },
                    ["TestModule"] = new JObject { ["FileName"] = "TestModule.dll", ["Path"] = Bin, ["Config"] = new JObject { ["greeting"] = "hello" } },
                    ["HttpProbe"] = new JObject { ["FileName"] = "HttpProbe.dll", ["Path"] = "", ["IsHttpOnly"] = true },
                    ["StaticProbe"] = new JObject { ["FileName"] = "StaticProbe.dll", ["Path"] = "", ["IsStatic"] = true, ["StaticSessionId"] = "{0:0000}77" },
                },
            }.ToString());
            Assert.Equal(ConfigStatus.SUCCESS, Dalveren.WGear.Config.LoadConfig());
        }

        public void Dispose()
        {
            foreach (SingleSessionInfo session in mSessions) session.Dispose();
            try { Directory.Delete(mDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private SingleSessionInfo Session(string id = "session-1", int userSessionId = 1)
        {
            var session = new SingleSessionInfo(id, new ConfigData(Dalveren.Config.PlatformType.AnyCPU, userSessionId),
                (sid, message) => { lock (mMessages) mMessages.Add(new KeyValuePair<string, string>(sid, (string)message)); });
            mSessions.Add(session);
            return session;
        }

        private static object Run(SingleSessionInfo session, string type, string module, string method = null, params object[] args)
        {
            return RunAs("session-1", session, type, module, method, args);
        }

        private static object RunAs(string id, SingleSessionInfo session, string type, string module, string method = null, params object[] args)
        {
            Task<object> task = session.Command(id, new GearMessage(type, module, method, args.Length == 0 ? null : args));
            Assert.True(task.Wait(TimeSpan.FromSeconds(60)), type + " " + module + "." + method + " did not finish");
            return task.Result;
        }

        private static Exception Fails(SingleSessionInfo session, string type, string module, string method = null, params object[] args)
        {
            AggregateException ex = Assert.Throws<AggregateException>(() => Run(session, type, module, method, args));
            return ex.InnerException;
        }

        private static T Value<T>(object makeUpResult)
        {
            // MakeUp.MakeResult keys are hidden strings: find the value by its type.
            return ((IDictionary<string, object>)makeUpResult).Values.OfType<T>().FirstOrDefault();
        }

        [Fact]
        public void Create_GivesTheModulesOfTheSessionsList()
        {
            Assert.Equal(new[] { "OfficeExcel", "StaticProbe", "TestModule" }, Session().Create().OrderBy(x => x));
            Assert.Equal(new[] { "HttpProbe" }, Session("101").Create());
            SingleSessionInfo shared = Session(string.Format("{0:0000}77", 1));
            Assert.Equal(new[] { "StaticProbe" }, shared.Create());
            Assert.Equal(true, ((Dictionary<string, object>)Run(shared, "OPEN", "StaticProbe"))["ISSTATIC"]);
        }

        [Fact]
        public void Open_AnswersTheModuleTableAndReusesIt()
        {
            SingleSessionInfo session = Session();

            var info = (Dictionary<string, object>)Run(session, "OPEN", "OfficeExcel");
            var methods = (Dictionary<string, object>)info["METHODINFO"];
            Assert.Contains("GetExcelSheetNames", methods.Keys);
            Assert.Contains("SetConfig", methods.Keys);
            Assert.Empty((Dictionary<string, object>)info["PROPERTYINFO"]);
            Assert.Equal(false, info["ISSTATIC"]);

            var again = (Dictionary<string, object>)Run(session, "OPEN", "OfficeExcel");
            Assert.Equal(methods.Keys, ((Dictionary<string, object>)again["METHODINFO"]).Keys);
            Run(session, "SET", "TestModule", "Mode", "busy");
            Run(session, "OPEN", "TestModule");
            Assert.Equal("busy", Run(session, "GET", "TestModule", "Mode"));   // the same module instance

            Assert.Contains("Unknown", Fails(session, "OPEN", "Unknown").Message);
        }

        [Fact]
        public void Request_RunsTheMethodOnAWorkbookTheModuleExported()
        {
            SingleSessionInfo session = Session();
            string file = Path.Combine(mDir, "grid.xlsx");
            string json = new JObject
            {
                ["options"] = new JObject { ["fileName"] = file, ["openFile"] = false, ["sheetName"] = "Grid" },
                ["cells"] = new JArray(new JObject { ["row"] = 0, ["col"] = 0, ["value"] = "A" }),
            }.ToString();

            Assert.Equal(0, Value<int>(Run(session, "REQUEST", "OfficeExcel", "ExportFromJson", json)));
            object names = Run(session, "REQUEST", "OfficeExcel", "GetExcelSheetNames", new JObject { ["options"] = new JObject { ["fileName"] = file } }.ToString());
            Assert.Equal(new[] { "Grid" }, Value<string[]>(names));

            Assert.Contains("NoSuchMethod", Fails(session, "REQUEST", "OfficeExcel", "NoSuchMethod").Message);
            Assert.Contains("GetExcelSheetNames", Fails(session, "REQUEST", "OfficeExcel", "GetExcelSheetNames").Message);
            Assert.Contains("GetExcelSheetNames", Fails(session, "REQUEST", "OfficeExcel", "GetExcelSheetNames", "a", "b").Message);
        }

        [Fact]
        public void GetSet_ReachTheModulesProperty()
        {
            SingleSessionInfo session = Session();

            Assert.Equal("idle", Run(session, "GET", "TestModule", "Mode"));
            Assert.Equal(true, Run(session, "SET", "TestModule", "Mode", "busy"));
            Assert.Equal("busy", Run(session, "GET", "TestModule", "Mode"));
            Assert.Null(Run(session, "GET", "TestModule", "NoSuchProperty"));
        }

        [Fact]
        public void Listener_BringsTheModulesEventToTheSession()
        {
            SingleSessionInfo session = Session();

            Run(session, "ADD_LISTENER", "TestModule", "Changed");
            Run(session, "REQUEST", "TestModule", "Raise", "ping");
            KeyValuePair<string, string> message;
            lock (mMessages) message = mMessages.Single();
            Assert.Equal("session-1", message.Key);
            JObject gearMsg = JObject.Parse(message.Value);
            Assert.Equal(GearMessage.TYPE_LISTENER, (string)gearMsg["type"]);
            Assert.Equal("TestModule", (string)gearMsg["module"]);
            Assert.Equal("Changed", (string)gearMsg["method"]);
            Assert.Equal("ping", (string)gearMsg["args"][0]);

            Run(session, "REMOVE_LISTENER", "TestModule", "Changed");
            Run(session, "REQUEST", "TestModule", "Raise", "pong");
            lock (mMessages) Assert.Single(mMessages);

            Assert.Contains("NoSuchEvent", Fails(session, "ADD_LISTENER", "TestModule", "NoSuchEvent").Message);
        }

        [Fact]
        public void Listener_SharedByTwoPagesStaysUntilTheLastRemovesIt()
        {
            SingleSessionInfo shared = Session(string.Format("{0:0000}77", 1));
            RunAs("a", shared, "ADD_LISTENER", "StaticProbe", "Changed");
            RunAs("b", shared, "ADD_LISTENER", "StaticProbe", "Changed");
            RunAs("a", shared, "REQUEST", "StaticProbe", "Raise", "one");
            RunAs("a", shared, "REMOVE_LISTENER", "StaticProbe", "Changed");
            RunAs("a", shared, "REQUEST", "StaticProbe", "Raise", "two");
            RunAs("b", shared, "REMOVE_LISTENER", "StaticProbe", "Changed");
            RunAs("b", shared, "REQUEST", "StaticProbe", "Raise", "three");

            lock (mMessages)
            {
                Assert.Equal(new[] { "a:one", "b:one", "b:two" },
                    mMessages.Select(m => m.Key + ":" + JObject.Parse(m.Value)["args"][0]).OrderBy(x => x));
            }
        }

        [Fact]
        public void Open_HandsTheModuleItsSettings()
        {
            SingleSessionInfo session = Session();

            Assert.Equal("hello", Run(session, "REQUEST", "TestModule", "GetConfig", "greeting"));
            Assert.Equal("CoreTest", Run(session, "REQUEST", "TestModule", "GetConfig", "config.project"));
        }

        [Fact]
        public void Close_AndDestroyCloseTheModules()
        {
            SingleSessionInfo session = Session();
            var host = (Thread)Run(session, "REQUEST", "TestModule", "Host");
            Run(session, "SET", "TestModule", "Mode", "busy");

            Assert.Equal(true, Run(session, "CLOSE", "TestModule"));
            Assert.True(host.Join(TimeSpan.FromSeconds(30)), "the module's form thread did not end");
            Assert.Contains("TestModule", Fails(session, "CLOSE", "TestModule").Message);
            Assert.Equal("idle", Run(session, "GET", "TestModule", "Mode"));   // opened anew

            host = (Thread)Run(session, "REQUEST", "TestModule", "Host");
            session.Destroy();
            Assert.True(host.Join(TimeSpan.FromSeconds(30)), "Destroy left the module open");
        }

        private static GearMessage Base(string method, params object[] args)
        {
            return new GearMessage("", GearMessage.MODULE_WGEARBASE, method, args.Length == 0 ? null : args);
        }

        [Fact]
        public void SessionMgr_UidListAllowedProcessAndHttpOnlyNewSession()
        {
            Dalveren.Config.WhiteDomainSetting old = Dalveren.WGear.Config.WhiteDomain;
            Dalveren.WGear.Config.WhiteDomain = new Dalveren.Config.WhiteDomainSetting { Process = new[] { "chrome.exe" } };
            try
            {
                using (var mgr = new SingleSessionMgr((sid, message) => { }))
                {
                    // two pages that set the same UID
                    mgr.Command("a", Base("SetUID", "same")).Wait();
                    mgr.Command("b", Base("SetUID", "same")).Wait();
                    Assert.Equal(new[] { "same" }, ((Dictionary<string, object>)mgr.Command("a", Base("GetUIDList")).Result).Keys);

                    // the allowlist names chrome.exe: chrome is allowed, a process whose name only contains it is not
                    mgr.Add("c", new ConfigData { process = "chrome" });
                    mgr.Add("d", new ConfigData { process = "notchrome" });
                    Assert.True(mgr.CheckAllowedProcess("c"));
                    Assert.False(mgr.CheckAllowedProcess("d"));
                }
            }
            finally
            {
                Dalveren.WGear.Config.WhiteDomain = old;
            }

            // HTTP-only: no websocket node; a new page is registered all the same
            using (var httpOnly = new SingleSessionMgr(true))
            {
                httpOnly.Command("e", Base("SetUID", "e-uid")).Wait();
                Assert.Equal("e-uid", httpOnly.Command("e", Base("GetUID")).Result);
            }
        }
    }
}
