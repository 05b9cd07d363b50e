using System;
using System.IO;
using System.Text;

namespace StreamHelper
{
	/// <summary>
	/// A write-only stream that converts the bytes written to it from one character set to
	/// another and writes them on to the destination (which it does not close).
	/// </summary>
	public class CPStream : Stream, IDisposable
	{
		private readonly Stream destination;
		private readonly Decoder decoder;
		private readonly Encoder encoder;

		/// <summary>
		/// Charset names are resolved by Encoding.GetEncoding, which throws when a name is unknown.
		/// </summary>
		public CPStream(Stream destination, string sourceCharset, string destinationCharset)
		{
			this.destination = destination;
			decoder = Encoding.GetEncoding(sourceCharset).GetDecoder();
			encoder = Encoding.GetEncoding(destinationCharset).GetEncoder();
		}

		public override bool CanRead => false;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => throw new NotSupportedException();

		public override long Position
		{
			get => throw new NotSupportedException();
			set => throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			Convert(buffer, offset, count, false);
		}

		/// <summary>
		/// The decoder keeps state between calls. A multibyte character split across two Write
		/// calls is held back until its remaining bytes arrive, and nothing is written when only
		/// such a fragment came in.
		/// </summary>
		private void Convert(byte[] buffer, int offset, int count, bool flush)
		{
			char[] chars = new char[decoder.GetCharCount(buffer, offset, count, flush)];
			int charCount = decoder.GetChars(buffer, offset, count, chars, 0, flush);
			byte[] bytes = new byte[encoder.GetByteCount(chars, 0, charCount, flush)];
			int byteCount = encoder.GetBytes(chars, 0, charCount, bytes, 0, flush);
			if (byteCount > 0)
				destination.Write(bytes, 0, byteCount);
		}

		/// <summary>Writes what the converters still hold.</summary>
		public override void Flush()
		{
			// An empty input with flush set to true makes the decoder and encoder emit whatever
			// they still hold.
			Convert(new byte[0], 0, 0, true);
			destination.Flush();
		}

		protected override void Dispose(bool disposing)
		{
			// Disposing pushes out the held bytes and flushes the destination, but never closes
			// it.
			if (disposing)
				Flush();
			base.Dispose(disposing);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}
	}
}
