/*
 * Prepends a directory to this process's PATH for the object's lifetime and restores the saved
 * value on Dispose.
 */
using System;
using System.IO;

namespace Dorvara.Utilities.Runtime {
	/// <summary>Puts a directory at the front of the PATH variable until disposed.</summary>
	public sealed class TemporaryAddToPathList : IDisposable {
		const string PathVariable = "PATH";
		readonly string previousPath;

		public TemporaryAddToPathList(string directory) {
			previousPath = Environment.GetEnvironmentVariable(PathVariable);
			// A missing or empty PATH becomes just the directory, with no trailing separator.
			Environment.SetEnvironmentVariable(PathVariable, string.IsNullOrEmpty(previousPath) ? directory : directory + Path.PathSeparator + previousPath);
		}

		public void Dispose() {
			Environment.SetEnvironmentVariable(PathVariable, previousPath);
		}
	}
}
