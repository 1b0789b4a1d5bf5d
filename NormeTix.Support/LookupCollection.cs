/*
 * A KeyedCollection that takes each item's key from a delegate supplied at construction. The
 * protected constructors leave the delegate unset, so a subclass that uses them must override
 * GetKeyForItem, or adding items throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace NormeTix.Support
{
	public class LookupCollection<TKey, TValue> : KeyedCollection<TKey, TValue>
	{
		private readonly Func<TValue, TKey> getKey;

		public LookupCollection(Func<TValue, TKey> getKey)
		{
			this.getKey = getKey;
			Guard.ArgumentNotNull("getKey", getKey);
		}

		public LookupCollection(Func<TValue, TKey> getKey, IEqualityComparer<TKey> comparer) : base(comparer)
		{
			this.getKey = getKey;
			Guard.ArgumentNotNull("getKey", getKey);
		}

		protected LookupCollection()
		{
		}

		protected LookupCollection(IEqualityComparer<TKey> comparer) : base(comparer)
		{
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			value = default(TValue);
			// KeyedCollection leaves Dictionary null until it builds its lookup table, so an empty
			// collection simply reports the key as not found.
			return Dictionary != null && Dictionary.TryGetValue(key, out value);
		}

		protected override TKey GetKeyForItem(TValue item)
		{
			if (getKey == null) throw new InvalidOperationException("The key retrieval delegate is not set.");
			return getKey(item);
		}
	}
}
