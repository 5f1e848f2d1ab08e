using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Dalveren.IPC
{
	/// <summary>
	/// 초당 전송 바이트 수를 제한하는 스트림
	/// </summary>
	public class ThrottledStream : Stream
	{
		private readonly Stream mBaseStream;
		private readonly long mMaxBytesPerSecond;
		private readonly Stopwatch mWatch = Stopwatch.StartNew();
		private long mByteCount;

		public ThrottledStream(Stream baseStream, long maxBytesPerSecond)
		{
			mBaseStream = baseStream ?? throw new ArgumentNullException(nameof(baseStream));
			mMaxBytesPerSecond = maxBytesPerSecond;
		}

		public override bool CanRead => mBaseStream.CanRead;
		public override bool CanSeek => mBaseStream.CanSeek;
		public override bool CanWrite => mBaseStream.CanWrite;
		public override long Length => mBaseStream.Length;
		public override long Position { get => mBaseStream.Position; set => mBaseStream.Position = value; }

		public override void Flush() => mBaseStream.Flush();
		public override long Seek(long offset, SeekOrigin origin) => mBaseStream.Seek(offset, origin);
		public override void SetLength(long value) => mBaseStream.SetLength(value);

		public override int Read(byte[] buffer, int offset, int count)
		{
			int chunk = (int)Math.Min(count, Math.Max(1, mMaxBytesPerSecond));
			Throttle(chunk);
			int read = mBaseStream.Read(buffer, offset, chunk);
			mByteCount += read;
			return read;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			while (count > 0)
			{
				int chunk = (int)Math.Min(count, Math.Max(1, mMaxBytesPerSecond));
				Throttle(chunk);
				mBaseStream.Write(buffer, offset, chunk);
				mByteCount += chunk;
				offset += chunk;
				count -= chunk;
			}
		}

		/// <summary>
		/// 지금까지 보낸 양이 허용량을 넘으면 그만큼 기다린다
		/// </summary>
		private void Throttle(int count)
		{
			if (mMaxBytesPerSecond <= 0 || count <= 0)
				return;
			long expectedMs = (mByteCount + count) * 1000L / mMaxBytesPerSecond;
			long waitMs = expectedMs - mWatch.ElapsedMilliseconds - 1000L;
			if (waitMs > 0)
				Thread.Sleep((int)waitMs);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				mBaseStream.Dispose();
			base.Dispose(disposing);
		}
	}
}
