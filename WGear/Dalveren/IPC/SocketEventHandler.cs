namespace Dalveren.IPC
{
	/// <summary>
	/// 전용이벤트 델리게이트 모음
	/// </summary>
	public class SocketEventHandler
	{
		/// <summary>
		/// OpenEventHandler
		/// </summary>
		/// <param name="e">SocketOpenEventArgs</param>
		public delegate void OpenEventHandler(SocketOpenEventArgs e);

		/// <summary>
		/// MessageReceiveEventHandler
		/// </summary>
		/// <param name="e"></param>
		public delegate void MessageReceiveEventHandler(SocketMessageEventArgs e);

		/// <summary>
		/// CloseEventHandler
		/// </summary>
		/// <param name="e"></param>
		public delegate void CloseEventHandler(SocketCloseEventArgs e);
	}
}
