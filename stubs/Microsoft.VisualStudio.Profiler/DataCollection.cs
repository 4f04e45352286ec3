// Stands in for the Visual Studio profiler API DLL (Microsoft.VisualStudio.Profiler.dll):
// DataCollection's CurrentId, StartProfile and StopProfile, recording the profiling state.
namespace Microsoft.VisualStudio.Profiler {
	public enum ProfileLevel { Global = 1, Process = 2, Thread = 3 }

	public enum ProfileOperationResult { OK = 0, ErrorIdDoesNotExist = -1, ErrorLevelDoesNotExist = -2 }

	public static class DataCollection {
		static readonly object sync = new object();

		/// <summary>The id that names the current process: here its process id.</summary>
		public static uint CurrentId { get; } = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;

		/// <summary>Whether profiling was started and not stopped since.</summary>
		public static bool IsProfiling { get; private set; }

		/// <summary>The level given to the last StartProfile or StopProfile that succeeded.</summary>
		public static ProfileLevel Level { get; private set; }

		public static ProfileOperationResult StartProfile(ProfileLevel level, uint id) { return Set(level, id, true); }

		public static ProfileOperationResult StopProfile(ProfileLevel level, uint id) { return Set(level, id, false); }

		static ProfileOperationResult Set(ProfileLevel level, uint id, bool on) {
			if (level < ProfileLevel.Global || level > ProfileLevel.Thread)
				return ProfileOperationResult.ErrorLevelDoesNotExist;
			if (id != CurrentId)
				return ProfileOperationResult.ErrorIdDoesNotExist;
			lock (sync) {
				Level = level;
				IsProfiling = on;
			}
			return ProfileOperationResult.OK;
		}
	}
}
