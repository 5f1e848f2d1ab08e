/*
 * Sends HTTP POST requests, either as raw string bodies or as multipart form data with files, and
 * returns most outcomes as an HttpResult instead of throwing. Each method runs in two guarded
 * phases: building and writing the request, where failures return RequestException, and then
 * reading the response, where failures return ResponseException. On success the status code is
 * returned, plus the body text for 200 OK only. FormFile describes one file part for the multipart
 * method, read either from its own stream or from a path. Constructing an HttpSender changes
 * process-wide ServicePointManager settings, which then apply to every later HttpWebRequest in the
 * process.
 */
namespace Dalveren.IPC
{
    using Dalveren.Message;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    /// <summary>
    /// Http 파일
    /// </summary>
    public class FormFile
    {
        /// <summary>
        /// 파라미터명
        /// </summary>
        public string Name;
        /// <summary>
        /// 컨텐츠 타입
        /// 예) text/plain, image/jpeg
        /// </summary>
        public string ContentType;
        /// <summary>
        /// 파일경로
        /// </summary>
        public string FilePath;
        /// <summary>
        /// 스트림
        /// </summary>
        public Stream Stream;

        /// <summary>
        /// PostFile
        /// </summary>
        public FormFile()
        {
            // MultiPartPostRequest reads Stream first and falls back to FilePath, so a FormFile
            // left with these defaults makes File.OpenRead fail on the empty path, and that comes
            // back as a RequestException result.
            this.Name = string.Empty;
            this.ContentType = "";
            this.FilePath = string.Empty;
            this.Stream = null;
        }
    }

    /// <summary>
    /// HttpSender
    /// </summary>
    public class HttpSender
    {
        /// <summary>
        /// 전송 타입
        /// </summary>
        private const string POST = "POST";
        /// <summary>
        /// Used by the string-body overloads; the headers overload sets no content type unless a
        /// "ContentType" header entry supplies one.
        /// </summary>
        private const string DefaultContentType = "application/json";

        /// <summary>
        /// Request bodies are encoded with this, so ContentLength counts UTF-8 bytes rather than
        /// characters; for example, the single character "한" becomes 3 bytes.
        /// </summary>
        private readonly System.Text.Encoding DefaultEncoding = System.Text.Encoding.UTF8;
        /// <summary>
        /// Milliseconds. Timeouts of zero or below are ignored by the methods, and HttpWebRequest
        /// keeps its own default.
        /// </summary>
        private const int DefaultTimeout = 30000;

        /// <summary>
        /// Http 보안 프로토콜 및 인증서 검증 설정
        /// </summary>
        public HttpSender()
        {
            // This assignment replaces any other enabled protocol flags for the whole process, and
            // every new HttpSender assigns it again.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The callback is global, so it also decides certificate acceptance for HTTPS requests
            // made elsewhere in the process; the most recent assignment wins.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = OnCertificateValidationCallback;
        }

