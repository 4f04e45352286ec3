using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dorvara.Utilities.Example {
	/// <summary>Uses the library for a few everyday tasks and prints what comes back.</summary>
	static class Program {
		static void Main() {
			// Expressions typed by a user, evaluated through JScript.
			foreach (var expression in new[] { "6*7", "2.5*(3+1)", "Math.max(3, 9)" })
				Console.WriteLine(expression + " = " + Evaluator.EvalToDouble(expression));

			// Notes kept per file, whatever the spelling of the path.
			var notes = new FileSet<string>();
			notes.TryAddFile("Docs/Readme.TXT", "first note");
			notes.TryAddFile("docs/readme.txt", "second note"); // the same file: the first note stays
			string note;
			notes.TryGetValue("./DOCS/README.txt", out note);
			Console.WriteLine("files: " + notes.Count + ", note: " + note + ", stored as " + Path.GetFileName(notes.GetFullPath("docs/readme.txt")));

			// A hex dump of some bytes, wrapped at 12 columns, and read back.
			var dump = Encoding.ASCII.GetBytes("Dorvara!").ToHexDump(12);
			Console.WriteLine(dump);
			Console.WriteLine("read back: " + Encoding.ASCII.GetString(StringExtensions.ReadHexDump(dump)));

			// Type names as a user writes them, and the types they name.
			Console.WriteLine(Types.GetUserFriendlyTypeName(typeof(Dictionary<int, string[]>)));
			var type = Types.GetAssemblyType("System.Collections.Generic.List<System.Int32>");
			Console.WriteLine(type.GetUndecoratedGenericTypeName() + " is numeric list: " + type.GetGenericArguments()[0].IsNumericType());
		}
	}
}
