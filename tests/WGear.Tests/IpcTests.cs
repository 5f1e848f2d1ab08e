using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalveren.IPC;
using Dalveren.Message;
using Xunit;

namespace WGear.Tests
{
    public class IpcTests
    {
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // an HTTP listener on 127.0.0.1 that records each request and answers "echo:<body>" (or the given status)
        static HttpListener StartHttp(out string url, ConcurrentQueue<string> requests, int status = 200)
        {
            url = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = listener.GetContext();
                        string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                        requests.Enqueue(c.Request.HttpMethod + " " + c.Request.ContentType + " " + c.Request.UserAgent + " " + body);
                        byte[] answer = Encoding.UTF8.GetBytes("echo:" + body);
                        c.Response.StatusCode = status;
                        c.Response.OutputStream.Write(answer, 0, answer.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void HttpSenderPostsJsonAndMultipartToAListener()
        {
            var requests = new ConcurrentQueue<string>();
            using (StartHttp(out string url, requests))
            {
                var sender = new HttpSender();
                string request;
                Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);

                HttpResult result = sender.PostRequest(url, new Dictionary<string, object> { { "ContentType", "application/json" }, { "UserAgent", "WGearTest" } }, "{\"a\":1}");
                Assert.Equal(HttpStatusCode.OK, result.StatusCode);
                Assert.Equal("echo:{\"a\":1}", result.Response);
                Assert.True(requests.TryDequeue(out request));
                Assert.Equal("POST application/json WGearTest {\"a\":1}", request);

                result = sender.PostRequest(url, "plain", "text/plain", 5000);
                Assert.Equal("echo:plain", result.Response);
                Assert.True(requests.TryDequeue(out request));
                Assert.StartsWith("POST text/plain", request);

                Stopwatch watch = Stopwatch.StartNew();
                result = sender.PostRequest(url, "{\"throttled\":true}", 64);
                Assert.Equal("echo:{\"throttled\":true}", result.Response);
                Assert.True(watch.ElapsedMilliseconds < 5000);
                Assert.True(requests.TryDequeue(out request));
                Assert.StartsWith("POST application/json", request);

                var parameters = new Dictionary<string, object>
                {
                    { "name", "value" },
                    { "upload", new FormFile { Name = "a.txt", ContentType = "text/plain", Stream = new MemoryStream(Encoding.UTF8.GetBytes("file content")) } }
                };
                result = sender.MultiPartPostRequest(url, parameters, 5000);
                Assert.Equal(HttpStatusCode.OK, result.StatusCode);
                Assert.True(requests.TryDequeue(out request));
                Assert.StartsWith("POST multipart/form-data; boundary=", request);
                Assert.Contains("Content-Disposition: form-data; name=\"name\";\r\n\r\nvalue\r\n--", request);
                Assert.Contains("name=\"upload\"; filename=\"a.txt\";\r\nContent-Type: text/plain\r\n\r\nfile content\r\n--", request);
            }
        }

        [Fact]
        public void HttpSenderReleasesResponsesOtherThanOk()
        {
            // each call's response must be released: else the host's few pooled connections stay taken and later calls time out
            using (StartHttp(out string url, new ConcurrentQueue<string>(), 201))
            {
                var sender = new HttpSender();
                var form = new Dictionary<string, object> { { "name", "value" } };
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(HttpStatusCode.Created, sender.PostRequest(url, new Dictionary<string, object> { { "Timeout", 3000 } }, "a").StatusCode);
                    Assert.Equal(HttpStatusCode.Created, sender.PostRequest(url, "b", "application/json", 3000).StatusCode);
                    Assert.Equal(HttpStatusCode.Created, sender.MultiPartPostRequest(url, form, 3000).StatusCode);
                }
            }
        }

        [Fact]
        public void HttpSenderReportsRequestAndResponseErrors()
        {
            var sender = new HttpSender();
            HttpResult result = sender.PostRequest("", "data");
            Assert.Equal(HttpExceptionCode.RequestException, result.ErrorCode);
            Assert.Equal("url is empty", result.Message);
            Assert.Equal(HttpExceptionCode.RequestException, sender.PostRequest(null, new Dictionary<string, object>(), "data").ErrorCode);

            // nothing listens: the request stream cannot be opened
            result = sender.PostRequest("http://127.0.0.1:" + FreePort() + "/", "data", "application/json", 2000);
            Assert.Equal(HttpExceptionCode.RequestException, result.ErrorCode);

            // a header that names no request property fails the request
            var requests = new ConcurrentQueue<string>();
            using (StartHttp(out string url, requests, 500))
            {
                Assert.Equal(HttpExceptionCode.RequestException, sender.PostRequest(url, new Dictionary<string, object> { { "NoSuchProperty", "x" } }, "data").ErrorCode);
                result = sender.PostRequest(url, "data", "application/json", 5000);
                Assert.Equal(HttpExceptionCode.ResponseException, result.ErrorCode);
                Assert.Contains("500", result.Message);
            }

            // a server that takes the request and never answers: the multipart call ends after its timeout
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            Task<HttpResult> call = Task.Run(() => sender.MultiPartPostRequest("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/", new Dictionary<string, object> { { "name", "value" } }, 1000));
            Assert.True(call.Wait(10000));
            Assert.Equal(HttpExceptionCode.ResponseException, call.Result.ErrorCode);
            silent.Stop();
        }

