// Stands in for Microsoft's JScript .NET compiler (Microsoft.JScript.JScriptCodeProvider), which Mono lacks.
// It reads JScript .NET source of the shape `package P { class C { public function F( a : T ) : R { body } } }`,
// emits a real in-memory assembly (System.Reflection.Emit) with a public type P.C, and each of its functions
// runs its body in the Jint JavaScript interpreter, with the parameters bound by name and the result
// converted to the declared return type. The assembly is always built in memory.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Jint;
using Jint.Native;
using Jint.Runtime;

namespace Microsoft.JScript {
	public class JScriptCodeProvider : CodeDomProvider {
		private static int assemblyCount;

		public override string FileExtension { get { return "js"; } }

		// The obsolete CodeDom entry points: this stand-in only compiles from source text.
		[Obsolete]
		public override ICodeGenerator CreateGenerator() {
			throw new NotSupportedException("This JScript provider does not generate code from a CodeDom tree.");
		}

		[Obsolete]
		public override ICodeCompiler CreateCompiler() {
			throw new NotSupportedException("This JScript provider compiles only through CompileAssemblyFromSource.");
		}

		public override CompilerResults CompileAssemblyFromSource(CompilerParameters options, params string[] sources) {
			var results = new CompilerResults(options.TempFiles);
			var classes = new List<ClassDecl>();
			foreach (string source in sources) {
				try {
					classes.AddRange(new Parser(source).ParseProgram());
				} catch (SyntaxError e) {
					// Only syntax errors are reported here, each with an empty file name and the
					// same code. The real JScript compiler also reports type and semantic errors;
					// in this stub those surface only when a function runs in Jint.
					results.Errors.Add(new CompilerError("", e.Line, e.Column, "JS1002", e.Message));
				}
			}
			if (results.Errors.HasErrors) {
				results.NativeCompilerReturnValue = 1;
				return results;
			}
			// CompilerParameters such as OutputAssembly and ReferencedAssemblies are ignored here.
			// The real provider passes them to the JScript compiler, which writes the assembly
			// where they say.
			results.CompiledAssembly = Emit(classes);
			return results;
		}

		private static Assembly Emit(List<ClassDecl> classes) {
			var name = new AssemblyName("JScriptAssembly" + Interlocked.Increment(ref assemblyCount));
			AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);
			ModuleBuilder module = assembly.DefineDynamicModule(name.Name);
			MethodInfo invoke = typeof(Func<object[], object>).GetMethod("Invoke");
			foreach (ClassDecl cls in classes) {
				TypeBuilder type = module.DefineType(cls.FullName, TypeAttributes.Public | TypeAttributes.Class);
				type.DefineDefaultConstructor(MethodAttributes.Public);
				for (int m = 0; m < cls.Functions.Count; m++) {
					Function f = cls.Functions[m];
					FieldBuilder field = type.DefineField("function" + m, typeof(Func<object[], object>), FieldAttributes.Private | FieldAttributes.Static);
					MethodAttributes attributes = (f.IsPublic ? MethodAttributes.Public : MethodAttributes.Private) | (f.IsStatic ? MethodAttributes.Static : 0);
					MethodBuilder method = type.DefineMethod(f.Name, attributes, f.ReturnType, f.ParameterTypes.ToArray());
					for (int i = 0; i < f.ParameterNames.Count; i++) {
						method.DefineParameter(i + 1, ParameterAttributes.None, f.ParameterNames[i]);
					}
					// body: return (R)functionM(new object[] { a, b, ... });
					ILGenerator il = method.GetILGenerator();
					il.Emit(OpCodes.Ldsfld, field);
					il.Emit(OpCodes.Ldc_I4, f.ParameterNames.Count);
					il.Emit(OpCodes.Newarr, typeof(object));
					for (int i = 0; i < f.ParameterNames.Count; i++) {
						il.Emit(OpCodes.Dup);
						il.Emit(OpCodes.Ldc_I4, i);
						il.Emit(OpCodes.Ldarg, (short)(f.IsStatic ? i : i + 1));
						if (f.ParameterTypes[i].IsValueType) {
							il.Emit(OpCodes.Box, f.ParameterTypes[i]);
						}
						il.Emit(OpCodes.Stelem_Ref);
					}
					il.Emit(OpCodes.Callvirt, invoke);
					if (f.ReturnType == typeof(void)) {
						il.Emit(OpCodes.Pop);
					} else {
						il.Emit(OpCodes.Unbox_Any, f.ReturnType);
					}
					il.Emit(OpCodes.Ret);
				}
				Type created = type.CreateType();
				for (int m = 0; m < cls.Functions.Count; m++) {
					created.GetField("function" + m, BindingFlags.NonPublic | BindingFlags.Static)
						.SetValue(null, new Func<object[], object>(cls.Functions[m].Call));
				}
			}
			return assembly;
		}

