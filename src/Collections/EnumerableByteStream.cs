/*
 * Wraps a byte sequence as a Stream that can only be read, front to back. Read pulls bytes one at
 * a time from the single enumerator taken at construction, and Position counts how many have been
 * handed out. Length, seeking, setting Position and writing throw NotSupportedException, and
 * disposing also disposes the enumerator.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dorvara.Utilities.Collections {
	/// <summary>A read-only, forward-only stream over a sequence of bytes.</summary>
	public sealed class EnumerableByteStream : Stream {
		readonly IEnumerator<byte> bytes;
		long position;

		public EnumerableByteStream(IEnumerable<byte> bytes) {
			this.bytes = bytes.GetEnumerator();
		}

		public override int Read(byte[] buffer, int offset, int count) {
			int read = 0;
			// The loop stops early only when the sequence ends, so a short result means the end
			// was reached. For example, 5 bytes read with count 4 give 4, then 1, then 0.
			while (read < count && bytes.MoveNext())
				buffer[offset + read++] = bytes.Current;
			position += read;
			return read;
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { return position; } set { throw new NotSupportedException(); } }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
		public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

		protected override void Dispose(bool disposing) {
			if (disposing)
				bytes.Dispose();
			base.Dispose(disposing);
		}
	}
}
