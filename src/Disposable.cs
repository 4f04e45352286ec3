using System;
using System.Diagnostics;

namespace Dorvara.Utilities {
	/// <summary>Base of objects that release resources in Dispose(bool), once.</summary>
	public abstract class Disposable : IDisposable {
		bool isDisposed;

		/// <summary>Whether finalization without a Dispose call is reported.</summary>
		protected bool WarnOnFinalize { get; set; }

		~Disposable() {
			Dispose(false);
		}

		public void Dispose() {
			if (isDisposed)
				return;
			isDisposed = true;
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected abstract void Dispose(bool disposing);

		protected void SignalUnexpectedFinalization() {
			if (WarnOnFinalize)
				Trace.TraceWarning(GetType().FullName + " was finalized without being disposed");
		}
	}
}
