using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace Dorvara {
	internal static class GlobalAssemblyInfo {
		public const string AssemblyCompany = "Dorvara";
		public const string AssemblyCopyright = "Copyright © Dorvara Inc 2004-2014";
		public const string LabVersion = "1.0.6.0";
	}
}
