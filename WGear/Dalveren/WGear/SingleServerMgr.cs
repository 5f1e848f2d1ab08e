/*
 * Hosts a WebSocket endpoint and an HTTP endpoint, and routes their traffic either to local
 * command handling or to a remote relay. Each WebSocket text message is queued per connection id
 * in a RequestScheduler and handled by OnMessage. OnMessage initializes a session, passes console
 * commands on, or runs a module command through SingleSessionMgr. It then replies to the client
 * socket, or through RemoteSessionMgr when that id is relayed. Remote-side callbacks push data
 * back to the client socket with the same id, and closing either side removes the id from the
 * managers. HTTP POSTs are answered synchronously by OnPost after an origin whitelist check, and
 * Dispose stops both servers before disposing the managers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalveren.WGear;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Net;
using WebSocketSharp.Server;
using WGearMain;

namespace Dalveren.WGear
{
    internal class SingleServerMgr : IDisposable
    {
        /// <summary>
        /// Null when the constructor argument is not a Form, because the cast uses as.
        /// </summary>
        private Form mParent;

        private WGearWebsocketServer mWebsocketServer;

        private WGearHttpServer mHttpServer;

        /// <summary>
        /// Receives each incoming text message as a queued action keyed by connection id; an id is
        /// registered in OnOpen and dropped in OnClose.
        /// </summary>
        private RequestScheduler mRequestScheduler;

        /// <summary>
        /// During init, this decides between keeping a session local and relaying it, by checking
        /// the ip the client supplies.
        /// </summary>
        private AuthenticateBase mAuthenticate;

        /// <summary>
        /// Holds per-id configuration and runs module commands; its event callback OnEventReceived
        /// pushes unsolicited messages to the socket with the same id.
        /// </summary>
        private SingleSessionMgr mSingleSessionMgr;

        /// <summary>
        /// Tracks ids whose traffic is relayed to a remote endpoint; once an id is in here,
        /// OnMessage skips local command execution and replies through the relay instead.
        /// </summary>
        private RemoteSessionMgr mRemoteSessionMgr;


        /// <summary>
        /// All collaborators are created eagerly and the callbacks are bound here, so the callbacks
        /// passed in are the only link from each manager back to this class.
        /// </summary>
        internal SingleServerMgr(object parent)
        {
            mParent = parent as Form;
            mWebsocketServer = new WGearWebsocketServer();
            mHttpServer = new WGearHttpServer();
            mRequestScheduler = new RequestScheduler();
            mSingleSessionMgr = new SingleSessionMgr(OnEventReceived);
            mAuthenticate = new Authenticate();
            mRemoteSessionMgr = new RemoteSessionMgr(OnRemoteOpen, OnRemoteStringMessage, OnRemoteBinaryMessage, OnRemoteClose, OnRemoteError);
        }


        /// <summary>
        /// Starts each server only when its configured list is non-empty; a null or empty list
        /// skips that server and still counts as success. Returns false at the first failure, so a
        /// started WebSocket server keeps running when the HTTP server then fails, until StopServer
        /// or Dispose.
        /// </summary>
        internal bool StartServer()
        {

            if (Config.WebSocketServerList != null && Config.WebSocketServerList.Count > 0)
            {
                if (mWebsocketServer != null)
                {
                    if (!mWebsocketServer.Start(OnOpen, OnStringMessage, OnBinaryMessage, OnError, OnClose))
                    {
                        Console.Error.WriteLine(StringDecryptor.D(""));
                        return false;
                    }
                }
                else
                {
                    Console.Error.WriteLine(StringDecryptor.D(""));
                    return false;
                }
            }

            if (Config.HttpServerList != null && Config.HttpServerList.Count > 0)
            {
                if (mHttpServer != null)
                {
                    if (!mHttpServer.Start(OnPost))
                    {
                        Console.Error.WriteLine(StringDecryptor.D(""));
                        return false;
                    }
                }
                else
                {
                    Console.Error.WriteLine(StringDecryptor.D(""));
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Called directly and from Dispose; it only stops the two servers and leaves the session
        /// managers intact.
        /// </summary>
        internal void StopServer()
        {
            if (mWebsocketServer != null)
            {
                mWebsocketServer.Stop();
            }

            if (mHttpServer != null)
            {
                mHttpServer.Stop();
            }
        }


        /// <summary>
        /// The process lookup by port only feeds the log, and any failure is swallowed, so a lookup
        /// error never prevents the session from being registered below.
        /// </summary>
        private void OnOpen(string id, int userEndPort, int userSessionId, string processName)
        {
            Console.WriteLine(StringDecryptor.D(""),
                id, userSessionId, processName, userEndPort);

            try
            {
                var process = Util.GetProcessByPort(userEndPort);
                if (process != null)
                {
                    Console.WriteLine(string.Format(StringDecryptor.D(""), process.ProcessName, process.Id));
                }
            }
            catch
            {
            }


            // The id has to be registered here before messages arrive, because OnStringMessage
            // enqueues its work under this id.
            mRequestScheduler.AddSession(id);
        }


        /// <summary>
        /// Parsing and handling run inside the queued action rather than on the receive callback,
        /// and the action blocks on OnMessage, so it does not return until the reply for this
        /// message has been sent.
        /// </summary>
        private void OnStringMessage(string id, int userEndPort, int userSessionId, string msg)
        {
            Console.WriteLine(StringDecryptor.D(""),
                id, userSessionId, msg.Replace(Environment.NewLine, ""));

            mRequestScheduler.Enqueue(id, () =>
            {
                // Once Dispose has nulled the manager, actions still in the queue return here
                // instead of running.
                if (mSingleSessionMgr == null)
                {
                    return;
                }

                OnMessage(id, GearMessage.Convert(msg), userEndPort).GetAwaiter().GetResult();
            });

        }


        /// <summary>
        /// Binary messages from the client are only logged; nothing is forwarded or answered.
        /// </summary>
        private void OnBinaryMessage(string id, int userEndPort, int userSessionId, byte[] msg)
        {
            Console.WriteLine(StringDecryptor.D(""), id, userSessionId, msg?.Length);
        }


        /// <summary>
        /// Branches on gearMsg.type into init/close, console, and module command. The console
        /// branch and every branch that closes the session return early without replying. The
        /// remaining paths fall through to the reply step at the end, which sends gearMsg back with
        /// result or error filled in.
        /// </summary>
        private async Task OnMessage(string id, GearMessage gearMsg, int userEndPort)
        {
            if (gearMsg.type == StringDecryptor.D(""))
            {
                // Init
                if (gearMsg.method == StringDecryptor.D(""))
                {
                    try
                    {
                        // The first argument is reshaped through JObject into ConfigData, so a
                        // missing args array or a mismatched shape throws and lands in the catch,
                        // which closes the session.
                        var configData = JObject.FromObject(gearMsg.args[0]).ToObject<ConfigData>();
                        // A client that sends no uid gets the connection id as its uid, and the
                        // owning process name is filled in, best effort, from the client's port.
                        if (string.IsNullOrEmpty(configData.uid))
                        {
                            configData.uid = id;
                            try
                            {
                                var process = Util.GetProcessByPort(userEndPort);
                                if (process != null)
                                {
                                    Console.WriteLine(string.Format(StringDecryptor.D(""), process.ProcessName, process.Id));
                                    configData.process = process.ProcessName;
                                }

                            }
                            catch
                            {
                            }
                        }

                        #region Check IPAddress
                        // A local ip keeps the session in-process: it is added to
                        // SingleSessionMgr, and the reply carries four JSON fields: version, the
                        // list Add returns, project and operation mode.
                        if (mAuthenticate.IsLocalIPAddress(configData.ip))
                        {
                            object newJson = null;

                            var version = Config.Version;
                            var project = Config.Project;
                            var opMode = Config.OpMode.ToString();
                            var externList = mSingleSessionMgr.Add(id, configData);

                            GearMessage.AddJson(ref newJson, StringDecryptor.D(""), version);
                            GearMessage.AddJson(ref newJson, StringDecryptor.D(""), externList);
                            GearMessage.AddJson(ref newJson, StringDecryptor.D(""), project);
                            GearMessage.AddJson(ref newJson, StringDecryptor.D(""), opMode);

                            gearMsg.result = newJson;
                        }
                        else
                        {
                            var scheme = configData.secure ? StringDecryptor.D("") : StringDecryptor.D("");
                            if (mAuthenticate.IsValidIPAddress(configData.ip))
                            {
                                string hash = string.Empty;
                                if (mAuthenticate.TryGetHash(out hash))
                                {
                                    // The whole init message is handed over serialized. After Add,
                                    // IsContains(id) is true, so the reply at the end of this
                                    // method goes through the relay rather than to the client.
                                    mRemoteSessionMgr.Add(id, $"{scheme}{configData.ip}{StringDecryptor.D("")}{configData.port}{StringDecryptor.D("")}", hash, JObject.FromObject(gearMsg).ToString());
                                }
                                else
                                {
                                    mWebsocketServer.CloseSession(id, null);
                                    return;
                                }
                            }
                            else
                            {
                                mWebsocketServer.CloseSession(id, null);
                                return;
                            }
                        }
                        #endregion
                    }
                    catch (Exception e)
                    {
                        // Any init failure, including a bad argument shape, is logged and ends the
                        // connection.
                        Console.Error.WriteLine(e.Message);
                        Console.Error.WriteLine(e.StackTrace);
                        mWebsocketServer.CloseSession(id, null);
                        return;
                    }
                }
                else
                {
                    // Close
                    mWebsocketServer.CloseSession(id, null);
                    return;
                }
            }
            // Console
            else if (gearMsg.type == StringDecryptor.D(""))
            {
                // GearConsole handles console commands, and this method sends no reply for them.
                GearConsole.ConsoleCommand(id, gearMsg.method, gearMsg.args);
                return;
            }
            else
            {
                if (Config.WhiteDomain != null && !Config.WhiteDomain?.Enabled == false &&
                    !mWebsocketServer.CheckAllowedSession(id) && !mSingleSessionMgr.CheckAllowedProcess(id))
                {
                    Console.WriteLine(StringDecryptor.D(""));
                    // When this check fails, the command is not run, and the reply carries only an
                    // error naming the module and method.
                    gearMsg.error = string.Format(StringDecryptor.D(""), gearMsg.module, gearMsg.method);
                }
                else
                {
                    // Commands run locally only for ids that are not relayed; for a relayed id
                    // nothing runs here, and the unchanged message passes on to the relay below.
                    if (mSingleSessionMgr != null && !(mRemoteSessionMgr != null && mRemoteSessionMgr.IsContains(id)))
                    {
                        try
                        {
                            // One module name is always accepted; any other must be a key in
                            // Config.ExternModules.Modules, otherwise an unknown-module error is
                            // returned without calling the manager.
                            if (StringDecryptor.D("").Equals(gearMsg.module) ||
                                Config.ExternModules.Modules.ContainsKey(gearMsg.module))
                            {
                                gearMsg.result = await mSingleSessionMgr.Command(id, gearMsg);
                            }
                            else
                            {
                                gearMsg.error = string.Format(StringDecryptor.D(""), gearMsg.module);
                            }
                        }
                        catch (Exception e)
                        {
                            // A command exception becomes an error field carrying the module,
                            // method and exception message, so the client still gets a reply.
                            gearMsg.error = string.Format(StringDecryptor.D(""), gearMsg.module, gearMsg.method, e.Message);
                        }
                    }
                }
            }

            // Relayed ids get the full message, args included; local clients get it with args
            // cleared, so the reply does not echo the request arguments.
            if (mRemoteSessionMgr != null && mRemoteSessionMgr.IsContains(id))
            {
                mRemoteSessionMgr.SendMessage(id, JObject.FromObject(gearMsg).ToString());
            }
            else
            {
                gearMsg.args = null;
                mWebsocketServer.Send(id, JObject.FromObject(gearMsg).ToString());
            }
        }


        /// <summary>
        /// Errors are only logged; cleanup for the id happens in OnClose.
        /// </summary>
        private void OnError(string id, int userSessionId, string msg)
        {
            Console.Error.WriteLine(StringDecryptor.D(""),
                id, userSessionId, msg.Replace(Environment.NewLine, ""));
        }


        private void OnClose(string id, int userSessionId, string reason)
        {
            Console.WriteLine(StringDecryptor.D(""),
                id, userSessionId, reason.Replace(Environment.NewLine, ""));

            // Cleanup runs from relay to scheduler to session manager; each call is
            // null-conditional because Dispose may already have nulled these fields.
            mRemoteSessionMgr?.Remove(id);
            mRequestScheduler?.RemoveSession(id);
            mSingleSessionMgr?.Remove(id);
        }


        /// <summary>
        /// Messages that SingleSessionMgr raises for an id go straight to that id's socket,
        /// bypassing the request scheduler.
        /// </summary>
        private void OnEventReceived(string id, object msg)
        {
            if (mWebsocketServer != null)
            {
                mWebsocketServer.Send(id, msg);
            }
        }


        /// <summary>
        /// Only logged; the client's session was already registered in OnOpen.
        /// </summary>
        private void OnRemoteOpen(string id, int userEndPort, int userSessionId, string processName)
        {
            Console.WriteLine(StringDecryptor.D(""), id);
        }


        /// <summary>
        /// Text from the relay is sent unchanged to the client socket with the same id, which is
        /// how remote results for a relayed session reach the client.
        /// </summary>
        private void OnRemoteStringMessage(string id, int userEndPort, int userSessionId, string msg)
        {
            Console.WriteLine(StringDecryptor.D(""), id, msg.Replace(Environment.NewLine, ""));

            if (mWebsocketServer != null)
            {
                mWebsocketServer.Send(id, msg);
            }
        }


        /// <summary>
        /// Binary relay data takes the same path to the client socket as text does.
        /// </summary>
        private void OnRemoteBinaryMessage(string id, int userEndPort, int userSessionId, byte[] msg)
        {
            Console.WriteLine(StringDecryptor.D(""), id);

            if (mWebsocketServer != null)
            {
                mWebsocketServer.Send(id, msg);
            }
        }


        private void OnRemoteError(string id, int userSessionId, string msg)
        {
            Console.Error.WriteLine(StringDecryptor.D(""), id, msg);
        }


        /// <summary>
        /// When the remote side closes, the relay entry is removed and the client socket with the
        /// same id is closed as well, so the client does not stay connected without its remote
        /// link.
        /// </summary>
        private void OnRemoteClose(string id, int userSessionId, string reason)
        {
            Console.WriteLine(StringDecryptor.D(""), id, reason);

            mRemoteSessionMgr.Remove(id);

            if (mWebsocketServer != null)
            {
                mWebsocketServer.CloseSession(id, null);
            }
        }


        /// <summary>
        /// Runs on the HTTP server callback and answers synchronously, blocking on async command
        /// calls. The request must first pass connection validation. The origin check is then
        /// skipped when the whitelist is null or disabled; otherwise the header value must match a
        /// listed domain, and a failed match gets a 403.
        /// </summary>
        private void OnPost(object sender, HttpRequestEventArgs e)
        {
            string jsonstr = string.Empty;
            Console.WriteLine(StringDecryptor.D(""),e.Request.Url);

            // A request that the parser rejects makes this method return without writing a body.
            if (!HttpRequestParser.TryParseValidConnection(ref e))
            {
                return;
            }


            if (Config.WhiteDomain == null || Config.WhiteDomain?.Enabled == false ||
                CheckAllowedSession(e.Request.Headers[StringDecryptor.D("")]))
            {
                string method = null;
                string module = null;
                Dictionary<string, object> _params = null;
                // A request that parses into a parameter dictionary runs as a command under a
                // fixed id: scope supplies the module name, and args must be an object array,
                // otherwise param is null.
                if (HttpRequestParser.TryParsePost(e, out _params))
                {
                    method = _params["method"] as string;
                    module = _params["scope"] as string;  // module
                    var param = _params["args"] as object[];    //params

                    GearMessage gearMsg = new GearMessage(StringDecryptor.D(""), module, method, param, null, null, null);
                    try
                    {
                        gearMsg.result = mSingleSessionMgr.Command(StringDecryptor.D(""), gearMsg).GetAwaiter().GetResult();
                        // Only one serialized field of the message is written, and only when
                        // result is non-null; when result is null or an exception is caught,
                        // jsonstr stays empty, so the error text set in the catch is not written
                        // to the body.
                        if (gearMsg.result != null)
                        {
                            jsonstr =
                                ((JObject.FromObject(gearMsg))[StringDecryptor.D("")]).ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(string.Format(StringDecryptor.D(""), gearMsg.method, gearMsg.module));
                        Console.Error.WriteLine(ex.Message);
                        Console.Error.WriteLine(ex.StackTrace);
                        gearMsg.error = ex.Message;
                    }

                    // This path and the 403 path add a cookie and three headers; requests
                    // dispatched by content type below get neither.
                    var newCookie = new Cookie(StringDecryptor.D(""), StringDecryptor.D(""));
                    newCookie.Path = StringDecryptor.D("");
                    e.Response.AppendCookie(newCookie);
                    e.Response.AddHeader(StringDecryptor.D(""),
                        StringDecryptor.D(""));
                    e.Response.AddHeader(StringDecryptor.D(""),
                        StringDecryptor.D(""));
                    e.Response.AddHeader(StringDecryptor.D(""),
                        StringDecryptor.D(""));
                }
                else
                {
                    // Unparsed requests are dispatched by content type. Two types run the body as
                    // a GearMessage, and one goes to Post_OCSPRequest, which writes its own
                    // response. Any other type gets Post_Default's fixed text, except one excluded
                    // type, which leaves the body empty.
                    var contentType = e.Request.ContentType;
                    if (contentType == StringDecryptor.D(""))
                    {
                        jsonstr = Post_Application_Json(e).GetAwaiter().GetResult();
                    }
                    else if (contentType == StringDecryptor.D(""))
                    {
                        jsonstr = Post_MultiPart_FormData(e).GetAwaiter().GetResult();
                    }
                    else if (contentType != StringDecryptor.D(""))
                    {
                        if (contentType == StringDecryptor.D(""))
                        {
                            Post_OCSPRequest(sender, e);
                            return;
                        }

                        jsonstr = Post_Default(e);
                    }
                }

                // Each path that reaches here writes a UTF-8 body, possibly zero bytes, with an
                // explicit length, then closes the stream to complete the response.
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(jsonstr);
                e.Response.ContentEncoding = System.Text.Encoding.UTF8;

                e.Response.ContentLength64 = buffer.Length;
                System.IO.Stream output = e.Response.OutputStream;
                output.Write(buffer, 0, buffer.Length);
                output.Close();
                Console.WriteLine(
                    StringDecryptor.D(""), e.Request.Url, jsonstr.Length);
            }
            else
            {
                // The rejection text serves as both the status description and the body.
                jsonstr = StringDecryptor.D("");
                e.Response.StatusCode = 403;
                e.Response.StatusDescription = jsonstr;

                var newCookie = new Cookie(StringDecryptor.D(""), StringDecryptor.D(""));
                newCookie.Path = StringDecryptor.D("");
                e.Response.AppendCookie(newCookie);
                e.Response.AddHeader(StringDecryptor.D(""),
                    StringDecryptor.D(""));
                e.Response.AddHeader(StringDecryptor.D(""),
                    StringDecryptor.D(""));
                e.Response.AddHeader(StringDecryptor.D(""),
                    StringDecryptor.D(""));

                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(jsonstr);
                e.Response.ContentEncoding = System.Text.Encoding.UTF8;

                e.Response.ContentLength64 = buffer.Length;
                System.IO.Stream output = e.Response.OutputStream;
                output.Write(buffer, 0, buffer.Length);
                output.Close();
                Console.WriteLine(StringDecryptor.D(""));
                Console.WriteLine(StringDecryptor.D(""),
                    e.Response.StatusCode, e.Request.Url, jsonstr.Length);
            }
        }


        /// <summary>
        /// Reads the whole body with the request's declared encoding, converts it to a GearMessage
        /// and runs it under a fixed id; a null result yields an empty string. Exceptions are not
        /// rethrown: their message and stack trace become the response text.
        /// </summary>
        private async Task<string> Post_Application_Json(HttpRequestEventArgs e)
        {
            object json_object = null;
            try
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(e.Request.InputStream,
                    e.Request.ContentEncoding))
                {
                    var requestStr = sr.ReadToEnd();
                    var gearMsg = GearMessage.Convert(requestStr);
                    json_object = await mSingleSessionMgr.Command(StringDecryptor.D(""), gearMsg);
                }

                return json_object == null ? string.Empty : JToken.FromObject(json_object).ToString();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return (ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }


        /// <summary>
        /// Takes the same steps as Post_Application_Json; the body is converted as one GearMessage
        /// rather than split into form parts.
        /// </summary>
        private async Task<string> Post_MultiPart_FormData(HttpRequestEventArgs e)
        {
            object json_object = null;
            try
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(e.Request.InputStream,
                    e.Request.ContentEncoding))
                {
                    var requestStr = sr.ReadToEnd();
                    var gearMsg = GearMessage.Convert(requestStr);
                    json_object = await mSingleSessionMgr.Command(StringDecryptor.D(""), gearMsg);
                }

                return json_object == null ? string.Empty : JToken.FromObject(json_object).ToString();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return (ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }


        /// <summary>
        /// Returns fixed text; the try only guards the decoding of that text.
        /// </summary>
        private string Post_Default(HttpRequestEventArgs e)
        {
            try
            {
                return StringDecryptor.D("");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return (ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }


        /// <summary>
        /// Writes a fixed body and closes the stream itself, which is why OnPost returns right
        /// after calling it; unlike OnPost, it sets no content encoding.
        /// </summary>
        private void Post_OCSPRequest(object sender, HttpRequestEventArgs e)
        {
            string jsonstr = string.Empty;
            jsonstr = StringDecryptor.D("");

            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(jsonstr);
            e.Response.ContentLength64 = buffer.Length;

            System.IO.Stream output = e.Response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }


        /// <summary>
        /// True only when the HTTP server exists, the whitelist has a domain list, and origin is
        /// non-empty and equals a listed domain ignoring case; for example, origin "Foo" matches a
        /// listed "foo", while a null or empty origin matches nothing.
        /// </summary>
        internal bool CheckAllowedSession(string origin)
        {
            if (mHttpServer != null)
            {
                if (Config.WhiteDomain?.Domain != null)
                {
                    foreach (var domain in Config.WhiteDomain?.Domain)
                    {
                        if (!string.IsNullOrEmpty(origin) && string.Equals(origin, domain, StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine(StringDecryptor.D("") + domain + StringDecryptor.D(""));
                            return true;
                        }
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Maps a port to its owning process and compares the name case-insensitively against each
        /// whitelist entry, both as written and with directory and extension removed. For example,
        /// the entry "bin\Tool.exe" matches the process name "tool". An unknown port or any
        /// exception returns false.
        /// </summary>
        internal bool CheckAllowedProcess(int endPointPort)
        {
            try
            {
                var process = Util.GetProcessByPort(endPointPort);
                if (process == null)
                {
                    Console.Error.WriteLine(string.Format(StringDecryptor.D(""), endPointPort));
                    return false;
                }

                var processName = process.ProcessName;
                if (Config.WhiteDomain?.Process != null)
                {
                    foreach (var proc in Config.WhiteDomain.Process)
                    {
                        Console.WriteLine(StringDecryptor.D("") + proc + StringDecryptor.D(""));
                        var fileName = Path.GetFileNameWithoutExtension(proc.ToLower());
                        if (processName.ToLower().Equals(proc.ToLower()) ||
                            processName.ToLower().Equals(fileName.ToLower()))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(string.Format(StringDecryptor.D(""), endPointPort, e.Message));
                Console.Error.WriteLine(e.StackTrace);
            }

            return false;
        }

        #region IDisposable Support
        /// <summary>
        /// Guards Dispose, so the servers are stopped and each manager disposed at most once.
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// Stops the servers first, so no new callbacks arrive while the managers are torn down.
        /// Each field is nulled after disposal, which the null checks in OnStringMessage and
        /// OnClose rely on. The disposing flag is not read, so the same teardown runs for either
        /// value.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                StopServer();

                if (mRemoteSessionMgr != null)
                {
                    mRemoteSessionMgr.Dispose();
                    mRemoteSessionMgr = null;
                }

                if (mRequestScheduler != null)
                {
                    mRequestScheduler.Dispose();
                    mRequestScheduler = null;
                }

                if (mSingleSessionMgr != null)
                {
                    mSingleSessionMgr.Dispose();
                    mSingleSessionMgr = null;
                }

                if (mAuthenticate != null)
                {
                    mAuthenticate.Dispose();
                    mAuthenticate = null;
                }

                disposedValue = true;
            }
        }

        // 삭제 가능한 패턴을 올바르게 구현하기 위해 추가된 코드입니다.
        public void Dispose()
        {
            // 이 코드를 변경하지 마세요. 위의 Dispose(bool disposing)에 정리 코드를 입력하세요.
            Dispose(true);
        }
        #endregion
    }
}
