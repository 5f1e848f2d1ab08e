using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Dalveren.WGear;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace WGear.Tests
{
    using Config = Dalveren.WGear.Config;

    /// <summary>
    /// ExecMode=SingleServerMgr: SingleServerMgr as SingleServerMgrForm creates it, with pages (websocket-sharp clients) and HTTP requests.
    /// </summary>
    [Collection("WGear statics")]
    public class SingleServerTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "wgear-single-" + Guid.NewGuid().ToString("N"));
        readonly int wsPort = FreePort(), httpPort = FreePort();
        readonly List<IDisposable> cleanup = new List<IDisposable>();
        SingleServerMgr mgr;

        public SingleServerTests() { Directory.CreateDirectory(dir); }

        public void Dispose()
        {
            foreach (var d in Enumerable.Reverse(cleanup)) { try { d.Dispose(); } catch { } }
            if (mgr != null) { WaitForIdleScheduler(mgr); mgr.Dispose(); }
            try { Directory.Delete(dir, true); } catch { }
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static readonly string Bin = Path.GetDirectoryName(typeof(SingleServerTests).Assembly.Location);

        // the shipped settings, with this run's ports, the modules' folder, the white domain on or off and TestModule static or not
        void WriteSettings(bool whiteDomain = false, bool staticModule = false)
        {
            var json = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location), Config.FILE_NAME)));
            json["WebSocketServerList"]["WS"]["Port"] = wsPort;
            json["HttpServerList"]["HTTP"]["Port"] = httpPort;
            json["WhiteDomain"]["Enabled"] = whiteDomain;   // the shipped domains: 127.0.0.1, localhost
            json["WhiteDomain"]["Process"] = new JArray("chrome.exe");
            json["ExternModules"]["OfficeExcel"]["Path"] = Bin;
            json["ExternModules"]["TestModule"] = JObject.FromObject(new { FileName = "TestModule.dll", Path = Bin, IsStatic = staticModule, StaticSessionId = staticModule ? "00" : "" });
            File.WriteAllText(Path.Combine(dir, Config.FILE_NAME), json.ToString());
        }

        // SingleServerMgrForm.OnLoad: new SingleServerMgr(this).StartServer()
        void Start(bool whiteDomain = false, bool staticModule = false)
        {
            WriteSettings(whiteDomain, staticModule);
            ArgsInfo.Parse(new[] { "WorkingDirectory=" + dir, "ExecMode=SingleServerMgr" });
            Assert.Equal(ConfigStatus.SUCCESS, Config.LoadConfig());
            mgr = new SingleServerMgr(null);
            Assert.True(mgr.StartServer());
        }

        // RequestScheduler.Dispose nulls its thread list while session threads still read it (they then die of a
        // NullReferenceException, which ends the process under Mono): let the closed pages' threads end first
        static void WaitForIdleScheduler(SingleServerMgr m)
        {
            var scheduler = Field<RequestScheduler>(m, "mRequestScheduler");
            WaitFor(() => Field<ICollection>(scheduler, "mThreadList").Count == 0, 10000);
            Thread.Sleep(100);
        }

        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        SingleSessionMgr SessionMgr => Field<SingleSessionMgr>(mgr, "mSingleSessionMgr");

        List<string> PageIds() =>
            Field<IDictionary>(SessionMgr, "mSessionInfoList").Keys.Cast<string>().Where(k => k != "00" && k != "01").ToList();

        static bool WaitFor(Func<bool> cond, int ms = 15000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (!cond()) { if (DateTime.Now > until) return false; Thread.Sleep(20); }
            return true;
        }

        internal class Page : IDisposable
        {
            internal readonly WebSocket Ws;
            internal readonly BlockingCollection<string> Messages = new BlockingCollection<string>();
            internal volatile bool Closed;

            internal Page(int port, string origin = null)
            {
                Ws = new WebSocket("ws://127.0.0.1:" + port + "/");
                if (origin != null) Ws.Origin = origin;
                Ws.OnMessage += (s, e) => { if (e.IsText) Messages.Add(e.Data); };
                Ws.OnClose += (s, e) => Closed = true;
                Ws.Connect();
                Assert.Equal(WebSocketState.Open, Ws.ReadyState);
            }

            internal JObject Call(object msg)
            {
                Ws.Send(msg is string s ? s : JObject.FromObject(msg).ToString());
                return Next();
            }

            internal JObject Next(int ms = 30000)
            {
                string m;
                Assert.True(Messages.TryTake(out m, ms), "no reply within " + ms + " ms");
                return JObject.Parse(m);
            }

            public void Dispose() { if (Ws.ReadyState == WebSocketState.Open) Ws.Close(); }
        }

        Page Open(string origin = null)
        {
            var p = new Page(wsPort, origin);
            cleanup.Add(p);
            return p;
        }

        // a message with no type and no method reaches the Init branch (both tests there are hidden, empty strings)
        static object Init(string uid, string ip = "127.0.0.1", string process = null) =>
            new { args = new object[] { new { ip, port = "0", uid, process } } };

        static object Request(string module, string method, params object[] args) =>
            new { type = "REQUEST", module, method, args };

        string SheetNamesArgs()
        {
            string file = Path.Combine(dir, "sheets.xlsx");
            if (!File.Exists(file))
            {
                // a workbook with one sheet "First", written by the module itself
                var type = typeof(Dalveren.WGear.OfficeExcel.OfficeExcel);
                type.GetMethod("ExportFromJson").Invoke(Activator.CreateInstance(type), new object[] { ExportJson(file, "First") });
            }
            return new JObject { ["options"] = new JObject { ["fileName"] = file, ["showDialog"] = false } }.ToString();
        }

        // MakeUp.MakeResult's keys (code, status, data) are hidden strings: data is the last
        static JToken Data(JObject reply) => ((JObject)reply["result"]).Properties().Last().Value;

        static string ExportJson(string file, string sheet) => new JObject
        {
            ["options"] = new JObject { ["fileName"] = file, ["showDialog"] = false, ["openFile"] = false, ["sheetName"] = sheet },
            ["cells"] = new JArray(new JObject { ["row"] = 0, ["col"] = 0, ["value"] = "A1" })
        }.ToString();

        [Fact]
        public void ConnectAndWhiteDomain_AllowsByOriginOrProcess_RefusesOthersWithTheErrorReply()
        {
            Start(whiteDomain: true);
            string args = SheetNamesArgs();

            var byOrigin = Open("http://localhost");
            Assert.NotNull(byOrigin.Call(Request("OfficeExcel", "GetExcelSheetNames", args))["result"]);

            var byProcess = Open("http://elsewhere.example");
            byProcess.Call(Init("p", process: "chrome"));
            Assert.NotNull(byProcess.Call(Request("OfficeExcel", "GetExcelSheetNames", args))["result"]);

            var refused = Open("http://elsewhere.example");
            var reply = refused.Call(Request("OfficeExcel", "GetExcelSheetNames", args));
            Assert.Equal(JTokenType.Null, reply["result"].Type);
            Assert.Equal("", (string)reply["error"]);   // its format string is hidden
            Assert.Equal(2, PageIds().Count);             // the refused page never reached a session
        }

        [Fact]
        public void Init_CreatesTheSessionWithItsConfigData_AndRepliesWithWhatTheCodeAdds()
        {
            Start();
            var page = Open();
            var reply = page.Call(Init("uid-1"));

            // the four keys are hidden (empty), so each AddJson replaces the result: the last, the op mode, remains
            Assert.Equal(Config.OpMode.ToString(), (string)reply["result"]);
            Assert.Null(reply["args"].ToObject<object[]>());
            string id = Assert.Single(PageIds());
            var uids = (Dictionary<string, object>)SessionMgr.Command(id, new GearMessage("", E.IWD, "GetUIDList")).Result;
            Assert.Equal(new[] { "uid-1" }, uids.Keys);

            // type empty with a method: the Close branch closes the page
            page.Ws.Send("{\"method\":\"x\"}");
            Assert.True(WaitFor(() => page.Closed));
        }

        [Fact]
        public void ModuleCalls_OpenRequestGetSetListenersClose_UnknownModuleGetsTheErrorReply()
        {
            Start();
            var page = Open();

            var opened = page.Call(new { type = "OPEN", module = "OfficeExcel" });
            Assert.Contains("GetExcelSheetNames", opened["result"]["METHODINFO"].ToObject<JObject>().Properties().Select(p => p.Name));
            var sheets = page.Call(Request("OfficeExcel", "GetExcelSheetNames", SheetNamesArgs()));
            Assert.Equal(new[] { "First" }, Data(sheets).ToObject<string[]>());
            string file = Path.Combine(dir, "out.xlsx");
            var export = page.Call(Request("OfficeExcel", "ExportFromJson", ExportJson(file, "Out")));
            Assert.Equal(file, (string)Data(export)["filepath"]);

            Assert.Equal("idle", (string)page.Call(new { type = "GET", module = "TestModule", method = "Mode" })["result"]);
            Assert.True((bool)page.Call(new { type = "SET", module = "TestModule", method = "Mode", args = new[] { "busy" } })["result"]);
            Assert.Equal("busy", (string)page.Call(new { type = "GET", module = "TestModule", method = "Mode" })["result"]);

            page.Call(new { type = "ADD_LISTENER", module = "TestModule", method = "Changed" });
            page.Ws.Send(JObject.FromObject(Request("TestModule", "Raise", "ping")).ToString());
            var first = page.Next();
            var second = page.Next();
            var evt = (string)first["type"] == GearMessage.TYPE_LISTENER ? first : second;
            Assert.Equal("Changed", (string)evt["method"]);
            Assert.Equal("ping", (string)evt["args"][0]);
            page.Call(new { type = "REMOVE_LISTENER", module = "TestModule", method = "Changed" });
            Assert.Equal("pong", (string)page.Call(Request("TestModule", "Raise", "pong"))["result"]);
            Assert.Empty(page.Messages);

            Assert.True((bool)page.Call(new { type = "CLOSE", module = "TestModule" })["result"]);
            Assert.Equal("idle", (string)page.Call(new { type = "GET", module = "TestModule", method = "Mode" })["result"]);

            var unknown = page.Call(Request("NoSuchModule", "Any"));
            Assert.Equal("", (string)unknown["error"]);   // its format string is hidden
            Assert.Equal(JTokenType.Null, unknown["result"].Type);
        }

        [Fact]
        public void BaseCommands_StopAtTheHiddenModuleTest_AndWorkAcrossTwoPagesInTheSessionManager()
        {
            Start();
            var a = Open();
            var b = Open();
            a.Call(Init("a"));
            b.Call(Init("b"));
            var ids = PageIds();
            Assert.Equal(2, ids.Count);

            // from the page: SingleServerMgr tests the module against a hidden name, so WGearBase is an unknown module
            var fromPage = a.Call(new { type = "REQUEST", module = E.IWD, method = "GetUID" });
            Assert.Equal("", (string)fromPage["error"]);

            var mgrs = SessionMgr;
            mgrs.Command(ids[0], new GearMessage("", E.IWD, "SetUID", new object[] { "a2" })).Wait();
            Assert.Equal("a2", mgrs.Command(ids[0], new GearMessage("", E.IWD, "GetUID")).Result);
            Assert.Equal(new[] { "a2", "b" }, ((Dictionary<string, object>)mgrs.Command(ids[0], new GearMessage("", E.IWD, "GetUIDList")).Result).Keys);
            Assert.Equal(ids, ((Dictionary<string, object>)mgrs.Command(ids[0], new GearMessage("", E.IWD, "GetConnectedList")).Result).Keys);

            var sent = (string[])mgrs.Command(ids[0], new GearMessage("", E.IWD, "Send",
                new object[] { "ws", new JArray("b"), JObject.Parse("{\"hello\":1}") })).Result;
            Assert.Equal(new[] { "b" }, sent);
            var received = b.Next();
            Assert.Equal("Receive", (string)received["method"]);
            Assert.Equal(1, (int)received["result"]["hello"]);
            Assert.Throws<AggregateException>(() => mgrs.Command(ids[0], new GearMessage("", E.IWD, "NoSuch")).Wait());
        }

        [Fact]
        public void ClosedPage_IsRemovedWithItsSession()
        {
            Start();
            var a = Open();
            var b = Open();
            a.Call(Init("a"));
            b.Call(Init("b"));
            Assert.Equal(2, PageIds().Count);

            a.Ws.Close();
            Assert.True(WaitFor(() => PageIds().Count == 1));
            Assert.Equal(new[] { "b" }, ((Dictionary<string, object>)SessionMgr.Command(PageIds()[0], new GearMessage("", E.IWD, "GetUIDList")).Result).Keys);
        }

        [Fact]
        public void Http_GetInfoOcspJsAndOtherPaths()
        {
            Start();
            Directory.CreateDirectory(Path.Combine(dir, "ssc/client/js"));
            File.WriteAllBytes(Path.Combine(dir, "ssc/client/js/app.js"), new byte[] { 1, 2, 3, 4, 5 });
            string url = "http://127.0.0.1:" + httpPort;
            using (var web = new WebClient())
            {
                var info = JObject.Parse(web.DownloadString(url + "/info"));
                Assert.Equal(Config.Project, (string)info["name"]);
                Assert.Equal(Config.OpMode.ToString(), (string)info["mode"]);
                Assert.Equal(Config.Version, (string)info["version"]);

                Assert.EndsWith("/ocsp", web.DownloadString(url + "/ocsp"));
                Assert.StartsWith("{\"scope\":\"PRIVATE\"", web.DownloadString(url + "/other?x=1"));
                Assert.EndsWith("/other?x=1", web.DownloadString(url + "/other?x=1"));

                // the file is handed to the maker's native decryption, which is not had here: the length comes back
                Assert.Equal(5, web.DownloadData(url + "/js/app.js").Length);
                var missing = Assert.Throws<WebException>(() => web.DownloadData(url + "/js/missing.js"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
            }
        }

        [Fact]
        public void Http_PostModuleMethod_ReachesTheSessionManager_ThenStopsAtTheHiddenTypeAndCookieName()
        {
            Start();
            string url = "http://127.0.0.1:" + httpPort;
            using (var web = new WebClient())
            {
                // a path that is not /<module>/<method> gets the (hidden, empty) default answer
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                Assert.Equal("", web.UploadString(url + "/only-one", "{}"));

                // /<module>/<method>: "scope" is the module, "args" the body; the message goes to session "" (a hidden id)
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                Assert.ThrowsAny<WebException>(() => web.UploadString(url + "/OfficeExcel/GetExcelSheetNames", SheetNamesArgs()));
                Assert.Contains("", Field<IDictionary>(SessionMgr, "mSessionInfoList").Keys.Cast<string>());
            }
        }

        // a POST whose content type is the one SingleServerMgr takes for JSON (hidden: empty), on a path that is not /<module>/<method>
        string PostJson(object msg)
        {
            using (var client = new TcpClient("127.0.0.1", httpPort))
            {
                byte[] body = Encoding.UTF8.GetBytes(JObject.FromObject(msg).ToString());
                byte[] head = Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\nHost: 127.0.0.1:" + httpPort + "\r\nContent-Type: \r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                var stream = client.GetStream();
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void Http_PostJson_AnswersCommandsThatReturnNullOrAnObject()
        {
            Start();
            string none = PostJson(new GearMessage("REQUEST", E.IWD, "SetUID", new object[] { "h" }));
            Assert.StartsWith("HTTP/1.1 200", none);
            Assert.EndsWith("\r\n\r\n", none);
            string list = PostJson(new GearMessage("REQUEST", E.IWD, "GetUIDList"));
            Assert.StartsWith("HTTP/1.1 200", list);
            JObject.Parse(list.Substring(list.IndexOf("\r\n\r\n") + 4));
        }

        [Fact]
        public void PageMessages_RunOneAfterTheOther_AndAreAnsweredInTheOrderSent()
        {
            Start();
            var page = Open();
            Assert.Equal("idle", (string)page.Call(new { type = "GET", module = "TestModule", method = "Mode" })["result"]);
            // a slow call (OfficeExcel opens and writes a workbook), then a quick one that must wait its turn
            page.Ws.Send(JObject.FromObject(Request("OfficeExcel", "ExportFromJson", ExportJson(Path.Combine(dir, "order.xlsx"), "O"))).ToString());
            page.Ws.Send(JObject.FromObject(new { type = "GET", module = "TestModule", method = "Mode" }).ToString());
            Assert.Equal("ExportFromJson", (string)page.Next()["method"]);
            Assert.Equal("Mode", (string)page.Next()["method"]);
        }

        [Fact]
        public void StaticModule_IsServedByTheSharedSession_WhichHearsOfSessionsComingAndGoing()
        {
            Start(staticModule: true);
            var err = new StringWriter();
            var old = Console.Error;
            var sync = TextWriter.Synchronized(err);   // its writes lock it: read under the same lock
            Console.SetError(sync);
            try
            {
                var a = Open();
                var b = Open();
                Assert.True((bool)a.Call(new { type = "SET", module = "TestModule", method = "Mode", args = new[] { "shared" } })["result"]);
                Assert.Equal("shared", (string)b.Call(new { type = "GET", module = "TestModule", method = "Mode" })["result"]);

                string id = PageIds()[0];
                a.Ws.Close();
                // the shared session is told through REQUEST TestModule.CheckConnection / CloseConnection (id); Probe has neither
                Assert.True(WaitFor(() => { lock (sync) return err.ToString().Contains("TestModule.CloseConnection [" + id + "]"); }));
                lock (sync) Assert.Contains("TestModule.CheckConnection [" + id + "]", err.ToString());
            }
            finally { Console.SetError(old); }
        }

        class Remote : WebSocketBehavior
        {
            internal static BlockingCollection<string> Got = new BlockingCollection<string>();
            protected override void OnMessage(MessageEventArgs e) { Got.Add(e.Data); Send("from-remote"); }
        }

        [Fact]
        public void RemoteSession_RelaysBothWays_AndANonLocalInitWithHiddenUrlPartsClosesThePage()
        {
            Start();
            int port = FreePort();
            var remote = new WebSocketServer(IPAddress.Loopback, port);
            remote.AddWebSocketService<Remote>("/");
            remote.Start();
            cleanup.Add(new Disposer(remote.Stop));

            // the Init from a non-local address builds its URL from hidden parts: the client cannot be made, the page is closed
            var far = Open();
            far.Ws.Send(JObject.FromObject(Init("r", ip: "10.1.2.3")).ToString());
            Assert.True(WaitFor(() => far.Closed));

            // what that Init hands to RemoteSessionMgr, with a whole URL
            var page = Open();
            page.Call(Init("p"));
            string id = Assert.Single(PageIds());
            Field<RemoteSessionMgr>(mgr, "mRemoteSessionMgr").Add(id, "ws://127.0.0.1:" + port + "/", "hash", "{\"init\":1}");
            string got;
            Assert.True(Remote.Got.TryTake(out got, 10000));
            Assert.Equal("{\"init\":1}", got);
            Assert.Equal("from-remote", page.Messages.Take(new CancellationTokenSource(10000).Token));

            page.Ws.Send(JObject.FromObject(Request("OfficeExcel", "GetExcelSheetNames", "{}")).ToString());
            Assert.True(Remote.Got.TryTake(out got, 10000));
            Assert.Equal("GetExcelSheetNames", (string)JObject.Parse(got)["method"]);
            Assert.Equal("from-remote", page.Messages.Take(new CancellationTokenSource(10000).Token));

            remote.Stop();
            Assert.True(WaitFor(() => page.Closed));
        }

        [Fact]
        public void Form_StartsTheServersAndClosingItStopsThem()
        {
            WriteSettings();
            ArgsInfo.Parse(new[] { "WorkingDirectory=" + dir, "ExecMode=SingleServerMgr" });
            Assert.Equal(ConfigStatus.SUCCESS, Config.LoadConfig());
            // the form's Load (on Show) starts the servers; no message loop is run here: Mono's stays up after a hidden main form closes
            using (var form = new SingleServerMgrForm())
            {
                form.Show();
                Assert.True(Listening(wsPort) && Listening(httpPort), "servers did not start");

                var page = Open();
                Assert.Equal(Config.OpMode.ToString(), (string)page.Call(Init("f"))["result"]);
                page.Ws.Close();
                WaitForIdleScheduler(Field<SingleServerMgr>(form, "mSingleServerMgr"));

                form.Close();
                Assert.False(Listening(wsPort), "WebSocket server still listening");
                Assert.False(Listening(httpPort), "HTTP server still listening");
            }
        }

        static bool Listening(int port)
        {
            try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return true; } }
            catch (SocketException) { return false; }
        }

        class Disposer : IDisposable
        {
            readonly Action a;
            internal Disposer(Action a) { this.a = a; }
            public void Dispose() => a();
        }

        static class E
        {
            internal static readonly string IWD = StringTable.E["MSG_ID_IWD_COMMON"];
        }
    }
}
