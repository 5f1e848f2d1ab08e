using Dalveren.Config;
using Dalveren.Secure;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using WebSocketSharp.Net;
using WebSocketSharp.Server;

namespace Dalveren.WGear
{
    class WGearHttpServer
    {
        /// <summary>
        /// Running servers by configuration entry name. Stop sets this to null, after which Start
        /// returns false.
        /// </summary>
        private Dictionary<string, HttpServer> mServers;

        private const string OCSP = @"/ocsp";
        private const string INFO = @"/info";
        private const string CLIENT_DIR = "\\client";
        private const string JS_DIR = @"/js/";

        internal WGearHttpServer()
        {
            mServers = new Dictionary<string, HttpServer>();
        }

        internal bool Start(EventHandler<HttpRequestEventArgs> onPost)
        {
            // Every listener binds only to the loopback address, whatever the configured entry
            // holds.
            IPAddress localaddr = IPAddress.Parse("127.0.0.1");
            if (this.mServers == null || Config.HttpServerList == null) { return false; }

            foreach (KeyValuePair<string, SocketSetting> pair in Config.HttpServerList)
            {
                HttpServer server = null;
                try
                {
                    if (pair.Value.Enabled == false) continue;
                    if (pair.Value.Secure == true)
                    {
                        Console.WriteLine("Starting HTTPS serverName[{0}] port[{1}] protocols[{2}]...", pair.Key, pair.Value.Port, string.Join(" ", Config.SslProtocols));
                        server = new HttpServer(localaddr, pair.Value.Port, true);
                        byte[] szCrtBuf = new byte[4096];
                        // The certificate file is read through SecureAgent into a fixed 4096-byte
                        // buffer, and the X509Certificate2 is built from that whole buffer.
                        Dalveren.Secure.SecureAgent.ReadEncryptFile(@"\certificate\server.pfx", szCrtBuf, 4096);
                        server.SslConfiguration.EnabledSslProtocols = Config.RealSslProtocols;
                        server.SslConfiguration.ServerCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(szCrtBuf);
                    }
                    else
                    {
                        Console.WriteLine("Starting HTTP serverName[{0}] port[{1}]...", pair.Key, pair.Value.Port);
                        server = new HttpServer(localaddr, pair.Value.Port);
                    }
                    // GET requests go to this class's router and POST requests to the caller's
                    // handler.
                    server.OnGet += this.OnGet;
                    server.OnPost += onPost;

                    server.Start();
                    // A server is recorded only after its Start succeeds, so Stop later reaches
                    // every server started before a failure.
                    this.mServers.Add(pair.Key, server);
                }
                catch (Exception exc)
                {
                    // The first failing entry ends the loop with false. Entries after it are not
                    // started, while those already started keep running until Stop.
                    Console.Error.WriteLine("HTTP or HTTPS listening error. port=[{0}] secure=[{1}]", pair.Value.Port, pair.Value.Secure);
                    Console.Error.WriteLine(exc.Message);
                    Console.Error.WriteLine(exc.StackTrace);

                    try
                    {
                        // The process that holds the port is looked up only for the log message,
                        // and errors from that lookup are swallowed.
                        Process p = Util.GetProcessByPort(pair.Value.Port);
                        if (p != null)
                        {
                            Console.Error.WriteLine("The port[{2}] is already used by ProcessName[{0}] PID[{1}]", p.ProcessName, p.Id, pair.Value.Port);
                        }
                    }
                    catch { }
                    return false;
                }
            }
            return true;
        }

        internal void Stop()
        {
            // A second call returns at once, because the first one set mServers to null.
            if (this.mServers == null) { return; }
            foreach (KeyValuePair<string, HttpServer> pair in this.mServers)
            {
                pair.Value.Stop();
            }
            this.mServers.Clear();
            this.mServers = null;
        }

        #region Private Methods
        private void OnGet(object sender, HttpRequestEventArgs e)
        {
            string rawUrl = e.Request.RawUrl;
            
            // QueryString 분리
            int qPos = e.Request.RawUrl.IndexOf('?');
            if (qPos >= 0)
            {
                rawUrl = e.Request.RawUrl.Substring(0, qPos);
            }
            // The path is lowercased before matching, so /INFO reaches Get_Info and JS files are
            // looked up by their lowercased path.
            rawUrl = rawUrl.ToLower();

            // IndexOf returning 0 means the path starts with /js/.
            if(rawUrl.IndexOf(JS_DIR) == 0 )
            {
                Get_JS(sender, e, rawUrl);
                return;
            }

            switch (rawUrl.ToLower())
            {
                case OCSP:
                    Get_OCSP(sender, e);
                    break;
                case INFO:
                    Get_Info(sender, e);
                    break;
                default:
                    // Unknown paths are logged with their original casing and query string.
                    Console.WriteLine("ReceivedURI : {0}", e.Request.RawUrl);
                    Get_Default(sender, e);
                    break;
            }
        }

