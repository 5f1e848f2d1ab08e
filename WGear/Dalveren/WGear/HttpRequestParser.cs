/*
 * Turns incoming HTTP requests into the scope, method and argument values the server dispatches
 * on. TryParseValidConnection lets local clients through. Other clients get a 403 response with an
 * added cookie and headers. TryParsePost takes scope and method from a path of exactly two
 * segments, then picks a body reader by content type. JSON bodies become a single string argument
 * through TextPlain, and multipart bodies go through MultipartFormData, which shapes the arguments
 * per method name.
 */
using HttpMultipartParser;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WebSocketSharp.Server;

namespace Dalveren.WGear
{
    /// <summary>
    /// POST method로 전달된 HTTP request 값을 파싱한다.
    /// </summary>
    class HttpRequestParser
    {
        /// <summary>
        /// UTF-8 is used both for the raw body reader and for the multipart parser.
        /// </summary>
        private static Encoding DefaultEncoding = Encoding.UTF8;

        /// <summary>
        /// 접속한 클라이언트가 유효한지 체크
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        internal static bool TryParseValidConnection(ref HttpRequestEventArgs e)
        {
            // Addresses that Util.IsLocalIPAddress accepts return true without touching the
            // response.
            if (Util.IsLocalIPAddress(e.Request.RemoteEndPoint.Address.ToString())) { return true; }

            Console.Error.WriteLine("UnderAuthentication : {0}", e.Request.RemoteEndPoint.Address.ToString());

            var cookie = new WebSocketSharp.Net.Cookie("SESSIONID", "CB2AFAA0843329F592685C6EA1600123");
            cookie.Path = "/";
            e.Response.AppendCookie(cookie);
            e.Response.AddHeader("STS", "max-age=31536000; includeSubDomains");
            e.Response.AddHeader("X-XSS-Protection", "1; mode=block");
            e.Response.AddHeader("X-Runtime", "5.352687711997889");
            e.Response.StatusCode = 403;

            return false;
        }

        /// <summary>
        /// Post 방식으로 넘어온 HTTP Request 파싱
        /// </summary>
        /// <param name="e"></param>
        /// <param name="parsedData"></param>
        /// <returns></returns>
        internal static bool TryParsePost(HttpRequestEventArgs e, out Dictionary<string, object> parsedData)
        {
            parsedData = null;

            try
            {
                // The query string is dropped and the path split on '/', so "/myScope/send?x=1"
                // gives {"", "myScope", "send"}. Exactly three pieces are required, so "/a/b/c"
                // and a trailing slash as in "/a/b/" are both rejected.
                List<string> receivedUrls = new List<string>((e.Request.RawUrl.IndexOf('?') >= 0 ? e.Request.RawUrl.Substring(0, e.Request.RawUrl.IndexOf('?')) : e.Request.RawUrl).Split('/'));
                if (receivedUrls.Count != 3) { return false; }

                var scope = receivedUrls[1];
                var method = receivedUrls[2];
                object[] args = null;

                // parsedData is filled before the content type is checked. On an unsupported type
                // it still holds scope and method while false is returned, so callers must go by
                // the return value.
                parsedData = new Dictionary<string, object>();
                parsedData.Add("scope", scope);
                parsedData.Add("method", method);

                // Only the media type before any ';' is compared, so "application/json;
                // charset=utf-8" matches. A null ContentType skips this test but throws at the
                // Contains call below, and the catch turns that into false.
                if (e.Request.ContentType?.Split(';')[0].Trim() == "application/json")
                {
                    args = TextPlain(method, e);
                }
                else if (e.Request.ContentType.Contains("multipart/form-data;"))
                {
                    args = MultipartFormData(method, e);
                }
                else
                {
                    return false;
                }

                // args is null here when MultipartFormData does not handle the method, and true is
                // still returned.
                parsedData.Add("args", args);

                return true;
            }
            catch (Exception exc)
            {
                Console.Error.WriteLine(exc.Message);
                Console.Error.WriteLine(exc.StackTrace);
                parsedData = null;
                return false;
            }
        }

        /// <summary>
        /// TEXT PLAIN으로 넘어온 HTTP Request를 파싱하여 scope, method, args를 반환한다.
        /// </summary>
        /// <param name="method"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private static object[] TextPlain(string method, HttpRequestEventArgs e)
        {
            // Every branch reads the whole body as one UTF-8 string into a one-element array; only
            // "test" and "foo" also remove every '+' character. Disposing the reader also closes
            // the request input stream, so the body can be read only once.
            object[] args = null;
            if (method == "test" || method == "foo")
            {
                string strArgs;
                using (var reader = new StreamReader(e.Request.InputStream, DefaultEncoding))
                {
                    strArgs = reader.ReadToEnd().Replace("+", "");
                    args = new object[] { strArgs };
                }
            }
            else if (method == "getLibVersion" || method == "close")
            {
                string strArgs;
                using (var reader = new StreamReader(e.Request.InputStream, DefaultEncoding))
                {
                    strArgs = reader.ReadToEnd();
                    args = new object[] { strArgs };
                }
            }
            else
            {
                string strArgs;
                using (var reader = new StreamReader(e.Request.InputStream, DefaultEncoding))
                {
                    strArgs = reader.ReadToEnd();
                    args = new object[] { strArgs };
                }
            }
            return args;
        }

        /// <summary>
        /// Mutlipart Form Data 형식의 HTTP Request를 파싱하여 scope, method, args를 반환한다
        /// </summary>
        /// <param name="method"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private static object[] MultipartFormData(string method, HttpRequestEventArgs e)
        {
            MultipartFormDataParser parser = new MultipartFormDataParser(e.Request.InputStream, DefaultEncoding);
            JObject objOptions = new JObject();
            // For setUID and getUID the only returned argument is the value of the uniqueKey
            // field.
            if (method == "setUID" || method == "getUID")
            {
                foreach (ParameterPart parameter in parser.Parameters)
                {
                    if (parameter.Name.Equals("uniqueKey")) { continue; }    // 'uniqueKey' 필드는 수집하지 않음.
                    objOptions.Add(parameter.Name, parameter.Data);
                }
                return new object[] { parser.GetParameterValue("uniqueKey") };
            }
            else if (method == "send" || method == "broadcast")
            {
                // Parameters named data are skipped. A repeated name keeps only its first value,
                // because JObject.Add would throw on a duplicate.
                foreach (ParameterPart parameter in parser.Parameters)
                {
                    if (parameter.Name.Equals("data")) { continue; }    // 'data' 필드는 수집하지 않음.
                    if (objOptions[parameter.Name] != null) { continue; }
                    objOptions.Add(parameter.Name, parameter.Data);
                }

                byte[] fileBuf = null;
                // Only the first uploaded file is read, and it is read fully into memory. With no
                // file, the third argument is null.
                if (parser.Files.Count > 0)
                {
                    using (var binaryReader = new BinaryReader(parser.Files[0].Data))
                    {
                        fileBuf = binaryReader.ReadBytes((int)binaryReader.BaseStream.Length);
                    }
                }

                // send and broadcast return {options JSON text, data field value, file bytes or
                // null}.
                return new object[] { objOptions.ToString(), parser.GetParameterValue("data"), fileBuf };
            }
            else
            {
                // Any other method yields null arguments.
                return null;
            }
        }
    }
}
