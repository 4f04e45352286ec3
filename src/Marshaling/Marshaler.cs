using System;
using System.Runtime.InteropServices;

namespace Dorvara.Utilities.Marshaling
{
	public class Marshaler<TMarshalData, T> : IDisposable where TMarshalData : struct, IMarshalData<T>
	{
		// The reason for array allocation is because we may not know how many GCHandles we will need before we
		// expose the initial data to unmanaged code (e.g. the rest of unknown size may be located behind a pointer)
		GCHandle[] pinnedInternalData;
		GCHandle handleMarshalData;

		public IntPtr MarshalDataPointer { get; private set; }

		public Marshaler(T target)
		{
			TMarshalData marshalData = new TMarshalData();
			pinnedInternalData = marshalData.Wrap(target);
			// marshalData is boxed here. Changes to the local after this point are not visible
			// through the pointer.
			handleMarshalData = GCHandle.Alloc(marshalData, GCHandleType.Pinned);
			// The pointer stays valid only until Dispose.
			MarshalDataPointer = handleMarshalData.AddrOfPinnedObject();
		}

		public void Dispose()
		{
			// Wrap may return null when nothing extra needs pinning.
			if (pinnedInternalData != null)
			{
				foreach (var handle in pinnedInternalData)
				{
					handle.Free();
				}
			}

			handleMarshalData.Free();
		}
	}
}
