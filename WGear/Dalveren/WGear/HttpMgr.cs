/*
 * Runs a local HTTP endpoint that turns posted requests into GearMessage JSON, forwards them over
 * named-pipe sessions chosen by the target module's platform, and writes the pipe reply back as
 * the HTTP response. Start builds the sessions from Config.ExternModules.HttpModules and registers
 * OnPost with the server, and Stop only stops the server. Each forwarded request takes a number
 * from mRequestIndex and is parked in mResponseList under that number with a null value. The
 * handling thread then polls until OnProcPipeMessage, running on the pipe side, stores the reply
 * under the same key or the pipe timeout passes. Start must run before requests arrive, because
 * CanSend, Send and the wait loops use the dictionaries it creates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using System.Threading;
using Dalveren.Common;
using WebSocketSharp.Server;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Net;
using static Dalveren.WGear.HttpRequestParser;
using Dalveren.Config;
namespace Dalveren.WGear
{
    class HttpMgr
    {
        /// <summary>
        /// Set from the constructor argument with as, so an argument that is not a Form leaves it
        /// null.
        /// </summary>
        Form mParent;
        WGearHttpServer mServer;

        /// <summary>
        /// Holds one pipe session per platform; keys are only x86 or x64 because Start folds AnyCPU
        /// into x64.
        /// </summary>
        ConcurrentDictionary<PlatformType, SessionInfo> mSessionInfoList;

        /// <summary>
        /// Correlation table from request index text to reply JSON; a null value means the request
        /// is still waiting, and the waiting thread removes the entry whether or not a reply came.
        /// </summary>
        ConcurrentDictionary<string, string> mResponseList;

        /// <summary>
        /// Shared counter advanced with Interlocked.Increment, so concurrent requests on different
        /// threads get distinct keys, starting at 1.
        /// </summary>
        int mRequestIndex = 0;
        public HttpMgr(object parent)
        {
            mParent = parent as Form;
        }

        /// <summary>
        /// Creates the server and the sessions, then starts listening; returns false, after
        /// printing an error, when the server is null or its Start reports failure.
        /// </summary>
        internal bool Start()
        {
            mServer = new WGearHttpServer();
            mSessionInfoList = new ConcurrentDictionary<PlatformType, SessionInfo>();
            // With no configured HTTP modules no session is created, so CanSend later refuses
            // every message because mSessionInfoList is empty.
            if(Config.ExternModules.HttpModules.Count > 0)
            {
                // A 32-bit process creates a single x86 session with no ConfigData, whatever the
                // number or platforms of the configured modules.
                if (Environment.Is64BitProcess == false) // x86
                {
                    SessionInfo sessionInfo = new SessionInfo("WKF_Magic_PIPE_x86", System.Diagnostics.Process.GetCurrentProcess().SessionId, OnProcPipeMessage, null);
                    // A session that exits closes the whole application through OnSessionExited.
                    sessionInfo.Exited += OnSessionExited;
                    mSessionInfoList.TryAdd(PlatformType.x86, sessionInfo);
                }
                else
                {
                    foreach (var httpModule in Config.ExternModules.HttpModules)
                    {
                        var data = new ConfigData();
                        // For example, modules on AnyCPU, x64 and x86 produce two sessions, x64
                        // and x86, because AnyCPU maps to x64 and the ContainsKey check skips a
                        // platform already added.
                        switch(httpModule.Value.Platform)
                        {
                            case PlatformType.AnyCPU:
                            case PlatformType.x64:
                                data.platform = PlatformType.x64;
                                break;
                            case PlatformType.x86:
                                data.platform = PlatformType.x86;
                                break;
                        }
                        if (!mSessionInfoList.ContainsKey(data.platform))
                        {
                            SessionInfo sessionInfo = new SessionInfo(string.Format("WKF_Magic_PIPE_{0}", data.platform), System.Diagnostics.Process.GetCurrentProcess().SessionId, OnProcPipeMessage, data);
                            sessionInfo.Exited += OnSessionExited;
                            mSessionInfoList.TryAdd(data.platform, sessionInfo);
                        }
                    }
                }
            }
            // The sessions above already exist before this dictionary is created, which is why
            // OnProcPipeMessage checks it for null.
            mResponseList = new ConcurrentDictionary<string, string>();
            if ( mServer == null)
            {
                Console.Error.WriteLine("Http Server is not running.");
                return false;
            }

            if (mServer.Start(OnPost) == false)
            {
                Console.Error.WriteLine("Http Server is not running.");
                return false;
            }
            return true;
        }

        internal void Stop()
        {
            if (mServer != null)
            {
                mServer.Stop();
            }
        }

        /// <summary>
        /// Called with each message from a pipe session; the reply's options value, turned into
        /// text, names the waiting request. Only keys already present are filled, so a reply
        /// arriving after its request timed out and was removed is dropped.
        /// </summary>
        void OnProcPipeMessage(PipeMessage pipeMsg)
        {
            if (mResponseList != null)
            {
                GearMessage gearMsg = GearMessage.Convert(pipeMsg.Data);
                
                try
                {
                    // A request sent with options 5 (an int, from the Post_ helpers) or "5" (a
                    // string, from OnPost) gives key "5" either way, matching the key the waiting
                    // thread registered.
                    string key = gearMsg.options.ToString();
                    if (mResponseList.ContainsKey(key))
                    {
                        mResponseList[key] = pipeMsg.Data;
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    Console.Error.WriteLine(ex.StackTrace);
                    Console.Error.WriteLine("Error - Pipe.Type:{0} Pipe.Data:{1}", pipeMsg.Type, pipeMsg.Data);
                }
            }
        }

        void OnSessionExited(PipeMessage pipeMsg)
        {
            Application.Exit();
        }

        /// <summary>
        /// Gate before every forward: false for a null message or when no session exists. A 32-bit
        /// process accepts any module because its single session takes all traffic, while a 64-bit
        /// process requires gearMsg.module to name a configured HTTP module.
        /// </summary>
        bool CanSend(GearMessage gearMsg)
        {
            if (gearMsg == null || mSessionInfoList.IsEmpty)
            {
                return false;
            }
            if (Environment.Is64BitProcess == false) // x86
            {
                return true;
            }
            return gearMsg.module != null && Config.ExternModules.HttpModules.ContainsKey(gearMsg.module);
        }

        void Send(GearMessage gearMsg, string data)
        {
            SessionInfo sessionInfo = null;
            if (Environment.Is64BitProcess == false) // x86
            {
                // First() is used because on a 32-bit process Start adds only the x86 session.
                var pair = mSessionInfoList.First();
                sessionInfo = pair.Value;

                Console.WriteLine("Send to 'x86'");
                sessionInfo.Send(new PipeMessage(string.Format("WKF_Magic_PIPE_{0}", PlatformType.x86), MsgType.REQ.ToString(), data));
            }
            else // x64
            {
                if(Config.ExternModules.HttpModules.ContainsKey(gearMsg.module))
                {
                    var platformType = Config.ExternModules.HttpModules[gearMsg.module].Platform;
                    if (platformType == PlatformType.AnyCPU) platformType = PlatformType.x64;   // Start 에서 AnyCPU 는 x64 세션으로 등록됨
                    // If no session exists for the module's platform, the first session in the
                    // dictionary gets the message, while the pipe message still carries the
                    // requested platform's name.
                    if (mSessionInfoList.TryGetValue(platformType, out sessionInfo))
                    {
                        Console.WriteLine("Send to '{0}'", platformType);
                        sessionInfo.Send(new PipeMessage(string.Format("WKF_Magic_PIPE_{0}", platformType), MsgType.REQ.ToString(), data));
                    }
                    else
                    {
                        var pair = mSessionInfoList.First();
                        sessionInfo = pair.Value;

                        Console.WriteLine("Send to 'Default'");
                        sessionInfo.Send(new PipeMessage(string.Format("WKF_Magic_PIPE_{0}", platformType), MsgType.REQ.ToString(), data));
                    }
                }
                else
                {
                    Console.Error.WriteLine("Failed to send message to SessionInfo: SomeHow {0} module platform is nothing!?", gearMsg.module);
                }
            }
        }

        /// <summary>
        /// HTTP entry point registered in Start. A request that fails TryParseValidConnection gets
        /// no body written here. Posts that TryParsePost accepts are built into a GearMessage and
        /// forwarded, and other posts go to a Post_ helper chosen by content type. Each helper
        /// leaves its reply in data, which is written at the end.
        /// </summary>
        void OnPost(object sender, HttpRequestEventArgs e)
        {
            string response = null;
            string data = string.Empty;
            if (HttpRequestParser.TryParseValidConnection(ref e) == false)
            {
                return;
            }
            string idx = string.Empty;

            Dictionary<string, object> parameters = null;
            GearMessage gearMsg;
            if(HttpRequestParser.TryParsePost(e, out parameters) == true)
            {
                // The counter value becomes both the dictionary key and gearMsg.options, so the
                // pipe reply can be matched back to this call.
                idx = Interlocked.Increment(ref mRequestIndex).ToString();

                Console.WriteLine("HTTP Recv(idx:{0}) : {1}", idx, e.Request.Url);
                // wkf client 로 부터 받은 post data 을 메시지(GearMessage 클래스) 형태로 변환함.
                gearMsg = new GearMessage("Body", parameters["scope"] as string, parameters["method"] as string, parameters["args"] as object[], null, null, null);
                gearMsg.options = idx;
                data = JObject.FromObject(gearMsg).ToString();

                if (CanSend(gearMsg))
                {
                    // The null placeholder is added before Send so that a reply arriving at once
                    // already finds its key in OnProcPipeMessage.
                    mResponseList.TryAdd(idx, null);
                    Send(gearMsg, data);

                    // Polls about every millisecond until the placeholder is filled or
                    // NamedPipeStream.PipeTimeout milliseconds pass, blocking this server thread
                    // meanwhile.
                    var until = DateTime.Now.AddMilliseconds(NamedPipeStream.PipeTimeout);
                    while (mResponseList[idx] == null && DateTime.Now < until)
                    {
                        Thread.Sleep(1);
                    }

                    // TryRemove both reads and clears the entry, so later replies for this index
                    // are ignored; on a timeout gearMsg stays the outgoing request.
                    if (mResponseList.TryRemove(idx, out response) && response != null)
                    {
                        gearMsg = GearMessage.Convert(response);
                    }
                    else
                    {
                        Console.Error.WriteLine("Error - HTTP(idx:{0}) 처리 중에 문제가 발생했습니다. 데이터를 확인하거나, 관련 모듈이 존재유무을 확인하시오.", idx);
                    }
                }
                else
                {
                    Console.Error.WriteLine("Error - HTTP(idx:{0}) 처리 중에 문제가 발생했습니다. 데이터를 확인하거나, 관련 모듈이 존재유무을 확인하시오.", idx);
                }

                // Only the result property goes back to the client; when there is none, data still
                // holds the serialized request built above and the error is logged.
                if (gearMsg.result != null)
                {
                    data = JObject.FromObject(gearMsg)["result"].ToString();
                }
                else
                {
                    Console.Error.WriteLine("Error - Method:{0} Module:{1}", gearMsg.method, gearMsg.module);
                    Console.Error.WriteLine(gearMsg.error);
                }

                // The fixed cookie and the JSON headers are set only on this path; the
                // content-type paths below send their body without them.
                Cookie cookie = new Cookie("JSESSIONID", "xrjEyAQ.localhost");
                cookie.Path = "/";

                e.Response.AppendCookie(cookie);
                e.Response.ContentType = "application/json";
                e.Response.AddHeader("charset", "UTF-8");
                e.Response.AddHeader("X-Content-Type-Options", "nosniff");
            }
            else
            {
                int requestIndex = Interlocked.Increment(ref mRequestIndex);
                // Only the media type before any ';' is compared, so "application/json;
                // charset=utf-8" matches. Multipart uses StartsWith to allow the boundary
                // parameter, but the urlencoded and OCSP checks need the exact header, so
                // "application/x-www-form-urlencoded; charset=UTF-8" falls through to
                // Post_Default. A missing content type makes every test false and also ends in
                // Post_Default.
                if (e.Request.ContentType?.Split(';')[0].Trim() == "application/json")
                {
                    Post_Application_Json(requestIndex, e, ref data);
                }
                else if (e.Request.ContentType?.StartsWith("multipart/form-data") == true)
                {
                    Post_MultiPart_FormData(requestIndex, e, ref data);
                }
                else if (e.Request.ContentType == "application/x-www-form-urlencoded")
                {
                    Post_Application_XWWWFormUrlencoded(requestIndex, e, ref data);
                }
                else if (e.Request.ContentType == "application/ocsp-request")
                {
                    // The OCSP helper writes and closes the response itself, so this returns
                    // before the shared write and log below.
                    Post_OCSPRequest(sender, e);
                    return;
                }
                else
                {
                    Post_Default(requestIndex, e, ref data);
                }
            }

            // ContentLength64 is the UTF-8 byte count, not the string length; for example "é" is
            // one char but two bytes. Closing the stream ends the response.
            byte[] responseBytes = Encoding.UTF8.GetBytes(data);
            e.Response.ContentEncoding = Encoding.UTF8;
            e.Response.ContentLength64 = responseBytes.Length;
            Stream output = e.Response.OutputStream;
            output.Write(responseBytes, 0, responseBytes.Length);
            output.Close();

            // On the content-type paths idx stays empty, so the log shows no index there.
            Console.WriteLine("HTTP Send(idx:{0}) : {1}", idx, data.Length);
        }

        /// <summary>
        /// Reads the entire body as GearMessage JSON, stamps the request index into options,
        /// forwards it and waits as the form path does. On success data is the raw reply JSON from
        /// the pipe, the whole message rather than only its result. A rejected message or a timeout
        /// leaves data empty and returns false, and an exception puts its message and stack trace
        /// into data, which OnPost then sends as the body.
        /// </summary>
        private bool Post_Application_Json(int request_idx, HttpRequestEventArgs e, ref string data)
        {
            try
            {
                string key = request_idx.ToString();

                using (StreamReader postParamReader = new StreamReader(e.Request.InputStream, e.Request.ContentEncoding))
                {
                    GearMessage gearMsg = GearMessage.Convert(postParamReader.ReadToEnd());
                    if (!CanSend(gearMsg))
                    {
                        data = string.Empty;
                        return false;
                    }
                    gearMsg.options = request_idx;
                    data = JObject.FromObject(gearMsg).ToString();
                    mResponseList.TryAdd(key, null);
                    Send(gearMsg, data);
                    var until = DateTime.Now.AddMilliseconds(NamedPipeStream.PipeTimeout);
                    while (mResponseList[key] == null && DateTime.Now < until)
                    {
                        Thread.Sleep(1);
                    }

                    if (!mResponseList.TryRemove(key, out data) || data == null)
                    {
                        data = string.Empty;
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                data = ex.Message + Environment.NewLine + ex.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Same flow as Post_Application_Json: the whole body text, read with the request's
        /// encoding, is handed to GearMessage.Convert as it is.
        /// </summary>
        private bool Post_MultiPart_FormData(int request_idx, HttpRequestEventArgs e, ref string data)
        {
            try
            {
                string key = request_idx.ToString();

                using (StreamReader postParamReader = new StreamReader(e.Request.InputStream, e.Request.ContentEncoding))
                {
                    GearMessage gearMsg = GearMessage.Convert(postParamReader.ReadToEnd());
                    if (!CanSend(gearMsg))
                    {
                        data = string.Empty;
                        return false;
                    }
                    gearMsg.options = request_idx;
                    data = JObject.FromObject(gearMsg).ToString();
                    mResponseList.TryAdd(key, null);
                    Send(gearMsg, data);
                    var until = DateTime.Now.AddMilliseconds(NamedPipeStream.PipeTimeout);
                    while (mResponseList[key] == null && DateTime.Now < until)
                    {
                        Thread.Sleep(1);
                    }

                    if (!mResponseList.TryRemove(key, out data) || data == null)
                    {
                        data = string.Empty;
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                data = ex.Message + Environment.NewLine + ex.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Same flow as Post_Application_Json: the url-encoded body text goes to
        /// GearMessage.Convert as it is.
        /// </summary>
        private bool Post_Application_XWWWFormUrlencoded(int request_idx, HttpRequestEventArgs e, ref string data)
        {
            try
            {
                string key = request_idx.ToString();

                using (StreamReader postParamReader = new StreamReader(e.Request.InputStream, e.Request.ContentEncoding))
                {
                    GearMessage gearMsg = GearMessage.Convert(postParamReader.ReadToEnd());
                    if (!CanSend(gearMsg))
                    {
                        data = string.Empty;
                        return false;
                    }
                    gearMsg.options = request_idx;
                    data = JObject.FromObject(gearMsg).ToString();
                    mResponseList.TryAdd(key, null);
                    Send(gearMsg, data);
                    var until = DateTime.Now.AddMilliseconds(NamedPipeStream.PipeTimeout);
                    while (mResponseList[key] == null && DateTime.Now < until)
                    {
                        Thread.Sleep(1);
                    }

                    data = mResponseList[key];
                    if (!mResponseList.TryRemove(key, out data) || data == null)
                    {
                        data = string.Empty;
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                data = ex.Message + Environment.NewLine + ex.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Returns a fixed JSON array literal without reading the request, so every unrecognised
        /// content type gets the same body and true.
        /// </summary>
        private bool Post_Default(int request_idx, HttpRequestEventArgs e, ref string data)
        {
            try
            {
                data = "[{\"result\":{\"isEncoding\":false,\"curr\":\"N;32\",\"msgID\":\"w_com_com_http/001\",\"PCMSessionID\":null,\"msg\":\"입력항목\",\"returnByte\":0},\"error\":null,\"map\":false,\"size\":0}]";
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                data = ex.Message + Environment.NewLine + ex.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Answers with a fixed UTF-8 text body and sets only its length; no content type, encoding
        /// or pipe session is involved.
        /// </summary>
        private void Post_OCSPRequest(object sender, HttpRequestEventArgs e)
        {
            string data = "Of course, I still Love You!?";
            byte[] responseBytes = Encoding.UTF8.GetBytes(data);
            e.Response.ContentLength64 = responseBytes.Length;
            Stream output = e.Response.OutputStream;
            output.Write(responseBytes, 0, responseBytes.Length);
            output.Close();
        }
    }
    
}
