/*
 * Presents a dictionary through IDictionary but rejects every change: the explicit Add, Remove and
 * Clear members and the indexer setter throw NotSupportedException, and the public members only
 * read. Two constructors copy pairs or tuples into a private dictionary, where a later duplicate
 * key overwrites an earlier one. The third wraps the given dictionary without copying, so changes
 * made through that dictionary show here.
 */
using System.Collections;
using System.Collections.Generic;

namespace NormeTix.Support
{
    public class ReadOnlyDictionary<Tkey, Tvalue> : IDictionary<Tkey, Tvalue>
    {
        private readonly IDictionary<Tkey, Tvalue> source;
        /// <summary>
        /// A shared empty instance; its backing dictionary is private, so it stays empty.
        /// </summary>
        public static readonly ReadOnlyDictionary<Tkey, Tvalue> Empty = new ReadOnlyDictionary<Tkey, Tvalue>(new Dictionary<Tkey, Tvalue>());

        public ReadOnlyDictionary(IEnumerable<KeyValuePair<Tkey, Tvalue>> values, IEqualityComparer<Tkey> keyComparer = null)
        {
            Guard.ArgumentNotNull("values", values);

            // A null comparer leaves the default equality comparer for Tkey in place.
            if (keyComparer != null)
                this.source = new Dictionary<Tkey, Tvalue>(keyComparer);
            else
                this.source = new Dictionary<Tkey, Tvalue>();

            foreach (var keyValuePair in values)
            {
                // Assigning through the indexer rather than calling Add lets a repeated key
                // replace the earlier value instead of throwing; for example, pairs (a,1) and
                // (a,2) leave a mapped to 2.
                this.source[keyValuePair.Key] = keyValuePair.Value;
            }
        }

        public ReadOnlyDictionary(IEnumerable<System.Tuple<Tkey, Tvalue>> values, IEqualityComparer<Tkey> keyComparer = null)
        {
            Guard.ArgumentNotNull("values", values);

            if (keyComparer != null)
                this.source = new Dictionary<Tkey, Tvalue>(keyComparer);
            else
                this.source = new Dictionary<Tkey, Tvalue>();

            foreach (var tuple in values)
            {
                // The same last-wins rule applies to tuples, and a null Item1 throws because
                // Dictionary rejects null keys.
                this.source[tuple.Item1] = tuple.Item2;
            }
        }

        public ReadOnlyDictionary(IDictionary<Tkey, Tvalue> source)
        {
            Guard.ArgumentNotNull("source", source);

            // Stores the reference itself, so this view reflects later changes to source and uses
            // source's comparer.
            this.source = source;
        }

        public int Count
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1202:ElementsShouldNotFollowSingleton")]
            get { return source.Count; }
        }


        /// <summary>
        /// Answers true so that code holding only ICollection can see the collection refuses
        /// changes.
        /// </summary>
        bool ICollection<KeyValuePair<Tkey, Tvalue>>.IsReadOnly
        {
            get { return true; }
        }

        public Tvalue this[Tkey key]
        {
            // A missing key fails as source does; for the copied Dictionary that is a
            // KeyNotFoundException.
            get { return source[key]; }
        }

        Tvalue IDictionary<Tkey, Tvalue>.this[Tkey key]
        {
            get { return this[key]; }
            // Reads through the interface work, but any write through IDictionary throws.
            set { throw new System.NotSupportedException(); }
        }

        public ICollection<Tkey> Keys
        {
            // Keys and Values come straight from source rather than from copies.
            get { return source.Keys; }
        }

        public ICollection<Tvalue> Values
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
            get { return source.Values; }
        }

        public bool ContainsKey(Tkey key)
        {
            return source.ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<Tkey, Tvalue>[] array, int arrayIndex)
        {
            source.CopyTo(array, arrayIndex);
        }

        public IEnumerator<KeyValuePair<Tkey, Tvalue>> GetEnumerator()
        {
            return source.GetEnumerator();
        }

        public bool TryGetValue(Tkey key, out Tvalue value)
        {
            return source.TryGetValue(key, out value);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        void ICollection<KeyValuePair<Tkey, Tvalue>>.Add(KeyValuePair<Tkey, Tvalue> item)
        {
            throw new System.NotSupportedException();
        }

        void ICollection<KeyValuePair<Tkey, Tvalue>>.Clear()
        {
            throw new System.NotSupportedException();
        }

        bool ICollection<KeyValuePair<Tkey, Tvalue>>.Contains(KeyValuePair<Tkey, Tvalue> item)
        {
            return source.Contains(item);
        }

        bool ICollection<KeyValuePair<Tkey, Tvalue>>.Remove(KeyValuePair<Tkey, Tvalue> item)
        {
            throw new System.NotSupportedException();
        }



        void IDictionary<Tkey, Tvalue>.Add(Tkey key, Tvalue value)
        {
            throw new System.NotSupportedException();
        }


        bool IDictionary<Tkey, Tvalue>.Remove(Tkey key)
        {
            throw new System.NotSupportedException();
        }
    }
}
