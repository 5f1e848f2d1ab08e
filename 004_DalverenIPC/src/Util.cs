using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Dalveren.Message;

namespace Dalveren.IPC
{
	/// <summary>
	/// PlusMessage 직렬화
	/// </summary>
	internal static class Util
	{
		internal static byte[] ConvertToBytes(PlusMessage plusMsg)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				new BinaryFormatter().Serialize(memoryStream, plusMsg);
				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// 직렬화 전에 비어있는 메시지 ID와 생성시각을 채운다
		/// </summary>
		internal static void MakeSerializable(ref PlusMessage plusMsg)
		{
			if (string.IsNullOrEmpty(plusMsg.msgId))
				plusMsg.msgId = PlusMessage.GenerateMsgId();
			if (string.IsNullOrEmpty(plusMsg.generatedTicks))
				plusMsg.generatedTicks = DateTime.Now.Ticks.ToString();
		}
	}

	/// <summary>
	/// HttpResult 에러코드
	/// </summary>
	public enum HttpExceptionCode
	{
		None,
		RequestException,
		ResponseException
	}
}
