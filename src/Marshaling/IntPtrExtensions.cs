using System;
using System.Runtime.InteropServices;

namespace Dorvara.Utilities.Marshaling
{
	public static class IntPtrExtensions
	{
		public static T ToStructure<T>(this IntPtr nativePointer)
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

		/// <summary>The address of a field of the T structure that starts at the pointer.</summary>
		public static IntPtr OffsetOf<T>(this IntPtr nativePointer, string fieldName)
		{
			return nativePointer + Marshal.OffsetOf(typeof(T), fieldName).ToInt32();
		}

		public static TField GetField<T, TField>(this IntPtr nativePointer, string fieldName) where TField : struct
		{
			return nativePointer.OffsetOf<T>(fieldName).ToStructure<TField>();
		}

		/// <summary>The ANSI text that a char* field of the T structure points to.</summary>
		public static string GetAnsiStringField<T>(this IntPtr nativePointer, string fieldName)
		{
			return Marshal.PtrToStringAnsi(nativePointer.GetField<T, IntPtr>(fieldName));
		}
	}
}
