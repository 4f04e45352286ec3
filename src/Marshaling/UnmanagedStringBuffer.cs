/*
 * Owns a fixed-size unmanaged buffer and reads it back as a null-terminated ANSI string.
 */
using System.Runtime.InteropServices;

namespace Dorvara.Utilities.Marshaling
{
	public sealed class UnmanagedStringBuffer : NativeWrapperBase
	{
		public UnmanagedStringBuffer(int size) : base(size)
		{
			Size = size;
		}

		public int Size { get; private set; }

		public override string ToString()
		{
			return Marshal.PtrToStringAnsi(NativePointer);
		}
	}
}
