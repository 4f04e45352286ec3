namespace Dorvara.Utilities.Runtime.PInvoke {
	public static class Constants {
		/// <summary>The Win32 last error of RegisterClass for a class that is already registered.</summary>
		public const int ERROR_CLASS_ALREADY_EXISTS = 1410;
	}
}
