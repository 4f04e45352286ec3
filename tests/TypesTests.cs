/*
 * Exercises the Types helpers that convert between decorated names (A<B,C>), undecorated CLR names
 * (A`2[B,C]) and C# keyword names. They also resolve type names to Type objects, including nested
 * and generic ones, and turn strings into values or value arrays. Converters are handed back as
 * cached delegates, checked with Assert.Same. The parsing test switches to de-DE to show that a
 * decimal point is still read as one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class TypesTests {
		/// <summary>
		/// Nested type used to check that a dotted path ending in Outer.Inner resolves to it.
		/// </summary>
		public class Outer { public class Inner { } }

		[Fact]
		public void ConvertsBetweenDecoratedUndecoratedAndUserFriendlyNames() {
			Assert.Equal("System.Collections.Generic.Dictionary`2", Types.GetUndecoratedGenericTypeName("System.Collections.Generic.Dictionary<int,string>"));
			// With both flags set, the arguments stay in square brackets and nested generics are
			// converted recursively.
			Assert.Equal("N.A`2[int,N.B`1[string]]", Types.GetUndecoratedGenericTypeName("N.A<int,N.B<string>>", true, true));
			// Without instance arguments, placeholder names T1 and T2 are made up; passing false
			// leaves the brackets empty.
			Assert.Equal("N.A<T1,T2>", Types.GetDecoratedGenericTypeName("N.A`2"));
			Assert.Equal("N.A<,>", Types.GetDecoratedGenericTypeName("N.A`2", false));
			Assert.Equal("N.A<B,C>", Types.GetDecoratedGenericTypeName("N.A`2[B,C]"));
			Assert.Equal("System.Collections.Generic.Dictionary<int,string[]>", typeof(Dictionary<int, string[]>).GetDecoratedGenericTypeName());
			Assert.Equal("System.Collections.Generic.Dictionary`2[int,string[]]", typeof(Dictionary<int, string[]>).GetUndecoratedGenericTypeName());
			// The instance arguments and the trailing assembly name are both dropped, leaving the
			// arity form.
			Assert.Equal("N.A`2", Types.RemoveUndecoratedGenericInstanceTypes("N.A`2[B,C], Asm"));
			Assert.Equal(new[] { "B", "C" }, Types.GetUndecoratedGenericArguments("N.A`2[B,C], Asm"));
			Assert.Equal(new[] { "B", "C" }, Types.GetDecoratedGenericArguments("N.A<B,C>"));
			Assert.Equal("N.A<,>", Types.RemoveDecoratedGenericInstanceTypes("N.A<B,C>"));
			Assert.Equal("N.A<T>", Types.ReplaceGenericArgumentInstancesWithTypes("N.A<B>"));
			Assert.Equal("N.A", Types.RemoveGenericArguments("N.A<B>"));
			Assert.Equal("N.M", Types.GetNamespace("N.M.A"));
			Assert.True(Types.IsDecoratedGenericInstance("A<B>") && Types.IsUndecoratedGenericInstance("A`1[B]"));
			// Both parts must hold: placeholder-like names such as TKey and T1 are not an instance
			// list, while an ordinary name like Type is.
			Assert.False(Types.IsGenerericTypeInstanceList(new[] { "TKey", "T1" }) || !Types.IsGenerericTypeInstanceList(new[] { "Type" }));

			string typeName, assembly;
			string[] arguments;
			// Assembly-qualified arguments sit in their own brackets and keep their ", X" part,
			// and the outer assembly name is split off separately.
			Types.SplitUndecoratedGenericTypeName("N.A`2[[B, X],[C, Y]], Asm", out typeName, out assembly, out arguments);
			Assert.Equal(new[] { "N.A`2", "Asm", "B, X", "C, Y" }, new[] { typeName, assembly, arguments[0], arguments[1] });
			// For decorated input, the type name keeps empty placeholders and the arguments come
			// back as written.
			Types.SplitDecoratedGenericTypeName("N.A<T1,T2>, Asm", out typeName, out assembly, out arguments);
			Assert.Equal(new[] { "N.A<,>", "Asm", "T2" }, new[] { typeName, assembly, arguments[1] });
			Types.GetTypeAndAssemblyNames("N.A<B,C>, Asm", out typeName, out assembly);
			Assert.Equal(new[] { "N.A<B,C>", "Asm" }, new[] { typeName, assembly });

			// arrays and user-friendly names
			Assert.Equal("int[]", Types.GetUserFriendlyTypeName(typeof(int[])));
			// Full system names of arguments turn into C# keywords such as double.
			Assert.Equal("System.Collections.Generic.List<double>", Types.GetUserFriendlyTypeName("System.Collections.Generic.List<System.Double>"));
			Assert.Equal("System.Int32[,]", Types.GetFullSystemTypeName("int[,]"));
			string specifier;
			// The stripped specifier can be applied back to the element type, rebuilding int[].
			Assert.Equal("int", Types.GetTypeNameWithoutArraySpecifier("int[]", out specifier));
			Assert.Equal(typeof(int[]), Types.ApplyArraySpecifierToType(typeof(int), specifier));
			// Only generic arguments are opened: List<int> becomes List<>, while string stays as
			// it is.
			Assert.Equal(typeof(Dictionary<,>).MakeGenericType(typeof(string), typeof(List<>)), typeof(Dictionary<string, List<int>>).ExtractGenericTypeDefinition());
		}

		[Fact]
		public void FindsTypesByName() {
			// Plain, assembly-qualified, undecorated generic and decorated generic names all
			// resolve; an unknown name gives null rather than an exception.
			Assert.Equal(typeof(int), Types.GetAssemblyType("System.Int32"));
			Assert.Equal(typeof(TypesTests), Types.GetAssemblyType("Dorvara.Utilities.Tests.TypesTests, Dorvara.Utilities.Tests"));
			Assert.Equal(typeof(List<int>), Types.GetAssemblyType("System.Collections.Generic.List`1[System.Int32]"));
			Assert.Equal(typeof(List<TypesTests>), Types.GetAssemblyType("System.Collections.Generic.List<Dorvara.Utilities.Tests.TypesTests>"));
			Assert.Null(Types.GetAssemblyType("No.Such.Type"));
			Assert.Equal(typeof(Outer.Inner), Types.GetPotentiallyNestedType(GetType().Assembly, "Dorvara.Utilities.Tests.TypesTests.Outer.Inner"));
			Assert.Null(Types.GetPotentiallyNestedType(GetType().Assembly, "Nowhere"));
		}

		[Fact]
		public void ConvertsValues() {
			var toLong = Types.GetPrimitiveTypeConverter(typeof(int), typeof(long));
			Assert.Equal(5L, toLong(5));
			Assert.Same(toLong, Types.GetPrimitiveTypeConverter(typeof(int), typeof(long)));
			// The int to byte converter wraps instead of checking: 300 - 256 = 44.
			Assert.Equal((byte)44, Types.GetPrimitiveTypeConverter(typeof(int), typeof(byte))(300));
			Assert.Equal(new[] { 1, 2 }, Types.GetPrimitiveTypeConverter(typeof(List<int>), typeof(int[]))(new List<int> { 1, 2 }));
			// No converter exists from string to int, and that is signalled by null.
			Assert.Null(Types.GetPrimitiveTypeConverter(typeof(string), typeof(int)));

			Assert.Equal(7, Types.GetValueOrValueArrayFromString("7", typeof(int)));
			// Braced, comma-separated text becomes an array of the element type.
			Assert.Equal(new[] { 1.5, 2 }, Types.GetValueOrValueArrayFromString("{1.5, 2}", typeof(double)));
			Assert.Throws<FormatException>(() => Types.GetValueOrValueArrayFromString("1.2", typeof(Version))); // no (string, CultureInfo) constructor
			object result;
			// The Try form reports failure, with a null result, for bad text, for a bad array
			// element and for an out-of-range value.
			Assert.False(Types.TryGetValueOrValueArrayFromString("x", typeof(int), out result));
			Assert.Null(result);
			Assert.False(Types.TryGetValueOrValueArrayFromString("{1, y}", typeof(int), out result));
			Assert.True(Types.TryGetValueOrValueArrayFromString("{1, 2}", typeof(long), out result));
			Assert.Equal(new[] { 1L, 2L }, result);
			Assert.False(Types.TryGetValueOrValueArrayFromString("300", typeof(byte), out result)); // overflow
			var culture = Thread.CurrentThread.CurrentCulture;
			// Under de-DE the comma is the decimal separator, yet "1.5" still reads as 1.5, both
			// alone and inside braces.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try {
				Assert.Equal(1.5, Types.GetValueOrValueArrayFromString("1.5", typeof(double)));
				Assert.Equal(new[] { 1.5 }, Types.GetValueOrValueArrayFromString("{1.5}", typeof(double)));
			} finally {
				Thread.CurrentThread.CurrentCulture = culture;
			}

			Assert.True(typeof(decimal).IsNumericType() && typeof(byte).IsNumericType());
			Assert.False(typeof(string).IsNumericType() || typeof(bool).IsNumericType());
			// Types.GetType picks a type from text: digits give int, true gives bool, and anything
			// else gives string.
			Assert.Equal(typeof(int), Types.GetType("12"));
			Assert.Equal(typeof(bool), Types.GetType("true"));
			Assert.Equal(typeof(string), Types.GetType("abc"));
		}
	}
}
