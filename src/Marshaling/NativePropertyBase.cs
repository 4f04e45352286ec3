/*
 * Binds one value-type field of native memory at a fixed address, keeping a managed copy and
 * refusing to return that copy once native memory no longer matches it. The address is the
 * wrapper's pointer plus the field offset in the managed layout, and RefreshFromNative is the only
 * way to resync after native code changes the field.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorvara.Utilities.Marshaling
{
	public abstract class NativePropertyBase
	{
		public abstract void RefreshFromNative();

		protected NativePropertyBase(IntPtr address, bool readOnly)
		{
			Address = address;
			ReadOnly = readOnly;
		}

		protected IntPtr Address { get; private set; }
		protected bool ReadOnly { get; private set; }
	}

    public sealed class NativeValueProperty<T> : NativePropertyBase where T : struct
    {
    	private T lastValue;

        private NativeValueProperty(IntPtr address, bool readOnly)
            : base(address, readOnly)
        {
            RefreshFromNative();
        }

        public static NativeValueProperty<T> Create<TManaged>(NativeWrapper<TManaged> wrapper, string fieldName, bool readOnly)
        {
			return new NativeValueProperty<T>(wrapper.NativePointer.OffsetOf<TManaged>(fieldName), readOnly);
        }

        public T Value
        {
            get
            {
            	// Every read marshals the field again and compares with Equals, so a stale copy
            	// throws instead of being returned.
            	if (!lastValue.Equals(Address.ToStructure<T>()))
            		throw new InvalidOperationException("Native field has changed, manual refresh is needed");

            	return lastValue;
            }
            set
            {
            	if (ReadOnly)
					throw new InvalidOperationException("Attempt to access native field that was wrapped as read-only");

            	// The cached copy is updated with the written value, so the next get compares
            	// equal.
            	lastValue = value;
                Marshal.StructureToPtr(value, Address, false);
            }
        }

        public override void RefreshFromNative()
        {
			lastValue = Address.ToStructure<T>();
        }
    }
}
