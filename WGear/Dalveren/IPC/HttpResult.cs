namespace Dalveren.IPC
{
    /// <summary>
	/// HttpException 코드값
	/// </summary>
    public class HttpResult
    {
        /// <summary>
        /// httpcode
        /// </summary>
        public System.Net.HttpStatusCode StatusCode;
		/// <summary>
		/// 결과
		/// </summary>
		public string Response;
		/// <summary>
		/// 에러코드
		/// </summary>
		public HttpExceptionCode ErrorCode;
		/// <summary>
		/// 메세지
		/// </summary>
		public string Message;
    }
}
