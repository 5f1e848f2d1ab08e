using System;
using System.Collections.Generic;
using System.Net;
using Dalveren.Config;
using Newtonsoft.Json;
using WebSocketSharp.Server;

namespace Dalveren.WGear
{
    /// <summary>
    /// 설정(Config.WebSocketServerList)의 웹소켓 서버들을 열고 WGearWebSocketBehavior 로 세션을 받는다.
    /// </summary>
    internal class WGearWebsocketServer
    {
        private const string SERVICE_PATH = "/";

        private Dictionary<string, WebSocketServer> mServers;

        internal WGearWebsocketServer()
        {
            mServers = new Dictionary<string, WebSocketServer>();
        }

        internal bool Start(WebsocketEvent.OpenEventHandler open,
            WebsocketEvent.StringMessageEventHandler stringMessage,
            WebsocketEvent.BinaryMessageEventHandler binaryMessage,
            WebsocketEvent.ErrorEventHandler error,
            WebsocketEvent.CloseEventHandler close)
        {
            IPAddress localaddr = IPAddress.Parse("127.0.0.1");
            if (mServers == null || Config.WebSocketServerList == null) { return false; }

            foreach (KeyValuePair<string, SocketSetting> pair in Config.WebSocketServerList)
            {
                WebSocketServer server = null;
                try
                {
                    if (pair.Value.Enabled == false) continue;
                    if (pair.Value.Secure == true)
                    {
                        Console.WriteLine("Starting WSS serverName[{0}] port[{1}] protocols[{2}]...", pair.Key, pair.Value.Port, string.Join(" ", Config.SslProtocols));
                        server = new WebSocketServer(localaddr, pair.Value.Port, true);
                        byte[] szCrtBuf = new byte[4096];
                        Dalveren.Secure.SecureAgent.ReadEncryptFile(@"\certificate\server.pfx", szCrtBuf, 4096);
                        server.SslConfiguration.EnabledSslProtocols = Config.RealSslProtocols;
                        server.SslConfiguration.ServerCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(szCrtBuf);
                    }
                    else
                    {
                        Console.WriteLine("Starting WS serverName[{0}] port[{1}]...", pair.Key, pair.Value.Port);
                        server = new WebSocketServer(localaddr, pair.Value.Port);
                    }

                    server.AddWebSocketService<WGearWebSocketBehavior>(SERVICE_PATH,
                        () => new WGearWebSocketBehavior(open, stringMessage, binaryMessage, error, close, OnConnectionValidator));
                    server.Start();
                    mServers.Add(pair.Key, server);
                }
                catch (Exception exc)
                {
                    Console.Error.WriteLine("WS or WSS listening error. port=[{0}] secure=[{1}]", pair.Value.Port, pair.Value.Secure);
                    Console.Error.WriteLine(exc.Message);
                    Console.Error.WriteLine(exc.StackTrace);
                    return false;
                }
            }
            return true;
        }

        internal void Stop()
        {
            if (mServers == null) { return; }
            foreach (KeyValuePair<string, WebSocketServer> pair in mServers)
            {
                pair.Value.Stop();
            }
            mServers.Clear();
        }

        internal void Send(string id, string data)
        {
            var sessions = FindSessions(id);
            if (sessions != null && data != null) { sessions.SendTo(data, id); }
        }

        internal void Send(string id, byte[] data)
        {
            var sessions = FindSessions(id);
            if (sessions != null && data != null) { sessions.SendTo(data, id); }
        }

        internal void Send(string id, object data)
        {
            if (data is string str) { Send(id, str); }
            else if (data is byte[] bytes) { Send(id, bytes); }
            else if (data != null) { Send(id, JsonConvert.SerializeObject(data)); }
        }

        internal void CloseSession(string id, string reason)
        {
            var sessions = FindSessions(id);
            if (sessions == null) { return; }

            if (string.IsNullOrEmpty(reason)) { sessions.CloseSession(id); }
            else { sessions.CloseSession(id, WebSocketSharp.CloseStatusCode.Normal, reason); }
        }

        /// <summary>
        /// 세션의 Origin (또는 그 호스트) 이 화이트 도메인에 있는지 확인한다.
        /// </summary>
        internal bool CheckAllowedSession(string id)
        {
            IWebSocketSession session;
            var sessions = FindSessions(id);
            if (sessions == null || !sessions.TryGetSession(id, out session)) { return false; }

            string origin = session.Context.Origin;
            Uri uri;
            string host = Uri.TryCreate(origin, UriKind.Absolute, out uri) ? uri.Host : null;
            if (!string.IsNullOrEmpty(origin) && Config.WhiteDomain?.Domain != null)
            {
                foreach (var domain in Config.WhiteDomain.Domain)
                {
                    // 도메인은 Origin 전체 또는 그 호스트와 같아야 한다
                    if (string.Equals(origin, domain, StringComparison.OrdinalIgnoreCase) || string.Equals(host, domain, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Allowed domain [" + domain + "]");
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 이 컴퓨터에서 온 연결만 받는다.
        /// </summary>
        private bool OnConnectionValidator(string host, WebSocketSharp.Net.CookieCollection requestCookies, WebSocketSharp.Net.CookieCollection responseCookies)
        {
            if (Util.IsLocalIPAddress(host)) { return true; }

            Console.Error.WriteLine("Connection refused [{0}]", host);
            return false;
        }

        private WebSocketSessionManager FindSessions(string id)
        {
            if (mServers == null || string.IsNullOrEmpty(id)) { return null; }

            foreach (var server in mServers.Values)
            {
                WebSocketServiceHost host;
                IWebSocketSession session;
                if (server.WebSocketServices.TryGetServiceHost(SERVICE_PATH, out host) && host.Sessions.TryGetSession(id, out session))
                {
                    return host.Sessions;
                }
            }
            return null;
        }
    }
}
