/*
 * Sequential-layout struct that describes an array to native code by its length, an element-getter
 * pointer and custom data.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorvara.Utilities.Marshaling {
	[StructLayout(LayoutKind.Sequential)]
	public struct VirtualArray {
		public int length;
		public IntPtr getElementFunc;
		public IntPtr customData;
	}

	public delegate IntPtr VirtualArrayGetElementDelegate(IntPtr virtualArray, int arrayIndex);
}
