using System;
using System.Runtime.InteropServices;

namespace Dorvara.Utilities.Marshaling
{
	public static class IntPtrExtensions
	{
		public static T ToStructure<T>(this IntPtr nativePointer) where T : struct
		{
			// The pointer must address a layout matching T. Null throws.
			return (T)Marshal.PtrToStructure(nativePointer, typeof(T));
		}

		public static T ToDelegate<T>(this IntPtr nativePointer) where T : class
		{
			// Going through object lets the result be cast to the generic T. T must be a delegate
			// type.
			return (T)(object)Marshal.GetDelegateForFunctionPointer(nativePointer, typeof(T));
		}
	}
}