        // a listener in the TCPClient's peer role: reads each PlusMessage after the sender's length header
        // and answers with the same msgId in the form Receive_DoWork reads (8 ASCII digits, then the bytes)
        static TcpListener StartTcp(out int port, ConcurrentQueue<PlusMessage> received, bool closeAtOnce = false)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    using (Socket socket = listener.AcceptSocket())
                    {
                        if (closeAtOnce) return;
                        var buffer = new MemoryStream();
                        byte[] chunk = new byte[4096];
                        int n;
                        while ((n = socket.Receive(chunk)) > 0)
                        {
                            buffer.Write(chunk, 0, n);
                            byte[] data = buffer.ToArray();
                            // the BinaryFormatter stream starts with its header record 00 01 00 00 00 FF FF FF FF
                            int start = 0;
                            while (start + 5 < data.Length && !(data[start] == 0 && data[start + 1] == 1 && data[start + 5] == 0xFF)) start++;
                            PlusMessage msg;
                            try { msg = (PlusMessage)new BinaryFormatter().Deserialize(new MemoryStream(data, start, data.Length - start)); }
                            catch (Exception) { continue; }
                            buffer.SetLength(0);
                            received.Enqueue(msg);
                            var answer = new PlusMessage("listener", msg.source, MessageType.RECEIVE) { msgId = msg.msgId };
                            var ms = new MemoryStream();
                            new BinaryFormatter().Serialize(ms, answer);
                            socket.Send(Encoding.UTF8.GetBytes(ms.Length.ToString("D8")));
                            socket.Send(ms.ToArray());
                        }
                    }
                }
                catch (Exception) { }
                finally { listener.Stop(); }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void TCPClientSendsAndRequestsPlusMessages()
        {
            var received = new ConcurrentQueue<PlusMessage>();
            StartTcp(out int port, received);
            using (var client = new TCPClient("127.0.0.1", port))
            {
                var opened = new ManualResetEventSlim();
                var pushed = new BlockingCollection<PlusMessage>();
                client.Open += e => opened.Set();
                client.MessageReceived += e => pushed.Add(e.PlusMsg);
                client.Connect();
                Assert.True(opened.IsSet);

                // Send: the listener gets the message; its answer is not awaited, so it comes as MessageReceived
                var sent = new PlusMessage("client", "listener", MessageType.RECEIVE);
                Assert.True(client.Send(sent));
                Assert.True(pushed.TryTake(out PlusMessage pushedMsg, 5000));
                Assert.Equal(sent.msgId, pushedMsg.msgId);
                Assert.True(received.TryDequeue(out PlusMessage got));
                Assert.Equal("client", got.source);
                Assert.Equal("listener", got.destination);

                var request = new PlusMessage("client", "listener", MessageType.REGISTRATION);
                PlusMessage answer = null;
                Task<bool> call = Task.Run(() => client.TrySendAndReceive(request, out answer));
                Assert.True(call.Wait(5000));
                Assert.True(call.Result);
                Assert.Equal(request.msgId, answer.msgId);
                Assert.Equal("listener", answer.source);
                Assert.Equal(0, pushed.Count);
            }
        }

        // a serializable type other than PlusMessage; it counts the times it is read
        [Serializable]
        public class Probe
        {
            public static int Made;
            [OnDeserialized]
            void Done(StreamingContext context) { Made++; }
        }

        static byte[] Serialize(object o)
        {
            var ms = new MemoryStream();
            new BinaryFormatter().Serialize(ms, o);
            return ms.ToArray();
        }