        private void Get_JS(object sender, HttpRequestEventArgs e, string rawUrl)
        {
            try
            {
                // For example, /js/app.js maps to WorkingDirectory + /ssc/client/js/app.js.
                string baseDir = ArgsInfo.WorkingDirectory + "/ssc/client";
                string path = baseDir + rawUrl;
                // The file is served only when its resolved path stays inside the base folder and
                // the file exists.
                if (IsInsideDirectory(path, baseDir) && File.Exists(path))
                {
                    byte[] data = File.ReadAllBytes(path);
                    byte[] rtn = new byte[data.Length];
                    // The output buffer is as long as the file, and that whole buffer is sent as
                    // the body.
                    Dalveren.Secure.SecureAgent.DecryptData(data, data.Length, rtn, rtn.Length);
                    e.Response.ContentLength64 = rtn.Length;
                    Stream output = e.Response.OutputStream;
                    output.Write(rtn, 0, rtn.Length);
                    output.Close();
                }
                else
                {
                    // Paths that are missing or outside the base folder get 404 with a text body
                    // encoded in the system default code page, not UTF-8.
                    e.Response.StatusCode = 404;
                    byte[] buffer = System.Text.Encoding.Default.GetBytes(rawUrl + "으로 연결 하려면 현재 설치된 인스웨이브 OPUS 메신저보다 더 최신 버전으로 업데이트가 필요합니다.");
                    e.Response.ContentLength64 = buffer.Length;
                    Stream output = e.Response.OutputStream;
                    output.Write(buffer, 0, buffer.Length);
                    output.Close();
                }
            }
            catch (Exception exc)
            {
                // On any error the exception message is sent as the body in UTF-8, and the status
                // code is left unchanged.
                Console.Error.WriteLine(exc.Message);
                Console.Error.WriteLine(exc.StackTrace);

                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(exc.Message);
                e.Response.ContentLength64 = buffer.Length;
                Stream output = e.Response.OutputStream;
                output.Write(buffer, 0, buffer.Length);
                output.Close();

            }
        }

        /// <summary>
        /// Both paths are resolved to full form, so segments such as .. are applied before
        /// comparing. A separator is appended to the base so that a sibling such as .../client2/x
        /// does not count as inside .../client. The comparison ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string path, string baseDir)
        {
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private void Get_OCSP(object sender, HttpRequestEventArgs e)
        {
            // The reply is fixed JSON text followed directly by the raw request URL, query string
            // included, after the closing brace.
            string msg = @"{""scope"":""PRIVATE"",""module"":""API"",""method"":""OCSP"",""moduleID"":""RESPONSE"",""param"":"""",""cert"":""a06281ad9d51d29288887f295262e234"",""data"":""aaaaaa"",""pri"":""aadbb"",""instance"":""aaaaaa"",""sn"":""123456789""}" + e.Request.RawUrl;

            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(msg);
            e.Response.ContentLength64 = buffer.Length;
            Stream output = e.Response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        private void Get_Info(object sender, HttpRequestEventArgs e)
        {
            Console.WriteLine("Call /info service...");
            JObject result = new JObject();
            // Name and version come from Config, and OpMode is sent as its ToString text. The body
            // is written in compact form.
            result["name"] = Config.Project;
            result["mode"] = Config.OpMode.ToString();
            result["version"] = Config.Version;

            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(result.ToString(Newtonsoft.Json.Formatting.None));
            e.Response.ContentLength64 = buffer.Length;
            e.Response.ContentType = "application/json";
            Stream output = e.Response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
            Console.WriteLine("Call /info result returned... {0}", result.ToString(Newtonsoft.Json.Formatting.None));
        }

        private void Get_Default(object sender, HttpRequestEventArgs e)
        {
            // Same layout as Get_OCSP with method TEST, and the raw URL is again appended after
            // the closing brace.
            string msg = "{\"scope\":\"PRIVATE\",\"module\":\"API\",\"method\":\"TEST\",\"moduleID\":\"RESPONSE\",\"param\":\"\",\"cert\":\"a06281ad9d51d29288887f295262e23\",\"data\":\"aaaaaa\",\"pri\":\"aaaaaa\",\"instance\":\"aaaaaa\",\"sn\":\"123456789\"}" + e.Request.RawUrl;

            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(msg);
            e.Response.ContentLength64 = buffer.Length;
            Stream output = e.Response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Writes a fixed UTF-8 text body, and closing the output stream ends the response.
        /// </summary>
        private void BinaryData(object sender, HttpRequestEventArgs e)
        {
            string msg = "HTTPS Server's sending message...";
            try
            {
            }
            finally
            {
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(msg);
                e.Response.ContentLength64 = buffer.Length;
                Stream output = e.Response.OutputStream;
                output.Write(buffer, 0, buffer.Length);
                output.Close();
            }
        }
        #endregion
    }
}
