/*
 * Unit tests for the support library's small helpers: path canonicalising and wildcard matching,
 * argument guards, null-tolerant extensions, synchronization-context shortcuts, reflection and
 * data-annotation lookups, readable type names, assembly versions and string escaping. Each test
 * calls the helpers directly and checks either the results or the exception types thrown, so the
 * assertions record the edge cases each helper must keep. The nested Sample and Inner<T> types
 * give the reflection and type-name tests fixed members to inspect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Reflection;
using System.Threading;
using NormeTix.Support;
using Xunit;

namespace NormeTix.Tests
{
    public class SupportCoreTests
    {
        /// <summary>
        /// Count carries both attributes, Name has a private setter and no attributes, and the
        /// indexer shows up to reflection as a property named Item.
        /// </summary>
        public class Sample
        {
            [DefaultValue(5), Display(Name = "Shown")]
            public int Count { get; set; }
            public string Name { get; private set; }
            public int this[int index] { get { return index; } }
        }

        public class Inner<T>
        {
        }

        [Fact]
        public void CanonifyResolvesDotsAndKeepsLeadingParents()
        {
            // Trace: in a\.\b\..\c the "." segment is dropped and b cancels against "..", leaving
            // a\c; leading ".." segments have nothing to cancel, so they stay.
            Assert.Equal(Path.Combine("a", "c"), PathTools.Canonify(Path.Combine("a", ".", "b", "..", "c")));
            Assert.Equal(Path.Combine("..", "..", "a"), PathTools.Canonify(Path.Combine("..", "..", "a")));
            Assert.Throws<ArgumentNullException>(() => PathTools.Canonify(null));
        }

        [Fact]
        public void GetRelativePathGivesThePathBelowTheParent()
        {
            var parent = Path.Combine(Path.GetTempPath(), "a b");

            Assert.Equal("c d.txt", PathTools.GetRelativePath(Path.Combine(parent, "c d.txt"), parent));
        }

        [Fact]
        public void MatchWildcardsHandlesStarsDoubleStarsAndAlternatives()
        {
            // Matching ignores case, so TXT matches *.txt; ';' separates alternatives and any one
            // match is enough.
            Assert.True(PathTools.MatchWildcards("Report.TXT", "*.txt"));
            Assert.True(PathTools.MatchWildcards("report.doc", "*.txt;*.doc"));
            Assert.False(PathTools.MatchWildcards("report.pdf", "*.txt;*.doc"));
            Assert.True(PathTools.MatchWildcards("ab", "a?"));
            // "**" may cross backslash separators while a single "*" stays inside one segment, so
            // only the first pattern reaches c.txt under b.
            Assert.True(PathTools.MatchWildcards(@"a\b\c.txt", @"a\**.txt"));
            Assert.False(PathTools.MatchWildcards(@"a\b\c.txt", @"a\*.txt"));
        }

        [Fact]
        public void GuardThrowsOnlyForInvalidArguments()
        {
            // ParamName is checked so that the name given first, not the value, is what callers
            // see.
            Assert.Equal("x", Assert.Throws<ArgumentNullException>(() => Guard.ArgumentNotNull("x", null)).ParamName);
            Assert.Equal("x", Assert.Throws<ArgumentException>(() => Guard.ArgumentNotNullOrEmpty("x", "")).ParamName);
            // A blank parameter name is itself rejected, even though the value 1 is not null.
            Assert.Throws<ArgumentException>(() => Guard.ArgumentNotNull(" ", 1));
            Assert.Throws<ArgumentException>(() => Guard.ArgumentNotNullOrEmpty("x", new int[0]));
            // The bound is exclusive: 1 is not greater than 1, while the OrEqualTo variant further
            // down accepts the same pair.
            Assert.Throws<ArgumentException>(() => Guard.ArgumentGreaterThan("x", 1, 1));
            Assert.Throws<ArgumentException>(() => Guard.ArgumentLessThanOrEqualTo("x", 2, 1));
            Assert.Throws<ArgumentException>(() => Guard.ArgumentIsOneOf("x", 3, 1, 2));
            Assert.Throws<ArgumentException>(() => Guard.ArgumentNotAnyOf("x", 1, 1, 2));
            Assert.Throws<ArgumentException>(() => Guard.ArgumentIsOfType<string>("x", 1));
            // Guards without the Argument prefix throw NullReferenceException or
            // InvalidOperationException instead of ArgumentException.
            Assert.Throws<NullReferenceException>(() => Guard.NotNull("x", null));
            Assert.Throws<InvalidOperationException>(() => Guard.NotNullOrWhiteSpace("x", " "));
            Assert.Throws<InvalidOperationException>(() => Guard.OneOf("x", 3, 1, 2));
            Guard.ArgumentNotNull("x", 1);
            Guard.ArgumentGreaterThanOrEqualTo("x", 1, 1);
            Guard.ArgumentLessThan("x", 0, 1);
            Guard.ArgumentIsOneOf("x", 2, 1, 2);
            Guard.OfType<int>("x", 1);
        }

        [Fact]
        public void SafeOperationsActOnlyOnValues()
        {
            // On null the fallback comes back and the lambda never runs, so s.Length cannot throw.
            Assert.Equal(0, ((string)null).SafeAction(0, s => s.Length));
            Assert.Equal(3, "abc".SafeAction(0, s => s.Length));
            // Without a fallback, the nullable overload returns null for a null input.
            Assert.Null(((int?)null).SafeAction(v => v + 1));
            Assert.Equal(4, ((int?)2).SafeAction(-1, v => v * 2));
            Assert.Equal("none", ((object)null).SafeToString("none"));
            Assert.Null(((string)null).SafeTrim());
            // Trimming a given character removes it from both ends; the Start and End variants
            // remove it from one side, and with no argument whitespace is trimmed.
            Assert.Equal("a", "xxaxx".SafeTrim('x'));
            Assert.Equal("axx", "xxaxx".SafeTrimStart('x'));
            Assert.Equal("  a", "  a  ".SafeTrimEnd());
        }

        [Fact]
        public void SynchronizationContextExtensionsSendPostAndCheckAccess()
        {
            // A plain SynchronizationContext runs Send inline on the caller and queues Post to the
            // thread pool, so sent is already 3 but the posted callback needs a wait.
            var context = new SynchronizationContext();
            var posted = new ManualResetEvent(false);
            var sent = 0;

            context.Send(() => sent++);
            context.Send(n => sent += n, 2);
            context.Post(n => posted.Set(), 1);

            Assert.Equal(3, sent);
            Assert.True(posted.WaitOne(5000));
            // The context is never installed as current on this thread, so CheckAccess is expected
            // to be false.
            Assert.False(context.CheckAccess());
            Assert.Throws<ArgumentNullException>(() => context.Post(null));
        }

        [Fact]
        public void ReflectionExtensionsReadAttributesAndProperties()
        {
            var sample = new Sample();
            var count = typeof(Sample).GetProperty("Count");
            var name = typeof(Sample).GetProperty("Name");

            Assert.Equal("Count", ReflectionExtensions.GetPropertyOrFieldName(() => sample.Count));
            // Only a member access is accepted; a constant body such as () => 1 is rejected.
            Assert.Throws<ArgumentException>(() => ReflectionExtensions.GetPropertyOrFieldName(() => 1));
            Assert.True(count.HasAttribute<DefaultValueAttribute>());
            Assert.Equal(new[] { count }, typeof(Sample).GetPropertiesWithAttribute<DefaultValueAttribute>());
            // Each property comes paired with its attribute instance, so Item2.Value is the 5 from
            // DefaultValue.
            Assert.Equal(5, typeof(Sample).GetPropertiesAndAttribute<DefaultValueAttribute>()[0].Item2.Value);
            Assert.Equal(5, count.GetDefaultValue());
            Assert.Null(name.GetDefaultValue());
            Assert.False(name.HasPublicSetter());
            Assert.True(name.HasPublicGetter());
            Assert.True(typeof(Sample).GetProperty("Item").IsIndexer());
            Assert.Equal("Shown", sample.GetDisplayAttribute(s => s.Count).Name);
            Assert.Equal("Shown", DataAnnotationsExtensions.GetDisplayAttribute(() => sample.Count).Name);
            // A missing Display attribute gives null; only a selector that is not a member access
            // throws.
            Assert.Null(sample.GetDisplayAttribute(s => s.Name));
            Assert.Throws<ArgumentException>(() => sample.GetDisplayAttribute(s => 1));
        }

        [Fact]
        public void GetDisplayNameNamesGenericAndNestedTypes()
        {
            Assert.Equal("Int32", typeof(int).GetDisplayName());
            Assert.Equal("DayOfWeek", typeof(DayOfWeek).GetDisplayName(TypeDisplayNameFlags.NameOnly));
            // Generic arguments are rendered recursively between angle brackets, separated by ",
            // ".
            Assert.Equal("Dictionary<String, List<Int32>>", typeof(Dictionary<string, List<int>>).GetDisplayName(TypeDisplayNameFlags.NameOnly));
            // An open generic type keeps one comma per missing argument and no names.
            Assert.Equal("Dictionary<,>", typeof(Dictionary<,>).GetDisplayName(TypeDisplayNameFlags.NameOnly));
            // FullyQualifiedNames adds the namespace, '+' for nesting and the assembly after
            // ";assembly="; the two characters replace the angle brackets.
            Assert.Equal("NormeTix.Tests.SupportCoreTests+Inner[Int32];assembly=NormeTix.Tests", typeof(Inner<int>).GetDisplayName(TypeDisplayNameFlags.FullyQualifiedNames, '[', ']'));
            // For a type nested in a generic type, the outer name is shown open and every closed
            // argument is listed on the nested name.
            Assert.Equal("Dictionary<,>+KeyCollection<String, Int32>", typeof(Dictionary<string, int>.KeyCollection).GetDisplayName(TypeDisplayNameFlags.NameOnly));
        }

        [Fact]
        public void AssemblyExtensionsGiveTheAssemblysVersions()
        {
            var assembly = typeof(Guard).Assembly;

            Assert.Equal(assembly.GetName().Version, assembly.GetVersion());
            Assert.Equal(assembly.GetName().Version.ToString(), assembly.GetVersionString());
            Assert.Equal(new Version(1, 0, 0, 0), assembly.GetFileVersion());
            Assert.Throws<ArgumentNullException>(() => ((Assembly)null).GetVersion());
        }

        [Fact]
        public void EscapeAndUnescapeRoundTrip()
        {
            var text = "tab\t\"quote\" \\ nul\0 bell\a \u0001 end";

            Assert.Equal(text, text.Escape().Unescape());
            Assert.Equal(@"a\u0001b\n", "a\u0001b\n".Escape());
            // \x41 gives A, the eight-digit \U escape becomes a surrogate pair, and an unknown
            // escape such as \q yields the character itself.
            Assert.Equal("A\u00e9!\U0001F600q", @"\x41\u00e9!\U0001F600\q".Unescape());
            Assert.Equal("abc", @"abc\".Unescape());
            Assert.Equal("\u00e9ABCD", @"\u00e9ABCD".Unescape());
            Assert.Equal("\uD83D\uDE00\uD83D\uDE00\u123456789", @"\uD83D\uDE00\xD83D\xDE00\x123456789".Unescape());
            Assert.Null(((string)null).Escape());
            Assert.True("".IsNullOrEmpty());
            Assert.True(" ".IsNullOrWhiteSpace());
        }
    }
}
