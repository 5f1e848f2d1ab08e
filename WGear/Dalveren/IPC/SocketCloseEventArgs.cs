using Dalveren.Message;

namespace Dalveren.IPC
{
	/// <summary>
	/// 소켓 OnClose 이벤트
	/// </summary>
	public class SocketCloseEventArgs
	{
        /// <summary>
        /// 연결 핸들
        /// </summary>
        public int Handle;
        /// <summary>
        /// 주소 url
        /// </summary>
        public string Address;
        /// <summary>
        /// 닫힌 이유
        /// </summary>
		public string Reason;
		/// <summary>
		/// 상태 코드
		/// </summary>
		public int Code;
		/// <summary>
		/// 재시도 인덱스 
		/// </summary>
		public int RetryIdx;
		/// <summary>
		/// 재시도 횟수 
		/// </summary>
		public int RetryCount;
		/// <summary>
		/// 소켓전문
		/// </summary>
		public PlusMessage PlusMsg;
	}
}
