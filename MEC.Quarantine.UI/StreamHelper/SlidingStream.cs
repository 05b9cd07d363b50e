using System;
using System.IO;

namespace StreamHelper
{
	/// <summary>
	/// A read-only stream whose first bytes are given and whose rest and size are asked for
	/// through events (NeedData, NeedSize).
	/// </summary>
	public class SlidingStream : Stream, IDisposable
	{
		public delegate int NeedDataHandler(object source, byte[] buffer, long position, int bufferOffset, int count);
		public delegate long NeedSizeHandler(object source);

		public event NeedDataHandler NeedData;
		public event NeedSizeHandler NeedSize;

		private readonly byte[] initialBuffer;
		private long position;

		public SlidingStream(byte[] initialBuffer)
		{
			// A null first buffer becomes empty, so every read goes to NeedData.
			this.initialBuffer = initialBuffer ?? new byte[0];
		}

		public override bool CanRead => true;
		public override bool CanSeek => true;
		public override bool CanWrite => false;

		/// <summary>The full size (NeedSize), else the size of the first bytes.</summary>
		public override long Length => NeedSize != null ? NeedSize(this) : initialBuffer.Length;

		public override long Position
		{
			get => position;
			set => position = value;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// This clamps count to the bytes left before Length, and never below zero. With Length
			// 100, position 90 and count 50, it reads 10. Length calls NeedSize every time.
			count = (int)Math.Max(0, Math.Min(count, Length - position));
			int read;
			if (position < initialBuffer.Length)
			{
				// A read that starts inside the first bytes stops at their end. With 10 first
				// bytes, position 8 and count 5, it returns 2, and the next read goes to NeedData.
				read = (int)Math.Min(count, initialBuffer.Length - position);
				Array.Copy(initialBuffer, position, buffer, offset, read);
			}
			else
			{
				// With no handler or nothing left, this returns 0, which readers take as end of
				// stream.
				read = count > 0 && NeedData != null ? NeedData(this, buffer, position, offset, count) : 0;
			}
			position += read;
			return read;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			// End is measured from Length, so seeking from the end calls NeedSize when a handler
			// is set.
			position = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? position + offset : Length + offset;
			return position;
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override void Flush()
		{
		}
	}
}
