using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace StreamHelper
{
	/// <summary>
	/// A COM IStream over a managed stream, for the MIME library and the HTML scrubber.
	/// </summary>
	public class ManagedIStream : IStream
	{
		/// <summary>
		/// Every IStream call is passed straight to this managed stream, so its position is the COM
		/// seek pointer.
		/// </summary>
		private readonly Stream stream;

		public ManagedIStream(Stream stream)
		{
			this.stream = stream;
		}

		public void Read(byte[] pv, int cb, IntPtr pcbRead)
		{
			int total = 0, read;
			// A managed Read may return fewer bytes than asked, so this loops until cb bytes are
			// read or the stream ends. The count reported can then be less than cb.
			while (total < cb && (read = stream.Read(pv, total, cb - total)) > 0)
				total += read;
			// COM callers may pass a null pointer for a count they do not need.
			if (pcbRead != IntPtr.Zero)
				Marshal.WriteInt32(pcbRead, total);
		}

		public void Write(byte[] pv, int cb, IntPtr pcbWritten)
		{
			stream.Write(pv, 0, cb);
			if (pcbWritten != IntPtr.Zero)
				Marshal.WriteInt32(pcbWritten, cb);
		}

		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
		{
			// The cast relies on STREAM_SEEK_SET, CUR and END being 0, 1 and 2, the same values as
			// SeekOrigin Begin, Current and End.
			long position = stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
			if (plibNewPosition != IntPtr.Zero)
				Marshal.WriteInt64(plibNewPosition, position);
		}

		public void SetSize(long libNewSize)
		{
			stream.SetLength(libNewSize);
		}

		public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
		{
			byte[] buffer = new byte[81920];
			long total = 0;
			int read;
			// Each pass reads at most one buffer and never more than is still owed. With cb
			// 100000, it reads 81920 and then 18080.
			while (total < cb && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, cb - total))) > 0)
			{
				// Both counts report the bytes read. The destination is not asked how many it
				// wrote.
				pstm.Write(buffer, read, IntPtr.Zero);
				total += read;
			}
			if (pcbRead != IntPtr.Zero)
				Marshal.WriteInt64(pcbRead, total);
			if (pcbWritten != IntPtr.Zero)
				Marshal.WriteInt64(pcbWritten, total);
		}

		public void Commit(int grfCommitFlags)
		{
			stream.Flush();
		}

		public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
		{
			pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG { type = 2, cbSize = stream.Length };
		}

		/// <summary>Transactions, region locks and clones: a managed stream has none.</summary>
		public void Revert()
		{
			throw new NotSupportedException();
		}

		public void LockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new NotSupportedException();
		}

		public void UnlockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new NotSupportedException();
		}

		public void Clone(out IStream ppstm)
		{
			throw new NotSupportedException();
		}
	}
}
