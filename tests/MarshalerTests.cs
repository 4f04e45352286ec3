/*
 * Tests helpers that hand managed data to native code: array marshalers that pin an array and
 * expose its address and length, a generic Marshaler that fills an IMarshalData struct and hands
 * out a pointer to it, and owning marshalers that free native memory with a deleter supplied
 * alongside it. Each fact reads the native side back with Marshal calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Dorvara.Utilities.Marshaling;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class MarshalerTests {
		// What native code would see for an int[] and a name: two pointers and a length.
		struct NamedValues : IMarshalData<KeyValuePair<string, int[]>> {
			public IntPtr Name;
			public IntPtr Values;
			public int Length;
			public int Version { get { return 1; } }
			/// <summary>
			/// Pins the key string and the array, stores their addresses and returns both handles
			/// so the caller can free them; the string's UTF-16 chars are why the test reads it
			/// with PtrToStringUni.
			/// </summary>
			public GCHandle[] Wrap(KeyValuePair<string, int[]> target) {
				var name = GCHandle.Alloc(target.Key, GCHandleType.Pinned);
				var values = GCHandle.Alloc(target.Value, GCHandleType.Pinned);
				Name = name.AddrOfPinnedObject();
				Values = values.AddrOfPinnedObject();
				Length = target.Value.Length;
				return new[] { name, values };
			}
			public KeyValuePair<string, int[]> ToManaged() { throw new NotSupportedException(); }
		}

		static int[] ReadInts(IntPtr address, int length) {
			var result = new int[length];
			Marshal.Copy(address, result, 0, length);
			return result;
		}

		[Fact]
		public void ArrayMarshalersPinTheManagedArray() {
			var data = new[] { 3, 1, 4 };
			using (var marshaler = ManagedArrayMarshaler.Create(data)) {
				Assert.Equal(3, marshaler.MarshalData.Length);
				Assert.Equal(data, ReadInts(marshaler.MarshalData.Address, 3));
				// Cast reinterprets the bytes but keeps the count: little-endian ints 3 and 1 give
				// shorts 3, 0, 1.
				Assert.Equal(new short[] { 3, 0, 1 }, marshaler.MarshalData.Cast<short>()); // the same bytes as shorts, same length
			}
			using (var marshaler = UnmanagedArrayMarshaler.Create(data)) {
				// native copy of { address, length }
				Assert.Equal(3, Marshal.ReadInt32(marshaler.ArrayWrapper, IntPtr.Size));
				var address = Marshal.ReadIntPtr(marshaler.ArrayWrapper);
				data[2] = 5; // pinned, not copied
				Assert.Equal(new[] { 3, 1, 5 }, ReadInts(address, 3));
			}
			var wrapper = new UnmanagedArrayWrapper();
			var handle = wrapper.Wrap(new List<long> { 9, 8 });
			// Wrap returns a handle the caller frees itself.
			Assert.Equal(new long[] { 9, 8 }, wrapper.Cast<long>());
			handle.Free();
		}

		[Fact]
		public void MarshalerHandsOutThePinnedMarshalData() {
			var values = new[] { 10, 20 };
			using (var marshaler = new Marshaler<NamedValues, KeyValuePair<string, int[]>>(new KeyValuePair<string, int[]>("ab", values))) {
				// The pointer leads to the filled NamedValues: name pointer at 0, values pointer
				// at IntPtr.Size, length at twice that.
				var pointer = marshaler.MarshalDataPointer;
				Assert.Equal("ab", Marshal.PtrToStringUni(Marshal.ReadIntPtr(pointer)));
				Assert.Equal(values, ReadInts(Marshal.ReadIntPtr(pointer, IntPtr.Size), Marshal.ReadInt32(pointer, 2 * IntPtr.Size)));
			}
		}

		/// <summary>
		/// Mirrors the owning layout so a test can build one in unmanaged memory and read it back
		/// as a marshaler type.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct NativeOwningArray {
			public IntPtr Pointer;
			public OwningPointerMarshaler.DeleterDelegate Deleter;
			public int Length;
		}

		[Fact]
		public void OwningMarshalersFreeWhatNativeCodeHandsOver() {
			// Native code returns { pointer, deleter, length }; the marshaler frees with the deleter.
			var freed = new List<IntPtr>();
			OwningPointerMarshaler.DeleterDelegate deleter = pointer => { freed.Add(pointer); Marshal.FreeHGlobal(pointer); };
			var memory = Marshal.AllocHGlobal(12);
			Marshal.Copy(new[] { 6, 7, 8 }, 0, memory, 3);
			var native = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeOwningArray)));
			try {
				Marshal.StructureToPtr(new NativeOwningArray { Pointer = memory, Deleter = deleter, Length = 3 }, native, false);
				// Reading the same memory as OwningArrayMarshaler works because the layouts match;
				// Dispose calls the deleter once with the data pointer.
				var owning = (OwningArrayMarshaler)Marshal.PtrToStructure(native, typeof(OwningArrayMarshaler));
				Assert.Equal(3, owning.Length);
				Assert.Equal(new[] { 6, 7, 8 }, owning.ToArray<int>());
				owning.Dispose();
				Assert.Equal(new[] { memory }, freed);

				var pointerOnly = (OwningPointerMarshaler)Marshal.PtrToStructure(native, typeof(OwningPointerMarshaler));
				Assert.False(pointerOnly.IsEmpty);
				// After Release, Dispose skips the deleter and the marshaler reports empty, so
				// freed keeps one entry.
				pointerOnly.Release(); // ownership given up: nothing freed
				pointerOnly.Dispose();
				Assert.True(pointerOnly.IsEmpty);
				Assert.Single(freed);
			} finally {
				Marshal.FreeHGlobal(native);
			}
			// Native memory holds only a function pointer to the delegate, which the collector
			// cannot see, so it is kept alive until here.
			GC.KeepAlive(deleter);
		}
	}
}
