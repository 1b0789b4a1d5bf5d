/*
 * Copies a sequence into a new queue in enumeration order, so the first item dequeues first.
 */
using System.Collections.Generic;

namespace NormeTix.Support
{
	public static class QueueExtensions
	{
		public static Queue<T> ToQueue<T>(this IEnumerable<T> me)
		{
			Guard.ArgumentNotNull("me", me);
			return new Queue<T>(me);
		}
	}
}
