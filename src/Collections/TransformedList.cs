/*
 * Presents a read-only list whose element at an index is computed on demand by calling
 * Transformation with null and an argument array built for that index. Parameters flagged in
 * IsArrayParameter are indexed per element, and the rest are passed whole. Results can be kept in
 * a lazily created cache, which any new Parameters assignment discards. CopyTo fills an array
 * either serially or split across tasks. Count has to be set by the caller; it is not derived from
 * the parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dorvara.Utilities.Collections
{
	public sealed class TransformedList<T> : IList<T>
	{
		#region Fields
		/// <summary>
		/// Upper bound on the number of equal-sized slices CopyTo makes; a remainder adds one more
		/// task.
		/// </summary>
		private const int MaxThreadCount = 16;
		private object[] parameters;
		private T[] cache;
		private int count;
		private bool[] isArrayParameter;
		private Func<object, object[], object> transformation;
		private bool usesCache;
		private bool singleThreaded;
		#endregion

		#region Constructors
		public TransformedList() {
			UsesCache = false;
		}
		#endregion

		#region Properties
		public object[] Parameters {
			get { return parameters; }
			set {
				parameters = value;
				cache = null;
			}
		}
		public bool[] IsArrayParameter {
			get { return isArrayParameter; }
			set { isArrayParameter = value; }
		}
		public Func<object, object[], object> Transformation {
			get { return transformation; }
			set { transformation = value; }
		}

		public bool UsesCache {
			get { return usesCache; }
			set { usesCache = value; }
		}
		#endregion

		#region IList<T> Implementation
		int IList<T>.IndexOf( T item ) {
			throw new NotSupportedException();
		}

		void IList<T>.Insert(int index, T item) {
			throw new NotSupportedException();
		}

		public void RemoveAt(int index) {
			throw new NotSupportedException();
		}

		private T Evaluate( object[] localParameters ) {
			return (T)Transformation(null, localParameters);
		}

		private T Evaluate( int index ) {
			// A fresh argument array per call lets concurrent CopyTo tasks evaluate different
			// indices without sharing the array.
			var localParameters = new object[parameters.Length];
			for( int i = 0; i < parameters.Length; i++ ) {
				if( IsArrayParameter[i]) {
					localParameters[i] = ((IList)parameters[i])[index];
				} else {
					localParameters[i] = parameters[i];
				}
			}
			return Evaluate( localParameters );
		}

		public T this[int index] {
			get {
				if( UsesCache && cache == null ) {
					// The cache is sized from Count when it is created; after that Count reports
					// the cache length, so changing Count has no effect until Parameters is
					// reassigned or Clear runs.
					cache = new T[Count];
				}

				if (cache != null) {
					var localCacheValue = cache[index];
					// default(T) marks an empty slot, so an element whose computed value equals
					// default(T) is evaluated again on every read.
					return EqualityComparer<T>.Default.Equals(localCacheValue, default(T)) ? (cache[index] = Evaluate(index)) : localCacheValue;
				}
				return Evaluate(index);
			}
			set {
				throw new NotSupportedException();
			}
		}

		void ICollection<T>.Add(T item) {
			throw new NotSupportedException();
		}

		public void Clear() {
			Parameters = null;
		}

		bool ICollection<T>.Contains(T item) {
			throw new NotSupportedException();
		}

		public bool SingleThreaded {
			get { return singleThreaded; }
			set { singleThreaded = value; }
		}

		public void CopyTo( T[] array, int resultArrayIndex ) {
			if( SingleThreaded ) {
				for( var indexToCopy = 0; indexToCopy < Count; indexToCopy++ ) {
					array[resultArrayIndex + indexToCopy] = this[indexToCopy];
				}
			} else {
				// http://stackoverflow.com/questions/3744036/choosing-idealnumber-of-threads-per-core
				if( count > 0 ) {
					// Example: count 35 gives 16 slices of 2 and a remainder of 3, so 17 tasks;
					// task 16 starts at 32 and copies indices 32 to 34.
					var threadCount = Math.Min( count, MaxThreadCount );
					var indicesPerThread = count/threadCount;
					var remainingCount = count%threadCount;
					var totalThreadCount = threadCount + (remainingCount > 0 ? 1 : 0);
					var threads = new Task[totalThreadCount];
					for( var threadIndex = 0; threadIndex < totalThreadCount; threadIndex++ ) {
						var localThreadIndex = threadIndex;
						threads[localThreadIndex] = Task.Factory.StartNew( () => {
							//If this is the last thread, then pick up all of the remaining items

							var offset = localThreadIndex*indicesPerThread;
							// Only the extra task beyond threadCount uses remainingCount as its
							// length.
							var count = offset + ( localThreadIndex < threadCount ? indicesPerThread : remainingCount );
							for( var indexToCopyForThread = offset; indexToCopyForThread < count; indexToCopyForThread++ ) {
								array[resultArrayIndex + indexToCopyForThread] = this[indexToCopyForThread];
							}
						} );
					}
					Task.WaitAll( threads );
				}
			}
		}

		public int Count {
			get { return cache != null ? cache.Length : count; }
			set { count = value; }
		}

		bool ICollection<T>.IsReadOnly {
			get { return true; }
		}

		bool ICollection<T>.Remove(T item) {
			throw new NotSupportedException();
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator() {
			throw new NotSupportedException();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			throw new NotSupportedException();
		}
		#endregion
	}
}
