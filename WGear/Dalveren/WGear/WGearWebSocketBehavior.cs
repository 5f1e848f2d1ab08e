/*
 * Turns one websocket-sharp connection into plain delegate calls that carry the connection ID, the
 * client port and a user session id. The constructor stores the handlers and installs a cookie
 * validator, which runs during the handshake, limits logging to errors and asks the connection
 * validator whether to accept. OnOpen takes the session id from the process found for the client
 * port and keeps it in UserSessionId for later message, error and close calls. Connections
 * carrying the paper module key cookie skip the open and close handlers, but their messages and
 * errors are still forwarded.
 */
using System;
using System.Diagnostics;
using WebSocketSharp;
using WebSocketSharp.Net;
using WebSocketSharp.Server;
using Dalveren.Config;

namespace Dalveren.WGear
{
    internal class WGearWebSocketBehavior : WebSocketBehavior
    {
        private event WebsocketEvent.OpenEventHandler WS_Open;
        private event WebsocketEvent.StringMessageEventHandler WS_StringMessage;
        private event WebsocketEvent.BinaryMessageEventHandler WS_BinaryMessage;
        private event WebsocketEvent.ErrorEventHandler WS_Error;
        private event WebsocketEvent.CloseEventHandler WS_Close;
        private event WebsocketEvent.ConnectionValidator WS_ConnectionValidator;

        /// <summary>
        /// Stays 0 when no process is found for the client port, and every later callback passes
        /// that 0 on.
        /// </summary>
        private int UserSessionId;

        internal WGearWebSocketBehavior(WebsocketEvent.OpenEventHandler open,
        WebsocketEvent.StringMessageEventHandler stringMessage,
        WebsocketEvent.BinaryMessageEventHandler binaryMessage,
        WebsocketEvent.ErrorEventHandler error,
        WebsocketEvent.CloseEventHandler close,
        WebsocketEvent.ConnectionValidator connectionValidator)
        {
            // 이벤트 핸들러 세팅
            this.WS_Open += open;
            this.WS_StringMessage += stringMessage;
            this.WS_BinaryMessage += binaryMessage;
            this.WS_Error += error;
            this.WS_Close += close;
            this.WS_ConnectionValidator += connectionValidator;

            // websocket-sharp calls this during the handshake, before OnOpen, which is why the log
            // setup and the accept decision happen there.
            this.CookiesValidator = this.OnCookiesValidator;
        }

        /// <summary>
        /// 로그레벨 변경
        /// </summary>
        private void SetLogLevel()
        {
            // 로그레벨 변경
            this.Log.Level = WebSocketSharp.LogLevel.Error;
            // Sends this connection's websocket-sharp log entries to the console through
            // OnWriteLog.
            this.Log.Output = OnWriteLog;
        }

        /// <summary>
        /// 로그가 작성 될 때
        /// </summary>
        /// <param name="logData"></param>
        /// <param name="value"></param>
        private void OnWriteLog(LogData logData, string value)
        {
            Console.WriteLine(string.Format("{0} : {1}", logData.Level, logData.Message));

            if (!string.IsNullOrEmpty(value))
            {
                Console.WriteLine($"{value}");
            }
        }

        /// <summary>
        /// 연결 시점 검증
        /// </summary>
        /// <param name="requestCookies"></param>
        /// <param name="responseCookies"></param>
        /// <returns></returns>
        private bool OnCookiesValidator(CookieCollection requestCookies, CookieCollection responseCookies)
        {
            bool result;

            try
            {
                this.SetLogLevel();
                // The validator gets the client IP as text. If no validator is attached, the null
                // result fails the bool cast and the catch below returns false, so the connection
                // is refused.
                result = (bool)WS_ConnectionValidator?.Invoke(Context.UserEndPoint.Address.ToString(), requestCookies, responseCookies);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                // Any exception, including one thrown by the validator, refuses the connection.
                result = false;
            }
            return result;
        }

        protected override void OnOpen()
        {
            try
            {
                // Connections that carry the paper module key cookie are not announced to WS_Open.
                if (Context.CookieCollection[Let.COOKIE_PAPER_MODULE_KEY] == null)
                {
                    // Both branches do the same lookup and invoke. The non-service branch only
                    // adds the console line with the origin.
                    if (Config.ProcessType == ProcessType.Service)
                    {
                        // The matched process's SessionId becomes UserSessionId. When no process
                        // matches, processName is passed as null and the session id stays 0.
                        Process p = Util.GetProcessByPort(Context.UserEndPoint.Port);
                        if (p != null) { UserSessionId = p.SessionId; }
                        WS_Open?.Invoke(this.ID, Context.UserEndPoint.Port, UserSessionId, p?.ProcessName);
                    }
                    else
                    {
                        Process p = Util.GetProcessByPort(Context.UserEndPoint.Port);
                        if (p != null) { UserSessionId = p.SessionId; }
                        Console.WriteLine("Origin : " + Context.Origin + ")");
                        WS_Open?.Invoke(this.ID, Context.UserEndPoint.Port, UserSessionId, p?.ProcessName);
                    }
                }

                // 페이퍼 모듈에 관련된 쿠키는 삭제해준다.
                foreach (Cookie cookie in Context.CookieCollection)
                {
                    string name = cookie.Name;
                    // Only these two cookie names are marked expired. Every other cookie is left
                    // as received.
                    if (name == Let.COOKIE_PAPER_MODULE_PORT || name == Let.COOKIE_PAPER_MODULE_KEY)
                        cookie.Expired = true;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(string.Format("{0} : try catch onopen {1}", this.ID, e.Message));
                Console.Error.WriteLine(e.StackTrace);
            }
            base.OnOpen();
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            int userEndPort = 0;

            try
            {
                // If reading the endpoint throws, the message is still forwarded, with port 0.
                userEndPort = Context.UserEndPoint.Port;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
            }

            // Text goes to the string handler and binary to the byte handler, and a message that
            // is neither reaches no handler.
            if (e.IsText) { WS_StringMessage?.Invoke(this.ID, userEndPort, UserSessionId, e.Data); }
            else if (e.IsBinary) { WS_BinaryMessage?.Invoke(this.ID, userEndPort, UserSessionId, e.RawData); }

            base.OnMessage(e);
        }

        protected override void OnError(ErrorEventArgs e)
        {
            // The handler gets only the error message text. The exception's message and stack
            // trace, when present, are written to stderr afterwards.
            WS_Error?.Invoke(this.ID, UserSessionId, e.Message);
            if (e.Exception != null)
            {
                Console.Error.WriteLine(e.Exception.Message);
                Console.Error.WriteLine(e.Exception.StackTrace);
            }

            base.OnError(e);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            // Matches the check in OnOpen, so a connection with the paper module key cookie raises
            // no close callback, just as it raised no open callback.
            if (Context.CookieCollection[Let.COOKIE_PAPER_MODULE_KEY] == null)
                WS_Close?.Invoke(this.ID, UserSessionId, e.Reason);

            base.OnClose(e);
        }
    }
}