		private class ClassDecl {
			public string FullName;
			public List<Function> Functions = new List<Function>();
		}

		private class Function {
			public string Name, Body;
			public bool IsPublic, IsStatic;
			public Type ReturnType = typeof(object);
			public List<string> ParameterNames = new List<string>();
			public List<Type> ParameterTypes = new List<Type>();

			public string Source {
				get { return "function " + Name + "(" + string.Join(", ", ParameterNames) + ") {" + Body + "}"; }
			}

			// Runs the body in a fresh Jint engine and converts the result to the declared return type.
			public object Call(object[] args) {
				// The real provider compiles bodies to IL. Here each call re-parses the source in
				// a new Jint engine, so nothing persists from one call to the next.
				JsValue result = new Engine().Execute(Source).Invoke(Name, args);
				if (ReturnType == typeof(void)) return null;
				if (ReturnType == typeof(string)) return result.IsNull() || result.IsUndefined() ? null : TypeConverter.ToString(result);
				if (ReturnType == typeof(int)) return TypeConverter.ToInt32(result);
				if (ReturnType == typeof(double)) return TypeConverter.ToNumber(result);
				if (ReturnType == typeof(bool)) return TypeConverter.ToBoolean(result);
				return result.ToObject();
			}
		}

		private class SyntaxError : Exception {
			public readonly int Line, Column;
			public SyntaxError(int line, int column, string message) : base(message) {
				Line = line;
				Column = column;
			}
		}

		// Reads packages, classes and functions; function bodies are kept as text and checked by Jint's parser.
		private class Parser {
			private static readonly Dictionary<string, Type> types = new Dictionary<string, Type> {
				{ "String", typeof(string) }, { "System.String", typeof(string) },
				{ "int", typeof(int) }, { "Int32", typeof(int) }, { "System.Int32", typeof(int) },
				{ "double", typeof(double) }, { "Number", typeof(double) }, { "Double", typeof(double) }, { "System.Double", typeof(double) },
				{ "boolean", typeof(bool) }, { "Boolean", typeof(bool) }, { "System.Boolean", typeof(bool) },
				{ "Object", typeof(object) }, { "System.Object", typeof(object) }, { "void", typeof(void) },
			};
			private static readonly string[] modifiers = { "public", "private", "protected", "internal", "static", "final", "abstract" };
			private readonly string text;
			private int pos;

			public Parser(string text) {
				this.text = text;
			}

			public List<ClassDecl> ParseProgram() {
				var classes = new List<ClassDecl>();
				while (Peek() != null) {
					if (Peek() == "package") {
						Next();
						string package = Name();
						Expect("{");
						while (Peek() != "}" && Peek() != null) {
							classes.Add(ParseClass(package + "."));
						}
						Expect("}");
					} else {
						classes.Add(ParseClass(""));
					}
				}
				return classes;
			}

			private ClassDecl ParseClass(string prefix) {
				Modifiers();
				Expect("class");
				var cls = new ClassDecl { FullName = prefix + Name() };
				Expect("{");
				while (Peek() != "}" && Peek() != null) {
					cls.Functions.Add(ParseFunction());
				}
				Expect("}");
				return cls;
			}

