/*
 * Keeps a one-to-one map as two dictionaries, one per direction, which Add, Remove and both
 * indexers change together. Forward and Reverse are views over the same pair with their roles
 * swapped, and enumeration yields the forward pairs.
 */
namespace Utils {
	using System;
	using System.Collections;
	using System.Collections.Generic;

	public class BiDictionary<T1, T2> : IEnumerable<KeyValuePair<T1, T2>> {
		private Dictionary<T1, T2> _forward = new Dictionary<T1, T2>();
		private Dictionary<T2, T1> _reverse = new Dictionary<T2, T1>();

		public BiDictionary() {
			Forward = new Indexer<T1, T2>(_forward, _reverse);
			Reverse = new Indexer<T2, T1>(_reverse, _forward);
		}

		/// <summary>
		/// Both directions are checked before either is written, so a duplicate key or value throws
		/// ArgumentException and leaves the map unchanged.
		/// </summary>
		public void Add(T1 t1,T2 t2) {
			if (_forward.ContainsKey(t1))
				throw new ArgumentException("Duplicate Forward Key");
			else if(_reverse.ContainsKey(t2))
				throw new ArgumentException("Duplicate Reverse Key");

			_forward.Add(t1, t2);
			_reverse.Add(t2, t1);
		}

		public bool Remove(T1 t1) {
			if (_forward.ContainsKey(t1)) {
				_reverse.Remove(_forward[t1]);
				_forward.Remove(t1);
				return true;
			}
			return false;
		}


		public Indexer<T1, T2> Forward { get; private set; }

		public Indexer<T2, T1> Reverse { get; private set; }

		public IEnumerator<KeyValuePair<T1,T2>> GetEnumerator() {
			return _forward.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		public class Indexer<T3, T4> {
			private Dictionary<T3, T4> _dictionary;
			private Dictionary<T4, T3> _other;

			public Indexer(Dictionary<T3,T4> dictionary, Dictionary<T4,T3> other) {
				_dictionary = dictionary;
				_other = other;
			}

			/// <summary>
			/// A null or missing key gives default(T4) instead of throwing.
			/// </summary>
			public T4 this[T3 index] {
				get {
					if (index == null)
						return default(T4);
					T4 value;
					if (_dictionary.TryGetValue(index, out value))
						return value;
					return default(T4);
				}

				set {
					// Both directions change together: the old pairs of the key and of the value go.
					T4 oldValue;
					// Example: with pairs (1,a) and (2,b), setting Forward[1] = b drops a from the
					// reverse map and key 2 from the forward map, leaving only (1,b).
					if (_dictionary.TryGetValue(index, out oldValue))
						_other.Remove(oldValue);
					T3 oldIndex;
					if (_other.TryGetValue(value, out oldIndex))
						_dictionary.Remove(oldIndex);
					_dictionary[index] = value;
					_other[value] = index;
				}
			}
		}
	}
}
