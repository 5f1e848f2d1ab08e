/*
 * Connects to a TCP endpoint and exchanges PlusMessage objects, each sent as an 8-byte UTF-8
 * length prefix followed by the bytes from Util.ConvertToBytes. Connect starts a BackgroundWorker
 * loop that reads frames and deserializes them with a BinaryFormatter bound by PlusMessageBinder.
 * The loop either stores each reply in mRequestList under its msgId or raises MessageReceived.
 * TrySendAndReceive registers a null placeholder under a unique msgId before sending, then polls
 * until the receive loop fills it or mStopped is set. The mStopped flag and mSocket are shared
 * between caller threads and the receive thread, and Connect must succeed before anything can be
 * sent.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using Dalveren.Message;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;

namespace Dalveren.IPC
{
	public class TCPClient : IDisposable
	{
		public event SocketEventHandler.OpenEventHandler Open;
		public event SocketEventHandler.MessageReceiveEventHandler MessageReceived;
		public event SocketEventHandler.CloseEventHandler Close;

		#region [Field]

		/// <summary>
		/// 서버 통신을 위한 소켓
		/// </summary>
		private Socket mSocket = null;
		private IPAddress mIPAddress = null;
		private Int32 mPort = -1;
		private bool mStopped = false;
		/// <summary>
		/// Suffix for generated msgIds; it is incremented only when a generated id collides with a
		/// pending request.
		/// </summary>
		private Int32 uid = 1;

		/// <summary>
		/// 메시지 요청 리스트
		/// </summary>
		private ConcurrentDictionary<string, PlusMessage> mRequestList = new ConcurrentDictionary<string, PlusMessage>();
		private BinaryFormatter mBinaryFormatter = new BinaryFormatter { Binder = new PlusMessageBinder() };
		#endregion

		#region [Constructor]
		/// <summary>
		/// A failure to create the socket is only logged, which leaves mSocket null so that Connect
		/// creates it later; IPAddress.Parse throws on an invalid address string.
		/// </summary>
		public TCPClient(string address, int port)
		{
			mStopped = false;
			try
			{
				mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				mSocket.NoDelay = true;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
				Console.Error.WriteLine(ex.StackTrace);
			}
			mIPAddress = IPAddress.Parse(address);
			mPort = port;
		}

		/// <summary>
		/// Same as the other constructor, except that the address is parsed from the
		/// StringDecryptor.D result instead of a parameter.
		/// </summary>
		public TCPClient(int port)
		{
			mStopped = false;
			try
			{
				mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				mSocket.NoDelay = true;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
				Console.Error.WriteLine(ex.StackTrace);
			}
			mIPAddress = IPAddress.Parse(global::IPC.StringDecryptor.D(@"bPWpUJtkSyexK1o5cky3Iw=="));
			mPort = port;
		}
		#endregion

		#region [Public Methods]
		/// <summary>
		/// Recreates the socket if Disconnect cleared it, and does nothing when already connected.
		/// On success it resets mStopped before starting the receive worker so the loop does not
		/// exit at once, then raises Open; exceptions become a Close event instead of propagating.
		/// </summary>
		public void Connect()
		{
			try
			{
				if (mSocket == null)
				{
					mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					mSocket.NoDelay = true;
				}
				if (!mSocket.Connected)
				{
					mSocket.Connect(new IPEndPoint(mIPAddress, mPort));

					if (mSocket.Connected)
					{
						mStopped = false;
						Receive();
						Open?.Invoke(new SocketOpenEventArgs());
					}
					else
					{
						Close?.Invoke(new SocketCloseEventArgs());
					}
				}
			}
			catch (SocketException ex)
			{
				Console.Error.WriteLine(ex.Message);
				Console.Error.WriteLine(ex.StackTrace);
				Close?.Invoke(new SocketCloseEventArgs() { Code = ex.ErrorCode, Reason = ex.Message });
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
				Console.Error.WriteLine(ex.StackTrace);
				Close?.Invoke(new SocketCloseEventArgs() { Reason = ex.Message });
			}
		}

		/// <summary>
		/// Raises Close only if the socket was connected, but always drops the reference so the
		/// next Connect builds a fresh socket.
		/// </summary>
		public void Disconnect()
		{
			if (mSocket == null)
			{
				Console.Error.WriteLine("Connection is invalid.");
				return;
			}
			try
			{
				if (mSocket.Connected)
				{
					mSocket.Disconnect(false);
					Close?.Invoke(new SocketCloseEventArgs());
				}
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
				Console.Error.WriteLine(ex.StackTrace);
			}
			mSocket = null;
		}

		/// <summary>
		/// Blocks the caller with no timeout. Example: if the id ending in _1 is already pending,
		/// uid becomes 2 and the id is rebuilt with fresh ticks until TryAdd succeeds. Returns true
		/// only when a non-null reply is removed; if mStopped ends the wait, the null placeholder
		/// is removed and false is returned.
		/// </summary>
		public bool TrySendAndReceive(PlusMessage sendMsg, out PlusMessage receivedMsg)
		{
			receivedMsg = null;
			if (sendMsg == null)
			{
				Console.Error.WriteLine("Send message is invalid.");
				return false;
			}
			if (string.IsNullOrEmpty(sendMsg.msgId) == true)
				sendMsg.msgId = string.Format(@"{0}_{1}", DateTime.Now.Ticks.ToString(), uid.ToString());
			while (mRequestList.TryAdd(sendMsg.msgId, null) == false)
			{
				uid++;
				sendMsg.msgId = string.Format(@"{0}_{1}", DateTime.Now.Ticks.ToString(), uid.ToString());
			}
			if (string.IsNullOrEmpty(sendMsg.source) == true)
				sendMsg.source = Process.GetCurrentProcess().MainModule.FileName;
			if (Send(sendMsg) == false)
			{
				Console.Error.WriteLine("Failed to send data.");
				return false;
			}
			// Exits when the receive thread stores the reply or stops; while the connection stays
			// up and no reply comes, this thread keeps spinning.
			while (mRequestList[sendMsg.msgId] is null && !mStopped)
			{
				Thread.Sleep(1);
			}
			return mRequestList.TryRemove(sendMsg.msgId, out receivedMsg) && receivedMsg != null;
		}

		public bool Send(PlusMessage plusMsg)
		{
			if (plusMsg is null)
				return false;
			byte[] data = Util.ConvertToBytes(plusMsg);
			return Send(data);
		}

		#endregion

		#region [Private Methods]

		#region [Send / Receive Methods]

		/// <summary>
		/// Builds one buffer of prefix plus body and loops, because Socket.Send may accept fewer
		/// bytes than requested.
		/// </summary>
		private bool Send(byte[] data)
		{
			if (mSocket == null || !mSocket.Connected)
			{
				Console.Error.WriteLine("Connection is invalid.");
				return false;
			}
			try
			{
				Int32 offset = 0;
				byte[] sizeBytes = null;
				byte[] dataBytes = null;

				// The prefix is the body length formatted with the string from StringDecryptor.D;
				// Receive_DoWork reads exactly 8 bytes and passes them to long.Parse, so the
				// formatted length must encode to eight bytes that parse as a number.
				sizeBytes = Encoding.UTF8.GetBytes(data.Length.ToString(global::IPC.StringDecryptor.D(@"Oh/Vh0LNXAcUDpQj0ygKyw==")));
				dataBytes = new byte[sizeBytes.Length + data.Length];

				Buffer.BlockCopy(sizeBytes, 0, dataBytes, 0, sizeBytes.Length);
				Buffer.BlockCopy(data, 0, dataBytes, sizeBytes.Length, data.Length);

				offset = 0;
				while (offset < dataBytes.Length)
				{
					offset += mSocket.Send(dataBytes, offset, dataBytes.Length - offset, SocketFlags.None);
				}
				return true;
			}
			catch (SocketException ex)
			{
				Console.Error.WriteLine(ex.Message);
				Console.Error.WriteLine(ex.StackTrace);
				// Only socket errors raise Close here; other exceptions just return false.
				Close?.Invoke(new SocketCloseEventArgs() { Code = ex.ErrorCode, Reason = ex.Message });
				return false;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
				Console.Error.WriteLine(ex.StackTrace);
				return false;
			}
		}

		private void Receive()
		{
			var worker = new BackgroundWorker();
			worker.DoWork += Receive_DoWork;
			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Each loop iteration reads one frame: first the fixed 8-byte header, then a body of the
		/// length it states.
		/// </summary>
		private void Receive_DoWork(object sender, DoWorkEventArgs e)
		{
			Int32 size = 0;
			byte[] sizeBytes = new byte[8];
			byte[] dataBytes = null;
			Int32 offset = 0;

			while (!mStopped)
			{
				if (mSocket == null)
					break;
				else if (!mSocket.Connected)
				{
					if (Close == null)
						break;
					Close(new SocketCloseEventArgs());
					break;
				}
				try
				{
					Array.Clear(sizeBytes, 0, sizeBytes.Length);
					offset = 0;
					do
					{
						// Repeats until all 8 header bytes arrive; Receive returns 0 when the peer
						// closes the connection.
						size = mSocket.Receive(sizeBytes, offset, sizeBytes.Length - offset, SocketFlags.None);
						offset += size;
					} while (size > 0 && offset < sizeBytes.Length);
					// A zero read means the peer closed, so the loop stops and tears down the
					// socket.
					if (size == 0)
					{
						mStopped = true;
						Disconnect();
						break;
					}
					if (size > 0)
					{
						// Example: the header text 00000042 yields a 42-byte body buffer.
						dataBytes = new byte[long.Parse(Encoding.UTF8.GetString(sizeBytes))];
						offset = 0;
						while (offset < dataBytes.Length)
						{
							size = mSocket.Receive(dataBytes, offset, dataBytes.Length - offset, SocketFlags.None);
							if (size == 0)
							{
								mStopped = true;
								Disconnect();
								break;
							}
							offset += size;
						}
						PlusMessage receivedPlusMsg;
						using (MemoryStream memoryStream = new MemoryStream())
						{
							memoryStream.Write(dataBytes, 0, dataBytes.Length);
							memoryStream.Seek(0, SeekOrigin.Begin);
							receivedPlusMsg = (PlusMessage)mBinaryFormatter.Deserialize(memoryStream);
						}

						// A msgId matching a pending request hands the message to the waiting
						// TrySendAndReceive. All other messages, including unsolicited ones, go to
						// MessageReceived on this worker thread.
						if (!string.IsNullOrEmpty(receivedPlusMsg.msgId) && mRequestList.ContainsKey(receivedPlusMsg.msgId))
						{
							mRequestList[receivedPlusMsg.msgId] = receivedPlusMsg;
						}
						else
						{
							MessageReceived?.Invoke(new SocketMessageEventArgs() { PlusMsg = receivedPlusMsg });
						}
					}
				}
				catch (SocketException ex)
				{
					Console.Error.WriteLine(ex.Message);
					Console.Error.WriteLine(ex.StackTrace);
					mStopped = true;
					Close?.Invoke(new SocketCloseEventArgs() { Code = ex.ErrorCode, Reason = ex.Message });
					break;
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine(ex.Message);
					Console.Error.WriteLine(ex.StackTrace);
					mStopped = true;
					Close?.Invoke(new SocketCloseEventArgs() { Reason = ex.Message });
					break;
				}
			}
			// Reached with mStopped still false only through the null-socket or disconnected
			// checks, where Disconnect just clears the reference.
			if (!mStopped)
				Disconnect();
		}

		#endregion

		#endregion

		#region 중복 호출을 검색하려면
		bool disposedValue = false; // 중복 호출을 검색하려면

		/// <summary>
		/// Closes the socket and clears pending requests only on the first call; the disposing
		/// argument is not consulted.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (mSocket != null)
				{
					mSocket.Close();
					mSocket = null;
				}

				mRequestList.Clear();

				disposedValue = true;
			}
		}

		// IDisposable 구현에 추가됩니다.
		public void Dispose()
		{
			// 이 코드를 수정하지 마세요.
			Dispose(true);
		}
		#endregion
	}
}
