/*
 * Checks that Win32WindowClass registers a window class by name and creates windows of it. After
 * disposal the window is gone, so DestroyWindow on its handle fails; null and empty names are
 * rejected.
 */
using System;
using Dorvara.Utilities.Runtime;
using Dorvara.Utilities.Runtime.PInvoke;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class Win32WindowClassTests {
		[Fact]
		public void RegistersClassAndCreatesWindowUntilDisposed() {
			IntPtr window;
			using (var windowClass = new Win32WindowClass("DorvaraTestWindow")) {
				window = windowClass.CreateWindow();
				Assert.NotEqual(IntPtr.Zero, window);
				// The class is registered already: a second instance of it still makes its window.
				using (var again = new Win32WindowClass("DorvaraTestWindow"))
					Assert.NotEqual(IntPtr.Zero, again.CreateWindow());
			}
			Assert.False(User32.DestroyWindow(window));
			Assert.Throws<ArgumentNullException>(() => new Win32WindowClass(null));
			Assert.Throws<ArgumentException>(() => new Win32WindowClass(""));
		}
	}
}
