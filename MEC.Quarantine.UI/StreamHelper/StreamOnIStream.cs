using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace StreamHelper
{
	/// <summary>
	/// A managed stream over a COM IStream (the MIME library's body data).
	/// </summary>
	public class StreamOnIStream : Stream
	{
		private readonly IStream stream;

		public StreamOnIStream(IStream stream)
		{
			this.stream = stream;
		}

		public override bool CanRead => true;
		public override bool CanSeek => true;
		public override bool CanWrite => true;

		public override long Length
		{
			get
			{
				System.Runtime.InteropServices.ComTypes.STATSTG stat;
				// Length asks the COM stream every time, so it follows any SetSize.
				stream.Stat(out stat, 1);
				return stat.cbSize;
			}
		}

		public override long Position
		{
			// A zero-length seek from Current reads the COM stream's own pointer. No position is
			// kept here.
			get => Seek(0, SeekOrigin.Current);
			set => Seek(value, SeekOrigin.Begin);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// IStream.Read fills from index 0. A nonzero offset therefore needs a temporary
			// buffer, which is copied into place afterwards.
			byte[] data = offset == 0 ? buffer : new byte[count];
			// Four bytes hold the 32-bit count that the COM Read writes back.
			IntPtr read = Marshal.AllocHGlobal(4);
			try
			{
				stream.Read(data, count, read);
				int n = Marshal.ReadInt32(read);
				if (data != buffer)
					Array.Copy(data, 0, buffer, offset, n);
				return n;
			}
			finally
			{
				Marshal.FreeHGlobal(read);
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// IStream.Write takes bytes from index 0, so the slice is copied out first.
			byte[] data = new byte[count];
			Array.Copy(buffer, offset, data, 0, count);
			stream.Write(data, count, IntPtr.Zero);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			IntPtr position = Marshal.AllocHGlobal(8);
			try
			{
				// SeekOrigin values are passed as the COM origin codes, which use the same
				// numbers.
				stream.Seek(offset, (int)origin, position);
				return Marshal.ReadInt64(position);
			}
			finally
			{
				Marshal.FreeHGlobal(position);
			}
		}

		public override void SetLength(long value)
		{
			stream.SetSize(value);
		}

		public override void Flush()
		{
			stream.Commit(0);
		}
	}
}
