/*
 * Builds a managed array's UnmanagedArrayWrapper, copies it into unmanaged memory and exposes that
 * memory as ArrayWrapper. Create keeps the GCHandle returned by Wrap, and Dispose frees that
 * handle and the memory.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorvara.Utilities.Marshaling
{
    /// <summary>
    /// Allows marshaling arrays.
    /// </summary>
    public class UnmanagedArrayMarshaler : IDisposable
    {
        private GCHandle handle;

        public IntPtr ArrayWrapper { get; private set; }

        private UnmanagedArrayMarshaler() {}

        public static UnmanagedArrayMarshaler Create<T>(T[] array)
        {
            var result = new UnmanagedArrayMarshaler();
            var wrapper = new UnmanagedArrayWrapper();
            result.handle = wrapper.Wrap(array);
            result.ArrayWrapper = Marshal.AllocHGlobal(Marshal.SizeOf(wrapper));
            Marshal.StructureToPtr(wrapper, result.ArrayWrapper, false);
            return result;
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(ArrayWrapper);
            // The handle is the one Wrap returned in Create.
            handle.Free();
        }
    }
}
