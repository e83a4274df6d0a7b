using System;
using System.IO;

namespace BradaTro.Utilities
{
	/// <summary>
	/// This project's .bix file encoding: every byte is XORed with a fixed key, so the same
	/// operation encodes and decodes. Reading decodes from the inner stream, writing encodes into
	/// it; with leaveOpen the inner stream stays open when this one is disposed.
	/// </summary>
	public class ENStream : Stream
	{
		const byte Key = 0x5A;
		Stream inner;
		bool leaveOpen;

		public ENStream(Stream inner, bool leaveOpen)
		{
			this.inner = inner;
			this.leaveOpen = leaveOpen;
		}

		public override bool CanRead { get { return inner.CanRead; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return inner.CanWrite; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = inner.Read(buffer, offset, count);
			for (int i = offset; i < offset + read; i++)
			{
				buffer[i] ^= Key;
			}
			return read;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			byte[] encoded = new byte[count];
			for (int i = 0; i < count; i++)
			{
				encoded[i] = (byte)(buffer[offset + i] ^ Key);
			}
			inner.Write(encoded, 0, count);
		}

		public override void Flush()
		{
			inner.Flush();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && !leaveOpen)
			{
				inner.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
