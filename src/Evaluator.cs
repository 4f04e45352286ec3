/*
 * Evaluates JScript expression strings at run time. The static constructor compiles a small
 * JScript class whose Eval method calls eval, loads it in memory once per application domain, and
 * keeps one instance of it. Every EvalTo method routes through EvalToObject, which invokes that
 * method by reflection. The typed variants parse the text form of the result.
 */
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using Microsoft.JScript;

namespace Dorvara.Utilities {
	public class Evaluator {
		//--------------------------------------------------------------------------
		// Fields
		//--------------------------------------------------------------------------
		#region Fields
		private const string JScriptSource =
			"package Evaluator\r\n\t\t\t{\r\n\t\t\t   class Evaluator\r\n\t\t\t   {\r\n\t\t\t\t  public function Eval( expr : String ) : String \r\n\t\t\t\t  { \r\n\t\t\t\t\t return eval( expr ); \r\n\t\t\t\t  }\r\n\t\t\t   }\r\n\t\t\t}";
		private static object evaluator;
		private static Type evaluatorType;
		#endregion

		//--------------------------------------------------------------------------
		// Methods
		//--------------------------------------------------------------------------
		#region Methods

		static Evaluator() {
			evaluator = null;
			evaluatorType = null;
			var compParams = new CompilerParameters();
			compParams.GenerateInMemory = true;
			CompilerResults results = (new JScriptCodeProvider()).CompileAssemblyFromSource(compParams, JScriptSource);
			var assembly = results.CompiledAssembly;
			evaluatorType = assembly.GetType("Evaluator.Evaluator");
			evaluator = Activator.CreateInstance(evaluatorType);
		}

		public static int EvalToInteger(string statement) {
			// The result text must parse as an integer, so an expression such as "5/2", which
			// yields 2.5, throws FormatException.
			return Int32.Parse(EvalToString(statement), Globalization.EnUsFormatter);
		}

		public static double EvalToDouble(string statement) {
			return Double.Parse(EvalToString(statement), Globalization.EnUsFormatter);
		}

		public static string EvalToString(string statement) {
			return EvalToObject(statement).ToString();
		}

		public static object EvalToObject(string statement) {
			// Any exception raised inside the script surfaces wrapped in
			// TargetInvocationException.
			return evaluatorType.InvokeMember("Eval", System.Reflection.BindingFlags.InvokeMethod, null, evaluator, new object[]{statement});
		}
		#endregion
	}
}
