using System;
using System.Runtime.InteropServices;
using Dorvara.Utilities;

namespace Dorvara.Utilities.Marshaling {
	/// <summary>
	/// Use for explicit memory deallocation control. Must have an empty constructor.
	/// </summary>
	public interface IMarshalData<T> {
		/// <summary>
		/// Lets native code and managed code agree on the layout of the wrapped data.
		/// </summary>
		int Version {
			get;
		}
		/// <summary>
		/// The returned handles pin memory for native use; the caller owns them and must free each
		/// one, or the targets never get collected.
		/// </summary>
		GCHandle[] Wrap(T target);
		T ToManaged();
	}
}
