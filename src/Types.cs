namespace Dorvara.Utilities
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Reflection.Emit;
	using System.Text.RegularExpressions;
	using Dorvara.Annotations;

	/// <summary>
	/// This class contains utility methods for working with types
	/// </summary>
	public static class Types
	{
		#region Private data
		/// <summary>
		/// Groups: 1 is the name before '&lt;', 2 the argument list (empty for "List&lt;&gt;"), 4
		/// the assembly text after a comma following '&gt;'. The argument group is lazy, so a name
		/// with nested '&lt;' splits at the first '&gt;' only when that ends the string or precedes
		/// the assembly.
		/// </summary>
		private static readonly Regex		DecoratedGenericClassPattern		= new Regex("^([^<]+)<(.+?)?>(,[ \\t]*(.+))?$", RegexOptions.Compiled);
		/// <summary>
		/// Groups: 2 is the dotted base name, 3 the arity digits after the backtick, 4 the
		/// bracketed argument list, 6 the assembly text. For "N.A`2[B,C], Asm" these are "N.A",
		/// "2", "[B,C]" and "Asm".
		/// </summary>
		private static readonly Regex		UndecoratedGenericClassPattern		= new Regex("^(([\\w\\.]+)`(\\d+)(?:\\[\\])?(\\[.+\\])?)(,[ \\t]*(.+))?$", RegexOptions.Compiled);
		/// <summary>
		/// The type part is either a plain identifier or anything ending in '&gt;' or ']', so
		/// commas inside generic argument lists are not taken as the assembly separator.
		/// </summary>
		private static readonly Regex		TypeAndAssemblyNamePattern			= new Regex("^([\\w\\d_`\\.]+|.+>|.+]),[ \\t]*(.+)$", RegexOptions.Compiled);

		private static readonly ConcurrentDictionary<ulong, ConverterDelegate> ConvertersCache = new ConcurrentDictionary<ulong, ConverterDelegate>();

		// supported types
		private static readonly Dictionary<Type, OpCode> SupportedPrimitiveTypes = new Dictionary<Type, OpCode> {
			{ typeof(sbyte), OpCodes.Conv_I1 },
			{ typeof(short), OpCodes.Conv_I2 },
			{ typeof(int), OpCodes.Conv_I4 },
			{ typeof(long), OpCodes.Conv_I8 },
			{ typeof(byte), OpCodes.Conv_U1 },
			{ typeof(ushort), OpCodes.Conv_U2 },
			{ typeof(uint), OpCodes.Conv_U4 },
			{ typeof(ulong), OpCodes.Conv_U8 },
			{ typeof(float), OpCodes.Conv_R4 },
			{ typeof(double), OpCodes.Conv_R8 },
		};

		/// <summary>
		/// Matches backtick names with at most one bracket level and no assembly part; "A`2[B,C]"
		/// gives "A", "2", "[B,C]".
		/// </summary>
		private static readonly Regex UndecoratedTypeNamePattern = new Regex("^([^`]+)`([\\d]+)(\\[[^\\]]+\\])?$", RegexOptions.Compiled);

		/// <summary>
		/// Cache keyed by type name without assembly; WeakReference lets types from unloadable
		/// contexts be collected, in which case the lookup falls back to a fresh search.
		/// </summary>
		private static Dictionary<string, WeakReference> types = new Dictionary<string, WeakReference>();

		// user-friendly names of system and Dorvara types
        // NOTE: don't change the keys and values - we use keys for converting fullsystem type names to user friendly type names and values for the opposite
        private static readonly Dictionary<string, string> UserFriendlyTypeNames = new Dictionary<string, string> {
			{ typeof(bool).FullName, "bool" },
			{ typeof(byte).FullName, "byte" },
            { typeof(sbyte).FullName, "sbyte" },
			{ typeof(char).FullName, "char" },
			{ typeof(string).FullName, "string" },
	        { typeof(short).FullName, "short" },
	        { typeof(ushort).FullName, "ushort" },
			{ typeof(int).FullName, "int" },
            { typeof(uint).FullName, "uint" },
			{ typeof(long).FullName, "long" },
            { typeof(ulong).FullName, "ulong" },
			{ typeof(float).FullName, "float" },
			{ typeof(double).FullName, "double" },
			{ typeof(decimal).FullName, "decimal" },
			{ "Dorvara.Geometry.Vector4", "vector4" },
			{ "Dorvara.Geometry.Vector3", "vector3" },
			{ "Dorvara.Geometry.Vector2", "vector2" },
			{ "Dorvara.Geometry.Matrix4", "matrix4" },
            { "Dorvara.Geometry.Matrix3", "matrix3" },
            { "Dorvara.Geometry.Matrix2", "matrix2" },
            { "Dorvara.Geometry.XForm2", "xform2" },
			{ "Dorvara.Geometry.XForm3", "xform3" },
			{ "Dorvara.Graphics.Color4b", "color4b" },
        };

		/// <summary>
		/// Group 2 holds any trailing run of '[', ']' and ',', so "int[,]" gives "int" and "[,]";
		/// names containing '[' earlier do not match.
		/// </summary>
		private static readonly Regex ArraySpecifierPattern = new Regex("^([^\\[]+)([\\[\\],]+)?$", RegexOptions.Compiled);
		/// <summary>
		/// A value list is text wholly wrapped in braces with no closing brace inside, as "{1, 2,
		/// 3}".
		/// </summary>
		private static readonly Regex ValueArrayPattern = new Regex("^\\{[^\\}]+\\}$", RegexOptions.Compiled);
		#endregion
		#region Nested types
		/// <summary>
		/// This type represents the conversion function delegate
		/// </summary>
		public delegate object ConverterDelegate(object value);
		#endregion

		#region Static private methods
		private static ConverterDelegate CreateConverter(Type typeFrom, Type typeTo)
		{
			// The dynamic method takes and returns object, so every converter boxes its result and
			// expects a boxed input of exactly typeFrom.
			DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, typeof(object), new Type[] { typeof(object) });
			ILGenerator il = dynamicMethod.GetILGenerator();

			// generate IL code
			il.Emit(OpCodes.Ldarg_0);
			// For a reference target the emitted code returns the argument cast with isinst when
			// that succeeds, and otherwise the original argument unchanged, so it never throws on
			// a mismatched type.
			if (!typeTo.IsValueType)
			{
				Label returnResultLabel = il.DefineLabel();
				il.Emit(OpCodes.Isinst, typeTo);
				il.Emit(OpCodes.Dup);
				il.Emit(OpCodes.Brtrue_S, returnResultLabel);
				// Drops the null left by a failed isinst so that the original argument can be
				// reloaded and returned instead.
				il.Emit(OpCodes.Pop);
				il.Emit(OpCodes.Ldarg_0);
				il.MarkLabel(returnResultLabel);
			}
			else if (typeFrom.IsValueType && SupportedPrimitiveTypes.ContainsKey(typeFrom))
			{
				OpCode op;
				if (SupportedPrimitiveTypes.TryGetValue(typeTo, out op))
				{
					// The unbox requires the boxed value to be exactly typeFrom; a boxed int
					// passed to an int-to-long converter works, a boxed short does not. The conv
					// opcode truncates without an overflow check, so 300 converted to byte gives
					// 44.
					il.Emit(OpCodes.Unbox_Any, typeFrom);
					il.Emit(op);
					il.Emit(OpCodes.Box, typeTo);
				}
			}
			il.Emit(OpCodes.Ret);

			return (ConverterDelegate)dynamicMethod.CreateDelegate(typeof(ConverterDelegate));
		}
		
		[System.Reflection.Obfuscation(Feature = "renaming")]
		private static object ConvertEnumerableToArray<T>(object enumerable)
		{
			return ((IEnumerable<T>)enumerable).ToArray();
		}
		#endregion

		#region Static public methods
		/// <summary>
		/// Returns the converter for types
		/// </summary>
		/// <remarks>
		/// This method works only for primitive built-in types
		/// </remarks>
		public static ConverterDelegate GetPrimitiveTypeConverter(Type typeFrom, Type typeTo)
		{
			// An enumerable whose element type equals the target array's element type gets a
			// ToArray delegate instead of an IL converter; this path is not cached.
			if (typeTo.IsArray && Reflection.IsEnumerable(typeFrom) && typeTo.GetElementType() == Reflection.GetCollectionElementType(typeFrom))
			{
				MethodInfo genericConvertMethod = typeof(Types).GetMethod("ConvertEnumerableToArray", BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(typeTo.GetElementType());
				return (ConverterDelegate)Delegate.CreateDelegate(typeof(ConverterDelegate), null, genericConvertMethod);
			}

			// Reference types other than the enumerable-to-array case above return null, so
			// callers must handle a missing converter.
			if (!typeFrom.IsValueType || !typeTo.IsValueType)
				return null;

			// The key packs the two types' hash codes into one 64-bit value: source in the low 32
			// bits, target in the high 32. Two distinct type pairs whose hash codes collide share
			// a key and therefore a converter.
			ulong key = (uint)typeFrom.GetHashCode() | (ulong)typeTo.GetHashCode() << 32;
			
			ConverterDelegate converter;
			if (!ConvertersCache.TryGetValue(key, out converter))
			{
				// TryGetValue first avoids emitting IL on the common hit path; GetOrAdd then keeps
				// a single converter when two threads miss at once, though both may still build
				// one and the loser's is discarded.
				converter = ConvertersCache.GetOrAdd(key, CreateConverter(typeFrom, typeTo));
			}
			return converter;
		}
		
		/// <summary>
		/// Gets the namespace from a type name
		/// </summary>
		/// <remarks>
		/// Simply returns up until just before the last dot
		/// </remarks>
		public static string GetNamespace(string typeName)
		{
			typeName = GetFullSystemTypeName(typeName);
			int dotIndex = typeName.LastIndexOf('.');
			return dotIndex != -1 ? typeName.Substring(0, dotIndex) : string.Empty;
		}

		public static string ReplaceGenericArgumentInstancesWithTypes(string typeName)
		{
			return ReplaceGenericArgumentInstancesWithTypes(typeName, true);
		}

		public static string ReplaceGenericArgumentInstancesWithTypes(string typeName, bool includeGenericTypeNames)
		{
			Match m = DecoratedGenericClassPattern.Match(typeName);
			if (m.Success)
			{
				// The argument list is split on every comma, so nested generic arguments are
				// counted as extra parameters; "A<B<C,D>>" is not split correctly.
				string[] genericTypeNames = m.Groups[2].Value.Split(','); 
				int length = genericTypeNames.Length;
				typeName = m.Groups[1].Value + '<';
				for (int i = 0; i < length; i++)
				{
                    if (includeGenericTypeNames)
                    {
                        // A single parameter becomes "T", several become "T1", "T2", ...;
                        // "Map<int,string>" gives "Map<T1,T2>", or "Map<,>" when names are
                        // excluded.
                        typeName += 'T';
                        if (length > 1)
                            typeName += i + 1;
                    }
                    if (i < length - 1)
						typeName += ',';
				}
				typeName += '>';
			}
			return typeName;
		}

		/// <summary>
		/// Replaces generic parameters with generic notation (T, or T1, T2, ...)
		/// </summary>
		/// <remarks>This method is only meant to work for one level of generic nesting</remarks>
		public static string ReplaceGenericArgumentInstanceTypesWithGenericTypes(string typeName, string stringWithGenericArguments)
		{
			Match m = DecoratedGenericClassPattern.Match(typeName);
			if (m.Success)
			{
				string[] genericTypeNames = m.Groups[2].Value.Split(','); 
				int length = genericTypeNames.Length;

				for (int i = 0; i < length; i++)
				{
					string genericTypeName = "T";
					if (length > 1)
						genericTypeName += i + 1;

					if (genericTypeNames[i] != string.Empty)
					{
						// Plain substring replacement, so an argument name occurring inside
						// another word in the target string is replaced too.
						stringWithGenericArguments = stringWithGenericArguments.Replace(genericTypeNames[i], genericTypeName);
					}
				}
			}
			return stringWithGenericArguments;
		}

		/// <summary>
		/// Gets the undecorated generic type name from a type name
		/// </summary>
		/// <remarks>
		/// Note that this method does not work for nested generic types
		/// </remarks>
		/// <returns>It returns just typeName if it is not a generic type</returns>
		public static string GetUndecoratedGenericTypeName(string typeName)
		{
			return GetUndecoratedGenericTypeName(typeName, false, false);
		}

		/// <summary>
		/// Gets the undecorated generic type name from a type name
		/// </summary>
		/// <remarks>
		/// Note that this method does not know about nested generic types
		/// </remarks>
		/// <returns>It returns just typeName if it is not a generic type</returns>
		public static string GetUndecoratedGenericTypeName(string typeName, bool includeGenericParameterInstances, bool useUserFriendlyTypeNames)
		{
			// Expands user-friendly names first only when they are not wanted in the result, so
			// "int" stays "int" when they are.
			if (!useUserFriendlyTypeNames)
				typeName = GetFullSystemTypeName(typeName);

			Match m = DecoratedGenericClassPattern.Match(typeName);
			if (m.Success)
			{
				string[] parameterTypeNames = m.Groups[2].Value.Split(',');

                // The arity is the count of comma-split parts, so "A<>" still yields "A`1".
                string undecoratedGenericTypeName = m.Groups[1].Value + "`" + parameterTypeNames.Length;

				// An empty argument list such as "A<,>" yields only the arity with no brackets.
				if (includeGenericParameterInstances && parameterTypeNames.Length > 0 && parameterTypeNames[0] != null && parameterTypeNames[0] != string.Empty)
				{
					undecoratedGenericTypeName += "[";
					foreach (string parameterTypeName in parameterTypeNames)
					{
						string resultParameterTypeName = parameterTypeName;
                        if (IsDecoratedGenericInstance(resultParameterTypeName))
                    	    resultParameterTypeName = GetUndecoratedGenericTypeName(resultParameterTypeName, includeGenericParameterInstances, useUserFriendlyTypeNames);
                        undecoratedGenericTypeName += resultParameterTypeName;
                        undecoratedGenericTypeName += ",";
					}
					// Removes the trailing comma left by the loop before closing the bracket.
					undecoratedGenericTypeName = undecoratedGenericTypeName.Substring(0, undecoratedGenericTypeName.Length - 1) + "]";
				}

				return undecoratedGenericTypeName;
			}
			return typeName;
		}

		/// <summary>
		/// Removes generic instance types from a name
		/// </summary>
		/// <remarks>
		/// Note that this method does not know about nested generic modifiers - it sees them as decorated.
		/// </remarks>
		public static string RemoveUndecoratedGenericInstanceTypes(string typeName)
		{
			Match m = UndecoratedGenericClassPattern.Match(typeName);
			if (m.Success)
			{
				return m.Groups[2].Value + '`' + m.Groups[3].Value;
			}
			return typeName;
		}

		/// <summary>
		/// Removes generic instance types from a name
		/// </summary>
		/// <remarks>
		/// Note that this method also works with undecorated type names
		/// </remarks>
		public static string RemoveDecoratedGenericInstanceTypes(string typeName)
		{
			return ReplaceGenericArgumentInstancesWithTypes(typeName, false);
		}
		
		/// <summary>
		/// Gets the decorated generic type name from a full type name
		/// </summary>
		/// <remarks>
		/// Note that this method does not know about nested generic parameters
		/// </remarks>
		/// <returns>It returns just typeName if it is not a generic type</returns>
		public static string GetDecoratedGenericTypeName(string typeName)
		{
			return GetDecoratedGenericTypeName(typeName, true);
		}

		/// <summary>
		/// Gets the decorated generic type name from a full type name
		/// </summary>
		/// <remarks>
		/// Note that this method does not know about nested generic parameters
		/// </remarks>
		/// <returns>It returns just typeName if it is not a generic type</returns>
		public static string GetDecoratedGenericTypeName(string typeName, bool includeGenericTypeSymbols)
		{
			Match m = UndecoratedTypeNamePattern.Match(typeName);
			if (m.Success)
			{
				int numberOfParameters = Convert.ToInt32(m.Groups[2].Value);
				string genericInstance = m.Groups[3].Value;
				string decoratedGenericTypeName;
				if (genericInstance != string.Empty)
				{
					// Brackets are swapped character by character, so "A`2[B,C]" becomes "A<B,C>"
					// and the arity number is dropped.
					decoratedGenericTypeName = m.Groups[1].Value + genericInstance.Replace('[', '<').Replace(']', '>');
				}
				else
				{
					decoratedGenericTypeName = m.Groups[1].Value + '<';
					for (int i = 0; i < numberOfParameters; i++)
					{
						if (includeGenericTypeSymbols)
						{
							decoratedGenericTypeName += "T" + (numberOfParameters > 1 ? (i + 1).ToString() : string.Empty);
						}
						if (i < numberOfParameters - 1)
							decoratedGenericTypeName += ',';
					}
					decoratedGenericTypeName += '>';
				}

				return decoratedGenericTypeName;
			}
			return typeName;
		}
		
		/// <summary>
		/// Gets the undecorated generic type name from a type
		/// </summary>
		/// <remarks>
		/// Note that this method will work for generic types, but will not work for generic instance variables
		/// </remarks>
		public static string GetUndecoratedGenericTypeName(this Type type)
		{
			return GetUndecoratedGenericTypeName(type, true, true);
		}

		public static string GetUndecoratedGenericTypeName(this Type type, bool useUserFriendlyTypeNames, bool includeGenericArgumentNames)
		{
			if (!type.IsGenericType)
				return type.FullName ?? type.Name;

			// Each argument is rendered recursively, with user-friendly aliases applied when
			// requested.
			string genericArgumentNames = string.Join(",", type.GetGenericArguments().Select(ta => useUserFriendlyTypeNames ? GetUserFriendlyTypeName(GetUndecoratedGenericTypeName(ta)) : GetUndecoratedGenericTypeName(ta)).ToArray());
			return type.GetGenericTypeDefinition().FullName + (includeGenericArgumentNames ? "[" + genericArgumentNames + "]" : string.Empty);
		}

		/// <summary>
		/// Removes all generic arguments from a type name
		/// </summary>
		public static string RemoveGenericArguments(string typeName)
		{
			Match m = DecoratedGenericClassPattern.Match(typeName);
			if (m.Success)
			{
				return m.Groups[1].Value;
			}
			return typeName;
		}

		/// <summary>
		/// Returns true if the list seems to be a generic type instantiation list and not a generic type declaration list
		/// </summary>
		public static bool IsGenerericTypeInstanceList(string[] types)
		{
			if (types == null || types.Length == 0)
				return false;

			foreach (string type in types)
			{
				// A name that is "T" or T followed by an upper-case letter or digit is treated as
				// a generic parameter, so "TKey" and "T1" count as declarations, while "Type"
				// counts as an instance.
				if (type == null || type.Trim() == string.Empty || (type.StartsWith("T") && (type.Length == 1 || char.IsUpper(type[1]) || char.IsDigit(type[1]))))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Gets the undecorated generic type arguments from a generic type name
		/// </summary>
		public static string[] GetUndecoratedGenericArguments(string typeName)
		{
			Match m = UndecoratedGenericClassPattern.Match(typeName);
			if (m.Success)
			{
				return m.Groups[4].Value.Trim('[', ']').Split(',');
			}
			return null;
		}

		/// <summary>
		/// Gets the decorated generic type arguments from a generic type name
		/// </summary>
		public static string[] GetDecoratedGenericArguments(string typeName)
		{
			Match m = DecoratedGenericClassPattern.Match(typeName);
			if (m.Success)
			{
				return m.Groups[2].Value.Split(',');
			}
			return null;
		}

		/// <summary>
		/// Determines if the type name is the name of a decorated generic type
		/// </summary>
		public static bool IsDecoratedGenericInstance(string typeName)
		{
			return DecoratedGenericClassPattern.IsMatch(typeName);
		}

		/// <summary>
		/// Determines if the type name is the name of a undecorated generic type
		/// </summary>
		public static bool IsUndecoratedGenericInstance(string typeName)
		{
			return UndecoratedGenericClassPattern.IsMatch(typeName);
		}

		static string GetNextBracketedContent(string value, ref int currentIndex, char bracketOpen, char bracketClose)
		{
			Stack<int> bracketStack = new Stack<int>();
			// Scans onward from currentIndex and leaves it after the closing bracket, so repeated
			// calls return successive top-level groups; inner brackets are kept in the returned
			// text.
			while (currentIndex >= 0 && currentIndex < value.Length)
			{
				int v = currentIndex++;
				if (value[v] == bracketOpen)
					bracketStack.Push(v);
				else if (value[v] == bracketClose)
				{
					// Returns only when the bracket that closes is the outermost one; a closing
					// bracket with nothing open pops an empty stack and throws.
					if (bracketStack.Count == 1)
					{
						return value.Substring(bracketStack.Peek() + 1, v - bracketStack.Peek() - 1);
					}
					else
					{
						bracketStack.Pop();
					}
				}
			}
			return null;
		}

		static string[] GetBracketedContents(string value, char bracketOpen, char bracketClose)
		{
			int currentIndex = 0;
			List<string> result = new List<string>();
			while(true)
			{
				string next = GetNextBracketedContent(value, ref currentIndex, bracketOpen, bracketClose);
				if (next != null)
					result.Add(next);
				else
					break;
			}
			return result.ToArray();
		}

		/// <summary>
		/// Returns the individual components of the fully qualified privately decorated (undecorated) generic type name
		/// </summary>
		/// <param name="fullTypeName"></param>
		/// <param name="typeName"></param>
		/// <param name="assemblyDefinition"></param>
		/// <param name="genericArguments"></param>
		public static void SplitUndecoratedGenericTypeName(string fullTypeName, out string typeName, out string assemblyDefinition, out string[] genericArguments)
		{
			Match m = UndecoratedGenericClassPattern.Match(fullTypeName);
			if (m.Success)
			{
				typeName = m.Groups[2].Value + '`' + m.Groups[3].Value;
				assemblyDefinition = m.Groups[6].Value != string.Empty ? m.Groups[6].Value : null;

				// determine number of arguments
				int numberOfArguments = int.Parse(m.Groups[3].Value);
				string genericArgumentsGroup = m.Groups[4].Value;
				if (genericArgumentsGroup != string.Empty)
				{
					// remove square brackets
					genericArgumentsGroup = genericArgumentsGroup.Substring(1, genericArgumentsGroup.Length - 2);
					// Arguments wrapped in their own brackets, as "[[A, asm],[B, asm]]", are split
					// by bracket groups, because their assembly parts contain commas.
					if (genericArgumentsGroup.Contains("["))
						genericArguments = GetBracketedContents(genericArgumentsGroup, '[', ']');
					else
						genericArguments = genericArgumentsGroup.Split(',');
				}
				else
					genericArguments = null;
			}
			else
			{
				typeName = null;
				assemblyDefinition = null;
				genericArguments = null;
			}
		}

		/// <summary>
		/// Returns the individual components of the fully qualified privately decorated (decorated) generic type name
		/// </summary>
		public static void SplitDecoratedGenericTypeName(string fullTypeName, out string typeName, out string assemblyDefinition, out string[] genericArguments)
		{
			SplitDecoratedGenericTypeName(fullTypeName, out typeName, out assemblyDefinition, out genericArguments, false);
		}

		/// <summary>
		/// Returns the individual components of the fully qualified privately decorated (decorated) generic type name
		/// </summary>
		public static void SplitDecoratedGenericTypeName(string fullTypeName, out string typeName, out string assemblyDefinition, out string[] genericArguments, bool removeGenericArgumentNames)
		{
			Match m = DecoratedGenericClassPattern.Match(fullTypeName);
			if (m.Success)
			{
				assemblyDefinition = m.Groups[4].Value != string.Empty ? m.Groups[4].Value : null;
                string genericArgumentsGroup = m.Groups[2].Value;
                if (genericArgumentsGroup != string.Empty)
                    genericArguments = genericArgumentsGroup.Split(',');
                else
                    genericArguments = null;

                typeName = m.Groups[1].Value + '<';
                if (genericArguments != null)
                {
                    // An argument list starting with "T" is treated as generic parameters and
                    // reduced to commas, so "A<T1,T2>" becomes "A<,>".
                    if (removeGenericArgumentNames || genericArgumentsGroup.StartsWith("T"))
                    {
                        for (int i = 0; i < genericArguments.Length - 1; i++) 
                            typeName += ',';
                    }
                    else
                    {
                        typeName += genericArgumentsGroup;
                    }
                }
				typeName += '>';
			}
			else
			{
				typeName = null;
				assemblyDefinition = null;
				genericArguments = null;
			}
		}
        
        /// <summary>
        /// Returns true if the type, its element type or its generic arguments are generic type definitions or generic parameters
        /// </summary>
        public static bool ContainsNestedGenericTypeDefinition(this Type type)
        {
            return ContainsNestedGenericTypeDefinition(type, null);
        }

        /// <summary>
        /// Returns true if the type, its element type or its generic arguments are generic type definitions or generic parameters
        /// </summary>
        public static bool ContainsNestedGenericTypeDefinition(this Type type, List<Type> genericTypeDefinitionArguments)
        {
            if (type.IsGenericTypeDefinition || type.IsGenericParameter)
            {
                if (genericTypeDefinitionArguments != null)
                {
                    if (type.IsGenericTypeDefinition)
                        genericTypeDefinitionArguments.AddRange(type.GetGenericArguments());
                    else
                        genericTypeDefinitionArguments.Add(type);
                }

                return true;
            }
            else if (type.IsArray)
            {
                return ContainsNestedGenericTypeDefinition(type.GetElementType(), genericTypeDefinitionArguments);
            }
            else
            {
                if (type.IsGenericType)
                {
                    foreach (Type ta in type.GetGenericArguments())
                    {
                        // Returns on the first match, so the output list holds only the arguments
                        // found up to that point.
                        if (ContainsNestedGenericTypeDefinition(ta, genericTypeDefinitionArguments))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if the type or its element type is a generic type
        /// </summary>
        public static bool ContainsGenericType(this Type type)
        {
            if (type.IsGenericType)
            {
                return true;
            }
            else if (type.IsArray)
            {
                return ContainsGenericType(type.GetElementType());
            }

            return false;
        }


        /// <summary>
        /// Returns the generic type definition of the specified type
        /// </summary>
        public static Type ExtractGenericTypeDefinition(this Type type)
        {
            return ExtractGenericTypeDefinition(type, null, null);
        }

        /// <summary>
        /// Returns the generic type definition of the specified type, replacing generic arguments that are generic types with their definitions
        /// </summary>
        public static Type ExtractGenericTypeDefinition(this Type type, List<Type> genericArgumentTypesIn, List<Type> genericArgumentTypesOut)
        {
            if (type.IsGenericTypeDefinition || type.IsGenericParameter)
            {
                return type;
            }
            else if (type.IsArray)
            {
                return ExtractGenericTypeDefinition(type.GetElementType(), genericArgumentTypesIn, genericArgumentTypesOut).MakeArrayType();
            }
            else if (type.IsGenericType)
            {
                Type[] genericArguments = type.GetGenericArguments();
                Type[] extractedGenericArguments = new Type[genericArguments.Length];
                int argumentIndex = 0;
                bool hasNestedGenericArguments = false;
                foreach (Type genericArgument in genericArguments)
                {
                    if (ContainsGenericType(genericArgument))
                    {
                        extractedGenericArguments[argumentIndex] = ExtractGenericTypeDefinition(genericArgument, genericArgumentTypesIn, genericArgumentTypesOut);
                        hasNestedGenericArguments = true;
                    }
                    else
                        extractedGenericArguments[argumentIndex] = genericArgument;
                    argumentIndex++;
                }

                if (hasNestedGenericArguments)
                    return type.GetGenericTypeDefinition().MakeGenericType(extractedGenericArguments);

                Type genericTypeDefinition = type.GetGenericTypeDefinition();
                if (genericArgumentTypesOut != null)
                    genericArgumentTypesOut.AddRange(genericTypeDefinition.GetGenericArguments());
                // Closes the definition with the caller's types; their count must equal the
                // definition's arity.
                if (genericArgumentTypesIn != null)
                    genericTypeDefinition = genericTypeDefinition.MakeGenericType(genericArgumentTypesIn.ToArray());
                return genericTypeDefinition;
            }

            return null;
        }

        /// <summary>
        /// Finds a type by its name, searching all loaded assemblies if needed
        /// </summary>
        public static Type GetAssemblyType(string typeName)
        {
            // Anything after the first comma is discarded, which also cuts an undecorated generic
            // name such as A`2[B,C] down to A`2[B; cached lookups use the shortened name.
            int commaIndex = typeName.IndexOf(',');
            if (commaIndex != -1)
                typeName = typeName.Substring(0, commaIndex);

            Type type;
            WeakReference typeReference;
            if (types.TryGetValue(typeName, out typeReference))
            {
                type = typeReference.Target as Type;
                if (type != null)
                    return type;
            }

            type = Type.GetType(typeName);
            if (type == null)
            {
                // A decorated generic name, as A<B>, is resolved by finding its definition and each
                // argument recursively, then closing the definition; this result is returned
                // without being cached.
                string[] genericArguments = GetDecoratedGenericArguments(typeName);
                if (genericArguments != null)
                {
                    typeName = GetUndecoratedGenericTypeName(typeName);
                    Type genericType = GetAssemblyType(typeName);
                    Type[] genericArgumentTypes = new Type[genericArguments.Length];
                    for (int i = 0; i < genericArgumentTypes.Length; i++)
                        genericArgumentTypes[i] = GetAssemblyType(genericArguments[i]);
                    return genericType.MakeGenericType(genericArgumentTypes);
                }

                // Falls back to scanning every loaded assembly; assemblies whose GetTypes throws
                // are skipped, and the first exact FullName match in the innermost loop is taken,
                // though later assemblies are still scanned and may overwrite it.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] assemblyTypes = null;
                    try
                    {
                        assemblyTypes = assembly.GetTypes();
                    }
                    catch
                    {
                    }

                    if (assemblyTypes != null)
                    {
                        foreach (Type assemblyType in assemblyTypes)
                        {
                            if (assemblyType.FullName == typeName)
                            {
                                type = assemblyType;
                                break;
                            }
                        }
                    }
                }
            }

            // Only a found type is cached; a name that resolved to null is searched again on every
            // call.
            if (type != null)
                types[typeName] = new WeakReference(type);

            return type;
        }


		/// <summary>
		/// Gets the decorated generic type name from a type
		/// </summary>
		/// <remarks>
		/// Note that this method will work for generic types, but will not work for generic instance variables
		/// </remarks>
		public static string GetDecoratedGenericTypeName(this Type type)
		{
			return GetDecoratedGenericTypeName(type, true, true);
		}

		/// <summary>
		/// A mapping from conventional type names to easier to understand names
		/// </summary>
		private static Dictionary<string, string> userFriendlyNameToTypeName;

		private static Dictionary<string, string> UserFriendlyNameToTypeName
		{
			get 
			{
				// Built lazily without locking; concurrent first calls may each build a map, and
				// one may read a partly filled dictionary.
				if (userFriendlyNameToTypeName == null)
				{
					userFriendlyNameToTypeName = new Dictionary<string, string>();

					foreach (var pair in UserFriendlyTypeNames)
						userFriendlyNameToTypeName.Add(pair.Value, pair.Key);
				}
				
				return userFriendlyNameToTypeName; 
			}
		}

		private static string GetUserFriendlyTypeNameBase(string typeName)
		{
			return UserFriendlyTypeNames.ContainsKey(typeName) ? UserFriendlyTypeNames[typeName] : typeName;
		}

		/// <summary>
		/// Returns the non-array specifier part of a potential array type name
		/// </summary>
		/// <returns>The string part before array specifier and the array specifier itself</returns>
		public static string GetTypeNameWithoutArraySpecifier(string fullTypeName, out string arraySpecifierString)
		{
			Match m = ArraySpecifierPattern.Match(fullTypeName);
			if (m.Success)
			{
				arraySpecifierString = m.Groups[2].Value;
				return m.Groups[1].Value;
			}
			arraySpecifierString = null;
			return fullTypeName;
		}

		/// <summary>
		/// Applies array specifier to the type
		/// </summary>
		/// <remarks>
		/// This method only has limited support for array specification (<c>[]</c>)
		/// </remarks>
		public static Type ApplyArraySpecifierToType(Type baseType, string arraySpecifierString)
		{
			if (arraySpecifierString == "[]")
				return baseType.MakeArrayType();
			else
				return baseType;
		}

		/// <summary>
		/// Returns the user-friendly representation of a type
		/// </summary>
		public static string GetUserFriendlyTypeName(Type type)
		{
			string typeFullName = type.FullName;
			if (typeFullName != null && UserFriendlyTypeNames.ContainsKey(typeFullName))
				return UserFriendlyTypeNames[typeFullName];
			else 
				return GetDecoratedGenericTypeName(type);
		}

		/// <summary>
		/// Returns the full system name of user-friendly typename
		/// </summary>
		/// <remarks>
		/// This method only works for primitive types that use custom type names
		/// </remarks>
		public static string GetFullSystemTypeName(string userFriendlyTypeName)
		{
			Match m = ArraySpecifierPattern.Match(userFriendlyTypeName);
			if (m.Success)
			{
				userFriendlyTypeName = m.Groups[1].Value;
				// Only the part before any array specifier is mapped back, so "int[]" becomes
				// "System.Int32[]".
				return (UserFriendlyNameToTypeName.ContainsKey(userFriendlyTypeName) ? UserFriendlyNameToTypeName[userFriendlyTypeName] : userFriendlyTypeName) + m.Groups[2].Value;
			}
			return userFriendlyTypeName;
		}

        /// <summary>
		/// Determines whether a value can be changed to a specific type
		/// </summary>
		public static bool CanChangeType(object value, Type conversionType)
		{
			if (conversionType == null)
				return false;

			if (value == null)
				return false;

			IConvertible convertible = value as IConvertible;
			if (convertible == null)
				return false;

			return true;
		}

		/// <summary>
		/// Determines what type a string determines
		/// </summary>
		public static Type GetType([NotNull] string value)
		{
			if (value == null) throw new ArgumentNullException(nameof(value));

			int intResult;
			if (int.TryParse(value, out intResult))
				return typeof(int);
			
			float floatResult;
			// float.TryParse uses the current culture, so which strings count as float depends on
			// the thread's culture.
			if (float.TryParse(value, out floatResult))
				return typeof(float);
			
			bool boolResult;
			if (bool.TryParse(value, out boolResult))
				return typeof(bool);

			return typeof(string);
		}


		/// <summary>
		/// Instantiates a value of a string representation using <see cref="Globalization.EnUsFormatter"/>
		/// </summary>
		/// <returns><c>false</c> if value could not be converted</returns>
		public static bool TryGetValueOrValueArrayFromString([NotNull] string stringValue, [NotNull] Type type, out object result)
		{
			if (stringValue == null) throw new ArgumentNullException(nameof(stringValue));

			try
			{
				result = GetValueOrValueArrayFromString(stringValue, type);
				return true;
			}
			catch (FormatException)
			{
				result = null;
				return false;
			}
			catch (InvalidCastException)
			{
				result = null;
				return false;
			}
			catch (Exception e) when (e is OverflowException || e is TargetInvocationException)
			{
				result = null;
				return false;
			}
		}

		/// <summary>
		/// Instantiates a value of a string representation using <see cref="Globalization.EnUsFormatter"/>
		/// </summary>
		public static object GetValueOrValueArrayFromString([NotNull] string stringValue, [NotNull] Type type)
		{
			if (type == null) throw new ArgumentNullException(nameof(type));
			if (stringValue == null) throw new ArgumentNullException(nameof(stringValue));

			if (ValueArrayPattern.IsMatch(stringValue)) // is an array of values
			{
				// Elements are split on commas without quoting, so element text cannot itself
				// contain a comma; the array element type is the given type.
				string[] values = stringValue.Substring(1, stringValue.Length - 2).Split(',').Select(value => value.Trim()).ToArray();
				Array result = Array.CreateInstance(type, values.Length);
				for (int i = 0; i < values.Length; i++)
				{
					result.SetValue(Convert.ChangeType(values[i], type, Globalization.EnUsFormatter), i);
				}
				return result;
			}
			// Primitive values use Convert.ChangeType; non-primitive types need a (string,
			// CultureInfo) constructor. Both are given the en-US formatter.
			if (type.IsPrimitive)
			{
				return Convert.ChangeType(stringValue, type, Globalization.EnUsFormatter);
			}
			else
			{
				var methodInfo = type.GetConstructor(new[] { typeof(string), typeof(CultureInfo) });
				if (methodInfo != null)
				{
					return methodInfo.Invoke(new object[] { stringValue, Globalization.EnUsFormatter });
				}
				else
					throw new FormatException();
			}
		}

		/// <summary>
		/// Splits a fully qualified type name into its type name and its assembly name
		/// </summary>
		public static void GetTypeAndAssemblyNames([NotNull] string fullTypeName, out string typeName, out string assemblyName)
		{
			if (fullTypeName == null) throw new ArgumentNullException(nameof(fullTypeName));

			Match m = TypeAndAssemblyNamePattern.Match(fullTypeName);
			if (m.Success)
			{
				typeName = m.Groups[1].Value;
				assemblyName = m.Groups[2].Value;
			}
			else
			{
				typeName = fullTypeName;
				assemblyName = null;
			}
		}
        
        /// <summary>
		/// Converts type to a string that includes fully qualified generic arguments
		/// </summary>
		public static string GetDecoratedGenericTypeName([NotNull] this Type type, bool useUserFriendlyTypeNames, bool includeGenericArgumentNames)
		{
			string typeName;

			if (type == null) throw new ArgumentNullException(nameof(type));

			if (!type.IsGenericType)
				typeName = type.FullName ?? type.Name;
			else
			{
				typeName = type.GetGenericTypeDefinition().FullName;
				// Cuts the backtick and arity from the definition name, so "List`1" becomes
				// "List".
				typeName = typeName.Substring(0, typeName.IndexOf('`'));

				string genericArgumentNames = string.Empty;
				if (includeGenericArgumentNames)
					genericArgumentNames = string.Join(",", type.GetGenericArguments().Select(ta => useUserFriendlyTypeNames ? GetUserFriendlyTypeName(ta) : GetDecoratedGenericTypeName(ta, false, true)).ToArray());
				else
				{
					for (int i = 0; i < type.GetGenericArguments().Length - 1; i++)
						genericArgumentNames += ',';
				}

				typeName += "<" + genericArgumentNames + ">";
			}

			if (useUserFriendlyTypeNames)
				typeName = GetUserFriendlyTypeName(typeName);

			return typeName;
		}

		/// <summary>
		/// Gets the user-friendly name for a type
		/// </summary>
		/// <remarks>Fully qualifies generic arguments</remarks>
		public static string GetUserFriendlyTypeName(string typeName)
		{
			if (typeName == null)
				return null;

			Match m = DecoratedGenericClassPattern.Match(typeName);
			if (m.Success)
			{
				// Each comma-split argument is mapped to its alias in turn; nested arguments with
				// commas are split as well.
				return GetUserFriendlyTypeNameBase(m.Groups[1].Value) + "<" + m.Groups[2].Value.Split(',').Select(GetUserFriendlyTypeName).Aggregate((a, b) => a + "," + b) + ">";
			}
			else
			{
				string arraySpecifierString;
				typeName = GetTypeNameWithoutArraySpecifier(typeName, out arraySpecifierString);
				return GetUserFriendlyTypeNameBase(typeName) + arraySpecifierString;
			}
		}

        /// <summary>
        /// Returns the type object based on a potentially nested type name
        /// </summary>
        public static Type GetPotentiallyNestedType(Assembly sourceAssembly, string typeName)
        {
            Type type = sourceAssembly.GetType(typeName);
            // Each retry replaces the last remaining dot with '+', so "N.A.B" is tried as "N.A+B"
            // then "N+A+B" until a type is found or no dot is left.
            while (type == null)
            {
                int lastDotIndex = typeName.LastIndexOf('.');
                if (lastDotIndex != -1)
                {
                    typeName = typeName.Substring(0, lastDotIndex) + '+' + typeName.Substring(lastDotIndex + 1);
                    type = sourceAssembly.GetType(typeName);
                }
                else
                    break;
            }
            return type;
        }

        /// <summary>
		/// Returns true if the specified type is a numeric type
		/// </summary>
		public static bool IsNumericType([NotNull] this Type type)
		{
			if (type == null) throw new ArgumentNullException(nameof(type));

			switch (Type.GetTypeCode(type))
			{
				case TypeCode.SByte:
				case TypeCode.Byte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					return true;
				default:
					return false;
			}
		}
		#endregion
	}
}
