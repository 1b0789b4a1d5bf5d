/*
 * Copies a sequence into a new stack, so the last item enumerated ends up on top.
 */
using System.Collections.Generic;

namespace NormeTix.Support
{
	public static class StackExtensions
	{
		public static Stack<T> ToStack<T>(this IEnumerable<T> me)
		{
			Guard.ArgumentNotNull("me", me);
			return new Stack<T>(me);
		}
	}
}
