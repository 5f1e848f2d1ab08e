/*
 * Serves HTTP posts by forwarding each one over a named-pipe session chosen by the caller's user
 * session, then returning the pipe reply. The constructor creates the server and an empty session
 * table, and Start starts listening only when Config.HttpServerList has entries. OnPost finds the
 * user session from the remote port and creates its pipe session on demand through AddSessionInfo.
 * It then parks a null placeholder in mResponseList under a fresh index and waits until
 * OnProcPipeMessage stores the matching reply or the pipe timeout expires. RemoveSessionInfo drops
 * and disposes a session by user session id.
 */
using System;
using System.Text;

using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Dalveren.Common;

using Newtonsoft.Json.Linq;

using WebSocketSharp.Server;
using WebSocketSharp.Net;
using static Dalveren.WGear.HttpRequestParser;

namespace Dalveren.WGear
{
    /// <summary>
    /// Http Server 하위 작업 담당
    /// </summary>
    class ServiceHttpMgr
    {
        /// <summary>
        /// 사용하는 Http Server
        /// </summary>
        WGearHttpServer mHttpServer;
        /// <summary>
        /// client와의 통신을 담당하는 SocketSession정보 Array
        /// </summary>
        ConcurrentDictionary<string, SessionInfo> mSessionInfoList;
        /// <summary>
        /// Client에 대한 Response Data 를 포함하는 Array
        /// </summary>
        ConcurrentDictionary<string, string> mResponseList;
        /// <summary>
        /// Client의 Request Index
        /// </summary>
        int mRequestIndex = 0;

        /// <summary>
        /// Http Class 생성자
        /// </summary>
        internal ServiceHttpMgr()
        {
            mHttpServer = new WGearHttpServer();
            mSessionInfoList = new ConcurrentDictionary<string, SessionInfo>();
        }


