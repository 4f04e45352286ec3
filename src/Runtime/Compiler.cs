/*
 * Compiles C# source into a library with CodeDOM inside a new GUID-named folder under the given
 * directory, then copies the assembly and its XML documentation to the destination resolved
 * against the process current directory. Compilation runs with the working directory switched, and
 * success means no non-warning errors; otherwise errors holds the joined error texts.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;

using Dorvara.Annotations;
using static Dorvara.Utilities.IO;
namespace Dorvara.Utilities.Runtime
{
	public static class Compiler
	{
		public static bool CompileSourceIntoAssembly([NotNull] string sourceCode, [NotNull] string destinationFilePath,
			string currentDirectory, out string errors, System.Collections.Generic.IEnumerable<string> referencedAssemblies)
		{
			if (sourceCode == null)
			{
				throw new ArgumentNullException("sourceCode");
			}

			currentDirectory = currentDirectory ?? Environment.CurrentDirectory;

			// Path.GetFileName returns null only for a null path, so this is where a null
			// destinationFilePath is rejected.
			var fileName = Path.GetFileName(destinationFilePath);
			if (fileName == null)
			{
				throw new ArgumentException("Invalid destinationFilePath");
			}

			var tempDirectory = Path.Combine(currentDirectory, Guid.NewGuid().ToString());
			Directory.CreateDirectory(tempDirectory);

			var tempAssemblyPath = Path.Combine(tempDirectory, fileName);
			// Replace swaps ".dll" anywhere in the name, e.g. "Foo.dll" gives "Foo.xml".
			var tempXmlDocPath = Path.Combine(tempDirectory, fileName.Replace(".dll", ".xml"));

			CompilerResults results;

			using (var currentDirChangerForCompile = new CurrentDirectoryChanger(currentDirectory))
			{
				var codeProvider = new Microsoft.CSharp.CSharpCodeProvider();

				var compilerParameters = new CompilerParameters
				{
					OutputAssembly = tempAssemblyPath,
					GenerateExecutable = false,
					IncludeDebugInformation = false,
					CompilerOptions = "/doc:\"" + tempXmlDocPath + "\""
				};

				if (referencedAssemblies != null)
				{
					foreach (string file in referencedAssemblies)
					{
						compilerParameters.ReferencedAssemblies.Add(file);
					}
				}

				results = codeProvider.CompileAssemblyFromSource(compilerParameters, sourceCode);
			}

			var encounteredErrors = results.Errors.Cast<CompilerError>().Where(error => !error.IsWarning).ToArray();

			if (encounteredErrors.Length == 0)
			{
				// A rooted destinationFilePath makes Path.Combine ignore the current directory;
				// true overwrites existing files.
				File.Copy(
					tempAssemblyPath,
					Path.Combine(Environment.CurrentDirectory, destinationFilePath),
					true
					);

				File.Copy(
					tempXmlDocPath,
					Path.Combine(Environment.CurrentDirectory, destinationFilePath.Replace(".dll", ".xml")),
					true
					);

				// The temporary folder is deleted only on success and remains after a failed
				// compile.
				Directory.Delete(tempDirectory, true);

				errors = null;
				return true;
			}

			// Each CompilerError is joined through its ToString, and a trailing newline ends the
			// text.
			errors = string.Join(Environment.NewLine, encounteredErrors.AsEnumerable()) + Environment.NewLine;

			return false;
		}
	}
}
