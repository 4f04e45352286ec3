/*
 * Checks four native-memory collections. UnmanagedArray allocates and frees a typed block,
 * UnmanagedStringArray holds strings in native slots, UnmanagedArrayWrapper reads a terminated
 * block owned elsewhere, and UnmanagedStringBuffer reads ANSI text. A disposed array enumerates as
 * empty.
 */
using System;
using System.Runtime.InteropServices;
using Dorvara.Utilities.Marshaling;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class UnmanagedArrayTests {
		[Fact]
		public void UnmanagedArrayKeepsValuesInNativeMemory() {
			// New elements read as zero.
			var array = new UnmanagedArray<int>(3);
			Assert.Equal(new[] { 0, 0, 0 }, array);
			array[1] = 42;
			array[2] = 7;
			// Element 1 sits at byte offset 1 × sizeof(int) = 4 from Address.
			Assert.Equal(42, Marshal.ReadInt32(array.Address, 4));
			Assert.Equal(new[] { 2, 1, -1 }, new[] { array.IndexOf(7), array.IndexOf(42), array.IndexOf(5) });
			Assert.True(array.Contains(0) && !array.Contains(5));
			var copy = new int[4];
			array.CopyTo(copy, 1);
			Assert.Equal(new[] { 0, 0, 42, 7 }, copy);
			// The array has a fixed length, so Add throws.
			Assert.Throws<NotImplementedException>(() => array.Add(1));
			array.Dispose();
			Assert.Equal(IntPtr.Zero, array.Address);
			Assert.Empty(array);
			// A second Dispose must not throw.
			array.Dispose(); // nothing left to free

			using (var fromList = new UnmanagedArray<double>(new[] { 1.5, 2.5 }))
				Assert.Equal(2.5, BitConverter.Int64BitsToDouble(Marshal.ReadInt64(fromList.Address, 8)));
			// A zero length leaves Address at IntPtr.Zero.
			Assert.Equal(IntPtr.Zero, new UnmanagedArray<int>(0).Address);
		}

		[Fact]
		public void UnmanagedStringArrayOwnsItsStrings() {
			var strings = new UnmanagedStringArray(new[] { "one", "two" });
			Assert.Equal(new[] { "one", "two" }, strings);
			// After a slot is replaced, the old string is no longer found.
			strings[1] = "zwei";
			Assert.Equal(1, strings.IndexOf("zwei"));
			Assert.DoesNotContain("two", strings);
			var copy = new string[2];
			strings.CopyTo(copy, 0);
			Assert.Equal(new[] { "one", "zwei" }, copy);
			strings.Dispose();
			Assert.Empty(strings);
			var gaps = new UnmanagedStringArray(3);
			gaps[0] = "one";
			gaps[2] = "three";
			Assert.Null(gaps[1]); // empty slots read as null, and match nothing
			Assert.Equal(2, gaps.IndexOf("three"));
			Assert.False(gaps.Contains("two"));
			gaps.Dispose();
		}

		[Fact]
		public void ArrayWrapperReadsUpToTheTerminatorAndRejectsWrites() {
			var data = new[] { 5, 7, 9, 0, 3 };
			// Pinning keeps the managed array at a fixed address while the wrapper reads it, and
			// the handle is freed in finally.
			var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
			try {
				// With terminator 0 the wrapper stops at the first zero, so the 3 after it is
				// never seen.
				var wrapper = UnmanagedArrayWrapper<int>.Create(handle.AddrOfPinnedObject(), 0);
				Assert.Equal(new[] { 5, 7, 9 }, wrapper);
				Assert.Equal(1, wrapper.IndexOf(7));
				Assert.True(wrapper.Contains(9) && !wrapper.Contains(3) && wrapper.IsReadOnly);
				var copy = new int[3];
				wrapper.CopyTo(copy, 0);
				Assert.Equal(new[] { 5, 7, 9 }, copy);
				Assert.Throws<InvalidOperationException>(() => wrapper[0] = 1);
				Assert.Throws<InvalidOperationException>(() => wrapper.Add(1));
				Assert.Throws<InvalidOperationException>(() => wrapper.Clear());
				Assert.Empty(UnmanagedArrayWrapper<int>.Create(IntPtr.Zero, 0));
				Assert.Throws<NullReferenceException>(() => new UnmanagedArrayWrapper<int>(IntPtr.Zero, 1)[0]);
			} finally {
				handle.Free();
			}
		}

		[Fact]
		public void StringBufferReadsAnsiText() {
			var buffer = new UnmanagedStringBuffer(16);
			var text = System.Text.Encoding.ASCII.GetBytes("hello\0junk");
			Marshal.Copy(text, 0, buffer.NativePointer, text.Length);
			// ToString stops at the first NUL byte, so the bytes after it are ignored.
			Assert.Equal("hello", buffer.ToString());
			Assert.True(buffer.Size == 16 && buffer.IsOwning);
			buffer.Dispose();
			buffer.Dispose(); // freed once
		}
	}
}
