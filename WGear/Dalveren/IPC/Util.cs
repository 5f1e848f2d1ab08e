using System;
using System.IO;
using System.Runtime.Serialization;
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
	/// 수신한 바이트의 역직렬화는 PlusMessage 와 그 필드의 타입만 허용
	/// </summary>
	internal sealed class PlusMessageBinder : SerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			if (typeName == typeof(PlusMessage).FullName)
				return typeof(PlusMessage);
			if (typeName == typeof(MessageType).FullName)
				return typeof(MessageType);
			throw new SerializationException("Unexpected type: " + typeName);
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
