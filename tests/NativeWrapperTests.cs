/*
 * Tests NativeWrapper, which wraps a pointer to a native struct and reads or writes fields by name
 * at their marshaled offsets. Pointer fields can be read as strings, structs or further wrappers,
 * with caches that writes through the wrapper clear; wrapped properties keep a copy of their field
 * and throw once native memory changes behind them until refreshed. An owning wrapper frees its
 * memory through a deleter on Dispose, and one made with no arguments supplies memory of its own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Dorvara.Utilities.Marshaling;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class NativeWrapperTests {
		[StructLayout(LayoutKind.Sequential)]
		public struct Point { public int X, Y; }

		[StructLayout(LayoutKind.Sequential)]
		public struct Part {
			public int Count;
			public IntPtr Name;  // char*
			public IntPtr Next;  // Part*
			public Point Where;  // nested
			public IntPtr Origin; // Point*
		}

		[Fact]
		public void ReadsAndWritesFieldsOfTheNativeStruct() {
			var name = Marshal.StringToHGlobalAnsi("bolt");
			// Eight bytes hold one Point of two ints.
			var origin = Marshal.AllocHGlobal(8);
			Marshal.StructureToPtr(new Point { X = 3, Y = 4 }, origin, false);
			using (var next = new NativeWrapper<Part>())
			using (var part = new NativeWrapper<Part>()) {
				// Fills part at once, linking Next to the second wrapper and Origin to the
				// separate Point.
				Marshal.StructureToPtr(new Part { Count = 2, Name = name, Next = next.NativePointer, Where = new Point { X = 5, Y = 6 }, Origin = origin }, part.NativePointer, false);
				next.SetField("Count", 9);
				next.SetField("Name", IntPtr.Zero);

				Assert.Equal(2, part.GetField<int>("Count"));
				part.SetField("Count", 12);
				Assert.Equal(12, Marshal.ReadInt32(part.NativePointer));
				Assert.Equal(12, part.AsManaged().Count);
				// Name follows the int Count; on either word size the pointer field aligns to
				// IntPtr.Size.
				Assert.Equal(part.NativePointer + IntPtr.Size, part.GetFieldAddress("Name"));
				Assert.Equal("bolt", part.GetAnsiStringField("Name"));
				// A null char* reads as null, not an empty string.
				Assert.Null(next.GetAnsiStringField("Name"));
				Assert.Equal(6, part.GetNestedStructureField<Point>("Where").Y);
				part.SetField("Where", new Point { X = 7, Y = 8 }); // the write drops the cached copy
				Assert.Equal(8, part.GetNestedStructureField<Point>("Where").Y);
				// Follows the Origin pointer and copies the Point it points at.
				Assert.Equal(4, part.GetPointerFieldAsStructure<Point>("Origin").Y);

				// Pointer fields as wrappers: one (not owning) wrapper per pointer, cached by field.
				var wrapped = part.GetPointerFieldAsWrapper<NativeWrapper<Part>>("Next");
				Assert.Equal(next.NativePointer, wrapped.NativePointer);
				Assert.Equal(9, wrapped.GetField<int>("Count"));
				Assert.False(wrapped.IsOwning);
				Assert.Same(wrapped, part.GetPointerFieldAsWrapper<NativeWrapper<Part>>("Next"));
				// Wrap also finds cached wrappers by address, and a zero pointer gives null.
				Assert.Same(wrapped, NativeWrapperBase.Wrap<NativeWrapper<Part>>(next.NativePointer));
				Assert.Null(NativeWrapperBase.Wrap<NativeWrapper<Part>>(IntPtr.Zero));
				part.SetField("Next", IntPtr.Zero); // an IntPtr write drops the cached wrapper
				Assert.Null(part.GetPointerFieldAsWrapper<NativeWrapper<Part>>("Next"));
				// SetWrapperField stores the wrapper's pointer and caches that very wrapper.
				part.SetWrapperField("Next", next);
				Assert.Same(next, part.GetPointerFieldAsWrapper<NativeWrapper<Part>>("Next"));
				Assert.Equal(next.NativePointer, part.AsManaged().Next);
			}
			Marshal.FreeHGlobal(name);
			Marshal.FreeHGlobal(origin);
		}

		[Fact]
		public void PropertiesDetectChangesInNativeMemory() {
			using (var child = new NativeWrapper<Part>())
			using (var part = new NativeWrapper<Part>()) {
				Marshal.StructureToPtr(new Part { Count = 1 }, part.NativePointer, false);
				// With true the property is read-only, so setting it throws.
				var count = part.WrapValueField<int>("Count");
				var whereX = part.WrapValueField<int>("Where", true);
				Assert.Equal(1, count.Value);
				count.Value = 2;
				Assert.Equal(2, part.GetField<int>("Count"));
				part.SetField("Count", 3); // changed behind the property
				// The read fails because native memory changed behind the property;
				// RefreshAllProperties takes the new value.
				Assert.Throws<InvalidOperationException>(() => count.Value);
				part.RefreshAllProperties();
				Assert.Equal(3, count.Value);
				Assert.Throws<InvalidOperationException>(() => whereX.Value = 1);
				// A field can be wrapped only once.
				Assert.Throws<ArgumentException>(() => part.WrapValueField<int>("Count"));

				var next = part.WrapPointerField<NativeWrapper<Part>>("Next");
				Assert.Null(next.Value);
				// Setting a pointer property writes the child's address and keeps the child as its
				// value.
				next.Value = child;
				Assert.Equal(child.NativePointer, part.GetField<IntPtr>("Next"));
				Assert.Same(child, next.Value);
				part.SetField("Next", part.NativePointer);
				Assert.Throws<InvalidOperationException>(() => next.Value);
				// RefreshFromNative updates only this property, wrapping the new pointer.
				next.RefreshFromNative();
				Assert.Equal(part.NativePointer, next.Value.NativePointer);
				Assert.Throws<InvalidOperationException>(() => part.WrapPointerField<NativeWrapper<Part>>("Next", true).Value = null);
			}
		}

		[Fact]
		public void OwningWrappersFreeOnDispose() {
			var freed = new List<IntPtr>();
			var memory = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Part)));
			var owning = new NativeWrapper<Part>(memory, pointer => { freed.Add(pointer); Marshal.FreeHGlobal(pointer); });
			Assert.True(owning.IsOwning);
			owning.Dispose();
			// The second Dispose does nothing: the deleter ran once.
			owning.Dispose();
			Assert.Equal(new[] { memory }, freed);

			// Without a deleter the wrapper does not own the memory; a zero pointer is refused
			// with ArgumentException.
			using (var notOwning = new NativeWrapper<Part>(memory))
				Assert.False(notOwning.IsOwning);
			Assert.Throws<ArgumentException>(() => new NativeWrapper<Part>(IntPtr.Zero));
		}
	}
}
