/*
 * Lets code create and copy struct values of a type known only at run time. GetConstructor returns
 * a cached delegate that builds a ValueWrapper<T> for a given type. The wrapper's Assign and
 * CopyTo overloads move values in and out through object, another wrapper or a list slot.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace Dorvara.Utilities
{
	public abstract class ValueWrapper
	{
		private static readonly ConcurrentDictionary<Type, Func<ValueWrapper>> constructors = new ConcurrentDictionary<Type, Func<ValueWrapper>>();

		public abstract Type WrappedType { get; }
		public abstract object BoxedValue { get; }

		public abstract void Assign(object value);
		public abstract void Assign(ValueWrapper other);
		public abstract void Assign(IList list, int index);
		public abstract void CopyTo(IList list, int index);

		private static Func<ValueWrapper> CreateConstructor(Type type)
		{
			var method = new DynamicMethod(string.Empty, typeof(ValueWrapper), Type.EmptyTypes);
			var il = method.GetILGenerator();

			// Emits IL that calls the parameterless ValueWrapper<T> constructor and returns the
			// new object. A non-struct type fails the generic constraint in MakeGenericType.
			il.Emit(OpCodes.Newobj, typeof(ValueWrapper<>).MakeGenericType(new Type[]{type}).GetConstructor(Type.EmptyTypes));
			il.Emit(OpCodes.Ret);

			return (Func<ValueWrapper>)method.CreateDelegate(typeof(Func<ValueWrapper>));
		}

		public static Func<ValueWrapper> GetConstructor(Type type)
		{
			Func<ValueWrapper> constructor;
			// Checking the cache first avoids building a DynamicMethod when the delegate is
			// already there. If two threads miss at once, GetOrAdd keeps whichever delegate was
			// stored first.
			if(!constructors.TryGetValue(type, out constructor))
			{
				constructor = constructors.GetOrAdd(type, CreateConstructor(type));
			}

			return constructor;
		}
	}

	public class ValueWrapper<T> : ValueWrapper where T : struct
	{
		public T Value { get; set; }
		public override Type WrappedType { get { return typeof(T); } }
		public override object BoxedValue { get { return Value; } }

		public override void Assign(object value)
		{
			Value = (T)value;
		}

		public override void Assign(ValueWrapper other)
		{
			Value = ((ValueWrapper<T>)other).Value;
		}
		
		public override void Assign(IList other, int index)
		{
			Value = ((IList<T>)other)[index];
		}

		public override void CopyTo(IList other, int index)
		{
			((IList<T>)other)[index] = Value;
		}
	}
}
