/*
 * Compiles a small C# class with Compiler.CompileSourceIntoAssembly and checks the result. The
 * assembly must load and add, its XML documentation must hold the member entry, the current
 * directory must be unchanged, and only the dll and the xml may remain in the folder. A source
 * with a type error must then fail with CS0029 in the error text and leave no dll.
 */
using System;
using System.IO;
using System.Reflection;
using Dorvara.Utilities.Runtime;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class CompilerTests {
		[Fact]
		public void CompilesSourceIntoAnAssemblyAndItsDocumentation() {
			var folder = Path.Combine(Path.GetTempPath(), "CompilerTests." + Guid.NewGuid());
			Directory.CreateDirectory(folder);
			var before = Environment.CurrentDirectory;
			try {
				const string source = "/// <summary>Adds.</summary>\npublic static class Adder { /// <summary>Sum.</summary>\npublic static int Add(int a, int b) { return a + b; } }";
				string errors;
				Assert.True(Compiler.CompileSourceIntoAssembly(source, Path.Combine(folder, "Adder.dll"), folder, out errors, new[] { "System.dll" }));
				Assert.Null(errors);
				Assert.Equal(before, Environment.CurrentDirectory);
				// Loading from bytes leaves the file unlocked, so the finally block can delete the
				// folder.
				var adder = Assembly.Load(File.ReadAllBytes(Path.Combine(folder, "Adder.dll"))).GetType("Adder");
				Assert.Equal(5, adder.GetMethod("Add").Invoke(null, new object[] { 2, 3 }));
				Assert.Contains("<member name=\"M:Adder.Add(System.Int32,System.Int32)\">", File.ReadAllText(Path.Combine(folder, "Adder.xml")));
				Assert.Equal(2, Directory.GetFileSystemEntries(folder).Length); // the temporary folder is gone

				Assert.False(Compiler.CompileSourceIntoAssembly("public class Bad { int F() { return \"x\"; } }", Path.Combine(folder, "Bad.dll"), folder, out errors, null));
				Assert.Contains("CS0029", errors);
				Assert.False(File.Exists(Path.Combine(folder, "Bad.dll")));
			} finally {
				Directory.Delete(folder, true);
			}
		}
	}
}
