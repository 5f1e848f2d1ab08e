using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
                Assert.Contains("Content-Disposition: form-data; name=\"name\";\r\n\r\nvalue", request);
                Assert.Contains("name=\"upload\"; filename=\"a.txt\"", request);
                Assert.Contains("file content", request);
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
        }

        // a listener in the TCPClient's peer role: reads each PlusMessage after the sender's length header
        // and answers with the same msgId in the form Receive_DoWork reads (8 ASCII digits, then the bytes)
        static TcpListener StartTcp(out int port, ConcurrentQueue<PlusMessage> received, bool closeAtOnce = false)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(() =>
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
            });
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
            }
        }
    }
}
