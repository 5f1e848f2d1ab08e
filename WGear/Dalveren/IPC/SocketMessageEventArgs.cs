using Dalveren.Message;

namespace Dalveren.IPC
{
	/// <summary>
	/// 소켓 메세지
	/// </summary>
	public class SocketMessageEventArgs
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
		/// 연결에 사용한 소켓객체
		/// </summary>
		public System.Net.Sockets.Socket Socket;
        /// <summary>
        /// 소켓전문
        /// </summary>
		public PlusMessage PlusMsg;
	}
}
