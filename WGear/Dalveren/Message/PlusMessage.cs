using System;

namespace Dalveren.Message
{
	/// <summary>
	/// 메시지 종류
	/// </summary>
	public enum MessageType
	{
		RECEIVE,
		REGISTRATION,
		REQUEST_UNREGISTERION
	}

	/// <summary>
	/// 메시지를 주고받는 모듈
	/// </summary>
	public enum ModuleType
	{
		WGear,
		ClientSession
	}

	/// <summary>
	/// 프로세스간 주고받는 메시지 (BinaryFormatter 로 직렬화)
	/// </summary>
	[Serializable]
	public class PlusMessage
	{
		private static long sequence = 0;

		public int handle;
		public MessageType type;
		public string msgId;
		public string generatedTicks;
		public string source;
		public string destination;

		public PlusMessage(string src, string dest, MessageType type)
		{
			this.source = src;
			this.destination = dest;
			this.type = type;
			this.msgId = GenerateMsgId();
			this.generatedTicks = DateTime.Now.Ticks.ToString();
		}

		/// <summary>
		/// 메시지 ID 생성
		/// </summary>
		public static string GenerateMsgId()
		{
			return string.Format("{0}_{1}", DateTime.Now.Ticks, System.Threading.Interlocked.Increment(ref sequence));
		}
	}
}
