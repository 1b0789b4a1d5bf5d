/*
 * Keeps a one-to-one mapping in both directions using two dictionaries that Add fills together.
 * Left looks up by a left key and Right by a right key. Enumeration yields pairs in the left
 * dictionary's order.
 */
using System;
using System.Collections.Generic;

namespace NormeTix.Support
{
    public class Map<TLeft, TRight>
        : IEnumerable<Tuple<TLeft, TRight>>
    {
        Dictionary<TLeft, TRight> leftMapping;
        Dictionary<TRight, TLeft> rightMapping;

        public Map()
            : this(null, null)
        {
        }

        public Map(IEqualityComparer<TLeft> leftComparer, IEqualityComparer<TRight> rightComparer)
        {
            // A null comparer falls back to the type's default equality comparer.
            leftMapping = new Dictionary<TLeft, TRight>(leftComparer ?? EqualityComparer<TLeft>.Default);
            rightMapping = new Dictionary<TRight, TLeft>(rightComparer ?? EqualityComparer<TRight>.Default);
        }

        public void Add(TLeft left, TRight right)
        {
            // Checking the right key first means a duplicate right key throws before either
            // dictionary changes. A duplicate left key makes leftMapping.Add throw before
            // rightMapping is touched, so the two dictionaries stay in step.
            if (rightMapping.ContainsKey(right))
                throw new ArgumentException("An item with the same key has already been added.", "right");
            leftMapping.Add(left, right);
            rightMapping.Add(right, left);
        }

        public TRight Left(TLeft key)
        {
            // An unknown key throws KeyNotFoundException from the dictionary indexer.
            return leftMapping[key];
        }

        public TLeft Right(TRight key)
        {
            return rightMapping[key];
        }

        public IEnumerator<Tuple<TLeft, TRight>> GetEnumerator()
        {
            // Each entry is copied into a new Tuple.
            foreach (var pair in leftMapping)
                yield return Tuple.Create(pair.Key, pair.Value);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
