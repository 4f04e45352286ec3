/*
 * P/Invoke declarations for loading and freeing native libraries and for looking up handles of
 * already-loaded modules.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorvara.Utilities.Runtime.PInvoke {
	public static class Kernel32 {
		public const string DllName = "kernel32.dll";
		#region LoadLibrary, FreeLibrary, and GetModuleHandle

		/// <summary>
		/// With SetLastError set, a zero handle's cause can be read through
		/// Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true)]
		public static extern IntPtr LoadLibrary(string fileName);

		[DllImport("kernel32.dll", SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
		public static extern void FreeLibrary(IntPtr handle);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr GetModuleHandle(string lpModuleName);

		#endregion
	}
}
