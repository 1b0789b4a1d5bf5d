using System;
using System.Collections.Generic;
using System.Collections;

namespace NormeTix.Support
{
	/// <summary>
	/// Adds Linq Enumerator extension methods
	/// </summary>
	public static class Enumerator
	{
		/// <summary>
		/// Permits the usage of Linq to parse a previous enumerator.
		/// </summary>
		/// <typeparam name="T">The type of enumerator being passed in. Must be specified explicitly.</typeparam>
		/// <param name="enumerator">The enumerator to be tread as an enumerator.</param>
		/// <returns>An IEnumerable version of the passed enumerator.</returns>
		public static IEnumerable<T> Enumerate<T>(this IEnumerator<T> enumerator)
		{
			// An iterator: nothing runs, not even Reset, until the result is enumerated. A null
			// enumerator yields an empty sequence.
			if (enumerator != null)
			{
				// Rewinds where supported, so each enumeration of the result starts from the first
				// item. Otherwise it goes on from the enumerator's current position, and the items
				// it yields are consumed.
				Reset(enumerator);
				while (enumerator.MoveNext())
					yield return enumerator.Current;
			}
		}

		/// <summary>
		/// Permits the usage of Linq to parse a previous enumerator.
		/// </summary>
		/// <param name="enumerator">The enumerator to be tread as an enumerator.</param>
		/// <returns>An IEnumerable version of the passed enumerator.</returns>
		public static IEnumerable Enumerate(this IEnumerator enumerator)
		{
			if (enumerator != null)
			{
				Reset(enumerator);
				while (enumerator.MoveNext())
					yield return enumerator.Current;
			}
		}

		private static void Reset(IEnumerator enumerator)
		{
			try
			{
				enumerator.Reset();
			}
			catch (NotSupportedException)
			{
				// Iterators and LINQ operators can't reset: go on from where they stand.
			}
		}
	}
}
