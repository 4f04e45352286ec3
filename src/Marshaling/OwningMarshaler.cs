/*
 * Holds a native pointer with the delegate that frees it and frees it on Dispose, then clears the
 * pointer; Release drops the pointer without freeing. OwningArrayMarshaler adds an element count
 * and views the owned memory as an UnmanagedArrayWrapper.
 */
using System;
using System.Diagnostics;

namespace Dorvara.Utilities.Marshaling
{
	public struct OwningPointerMarshaler : IDisposable
	{
		public delegate void DeleterDelegate(IntPtr pointer);

		IntPtr nativePointer;
		DeleterDelegate deleter;

		public IntPtr NativePointer
		{
			get
			{
				return nativePointer;
			}
		}

		public DeleterDelegate Deleter
		{
			get
			{
				return deleter;
			}
		}

		public bool IsEmpty
		{
			get
			{
				return nativePointer == IntPtr.Zero;
			}
		}

		public void Release()
		{
			nativePointer = IntPtr.Zero;
		}

		public void Dispose()
		{
			if (nativePointer != IntPtr.Zero)
			{
				// A missing deleter is traced instead of thrown, and the pointer is still cleared
				// below without being freed.
				if (deleter == null)
					Trace.TraceError("OwningPointerMarshaler misses deleter");
				else
					deleter(nativePointer);

				Release();
			}
		}
	}

	public struct OwningArrayMarshaler : IDisposable
	{
		OwningPointerMarshaler owningPointer;
		int length;

		public int Length
		{
			get
			{
				return length;
			}
		}

		public void Dispose()
		{
			owningPointer.Dispose();
		}

		public UnmanagedArrayWrapper<T> ToArray<T>() where T : struct
		{
			// The view is given the raw pointer and length; disposing this marshaler still frees
			// that memory.
			return new UnmanagedArrayWrapper<T>(owningPointer.NativePointer, length);
		}
	}
}
