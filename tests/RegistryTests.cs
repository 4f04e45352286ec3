using System;
using Microsoft.Win32;
using Xunit;

namespace Dorvara.Utilities.Tests {
	// Mono keeps LocalMachine under /etc/mono/registry (or MONO_REGISTRY_PATH); the test removes what it adds.
	// Each check opens the key afresh: a key Mono has open does not see what other handles write.
	public class RegistryTests {
		[Fact]
		public void SetsBrowserEmulationForThisProcess() {
			const string ms = @"SOFTWARE\Microsoft", path = ms + @"\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION";
			var created = Registry.LocalMachine.OpenSubKey(ms) == null;
			var name = System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".exe";
			using (var key = Registry.LocalMachine.CreateSubKey(path))
				key.SetValue(name, "not a number");
			try {
				Assert.True(Runtime.Process.SetInternetExplorerVersionForWebControlInCurrentProcess(11000));
				using (var key = Registry.LocalMachine.OpenSubKey(path)) {
					Assert.Equal(11000, key.GetValue(name));
					Assert.Equal(RegistryValueKind.DWord, key.GetValueKind(name));
				}
				Assert.True(Runtime.Process.SetInternetExplorerVersionForWebControlInCurrentProcess(11001));
				Assert.True(Runtime.Process.SetInternetExplorerVersionForWebControlInCurrentProcess(11001));
				using (var key = Registry.LocalMachine.OpenSubKey(path))
					Assert.Equal(11001, key.GetValue(name));
			} finally {
				using (var key = Registry.LocalMachine.OpenSubKey(path, true))
					key.DeleteValue(name, false);
				if (created)
					Registry.LocalMachine.DeleteSubKeyTree(ms);
			}
			// Without the key, the key is created.
			if (created) {
				Assert.True(Runtime.Process.SetInternetExplorerVersionForWebControlInCurrentProcess(11000));
				using (var key = Registry.LocalMachine.OpenSubKey(path))
					Assert.Equal(11000, key.GetValue(name));
				Registry.LocalMachine.DeleteSubKeyTree(ms);
			}
		}
	}
}
