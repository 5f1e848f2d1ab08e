using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalveren.Common;
using Dalveren.WGear;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WGear.Tests
{
    using Config = Dalveren.WGear.Config;

    /// <summary>
    /// WebSocketMgr / HttpMgr → SessionManager / SessionInfo → ClientSession (ClientSessionForm → CoreInfo).
    /// Under Mono the pipe client connects only where the machine bears its server's (hidden) name: the whole chain
    /// runs on a machine so named, the other tests follow the routing with pipes that are not connected.
    /// </summary>
    [Collection("WGear statics")]
    public class MultiProcessTests : IDisposable
    {
        private const string BASE = "wGearBaseCommandModule";
        private static readonly string Bin = Path.GetDirectoryName(typeof(MultiProcessTests).Assembly.Location);
        private static readonly string Exe = typeof(Config).Assembly.Location;
        private readonly string mDir = Path.Combine(Path.GetTempPath(), "wgear-multi-" + Guid.NewGuid().ToString("N"));
        private readonly int mWsPort = FreePort(), mHttpPort = FreePort();

        public MultiProcessTests()
        {
            Directory.CreateDirectory(mDir);
            File.Copy(Path.Combine(Bin, "TestModule.dll"), Path.Combine(mDir, "HttpProbe.dll"));
            ArgsInfo.Parse(new[] { "ExecMode=WebSocketMgr", "WorkingDirectory=" + mDir });
            Settings(false, true);
        }

        public void Dispose()
        {
            ArgsInfo.Parse(new[] { "ParentId=0", "WorkingDirectory=" + mDir });
            try { Directory.Delete(mDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private void Settings(bool whiteDomain, bool httpModule)
        {
            var modules = new JObject { ["TestModule"] = new JObject { ["FileName"] = "TestModule.dll", ["Path"] = Bin } };
            if (httpModule) modules["HttpProbe"] = new JObject { ["FileName"] = "HttpProbe.dll", ["Path"] = "", ["IsHttpOnly"] = true };
            File.WriteAllText(Path.Combine(mDir, Config.FILE_NAME), new JObject
            {
                ["WhiteDomain"] = new JObject { ["Enabled"] = whiteDomain, ["Domain"] = new JArray("http://allowed.test"), ["Process"] = new JArray() },
                ["WebSocketServerList"] = new JObject { ["WS"] = new JObject { ["Enabled"] = true, ["IP"] = "127.0.0.1", ["Port"] = mWsPort, ["Secure"] = false } },
                ["HttpServerList"] = new JObject { ["HTTP"] = new JObject { ["Enabled"] = true, ["IP"] = "127.0.0.1", ["Port"] = mHttpPort, ["Secure"] = false } },
                ["ExternModules"] = modules,
            }.ToString());
            Assert.Equal(ConfigStatus.SUCCESS, Config.LoadConfig());
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static void SetField(object owner, string name, object value)
        {
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);
        }

        private static string Gear(string type, string module, string method, params object[] args)
        {
            return JObject.FromObject(new GearMessage(type, module, method, args.Length == 0 ? null : args)).ToString();
        }

        /// <summary>
        /// A page's SessionInfo as SessionManager holds it, with its pipe (not connected) but without a child process,
        /// so that the routing can be followed without the child being killed underneath.
        /// </summary>
        private static SessionInfo PipeOnlySession(string id, string uid, out NamedPipeStream pipe)
        {
            var info = (SessionInfo)FormatterServices.GetUninitializedObject(typeof(SessionInfo));
            pipe = new NamedPipeStream(id, "test", "test.c", "test.m", 0);
            SetField(info, "mId", id);
            SetField(info, "mConfig", new ConfigData("", "", false, Dalveren.Config.PlatformType.AnyCPU, uid, 0));
            SetField(info, "mPipeStream", pipe);
            return info;
        }

        private static NamedPipeStream AddPage(SessionManager mgr, string id, string uid = "")
        {
            NamedPipeStream pipe;
            ((ConcurrentDictionary<string, SessionInfo>)Field(mgr, "mSessionInfoList")).TryAdd(id, PipeOnlySession(id, uid, out pipe));
            mgr.AddSessionId(id);
            return pipe;
        }

        private static List<PipeMessage> Queued(NamedPipeStream pipe)
        {
            return ((ConcurrentDictionary<string, ConcurrentQueue<PipeMessage>>)Field(pipe, "mClientQueueList")).Values.SelectMany(q => q).ToList();
        }

        private static void Command(SessionManager mgr, WGearWebsocketServer server, string id, string data)
        {
            mgr.Command(new PipeMessage(id, MsgType.send.ToString(), data, null) { UserSessionId = 0 }, id, 0, server);
        }

        /// <summary>
        /// WGear.exe as a child process on a machine named as 010's NamedPipeStream names its pipe server (the hidden
        /// string as it stands), that name resolving to 127.0.0.1: a UTS and mount namespace of its own (unshare, as root).
        /// The display's cookie is copied for any host name, since X looks it up by the new one.
        /// </summary>
        private Process StartOnNamedMachine(string mode, int port, StringBuilder log)
        {
            const string host = "aiaz";
            File.WriteAllText(Path.Combine(mDir, "hosts"), File.ReadAllText("/etc/hosts") + "\n127.0.0.1 " + host + "\n");
            File.WriteAllText(Path.Combine(mDir, "named.sh"), "if [ -n \"$XAUTHORITY\" ]; then xauth nlist \"$DISPLAY\" | sed 's/^..../ffff/' | xauth -f \"$1/xauth\" nmerge -; export XAUTHORITY=\"$1/xauth\"; fi\n"
                + "mount --bind \"$1/hosts\" /etc/hosts && hostname " + host + " || exit 1\n"
                + "shift; exec mono \"$@\"\n");
            var psi = new ProcessStartInfo("unshare", "-u -m sh named.sh \"" + mDir + "\" \"" + Exe + "\" \"WorkingDirectory=" + mDir + "\" ExecMode=" + mode
                + " ParentId=" + Process.GetCurrentProcess().Id)
            {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = mDir
            };
            var p = Process.Start(psi);
            DataReceivedEventHandler add = (s, e) => { lock (log) log.AppendLine(e.Data); };
            p.OutputDataReceived += add;
            p.ErrorDataReceived += add;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            bool listening = port == 0 || SpinWait.SpinUntil(() =>
            {
                if (p.HasExited) return true;
                try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { Thread.Sleep(200); return false; }
            }, 90000);
            Assert.True(listening && !p.HasExited, mode + " did not start: " + log);
            return p;
        }

        private static void End(Process p)
        {
            if (!p.HasExited) p.Kill();
            p.WaitForExit(30000);
            p.Dispose();
        }

        [Fact]
        public void WholeChain_PagesAndHttpReachOfficeExcelInTheirClientSessions()
        {
            // the shipped settings, with this run's ports and the modules' folder
            var json = JObject.Parse(File.ReadAllText(Path.Combine(Bin, Config.FILE_NAME)));
            json["WebSocketServerList"]["WS"]["Port"] = mWsPort;
            json["HttpServerList"]["HTTP"]["Port"] = mHttpPort;
            json["ExternModules"]["OfficeExcel"]["Path"] = Bin;
            File.WriteAllText(Path.Combine(mDir, Config.FILE_NAME), json.ToString());
            string file = Path.Combine(mDir, "chain.xlsx");
            var log = new StringBuilder();

            // WebSocketMgr: the page's first message starts its ClientSession, which answers through the pipe
            Process mgr = StartOnNamedMachine("WebSocketMgr", mWsPort, log);
            try
            {
                using (var page = new SingleServerTests.Page(mWsPort, "http://localhost"))
                {
                    Func<string, JObject> call = msg => { page.Ws.Send(msg); return page.Next(90000); };
                    var init = JObject.FromObject(new { type = "BaseCommand", args = new[] { new { ip = "127.0.0.1", port = "0", uid = "ceo" } } });
                    Assert.Equal(new[] { "OfficeExcel" }, call(init.ToString())["result"].ToObject<string[]>());
                    Assert.Equal("ceo", (string)call(Gear("REQUEST", BASE, "GetUID"))["result"]);
                    Assert.Contains("ExportFromJson", ((JObject)call(Gear("OPEN", "OfficeExcel", ""))["result"]["METHODINFO"]).Properties().Select(p => p.Name));
                    string export = new JObject
                    {
                        ["options"] = new JObject { ["fileName"] = file, ["showDialog"] = false, ["openFile"] = false, ["sheetName"] = "Chain" },
                        ["cells"] = new JArray(new JObject { ["row"] = 0, ["col"] = 0, ["value"] = "A1" })
                    }.ToString();
                    // MakeUp.MakeResult's keys are hidden strings: data is the last
                    JObject result = (JObject)call(Gear("REQUEST", "OfficeExcel", "ExportFromJson", export))["result"];
                    Assert.Equal(file, (string)result.Properties().Last().Value["filepath"]);
                    Assert.True(File.Exists(file));
                }
            }
            finally { End(mgr); }

            // HttpMgr: an HTTP-only module is served by the platform's ClientSession
            json["ExternModules"]["OfficeExcel"]["IsHttpOnly"] = true;
            File.WriteAllText(Path.Combine(mDir, Config.FILE_NAME), json.ToString());
            mgr = StartOnNamedMachine("HttpMgr", mHttpPort, log);
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) })
                {
                    var body = new StringContent(new JObject { ["options"] = new JObject { ["fileName"] = file, ["showDialog"] = false } }.ToString());
                    body.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    string answer = http.PostAsync("http://127.0.0.1:" + mHttpPort + "/OfficeExcel/GetExcelSheetNames", body).Result.Content.ReadAsStringAsync().Result;
                    Assert.Equal(new[] { "Chain" }, JObject.Parse(answer).Properties().Last().Value.ToObject<string[]>());
                }
            }
            finally { End(mgr); }
        }

        [Fact]
        public void ClientSession_EndsWhenThePipeFromItsParentCloses()
        {
            // this process as the parent: the pipes' names start with the (hidden) server name, a path needs none
            string name = "aiaz" + Guid.NewGuid().ToString("N");
            var log = new StringBuilder();
            using (var fromChild = new System.IO.Pipes.NamedPipeServerStream(name + ".m", System.IO.Pipes.PipeDirection.In))
            {
                Task connected = Task.Run(() => fromChild.WaitForConnection());
                Process child = StartOnNamedMachine("ClientSession SessionId=page-a PipeBaseName=" + name.Substring(4), 0, log);
                try
                {
                    Assert.True(connected.Wait(90000), "the ClientSession did not connect: " + log);
                    using (var toChild = new System.IO.Pipes.NamedPipeClientStream(".", name + ".c", System.IO.Pipes.PipeDirection.Out))
                        toChild.Connect(90000);
                    Assert.True(child.WaitForExit(30000), "the ClientSession stayed after its parent's pipe closed: " + log);
                }
                finally { End(child); }
            }
        }

        [Fact]
        public void SessionManager_AnswersBaseCommandsAndSendsModuleCallsDownThePipe()
        {
            using (var mgr = new SessionManager())
            {
                var answers = new List<PipeMessage>();
                mgr.ProcMessage += m => answers.Add(m);
                var server = new WGearWebsocketServer();
                NamedPipeStream pipeA = AddPage(mgr, "page-a");
                AddPage(mgr, "page-b", "bob");

                Command(mgr, server, "page-a", Gear("REQUEST", BASE, "SetUID", "alice"));
                Command(mgr, server, "page-a", Gear("REQUEST", BASE, "GetUID"));
                Command(mgr, server, "page-a", Gear("REQUEST", BASE, "GetUIDList"));
                Command(mgr, server, "page-a", Gear("REQUEST", BASE, "GetConnectedList"));
                Assert.All(answers, m => Assert.Equal("page-a", m.Id));
                Assert.Equal("alice", (string)JObject.Parse(answers[1].Data)["result"]);
                Assert.Equal(new[] { "alice", "bob" }, ((JObject)JObject.Parse(answers[2].Data)["result"]).Properties().Select(p => p.Name).OrderBy(n => n));
                Assert.Equal("alice", (string)JObject.Parse(answers[3].Data)["result"]["page-a"]["uid"]);
                Assert.Empty(Queued(pipeA));   // base commands never reach the child

                // Send: the message goes to the pages whose UID is listed, the sender learns which UIDs got it
                answers.Clear();
                Command(mgr, server, "page-a", Gear("REQUEST", BASE, "Send", "text", new JArray("bob", "nobody"), "hello"));
                Assert.Equal("page-b", answers[0].Id);
                Assert.Equal("hello", (string)JObject.Parse(answers[0].Data)["result"]);
                Assert.Equal(new[] { "bob" }, JObject.Parse(answers[1].Data)["result"].ToObject<string[]>());

                // a module call goes down the page's pipe to its ClientSession, with no answer yet
                answers.Clear();
                Command(mgr, server, "page-a", Gear("REQUEST", "TestModule", "Raise", "x"));
                Assert.Empty(answers);
                Assert.Equal("page-a", Queued(pipeA).Single().Id);

                // no module: error answer; unknown page: nothing; unknown base command: the fault is reported
                Command(mgr, server, "page-a", Gear("REQUEST", "", "Raise"));
                Assert.Equal("service error", (string)JObject.Parse(answers.Single().Data)["error"]);
                Command(mgr, server, "page-z", Gear("REQUEST", "TestModule", "Raise"));
                Assert.Single(answers);
                Assert.Throws<Exception>(() => Command(mgr, server, "page-a", Gear("REQUEST", BASE, "NoSuchCommand")));
            }
        }

        [Fact]
        public void SessionManager_RefusesModuleCallsFromPagesOutsideTheWhiteDomain()
        {
            Settings(true, true);
            using (var mgr = new SessionManager())
            {
                var answers = new List<PipeMessage>();
                mgr.ProcMessage += m => answers.Add(m);
                NamedPipeStream pipe = AddPage(mgr, "page-a");

                Command(mgr, new WGearWebsocketServer(), "page-a", Gear("REQUEST", "TestModule", "Raise", "x"));
                Assert.Equal(string.Format(WGearResource.ERROR_BASE_COMMAND_01, "TestModule", "Raise"), (string)JObject.Parse(answers.Single().Data)["error"]);
                Assert.Empty(Queued(pipe));

                // the allowlist names chrome.exe: chrome is allowed, a process whose name only contains it is not
                Config.WhiteDomain.Process = new[] { "chrome.exe" };
                var config = (ConfigData)Field(((ConcurrentDictionary<string, SessionInfo>)Field(mgr, "mSessionInfoList"))["page-a"], "mConfig");
                config.process = "notchrome";
                Assert.False(mgr.CheckAllowedProcess("page-a"));
                config.process = "chrome";
                Assert.True(mgr.CheckAllowedProcess("page-a"));
            }
        }

        [Fact]
        public void SessionManager_SendsStatusEventsToRegisteredPagesOnly()
        {
            using (var mgr = new SessionManager())
            {
                var events = new List<KeyValuePair<string[], JObject>>();
                mgr.SessionStatusMonitor.StatusChanged += (ids, msg) => events.Add(new KeyValuePair<string[], JObject>(ids, JObject.Parse(msg)));
                var server = new WGearWebsocketServer();
                AddPage(mgr, "page-a");
                AddPage(mgr, "page-b");
                AddPage(mgr, "page-c");

                Command(mgr, server, "page-b", Gear("register", BASE, "setStatusChanged"));
                Command(mgr, server, "page-c", Gear("register", BASE, "setStatusChanged"));
                Command(mgr, server, "page-a", Gear("REQUEST", BASE, "SetUID", "alice"));
                JObject open = events.Last().Value;
                Assert.Equal(new[] { "page-b", "page-c" }, events.Last().Key);
                Assert.Equal("onStatusChanged", (string)open["method"]);
                Assert.Equal("event", (string)open["type"]);
                Assert.Equal("page-a", (string)open["result"]["id"]);
                Assert.Equal("alice", (string)open["result"]["uid"]);
                Assert.Equal(SessionStatusMonitor.SESSION_OPEN, (string)open["result"]["status"]);

                // a registered page that closes leaves the list; the others hear of it
                mgr.RemoveSessionInfo("page-c", 0);
                Assert.Equal(new[] { "page-b" }, events.Last().Key);
                Assert.Equal(SessionStatusMonitor.SESSION_CLOSE, (string)events.Last().Value["result"]["status"]);

                Command(mgr, server, "page-b", Gear("unregister", BASE, "setStatusChanged"));
                mgr.RemoveSessionInfo("page-a", 0);
                Assert.Empty(events.Last().Key);
            }
        }

        [Fact]
        public void HttpMgr_MatchesEachAnswerToItsRequestByIndex()
        {
            // started without HTTP-only modules (no ClientSession child), then given the module and a platform session
            Settings(false, false);
            var mgr = new HttpMgr(null);
            Assert.True(mgr.Start());
            Settings(false, true);
            NamedPipeStream pipe, pipe86;
            var platforms = (ConcurrentDictionary<Dalveren.Config.PlatformType, SessionInfo>)Field(mgr, "mSessionInfoList");
            platforms.TryAdd(Dalveren.Config.PlatformType.x86, PipeOnlySession("WKF_Magic_PIPE_x86", "", out pipe86));
            platforms.TryAdd(Dalveren.Config.PlatformType.x64, PipeOnlySession("WKF_Magic_PIPE_x64", "", out pipe));
            try
            {
                var responses = (ConcurrentDictionary<string, string>)Field(mgr, "mResponseList");
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                {
                    Func<string, Task<string>> post = arg =>
                    {
                        var content = new StringContent(arg);
                        // the second as most clients send JSON: with a charset
                        content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(arg == "two" ? "application/json; charset=utf-8" : "application/json");
                        return http.PostAsync("http://127.0.0.1:" + mHttpPort + "/HttpProbe/Raise", content).ContinueWith(t => t.Result.Content.ReadAsStringAsync().Result);
                    };
                    Task<string> first = post("one");
                    Assert.True(SpinWait.SpinUntil(() => responses.Count == 1, 30000));
                    Task<string> second = post("two");
                    Assert.True(SpinWait.SpinUntil(() => responses.Count == 2, 30000));
                    string[] keys = responses.Keys.OrderBy(k => int.Parse(k)).ToArray();
                    // the module's platform is AnyCPU (the default): its session is the x64 one, not the first
                    Assert.True(SpinWait.SpinUntil(() => Queued(pipe).Count == 2, 30000));
                    Assert.Empty(Queued(pipe86));
                    List<PipeMessage> sent = Queued(pipe);
                    Assert.All(sent, m => Assert.Equal(MsgType.REQ.ToString(), m.Type));
                    JObject request = sent.Select(m => JObject.Parse(m.Data)).Single(j => (string)j["options"] == keys[1]);
                    Assert.Equal(new[] { "HttpProbe", "Raise", "two", keys[1] }, new[] { (string)request["module"], (string)request["method"], (string)request["args"][0], (string)request["options"] });

                    // answers come back from the ClientSession in the other order, each with its request's index
                    MethodInfo answer = typeof(HttpMgr).GetMethod("OnProcPipeMessage", BindingFlags.NonPublic | BindingFlags.Instance);
                    foreach (var pair in new[] { new { Key = keys[1], Result = "r-two" }, new { Key = keys[0], Result = "r-one" } })
                    {
                        var gearMsg = new GearMessage("REQUEST", "HttpProbe", "Raise", null, pair.Key, new JObject { ["value"] = pair.Result });
                        answer.Invoke(mgr, new object[] { new PipeMessage("WKF_Magic_PIPE_x64", MsgType.send.ToString(), JObject.FromObject(gearMsg).ToString()) });
                    }
                    Assert.True(Task.WaitAll(new Task[] { first, second }, 60000));
                    Assert.Equal("r-one", (string)JObject.Parse(first.Result)["value"]);
                    Assert.Equal("r-two", (string)JObject.Parse(second.Result)["value"]);
                    Assert.Empty(responses);
                }
            }
            finally { mgr.Stop(); }
        }

        [Fact]
        public void HttpMgrs_AnswerWhenTheSessionNeverReplies_AfterThePipeTimeout()
        {
            Settings(false, false);
            var mgr = new HttpMgr(null);
            var service = new ServiceHttpMgr();
            int servicePort = FreePort();
            try
            {
                Assert.True(mgr.Start());   // no HTTP-only module yet: no ClientSession child
                Settings(false, true);
                NamedPipeStream pipe;
                ((ConcurrentDictionary<Dalveren.Config.PlatformType, SessionInfo>)Field(mgr, "mSessionInfoList"))
                    .TryAdd(Dalveren.Config.PlatformType.x64, PipeOnlySession("WKF_Magic_PIPE_x64", "", out pipe));
                Config.HttpServerList["HTTP"].Port = servicePort;
                Assert.True(service.Start());
                var sessions = (ConcurrentDictionary<string, SessionInfo>)Field(service, "mSessionInfoList");
                foreach (int user in new[] { 0, Process.GetCurrentProcess().SessionId })
                    sessions.TryAdd("CHAE_Server_Pipe_" + user, PipeOnlySession("CHAE_Server_Pipe_" + user, "", out pipe));

                using (var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(NamedPipeStream.PipeTimeout + 60000) })
                {
                    Task<HttpResponseMessage>[] posts = new[] { mHttpPort, servicePort }.Select(port => http.PostAsync("http://127.0.0.1:" + port + "/HttpProbe/Raise",
                        new StringContent("x") { Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") } })).ToArray();
                    foreach (var post in posts) Assert.Equal(HttpStatusCode.OK, post.Result.StatusCode);
                }
                Assert.Empty((ConcurrentDictionary<string, string>)Field(mgr, "mResponseList"));
                Assert.Empty((ConcurrentDictionary<string, string>)Field(service, "mResponseList"));
            }
            finally { mgr.Stop(); service.Stop(); }
        }

        [Fact]
        public void SessionManager_PageExitAfterAStaticSessionIsGone_IsStillReported()
        {
            using (var mgr = new SessionManager())
            {
                // TestModule served by the static session "{0}s" of user session 0: "0s"
                Config.ExternModules.Modules["TestModule"].IsStatic = true;
                Config.ExternModules.Modules["TestModule"].StaticSessionId = "{0}s";
                var answers = new List<PipeMessage>();
                var events = new List<string>();
                mgr.ProcMessage += m => answers.Add(m);
                mgr.SessionStatusMonitor.StatusChanged += (ids, msg) => events.Add(msg);
                NamedPipeStream shared = AddPage(mgr, "0s");
                AddPage(mgr, "page-a");
                AddPage(mgr, "page-b");
                Action<string> exit = id => typeof(SessionManager).GetMethod("OnSessionExited", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(mgr, new object[] { new PipeMessage(id, MsgType.closeConnection.ToString(), "exited", null) { UserSessionId = 0 } });

                exit("page-a");
                Assert.Contains(Queued(shared), m => m.Id == "page-a" && m.Type == MsgType.SessionTeminated.ToString());
                exit("0s");
                exit("page-b");   // after the static session has gone
                Assert.Equal(new[] { "page-a", "0s", "page-b" }, answers.Select(m => m.Id));
                Assert.All(events, e => Assert.Equal(SessionStatusMonitor.SESSION_CLOSE, (string)JObject.Parse(e)["result"]["status"]));
                Assert.Equal(3, events.Count);
            }
        }

        [Fact]
        public void WebsocketMgr_SendsBinaryFramesDownThePagesPipe()
        {
            var mgr = new WebsocketMgr(null);
            NamedPipeStream pipe = AddPage((SessionManager)Field(mgr, "mSessionMgr"), "page-a");
            typeof(WebsocketMgr).GetMethod("OnBinaryMessage", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(mgr, new object[] { "page-a", 0, 0, new byte[] { 1, 2, 3 } });
            PipeMessage sent = Queued(pipe).Single();
            Assert.Equal(MsgType.send_binary.ToString(), sent.Type);
            Assert.Equal(new byte[] { 1, 2, 3 }, sent.RawData);
            mgr.Stop();
        }

        [Fact]
        public void ClientSessionForm_RunsEachPipeMessageThroughCoreInfo()
        {
            using (var form = new ClientSessionForm())
            {
                // not ExecMode=ClientSession: a pipe of an earlier test that fails in that mode kills this process, the test runner
                ArgsInfo.Parse(new[] { "SessionId=page-a", "WorkingDirectory=" + mDir });
                form.CreateCore();
                var pipe = new NamedPipeStream("page-a", "test", "test.m", "test.c", 0);
                SetField(form, "mPipeStream", pipe);
                try
                {
                    Func<string, bool, JObject> handle = (data, reply) =>
                    {
                        // as on the scheduler's thread in ClientSession: no UI synchronization context
                        Task<PipeMessage> task = Task.Run(() => form.Handle(new PipeMessage("page-a", MsgType.send.ToString(), data) { UserSessionId = 0, needToReturn = reply }));
                        Assert.True(task.Wait(60000), data);
                        PipeMessage answer = task.Result;
                        if (answer == null) return null;
                        Assert.Equal("page-a", answer.Id);
                        Assert.Equal(MsgType.send.ToString(), answer.Type);
                        return JObject.Parse(answer.Data);
                    };

                    Assert.Equal("ping", (string)handle(Gear("REQUEST", "TestModule", "Raise", "ping"), true)["result"]);
                    Assert.Contains("TestModule", handle(Gear("BaseCommand", BASE, "Init", new JObject()), true)["result"].ToObject<string[]>());

                    // HttpMgr's "Body" is a module call; its index travels back in options
                    var body = new GearMessage("Body", "TestModule", "Raise", new object[] { "http" }, "7");
                    JObject http = handle(JObject.FromObject(body).ToString(), true);
                    Assert.Equal("http", (string)http["result"]);
                    Assert.Equal("7", (string)http["options"]);

                    JObject failed = handle(Gear("REQUEST", "NoSuchModule", "Raise"), true);
                    Assert.Null((string)failed["result"]);
                    Assert.Contains("NoSuchModule", (string)failed["error"]);
                    Assert.Null(handle(Gear("REQUEST", "TestModule", "Raise", "quiet"), false));

                    // module events go back up the pipe as Listener messages of the page
                    handle(Gear("ADD_LISTENER", "TestModule", "Changed"), true);
                    handle(Gear("REQUEST", "TestModule", "Raise", "event"), true);
                    Assert.True(SpinWait.SpinUntil(() => Queued(pipe).Count == 1, 30000));
                    PipeMessage evt = Queued(pipe).Single();
                    Assert.Equal("page-a", evt.Id);
                    Assert.Equal(GearMessage.TYPE_LISTENER, (string)JObject.Parse(evt.Data)["type"]);
                    Assert.Equal("event", (string)JObject.Parse(evt.Data)["args"][0]);
                }
                finally { ((CoreInfo)Field(form, "mCoreInfo")).Dispose(); }
            }
        }

        [Fact]
        public void BaseForm_ClosesWhenItsParentProcessIsGone()
        {
            using (var parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                ArgsInfo.Parse(new[] { "ExecMode=WebSocketMgr", "WorkingDirectory=" + mDir, "ParentId=" + parent.Id });
                bool closed = false;
                var thread = new Thread(() =>
                {
                    var form = new BaseForm();
                    form.Shown += (s, e) => parent.Kill();
                    Application.Run(form);
                    closed = true;
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                Assert.True(thread.Join(60000), "the form stayed open after its parent ended");
                Assert.True(closed);
            }
        }
    }
}