        [Fact]
        public void TCPClientEndsAWaitOnCloseReconnectsAndReadsOnlyWholePlusMessages()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TCPClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            {
                var closed = new BlockingCollection<SocketCloseEventArgs>();
                var pushed = new BlockingCollection<PlusMessage>();
                client.Close += e => closed.Add(e);
                client.MessageReceived += e => pushed.Add(e.PlusMsg);

                // the peer reads the request and closes without an answer: the call ends with false
                client.Connect();
                Socket peer = listener.AcceptSocket();
                PlusMessage answer = null;
                Task<bool> call = Task.Run(() => client.TrySendAndReceive(new PlusMessage("client", "peer", MessageType.RECEIVE), out answer));
                peer.Receive(new byte[4096]);
                peer.Close();
                Assert.True(call.Wait(5000));
                Assert.False(call.Result);
                Assert.True(closed.TryTake(out SocketCloseEventArgs ended, 5000));
                Thread.Sleep(100);

                // connected again: a message whose length header comes in two pieces is read; another type is not
                client.Connect();
                peer = listener.AcceptSocket();
                peer.NoDelay = true;
                byte[] data = Serialize(new PlusMessage("peer", "client", MessageType.RECEIVE));
                byte[] header = Encoding.UTF8.GetBytes(data.Length.ToString("D8"));
                peer.Send(header, 0, 4, SocketFlags.None);
                Thread.Sleep(200);
                peer.Send(header, 4, 4, SocketFlags.None);
                peer.Send(data);
                Assert.True(pushed.TryTake(out PlusMessage got, 5000));
                Assert.Equal("peer", got.source);

                Probe.Made = 0;
                data = Serialize(new Probe());
                peer.Send(Encoding.UTF8.GetBytes(data.Length.ToString("D8")));
                peer.Send(data);
                Assert.True(closed.TryTake(out ended, 5000));
                Assert.Equal(0, Probe.Made);
                peer.Close();
            }
            listener.Stop();
        }

        [Fact]
        public void TCPClientReportsClosedAndMissingConnections()
        {
            var client = new TCPClient("127.0.0.1", FreePort());
            var closed = new BlockingCollection<SocketCloseEventArgs>();
            client.Close += e => closed.Add(e);
            client.Connect();
            Assert.True(closed.TryTake(out SocketCloseEventArgs refused, 2000));
            Assert.NotEqual(0, refused.Code);
            Assert.False(client.Send(new PlusMessage("client", "listener", MessageType.RECEIVE)));
            Assert.False(client.TrySendAndReceive(null, out PlusMessage none));
            client.Dispose();

            // the listener closes the connection: the client sees it and raises Close
            StartTcp(out int port, new ConcurrentQueue<PlusMessage>(), true);
            using (client = new TCPClient("127.0.0.1", port))
            {
                closed = new BlockingCollection<SocketCloseEventArgs>();
                client.Close += e => closed.Add(e);
                client.Connect();
                Assert.True(closed.TryTake(out SocketCloseEventArgs ended, 5000));
            }
        }

        [Fact]
        public void NamedPipeStreamsExchangePlusMessages()
        {
            string project = "WGearTest" + Guid.NewGuid().ToString("N");
            var toA = new BlockingCollection<PlusMessage>();
            var toB = new BlockingCollection<PlusMessage>();
            using (var a = new NamedPipeStream(project, "Test", "B", "A", ModuleType.WGear, ModuleType.ClientSession, false, true))
            using (var b = new NamedPipeStream(project, "Test", "A", "B", ModuleType.ClientSession, ModuleType.WGear, false, false))
            {
                a.MessageReceived += m => toA.Add(m);
                b.MessageReceived += m => toB.Add(m);
                a.Start();
                b.Start();

                // each side first gets the other's registration
                Assert.True(toA.TryTake(out PlusMessage registration, 5000));
                Assert.Equal(MessageType.REGISTRATION, registration.type);
                Assert.Equal(ModuleType.ClientSession.ToString(), registration.source);
                Assert.True(toB.TryTake(out registration, 5000));
                Assert.Equal(ModuleType.WGear.ToString(), registration.source);

                var message = new PlusMessage("A", "B", MessageType.REQUEST_UNREGISTERION);
                a.Send(message);
                Assert.True(toB.TryTake(out PlusMessage got, 5000));
                Assert.Equal(message.msgId, got.msgId);
                Assert.Equal(MessageType.RECEIVE, got.type);
                Assert.Equal(Process.GetCurrentProcess().Id, got.handle);

                b.Send(new PlusMessage("B", "A", MessageType.RECEIVE));
                Assert.True(toA.TryTake(out got, 5000));
                Assert.Equal("B", got.source);

                // B ends: A's unregistration is a message of its own, the last one received keeps its type
                b.Dispose();
                Assert.True(toA.TryTake(out PlusMessage bye, 5000));
                Assert.Equal(MessageType.REQUEST_UNREGISTERION, bye.type);
                Assert.Equal(MessageType.RECEIVE, got.type);
            }
        }

        [Fact]
        public void NamedPipeStreamReadsOnlyPlusMessages()
        {
            string project = "WGearTest" + Guid.NewGuid().ToString("N");
            var toA = new BlockingCollection<PlusMessage>();
            using (var a = new NamedPipeStream(project, "Test", "B", "A", ModuleType.WGear, ModuleType.ClientSession, false, true))
            using (var pipe = new NamedPipeClientStream(".", project + "_Test_B_server_A", PipeDirection.Out))
            {
                a.MessageReceived += m => toA.Add(m);
                a.Start();
                pipe.Connect(5000);
                var writer = new BinaryWriter(pipe);
                Probe.Made = 0;
                foreach (object o in new object[] { new PlusMessage("B", "A", MessageType.RECEIVE), new Probe(), new PlusMessage("B", "A", MessageType.RECEIVE) })
                {
                    byte[] data = Serialize(o);
                    writer.Write(data.Length);
                    writer.Write(data);
                }
                writer.Flush();
                Assert.True(toA.TryTake(out PlusMessage got, 5000));
                Assert.Equal(MessageType.REGISTRATION, got.type);
                Assert.True(toA.TryTake(out got, 5000));
                Assert.Equal(MessageType.RECEIVE, got.type);
                Assert.Equal(0, Probe.Made);
            }
        }
    }
}
