/*
 * Sequence helpers for filtering out nulls, iterating with an index, finding the first match and
 * appending loose items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NormeTix.Support
{
	public static class LinqExtensions
	{
		public static IEnumerable<T> NonNulls<T>(this IEnumerable<T> source) where T : class
		{
			Guard.ArgumentNotNull("source", source);
			// The guard runs at call time, but the filter runs only when the result is enumerated.
			return source.Where(i => i != null);
		}

		public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
		{
			Guard.ArgumentNotNull("items", items);
			Guard.ArgumentNotNull("action", action);

			foreach (var item in items)
			{
				action(item);
			}
		}

		public static void ForEach<T>(this IEnumerable<T> items, Action<T, int> action)
		{
			Guard.ArgumentNotNull("items", items);
			Guard.ArgumentNotNull("action", action);

			int index = 0;
			foreach (var item in items)
			{
				action(item, index);
				index++;
			}
		}

		/// <summary>
		/// Returns the zero-based position of the first match and stops there. For example, {3, 7,
		/// 9} with x &gt; 5 gives 1, and no match gives -1.
		/// </summary>
		public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate)
		{
			int index = 0;
			foreach (var item in items)
			{
				if (predicate(item))
				{
					return index;
				}

				index++;
			}

			return -1;
		}

		public static IEnumerable<T> Concat<T>(this IEnumerable<T> first, params T[] second)
		{
			// The cast binds the call to Enumerable.Concat instead of back to this overload.
			return first.Concat((IEnumerable<T>) second);
		}

		public static IQueryable<T> Concat<T>(this IQueryable<T> first, params T[] second)
		{
			// This binds to Queryable.Concat, so the result stays a query.
			return first.Concat((IEnumerable<T>) second);
		}
	}
}
