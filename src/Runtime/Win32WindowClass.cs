/*
 * Registers a named window class with an optional window procedure and module handle, then creates
 * hidden, zero-sized windows of that class on request. The constructor must succeed before
 * CreateWindow is called. Disposing destroys the stored window handle.
 */
using System;
using System.Runtime.InteropServices;
using Dorvara.Utilities.Runtime.PInvoke;

namespace Dorvara.Utilities.Runtime {
	/// <summary>
	/// Wrapper class for a very simple Windows OS window handler.
	/// </summary>
	[CLSCompliant(false)]
	public class Win32WindowClass : IDisposable {
		readonly IntPtr moduleHandle;
		readonly string className;

		bool wasDisposed;
		IntPtr windowHandle;
		/// <summary>
		/// Held as a field, so the WNDCLASS and its window-procedure delegate stay referenced for
		/// the object's lifetime.
		/// </summary>
		User32.WNDCLASS windowClass;

		public Win32WindowClass(string className, IntPtr? hinstance = null, User32.WndProc wndProc = null) {
			if (className == null) {
				throw new ArgumentNullException("className");
			}
			if (className == string.Empty) {
				throw new ArgumentException("className is empty", "className");
			}
			this.className = className;
			this.moduleHandle = hinstance.HasValue ? hinstance.Value : IntPtr.Zero;

			this.windowClass = new User32.WNDCLASS {
				lpszClassName = this.className,
				lpfnWndProc = wndProc,
				hInstance = this.moduleHandle
			};
			ushort ret = User32.RegisterClassW(ref this.windowClass);
			// The error is read straight after registration, before another call can overwrite it.
			// A failure reporting that the class already exists is accepted, so instances can
			// share a class name.
			int error = Marshal.GetLastWin32Error();

			// Already registered class is OK
			if (ret == 0 && error != Constants.ERROR_CLASS_ALREADY_EXISTS) {
				throw new ApplicationException("Could not register window class");
			}
		}

		void IDisposable.Dispose() {
			this.Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// wasDisposed keeps a second call from destroying the window again.
		/// </summary>
		void Dispose(bool disposing) {
			if (!this.wasDisposed) {
				if (disposing) { /* Nothing to dispose so far */ }

				if (this.windowHandle != IntPtr.Zero) {
					User32.DestroyWindow(this.windowHandle);
					this.windowHandle = IntPtr.Zero;
				}

				this.wasDisposed = true;
			}
		}

		public IntPtr CreateWindow() {
			this.windowHandle = User32.CreateWindowExW(
				0, 
				this.className, 
				string.Empty, 
				0, 
				0, 
				0, 
				0, 
				0, 
				IntPtr.Zero,
				IntPtr.Zero, 
				this.moduleHandle, 
				IntPtr.Zero
			);
			if (this.windowHandle == IntPtr.Zero) {
				throw new ApplicationException();
			}
			return this.windowHandle;
		}
	}
}