        /// <summary>
        /// Http 시작
        /// </summary>
        /// <returns></returns>
        internal bool Start()
        {
            // With a null or empty HttpServerList this returns true without starting the server,
            // and mResponseList stays null, so OnProcPipeMessage ignores every pipe message.
            if (Config.HttpServerList != null)
            {
                if (Config.HttpServerList.Count > 0)
                {
                    if (mHttpServer == null)
                    {
                        Console.Error.WriteLine("Http Server is not running.");
                        return false;
                    }

                    mResponseList = new ConcurrentDictionary<string, string>();

                    if (mHttpServer.Start(OnPost) == false)
                    {
                        Console.Error.WriteLine("Http Server is not running.");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Http Server 종료
        /// </summary>
        internal void Stop()
        {
            if (mHttpServer != null)
            {
                mHttpServer.Stop();
            }
        }

        /// <summary>
        /// User Session Id 별로 Session를 추가
        /// </summary>
        /// <param name="userSessionId"></param>
        internal void AddSessionInfo(int userSessionId)
        {
            // Session names are "CHAE_Server_Pipe_" plus the id, e.g. id 2 gives
            // CHAE_Server_Pipe_2; the same text is the dictionary key and is rebuilt in OnPost and
            // RemoveSessionInfo, so the three formats must match.
            string strChaeSessionId = string.Format("CHAE_Server_Pipe_{0}", userSessionId);
            // An id that is already present keeps its existing session.
            if (!mSessionInfoList.ContainsKey(strChaeSessionId))
            {
                mSessionInfoList.TryAdd(strChaeSessionId, new SessionInfo(strChaeSessionId, userSessionId, OnProcPipeMessage, null));
            }
        }

        /// <summary>
        /// User Session Id 별 Session를 삭제
        /// </summary>
        /// <param name="userSessionId"></param>
        internal void RemoveSessionInfo(int userSessionId)
        {
            SessionInfo sessionInfo = null;
            string strChaeSessionId = string.Format("CHAE_Server_Pipe_{0}", userSessionId);
            if (mSessionInfoList != null)
            {
                // An unknown id leaves sessionInfo null, so nothing is disposed.
                mSessionInfoList.TryRemove(strChaeSessionId, out sessionInfo);
                sessionInfo?.Dispose();
            }
        }

        /// <summary>
        /// Stores a pipe reply under its options text only if that key is still waiting; replies
        /// for removed or unknown keys are dropped.
        /// </summary>
        void OnProcPipeMessage(PipeMessage pipeMsg)
        {
            if (mResponseList != null)
            {
                GearMessage gearMsg = GearMessage.Convert(pipeMsg.Data);
                try
                {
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

        /// <summary>
        /// Only posts that TryParsePost accepts are forwarded. Any other valid post gets an empty
        /// body, and a request failing TryParseValidConnection gets nothing written here.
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
            System.Collections.Generic.Dictionary<string, object> parameters = null;
            if (HttpRequestParser.TryParsePost(e, out parameters) == true)
            {
                idx = Interlocked.Increment(ref mRequestIndex).ToString();

                Console.WriteLine("HTTP Recv(idx:{0}) :{1}", idx, e.Request.Url);
                // wkf client 로 부터 받은 post data 을 메시지(GearMessage 클래스) 형태로 변환함.
                GearMessage gearMsg = new GearMessage("Body", parameters["scope"] as string, parameters["method"] as string, parameters["args"] as object[], null, null, null);
                gearMsg.options = idx;
                data = JObject.FromObject(gearMsg).ToString();

                mResponseList.TryAdd(idx, null);

                // The caller's user session is found from its TCP source port, so requests from
                // different user sessions go to different pipes; AddSessionInfo makes sure the
                // entry exists before the indexer reads it.
                int sessionId = Util.GetSessionIDByPort(e.Request.RemoteEndPoint.Port);
                AddSessionInfo(sessionId);
                string key = string.Format("CHAE_Server_Pipe_{0}", sessionId);
                SessionInfo sessionInfo = mSessionInfoList[key];
                sessionInfo.Send(new PipeMessage(key, MsgType.REQ.ToString(), data));

                // Polls about every millisecond until the reply is stored or PipeTimeout
                // milliseconds pass; TryRemove then clears the entry so late replies are dropped.
                var until = DateTime.Now.AddMilliseconds(NamedPipeStream.PipeTimeout);
                while (mResponseList[idx] == null && DateTime.Now < until)
                {
                    Thread.Sleep(1);
                }

                if (mResponseList.TryRemove(idx, out response) && response != null)
                {
                    gearMsg = GearMessage.Convert(response);
                }
                else
                {
                    Console.Error.WriteLine("Error - HTTP(idx:{0}) 처리 중에 문제가 발생했습니다. 데이터를 확인하거나, 관련 모듈이 존재유무을 확인하시오.", idx);
                }

                // Only the result property is returned; without one, data keeps the serialized
                // request and the error is logged.
                if (gearMsg.result != null)
                {
                    data = JObject.FromObject(gearMsg)["result"].ToString();
                }
                else
                {
                    Console.Error.WriteLine("Error - Method:{0} Module:{1}", gearMsg.method, gearMsg.module);
                    Console.Error.WriteLine(gearMsg.error);
                }

                Cookie cookie = new Cookie("JSESSIONID", "xrjEyAQ.localhost");
                cookie.Path = "/";

                e.Response.AppendCookie(cookie);
                e.Response.ContentType = "application/json";
                e.Response.AddHeader("charset", "UTF-8");
                e.Response.AddHeader("X-Content-Type-Options", "nosniff");
            }
            else
            {
                data = string.Empty;
            }

            byte[] responseBytes = Encoding.UTF8.GetBytes(data);
            e.Response.ContentEncoding = Encoding.UTF8;
            e.Response.ContentLength64 = responseBytes.Length;
            Stream output = e.Response.OutputStream;
            output.Write(responseBytes, 0, responseBytes.Length);
            output.Close();
            Console.WriteLine("HTTP Send(idx:{0}) :{1}", idx, data.Length);
        }


        /// <summary>
        /// Returns fixed text without reading the request.
        /// </summary>
        private string Post_Default(HttpRequestEventArgs e)
        {
            try
            {
                return "Default Data";
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return ex.Message + Environment.NewLine + ex.StackTrace;
            }
        }
    }
}
