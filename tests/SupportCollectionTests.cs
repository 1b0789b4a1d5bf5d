/*
 * Unit tests for the NormeTix.Support collection types and extension methods: read-only
 * dictionaries, query-string parsing, sealing, keyed lookup, two-way maps and sequence helpers.
 * Each test pins down behaviour on case, duplicates, nulls and empty input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NormeTix.Support;
using Xunit;

namespace NormeTix.Tests
{
    public class SupportCollectionTests
    {
        class Part : Sealable
        {
        }

        [Fact]
        public void ReadOnlyDictionaryRefusesWrites()
        {
            var dictionary = new ReadOnlyDictionary<string, int>(new[] { Tuple.Create("a", 1) }, StringComparer.OrdinalIgnoreCase);
            IDictionary<string, int> writable = dictionary;

            Assert.Equal(1, dictionary["A"]);
            Assert.True(writable.IsReadOnly);
            // Writes through the IDictionary view throw NotSupportedException whether or not the
            // key exists.
            Assert.Throws<NotSupportedException>(() => writable["b"] = 2);
            Assert.Throws<NotSupportedException>(() => writable.Add("b", 2));
            Assert.Throws<NotSupportedException>(() => writable.Remove("a"));
            Assert.Throws<NotSupportedException>(() => writable.Clear());
            Assert.Empty(ReadOnlyDictionary<string, int>.Empty);
        }

        [Fact]
        public void GetQueryArgumentDictionaryReadsKeyValuePairs()
        {
            // Keys compare without case, values are URL-decoded so %20 becomes a space, and a bare
            // name like flag with no = is dropped.
            var arguments = new Uri("http://host/path?A=1&b=x%20y&flag").GetQueryArgumentDictionary();

            Assert.Equal("1", arguments["a"]);
            Assert.Equal("x y", arguments["B"]);
            Assert.False(arguments.ContainsKey("flag"));
            // For a repeated key the later value wins: a=1 then A=2 gives 2.
            Assert.Equal("2", new Uri("http://host/path?a=1&A=2").GetQueryArgumentDictionary()["a"]);
            // A URI with no query returns the shared Empty instance itself, not a new dictionary.
            Assert.Same(ReadOnlyDictionary<string, string>.Empty, new Uri("http://host/path").GetQueryArgumentDictionary());
        }

        [Fact]
        public void SealableCollectionRefusesChangesOnceSealedAndSealsItsChildren()
        {
            var child = new Part();
            var collection = new SealableCollection<object> { child, "text" };
            var sealedEvents = 0;
            collection.Sealed += (s, e) => sealedEvents++;

            // Sealing the collection seals the Sealable item it holds, leaves the string as it is,
            // and raises Sealed once.
            collection.Seal();

            Assert.True(collection.IsSealed);
            Assert.True(child.IsSealed);
            Assert.Equal(1, sealedEvents);
            Assert.Throws<InvalidOperationException>(() => collection.Add("more"));
            Assert.Throws<InvalidOperationException>(() => collection.RemoveAt(0));
            Assert.Throws<InvalidOperationException>(() => collection[0] = "other");
            Assert.Throws<InvalidOperationException>(() => collection.Clear());

            var loose = new Part();
            // Passing false to this constructor leaves the items unsealed when the collection
            // itself is sealed.
            new SealableCollection<Part>(false, new List<Part> { loose }).Seal();
            Assert.False(loose.IsSealed);
        }

        [Fact]
        public void LookupCollectionFindsItemsByKey()
        {
            var lookup = new LookupCollection<string, Tuple<string, int>>(t => t.Item1, StringComparer.OrdinalIgnoreCase);
            Tuple<string, int> found;

            Assert.False(lookup.TryGetValue("one", out found));
            lookup.Add(Tuple.Create("one", 1));
            Assert.True(lookup.TryGetValue("ONE", out found));
            Assert.Equal(1, found.Item2);
            Assert.False(lookup.TryGetValue("two", out found));
            // Keys come from each item through the selector and compare with the given comparer,
            // so "One" clashes with "one" and Add throws.
            Assert.Throws<ArgumentException>(() => lookup.Add(Tuple.Create("One", 2)));
        }

        [Fact]
        public void MapLooksUpBothWays()
        {
            var map = new Map<int, string>();
            map.Add(1, "one");
            map.Add(2, "two");

            // Left takes a left value and returns its right partner; Right does the reverse.
            Assert.Equal("two", map.Left(2));
            Assert.Equal(1, map.Right("one"));
            Assert.Equal(new[] { Tuple.Create(1, "one"), Tuple.Create(2, "two") }, map);
            Assert.Throws<ArgumentException>(() => map.Add(1, "uno"));
            Assert.Throws<KeyNotFoundException>(() => map.Right("three"));
        }

        [Fact]
        public void CollectionHelpersKeepOrderAndIndexes()
        {
            var items = new[] { "a", null, "b" };
            var visited = new List<string>();

            // ToQueue keeps the array's order, so "a" is dequeued first, while ToStack pops the
            // last item, "b".
            Assert.Equal("a", items.ToQueue().Dequeue());
            Assert.Equal("b", items.ToStack().Pop());
            Assert.Equal(new[] { "a", "b" }, items.NonNulls());
            // The two-argument ForEach passes each item's zero-based index counted after the null
            // is filtered out, so "b" gets 1, not 2.
            items.NonNulls().ForEach((item, index) => visited.Add(item + index));
            items.NonNulls().ForEach(item => visited.Add(item));
            Assert.Equal(new[] { "a0", "b1", "a", "b" }, visited);
            // IndexOf counts over the original array including the null, so "b" is at 2; no match
            // gives -1.
            Assert.Equal(2, items.IndexOf(i => i == "b"));
            Assert.Equal(-1, items.IndexOf(i => i == "c"));
            Assert.Equal(new[] { 1, 2, 3 }, new[] { 1 }.Concat(2, 3));
            Assert.Equal(new[] { 1, 2 }, new[] { 1 }.AsQueryable().Concat(2));
            Assert.Equal(new[] { 1, 2 }, ((IEnumerator<int>)new List<int> { 1, 2 }.GetEnumerator()).Enumerate());
            Assert.Equal(new object[] { 1, 2 }, new[] { 1, 2 }.GetEnumerator().Enumerate().Cast<object>());
            Assert.Equal(new[] { 2, 4 }, new[] { 1, 2 }.Select(i => i * 2).GetEnumerator().Enumerate());
            Assert.Equal(new object[] { 2, 4 }, ((System.Collections.IEnumerable)new[] { 1, 2 }.Select(i => i * 2)).GetEnumerator().Enumerate().Cast<object>());
            Assert.True(2.IsAnyOf(1, 2));
            Assert.True(3.IsNoneOf(1, 2));
            Assert.False(2.IsNoneOf(1, 2));
            // A null candidate list counts as no match rather than throwing.
            Assert.False(2.IsAnyOf((IEnumerable<int>)null));
        }
    }
}
