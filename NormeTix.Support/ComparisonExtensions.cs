/*
 * Membership tests on a single value. IsAnyOf is true when the sequence contains the value,
 * IsNoneOf is its negation, and a null sequence counts as containing nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace NormeTix.Support
{
	public static class ComparisonExtensions
	{
		public static bool IsAnyOf<T>(this T value, IEnumerable<T> items)
		{
			if (items == null) return false;
			return items.Contains(value);
		}

		public static bool IsAnyOf<T>(this T value, params T[] items)
		{
			// The cast makes the call bind to the sequence overload instead of back to this params
			// overload.
			return IsAnyOf(value, (IEnumerable<T>)items);
		}

		public static bool IsNoneOf<T>(this T value, IEnumerable<T> items)
		{
			if (items == null) return true;
			return !items.Contains(value);
		}

		public static bool IsNoneOf<T>(this T value, params T[] items)
		{
			return IsNoneOf(value, (IEnumerable<T>)items);
		}
	}
}
