using System;
using System.Runtime.InteropServices;

namespace Dorvara.Utilities.Marshaling
{
	public class ManagedArrayMarshaler : IDisposable
	{
		public UnmanagedArrayWrapper MarshalData;
		GCHandle handle;

		private ManagedArrayMarshaler() { }

		public static ManagedArrayMarshaler Create<T>(T[] array)
		{
			var result = new ManagedArrayMarshaler();
			// MarshalData is not readonly, so Wrap runs on the field itself and not on a copy.
			result.handle = result.MarshalData.Wrap(array);
			return result;
		}

		public void Dispose()
		{
			// Disposing twice frees an already freed handle and throws InvalidOperationException.
			handle.Free();
		}
	}
}