			private Function ParseFunction() {
				List<string> mods = Modifiers();
				Expect("function");
				var f = new Function { Name = Name(), IsPublic = !mods.Contains("private") && !mods.Contains("protected"), IsStatic = mods.Contains("static") };
				Expect("(");
				while (Peek() != ")") {
					if (f.ParameterNames.Count > 0) Expect(",");
					f.ParameterNames.Add(Name());
					f.ParameterTypes.Add(Peek() == ":" ? TypeName() : typeof(object));
				}
				Next();
				if (Peek() == ":") f.ReturnType = TypeName();
				Expect("{");
				int start = pos;
				SkipBlock();
				f.Body = text.Substring(start, pos - 1 - start);
				try {
					new Jint.Parser.JavaScriptParser().Parse(f.Source);
				} catch (Jint.Parser.ParserException e) {
					// the body starts on the source's line of its '{'; Source puts it on line 1
					int line = LineOf(start) + e.LineNumber - 1;
					throw new SyntaxError(line, e.Column, e.Description ?? e.Message);
				}
				return f;
			}

			private List<string> Modifiers() {
				var mods = new List<string>();
				while (Array.IndexOf(modifiers, Peek()) >= 0) mods.Add(Next());
				return mods;
			}

			private Type TypeName() {
				Expect(":");
				int at = pos;
				string name = Name();
				Type type;
				// Only the type names in the table are accepted here, whereas JScript .NET
				// annotations accept any .NET type from the referenced assemblies.
				if (!types.TryGetValue(name, out type)) throw Error(at, "Type '" + name + "' is not supported");
				return type;
			}

			private string Name() {
				SkipSpace();
				int at = pos;
				string name = Next();
				if (name == null || !(char.IsLetter(name[0]) || name[0] == '_' || name[0] == '$')) throw Error(at, "Identifier expected");
				return name;
			}

			private void Expect(string token) {
				SkipSpace();
				int at = pos;
				if (Next() != token) throw Error(at, "'" + token + "' expected");
			}

			private string Peek() {
				int save = pos;
				string token = Next();
				pos = save;
				return token;
			}

			// A token: a (dotted) name, or one character; null at the end.
			private string Next() {
				SkipSpace();
				if (pos >= text.Length) return null;
				int start = pos;
				while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '$' || (text[pos] == '.' && pos > start))) pos++;
				if (pos == start) pos++;
				return text.Substring(start, pos - start);
			}

			private void SkipSpace() {
				while (pos < text.Length) {
					if (char.IsWhiteSpace(text[pos])) pos++;
					else if (At("//")) { while (pos < text.Length && text[pos] != '\n') pos++; }
					else if (At("/*")) {
						int end = text.IndexOf("*/", pos + 2, StringComparison.Ordinal);
						if (end < 0) throw Error(pos, "Unterminated comment");
						pos = end + 2;
					} else break;
				}
			}

			// Moves past the '}' that closes the block whose '{' was just read, skipping strings and comments.
			private void SkipBlock() {
				int open = pos - 1, depth = 1;
				while (depth > 0) {
					SkipSpace();
					if (pos >= text.Length) throw Error(open, "Unmatched '{'");
					char c = text[pos++];
					if (c == '{') depth++;
					else if (c == '}') depth--;
					else if (c == '"' || c == '\'') {
						while (pos < text.Length && text[pos] != c && text[pos] != '\n') pos += text[pos] == '\\' ? 2 : 1;
						pos++;
					}
				}
			}

			private bool At(string s) {
				return string.CompareOrdinal(text, pos, s, 0, s.Length) == 0;
			}

			private int LineOf(int index) {
				int line = 1;
				for (int i = 0; i < index && i < text.Length; i++) if (text[i] == '\n') line++;
				return line;
			}

			private SyntaxError Error(int index, string message) {
				int lineStart = index > 0 ? text.LastIndexOf('\n', Math.Min(index, text.Length) - 1) + 1 : 0;
				return new SyntaxError(LineOf(index), index - lineStart + 1, message);
			}
		}
	}
}
