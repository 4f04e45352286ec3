using System;
using System.Collections.Generic;
using System.IO;
using System.CodeDom.Compiler;
using System.Linq;
using Dorvara.Annotations;
using Dorvara.Utilities.IO;

using CSharp = Microsoft.CSharp.CSharpCodeProvider;

namespace Dorvara.Utilities.Runtime
{
	public static class Compiler
	{
		public static bool CompileSourceIntoAssembly(
			[NotNull] string sourceCode, 
			[NotNull] string destinationFilePath, 
			string currentDirectory, 
			out string errors,
			IEnumerable<string> referencedAssemblies)
		{
			if (sourceCode == null)
			{
				throw new ArgumentNullException("sourceCode");
			}
			// A null directory means the process's current directory.
			currentDirectory = currentDirectory ?? Environment.CurrentDirectory;
			var destinationFileName = Path.GetFileName(destinationFilePath);
			if (destinationFileName == null)
			{
				throw new ArgumentException("Invalid destinationFilePath");
			}
			// Output goes to a fresh GUID folder first, so a failed build never overwrites the
			// existing destination files.
			var temporaryPath = Path.Combine(currentDirectory, Guid.NewGuid().ToString());
			Directory.CreateDirectory(temporaryPath);
			var temporaryFilePath = Path.Combine(temporaryPath, destinationFileName);
			// The documentation name is found by replacing ".dll" with ".xml", so a name without
			// ".dll" makes the XML path equal the assembly path.
			var temporaryDocumentationPath = Path.Combine(temporaryPath, destinationFileName.Replace(".dll", ".xml"));

			CSharp codeProvider = new CSharp();
			var parameters = new CompilerParameters
			                 {
			                 	OutputAssembly = temporaryFilePath,
								GenerateExecutable = false,
								IncludeDebugInformation = false,
								CompilerOptions = "/doc:\"" + temporaryDocumentationPath + "\""
			                 };

			if (referencedAssemblies != null)
			{
				foreach (var assemblyName in referencedAssemblies)
				{
					parameters.ReferencedAssemblies.Add(assemblyName);
				}
			}

			CompilerResults results;
			// Relative reference paths resolve against currentDirectory only while this block
			// runs.
			using (new CurrentDirectoryChanger(currentDirectory))
			{
				results = codeProvider.CompileAssemblyFromSource(parameters, sourceCode);
			}
			
			// Only warnings remain acceptable; any error counts as failure.
			var potentialErrors = results.Errors.Cast<CompilerError>().Where(error => !error.IsWarning).ToArray();
			if (potentialErrors.Length == 0)
			{
				// A rooted destinationFilePath replaces the current directory in Path.Combine.
				File.Copy(temporaryFilePath, Path.Combine(Environment.CurrentDirectory, destinationFilePath), true);
				File.Copy(temporaryDocumentationPath, Path.Combine(Environment.CurrentDirectory, destinationFilePath.Replace(".dll", ".xml")), true);
				Directory.Delete(temporaryPath, true);
				errors = null;
				return true;
			}
			else
			{
				// On failure the temporary folder is left in place.
				errors = string.Join<CompilerError>(Environment.NewLine, potentialErrors) + Environment.NewLine;
				return false;
			}
		}
	}
}
