using Dalveren.Message;

namespace Dalveren.IPC
{
	/// <summary>
	/// 소켓 연결 
	/// </summary>
	public class SocketOpenEventArgs
	{
        /// <summary>
        /// 연결 핸들
        /// </summary>
		public int Handle;
        /// <summary>
        /// 연결 주소 url
        /// </summary>
        public string Address;
		/// <summary>
		/// 연결한 상대방 프로세스명
		/// </summary>
		public string ProcessName;
		/// <summary>
		/// 연결한 상대방 프로세스 아이디
		/// </summary>
		public int ProcessId;
		/// <summary>
		/// 연결에 사용한 소켓객체
		/// </summary>
		public System.Net.Sockets.Socket Socket;
        /// <summary>
        /// 최초연결시 전송된 전문
        /// </summary>
		public PlusMessage PlusMsg;
	}
}
