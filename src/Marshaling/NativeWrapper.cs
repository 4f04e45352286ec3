/*
 * Gives managed views over native memory blocks: NativeWrapperBase holds a pointer and an optional
 * deleter that marks ownership, and NativeWrapper<T> reads and writes fields of that memory laid
 * out as T. Wrap reuses one live wrapper per address through a static cache of weak references,
 * and pointer and nested-structure fields are memoized by name in WrapperMembers until SetField or
 * SetWrapperField replaces them. The property classes bind single fields and detect native-side
 * changes; RefreshAllProperties reloads those registered on a wrapper.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Dorvara.Utilities.Marshaling
{
	public class NativeWrapperBase : Disposable
	{
		protected NativeWrapperBase()
		{
			WarnOnFinalize = true;
		}

		/// <summary>
		/// A null deleter leaves the wrapper non-owning, so Dispose does not free the memory.
		/// </summary>
		protected NativeWrapperBase(IntPtr nativePointer, Action<IntPtr> deleter = null)
		{
			Initialize(nativePointer, deleter);
			WarnOnFinalize = true;
		}

		/// <summary>
		/// Allocates size bytes that this wrapper owns and frees with FreeHGlobal; AllocHGlobal
		/// does not zero them.
		/// </summary>
		protected NativeWrapperBase(int size)
		{
			nativePointer = Marshal.AllocHGlobal(size);
			deleter = Marshal.FreeHGlobal;
			WarnOnFinalize = true;
		}

		/// <summary>
		/// For subclasses built with the parameterless constructor; the second check allows only
		/// one initialization per instance.
		/// </summary>
		protected void Initialize(IntPtr newNativePointer, Action<IntPtr> newDeleter = null)
		{
			Contract.CheckArgument(newNativePointer != IntPtr.Zero, "nativePointer");
			Contract.Check(nativePointer == IntPtr.Zero, "Cannot re-initialize");

			nativePointer = newNativePointer;
			deleter = newDeleter;
		}

		public IntPtr NativePointer
		{
			get
			{
				return nativePointer;
			}
		}

		protected Action<IntPtr> Deleter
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
				return NativePointer == IntPtr.Zero;
			}
		}

		public bool IsOwning
		{
			get
			{
				return deleter != null;
			}
		}

		private IntPtr nativePointer;
		private Action<IntPtr> deleter;

		/// <summary>
		/// Values are weak references so cached wrappers can still be collected; a dead entry is
		/// removed only when Wrap meets that address again.
		/// </summary>
		private static readonly Dictionary<IntPtr, WeakReference> WrappersCache = new Dictionary<IntPtr, WeakReference>();

		protected Dictionary<string, object> WrapperMembers
		{
			get
			{
				return wrapperMembers ?? (wrapperMembers = new Dictionary<string, object>());
			}
		}

		protected bool HasWrapperMembers
		{
			get
			{
				return wrapperMembers != null;
			}
		}

		/// <summary>
		/// Frees only when both pointer and deleter are set; when reached from the finalizer
		/// (disposing false) it still frees and also signals the missed Dispose.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			if (nativePointer != IntPtr.Zero && deleter != null)
			{
				deleter(NativePointer);
				
				if (!disposing)
					SignalUnexpectedFinalization();
			}
		}

		/// <summary>
		/// Returns null for a zero pointer, the cached wrapper if still alive, or else a new
		/// TWrapper built through an (IntPtr, Action&lt;IntPtr&gt;) constructor with a null
		/// deleter; a cached wrapper of another type at the same address makes the cast throw.
		/// </summary>
		public static TWrapper Wrap<TWrapper>(IntPtr nativePointer) where TWrapper : NativeWrapperBase
		{
			if (nativePointer == IntPtr.Zero)
				return null;

			WeakReference existingRef;

			if (WrappersCache.TryGetValue(nativePointer, out existingRef))
			{
				var existing = existingRef.Target;

				// The dead entry must go before the Add below, which throws on an existing key.
				if (existing == null)
					WrappersCache.Remove(nativePointer);
				else
					return (TWrapper)existing; 
			}

			var result = (TWrapper)Activator.CreateInstance(typeof(TWrapper), nativePointer, null);
			WrappersCache.Add(nativePointer, new WeakReference(result));
			return result;
		}

		private Dictionary<string, object> wrapperMembers;
	}

	public class NativeWrapper<T> : NativeWrapperBase
	{
		private readonly Dictionary<string, NativePropertyBase> nativeProperties = new Dictionary<string, NativePropertyBase>();

		/// <summary>
		/// Allocates Marshal.SizeOf(T) bytes owned by this wrapper.
		/// </summary>
		public NativeWrapper() : base(Marshal.SizeOf(typeof(T)))
		{
		}

		public NativeWrapper(IntPtr nativePointer, Action<IntPtr> deleter = null) : base(nativePointer, deleter)
		{
		}

		public T AsManaged()
		{
			// An empty wrapper yields default(T) instead of reading address zero.
			return NativePointer == IntPtr.Zero ? default(T) : NativePointer.ToStructure<T>();
		}

		public IntPtr GetFieldAddress(string fieldName)
		{
			return NativePointer.OffsetOf<T>(fieldName);
		}

		public TField GetField<TField>(string fieldName) where TField : struct
		{
			return NativePointer.GetField<T, TField>(fieldName);
		}

		public string GetAnsiStringField(string fieldName)
		{
			return NativePointer.GetAnsiStringField<T>(fieldName);
		}

		/// <summary>
		/// The first read of each field is cached by name. Later changes in native memory are not
		/// seen unless SetField writes that field.
		/// </summary>
		public TWrapper GetPointerFieldAsWrapper<TWrapper>(string fieldName) where TWrapper : NativeWrapperBase
		{
			var wrappers = WrapperMembers;
			object wrapper;

			if (!wrappers.TryGetValue(fieldName, out wrapper))
			{
				// A zero pointer is cached as null too, so a later non-zero value in native memory
				// is still not picked up.
				wrappers[fieldName] = wrapper = NativeWrapperBase.Wrap<TWrapper>(GetField<IntPtr>(fieldName));
			}

			return (TWrapper)wrapper; 
		}

		public TField GetPointerFieldAsStructure<TField>(string fieldName) where TField : struct
		{
			var wrappers = WrapperMembers;
			object wrapper;

			if (!wrappers.TryGetValue(fieldName, out wrapper))
			{
				// The pointed-to structure is copied once; edits to the returned value never reach
				// native memory.
				wrappers[fieldName] = wrapper = GetField<IntPtr>(fieldName).ToStructure<TField>();
			}

			// All three memoizing getters share WrapperMembers keyed only by name, so asking for
			// one field name as another type throws at this cast.
			return (TField)wrapper;
		}

		public TField GetNestedStructureField<TField>(string fieldName) where TField : struct
		{
			var wrappers = WrapperMembers;
			object wrapper;

			if (!wrappers.TryGetValue(fieldName, out wrapper))
			{
				// Unlike GetField, keeps returning the first value read for this name after native
				// code changes the field.
				wrappers[fieldName] = wrapper = GetField<TField>(fieldName);
			}
			
			return (TField)wrapper;
		}

		public void SetField<TField>(string fieldName, TField value) where TField : struct
		{
			var address = GetFieldAddress(fieldName);
			Marshal.StructureToPtr(value, address, false);

			// The write drops any wrapper or structure cached for this field.
			if (HasWrapperMembers)
				WrapperMembers.Remove(fieldName);
		}

		public void SetWrapperField(string fieldName, NativeWrapperBase value)
		{
			var address = GetFieldAddress(fieldName);
			// The wrapper's address goes into the pointer field and the wrapper itself is cached,
			// so GetPointerFieldAsWrapper returns this object; a null value throws on
			// NativePointer.
			Marshal.StructureToPtr(value.NativePointer, address, false);
			WrapperMembers[fieldName] = value;
		}

		public NativeValueProperty<TField> WrapValueField<TField>(string fieldName, bool readOnly = false) where TField : struct
		{
			var result = NativeValueProperty<TField>.Create(this, fieldName, readOnly);
			// Registering the same field name twice throws. Only properties added here or by
			// WrapPointerField are reloaded by RefreshAllProperties.
			nativeProperties.Add(fieldName, result);
			return result;
		}

		public NativeWrapperProperty<TField> WrapPointerField<TField>(string fieldName, bool readOnly = false) where TField : NativeWrapperBase
		{
			var result = NativeWrapperProperty<TField>.Create(this, fieldName, readOnly);
			// Unlike WrapValueField, the indexer replaces an earlier property of the same name,
			// which then is no longer refreshed.
			nativeProperties[fieldName] = result;
			return result;
		}

		public void RefreshAllProperties()
		{
			// After this, properties whose Value getter threw on a changed field read again.
			foreach (var nativeProperty in nativeProperties.Values)
			{
				nativeProperty.RefreshFromNative();
			}
		}
	}

	public sealed class NativeWrapperProperty<T> : NativePropertyBase where T : NativeWrapperBase
	{
		private T lastValue;

		private NativeWrapperProperty(IntPtr address, bool readOnly)
			: base(address, readOnly)
		{
			RefreshFromNative();
		}

		public static NativeWrapperProperty<T> Create<TManaged>(NativeWrapper<TManaged> wrapper, string fieldName, bool readOnly)
		{
			return new NativeWrapperProperty<T>(wrapper.NativePointer.OffsetOf<TManaged>(fieldName), readOnly);
		}

		public T Value
		{
			get
			{
				var native = Address.ToStructure<IntPtr>();
				// Passes when the cached null matches a zero pointer or the cached wrapper's
				// pointer equals the stored one; e.g. cached null with a stored 0x10 throws.
				if (lastValue == null ? native != IntPtr.Zero : !lastValue.NativePointer.Equals(native))
					throw new InvalidOperationException("Native field has changed, manual refresh is needed");

				return lastValue;
			}
			set
			{
				if (ReadOnly)
					throw new InvalidOperationException("Attempt to access native field that was wrapped as read-only");

				lastValue = value;
				// Only the pointer is written, and null stores zero.
				Marshal.StructureToPtr(
					value != null ? value.NativePointer : IntPtr.Zero,
					Address,
					false
					);
			}
		}

		public override void RefreshFromNative()
		{
			// Going through Wrap means an address already wrapped yields that same cached
			// instance.
			lastValue = NativeWrapperBase.Wrap<T>(Address.ToStructure<IntPtr>());
		}
	}
}