        /// <summary>
        /// 서버 인증서 검증 담당
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certification"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        bool OnCertificateValidationCallback(object sender, X509Certificate certification, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            //Conditions of certificate
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Post 방식으로 json 전송 (요청 Header 설정)
        /// </summary>
		/// <param name="url"></param>
		/// <param name="headers"></param>
		/// <param name="data"></param>
        /// <returns>응답</returns>
        public HttpResult PostRequest(string url, Dictionary<string, object> headers, string data)
        {
            // Only null or empty is rejected here; a malformed url makes CreateHttp below throw to
            // the caller, because that call sits outside the try block.
            if (string.IsNullOrEmpty(url))
            {
                Console.WriteLine("URL is empty!");
				return new HttpResult { ErrorCode = HttpExceptionCode.RequestException, Message = "url is empty" };
            }

            Console.WriteLine("HTTP processing to remote server URL : [{0}]", url);

            HttpWebRequest httpRequest = WebRequest.CreateHttp(url);
			try
			{
				// ServicePoint is shared by requests to the same host, so this setting also
				// carries over to them.
				httpRequest.ServicePoint.Expect100Continue = false;//100-Continue응답 대기하지 않고 바로 전송 
				httpRequest.SendChunked = true;//대용량 데이터 전송 
				// Sends the credentials of the current process's security context when the server
				// asks for authentication.
				httpRequest.Credentials = CredentialCache.DefaultCredentials;//기본 인증 유저 정보 사용
				httpRequest.Method = POST;

				// Each header key must be the name of a public HttpWebRequest property, set
				// through reflection. For example, {"Timeout": 5000} sets Timeout, while an
				// unknown key makes GetProperty return null, and a value of the wrong type makes
				// SetValue throw. Both cases, like a null headers dictionary, end in the catch as
				// RequestException.
				foreach (KeyValuePair<string, object> header in headers)
				{
					// Null values are skipped, so the property keeps its default instead of being
					// cleared.
					if (header.Value != null)
					{
						httpRequest.GetType()
								.GetProperty(header.Key)
								.SetValue(httpRequest, header.Value);
					}

				}

				//전문 전송
				if (!string.IsNullOrEmpty(data))
				{
					// A null or empty data string skips this block, and the POST is sent with no
					// body.
					byte[] buffer = DefaultEncoding.GetBytes(data);

					httpRequest.ContentLength = buffer.Length;   
					using (Stream requestStream = httpRequest.GetRequestStream())
					{
						requestStream.Write(buffer, 0, buffer.Length);
					}
				}
			}
			catch (Exception re)
            {
                Console.Error.WriteLine("[Http] URL=[{0}], RequestException:{1}", url, re.Message);
                Console.Error.WriteLine(re.StackTrace);
			
				return new HttpResult { ErrorCode = HttpExceptionCode.RequestException, Message =  re.Message };
            }

            try
            {
                // GetResponse throws WebException for 4xx and 5xx statuses, so those reach the
                // catch below as ResponseException, and only other non-200 statuses get the else
                // branch.
                HttpWebResponse httpResponse = httpRequest.GetResponse() as HttpWebResponse;
                string responseMsg = null;
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream responseStream = httpResponse.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            responseMsg = reader.ReadToEnd();
                        }
                    }
                }
                else
                    httpResponse.Close();
                // StatusCode is set on this path but ErrorCode and Message are not, and Response
                // stays null unless the status was exactly 200.
                return new HttpResult { StatusCode = httpResponse.StatusCode, Response = responseMsg };
            }
            catch (Exception re)
            {
                Console.Error.WriteLine("[Http] URL=[{0}], ResponseException:{1}", url, re.Message);
                Console.Error.WriteLine(re.StackTrace);
                if (re.InnerException != null)
                    Console.Error.WriteLine("- InnerException : " + re.InnerException.Message);
				// On failure StatusCode is left unset, so callers read ErrorCode and Message
				// instead; the inner exception is only logged, not returned.
				return new HttpResult { ErrorCode = HttpExceptionCode.ResponseException, Message = re.Message };
            }
        }
		/// <summary>
		/// Post 방식으로 json 전송
		/// </summary>
		/// <param name="url"></param>
		/// <param name="data"></param>
		/// <param name="maximumBytesPerSecond"></param>
		/// <returns></returns>
		public HttpResult PostRequest(string url, string data, long maximumBytesPerSecond)
		{

			// Fills in the JSON content type and the 30-second default timeout, keeping the
			// caller's rate limit.
			return this.PostRequest(url, data, DefaultContentType, DefaultTimeout, maximumBytesPerSecond);
		}
		/// <summary>
		/// Post 방식으로 전송
		/// </summary>
		/// <param name="url"></param>
		/// <param name="data"></param>
		/// <param name="contentType"></param>
		/// <param name="timeout"></param>
		/// <param name="maximumBytesPerSecond"></param>
		/// <returns></returns>
		public HttpResult PostRequest(string url, string data, string contentType = DefaultContentType, int timeout = DefaultTimeout, long maximumBytesPerSecond =0)
        {
            if (string.IsNullOrEmpty(url))
            {
				
				Console.WriteLine("URL is empty!");
				return new HttpResult { ErrorCode = HttpExceptionCode.RequestException, Message = "url is empty" };

			}

			Console.WriteLine("HTTP processing to remote server URL : [{0}]", url);

            HttpWebRequest httpRequest = WebRequest.CreateHttp(url);
			try
			{
				httpRequest.ServicePoint.Expect100Continue = false;//100-Continue응답 대기하지 않고 바로 전송 
				httpRequest.SendChunked = true;//대용량 데이터 전송 

				httpRequest.Credentials = CredentialCache.DefaultCredentials;//기본 인증 유저 정보 사용

				// A timeout of zero or below leaves the HttpWebRequest default in place.
				if (timeout > 0) httpRequest.Timeout = timeout;
				httpRequest.Method = POST;
				httpRequest.ContentType = contentType;

				//전문 전송
				if (!string.IsNullOrEmpty(data))
				{
					byte[] buffer = DefaultEncoding.GetBytes(data);

					httpRequest.ContentLength = buffer.Length;
					// Exactly 0 writes directly to the network stream; any other value, negative
					// included, goes through ThrottledStream with that value.
					if (maximumBytesPerSecond == 0)
					{
						using (Stream requestStream = httpRequest.GetRequestStream())
						{
							requestStream.Write(buffer, 0, buffer.Length);
						}
					}
					else
					{
						// Disposing the wrapper ends the write. The same limit is applied again
						// when the response is read below.
						using (var requestStream = new ThrottledStream(httpRequest.GetRequestStream(), maximumBytesPerSecond))
						{
							requestStream.Write(buffer, 0, buffer.Length);
						}
					}
				}
			}
			catch (Exception re)
			{
				Console.Error.WriteLine("[Http] URL=[{0}], RequestException:{1}", url, re.Message);
				Console.Error.WriteLine(re.StackTrace);

				return new HttpResult { ErrorCode = HttpExceptionCode.RequestException, Message = re.Message };
			}

			try
            {
                HttpWebResponse httpResponse = httpRequest.GetResponse() as HttpWebResponse;
                string responseMsg = null;
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    if (maximumBytesPerSecond == 0)
                    {
                        using (Stream responseStream = httpResponse.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(responseStream))
                            {
                                responseMsg = reader.ReadToEnd();
                            }
                        }
                    }else
                    {
                        // The throttled path is used only for 200 responses; other statuses just
                        // close the response.
                        using (var responseStream = new ThrottledStream(httpResponse.GetResponseStream(), maximumBytesPerSecond))
                        {
                            using (StreamReader reader = new StreamReader(responseStream))
                            {
                                responseMsg = reader.ReadToEnd();
                            }
                        }
                    }
                }
                else
                    httpResponse.Close();
                return new HttpResult { StatusCode = httpResponse.StatusCode, Response = responseMsg };
            }
            catch (Exception re)
            {
                Console.Error.WriteLine("[Http] URL=[{0}], ResponseException:{1}", url, re.Message);
                Console.Error.WriteLine(re.StackTrace);
                if (re.InnerException != null)
                    Console.Error.WriteLine("- InnerException : " + re.InnerException.Message);
				return new HttpResult { ErrorCode = HttpExceptionCode.ResponseException, Message = re.Message };

            }
        }

        /// <summary>
        /// 멀티파트 폼 요청
        /// </summary>
        /// <param name="url"></param>
        /// <param name="parameters"></param>
        /// <param name="timeout"></param>
        /// <returns>응답</returns>
        public HttpResult MultiPartPostRequest(string url, Dictionary<string, object> parameters, int timeout)
        {
            // The url is not validated, and Create runs outside the try block, so a null or
            // malformed url throws to the caller instead of returning a result.
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                Encoding encoding = DefaultEncoding;
                // The boundary is built from the current tick count in hex, for example
                // "---------------------" followed by "8dc1a2b3c4d5e6f". Every part starts with
                // "--" plus the boundary plus CRLF, and the body ends with "--" plus the boundary
                // plus "--".
                string boundary = "---------------------" + DateTime.Now.Ticks.ToString("x");
                byte[] boundaryBytes = encoding.GetBytes("--" + boundary + "\r\n");

                webRequest.ContentType = "multipart/form-data; boundary=" + boundary;
                webRequest.Method = POST;
                if (timeout > 0) webRequest.Timeout = timeout;
                webRequest.KeepAlive = true;
                webRequest.Credentials = CredentialCache.DefaultCredentials;

                // With null or empty parameters no body is written at all, not even the closing
                // boundary, and the request is still sent.
                if (parameters != null && parameters.Count > 0)
                {
                    using (Stream requestStream = webRequest.GetRequestStream())
                    {
                        foreach (KeyValuePair<string, object> kvp in parameters)
                        {
                            //바운더리 전송    
                            requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);

                            // A FormFile value becomes a file part; any other value becomes a text
                            // part using its ToString.
                            if (kvp.Value is FormFile)
                            {
                                FormFile file = kvp.Value as FormFile;

                                //파일 헤더 부분 전송
                                string fileHeaderTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\";\r\nContent-Type: {2}\r\n\r\n";
                                // The filename sent is file.Name, not FilePath, so a path-based
                                // file needs Name set for the server to see a file name.
                                string formatedFileHeader = string.Format(fileHeaderTemplate, kvp.Key, file.Name, file.ContentType);


                                byte[] fileHeaderBytes = encoding.GetBytes(formatedFileHeader);
                                requestStream.Write(fileHeaderBytes, 0, fileHeaderBytes.Length);

                                // The file is copied in 32 KB chunks until Read returns 0, so it
                                // is never held in memory all at once.
                                byte[] buffer = new byte[32768];
                                int bytesRead;

                                //파일 내용 전송
                                if (file.Stream != null)
                                {
                                    // Reading starts at the stream's current position. The caller
                                    // keeps ownership: this method neither rewinds nor disposes
                                    // the stream.
                                    while ((bytesRead = file.Stream.Read(buffer, 0, buffer.Length)) != 0)
                                    {
                                        requestStream.Write(buffer, 0, bytesRead);
                                    }
                                }
                                else
                                {
                                    // Path-based files are opened and closed within this part
                                    // only.
                                    using (FileStream tmpInFileStream = System.IO.File.OpenRead(file.FilePath))
                                    {
                                        while ((bytesRead = tmpInFileStream.Read(buffer, 0, buffer.Length)) != 0)
                                        {
                                            requestStream.Write(buffer, 0, bytesRead);
                                        }
                                        tmpInFileStream.Close();
                                    }
                                }
                                // The CRLF after the file bytes ends the part before the next
                                // boundary; in UTF-8 it is exactly 2 bytes, which matches the
                                // count passed.
                                requestStream.Write(encoding.GetBytes("\r\n"), 0, 2);

                            }
                            else
                            {
                                //문자열 헤더 전송 및 문자열 전송
                                string textHeaderTemplate = "Content-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}\r\n";
                                // A null value is formatted as an empty string, so the field is
                                // still sent, with empty content.
                                string formatedTextHeader = string.Format(textHeaderTemplate, kvp.Key, kvp.Value == null ? null : kvp.Value.ToString());
                                byte[] textHeaderBytes = encoding.GetBytes(formatedTextHeader);
                                requestStream.Write(textHeaderBytes, 0, textHeaderBytes.Length);
                            }
                        }

                        //Epilogue 전송 (Footer 전송)
                        byte[] footerBytes = encoding.GetBytes("--" + boundary + "--\r\n");
                        // The closing boundary, with its trailing "--", marks the end of the whole
                        // multipart body.
                        requestStream.Write(footerBytes, 0, footerBytes.Length);
                        requestStream.Close();
                    }
                }
            }
            catch (Exception re)
            {
                Console.Error.WriteLine(re.Message);
                Console.Error.WriteLine(re.StackTrace);
				return new HttpResult { ErrorCode = HttpExceptionCode.RequestException, Message = re.Message };
			}

			try
            {

                // From here on the same response rules apply as in PostRequest, but the error
                // messages are logged without the url.
                HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse;
                string responseMsg = null;
                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            responseMsg = reader.ReadToEnd();
                        }
                    }
                }
                else
                    webResponse.Close();
                return new HttpResult { StatusCode = webResponse.StatusCode, Response = responseMsg };
            }
            catch (Exception re)
            {
                Console.Error.WriteLine(re.Message);
                Console.Error.WriteLine(re.StackTrace);
                return new HttpResult { ErrorCode = HttpExceptionCode.ResponseException, Message = re.Message };

            }
        }
    }
}
