using Dalveren.Message;

namespace Dalveren.IPC
{
	/// <summary>
	/// 전용이벤트 델리게이트 모음
	/// </summary>
	public class PipeEventHandler
	{
		/// <summary>
		/// MessageReceiveEventHandler
		/// </summary>
		/// <param name="plusMsg">PlusMessage</param>
		public delegate void MessageReceiveEventHandler(PlusMessage plusMsg);
	}
}
