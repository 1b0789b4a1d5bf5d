using System;
using System.Threading;

namespace NormeTix.Support
{
	/// <summary>
	/// Provides methods that simplify the necessary invocation
	/// required to execute methods on different threads.
	/// </summary>
	public static class SynchronizationContextExtensions
	{
		/// <summary>
		/// Executes the check-access method of the provided <paramref name="context"/> instance.
		/// </summary>
		/// <param name="context">The synchronization context instance to act on.</param>
		/// <returns>A value indicating whether the current thread matches the synchronization context thread.</returns>
		public static bool CheckAccess(this SynchronizationContext context)
		{
			Guard.ArgumentNotNull("context", context);

			// This compares references with the calling thread's current context. A different
			// instance that targets the same thread gives false, and a thread with no current
			// context always gives false.
			return context == SynchronizationContext.Current;
		}

		/// <summary>
		/// Executes the <paramref name="action"/> instance using the provided
		/// <paramref name="context"/>.
		/// </summary>
		/// <param name="context">The synchronization context provider to use.</param>
		/// <param name="action">The action to execute.</param>
		public static void Post(this SynchronizationContext context, Action action)
		{
			Guard.ArgumentNotNull("context", context);
			Guard.ArgumentNotNull("action", action);

			// The closure carries the action, so no state is passed. Post returns without waiting
			// for the action to run.
			context.Post(state => action(), null);
		}

		/// <summary>
		/// Executes the <paramref name="action"/> instance using the provided
		/// <paramref name="context"/> with the given <typeparamref name="T"/>
		/// state parameter.
		/// </summary>
		/// <typeparam name="T">The type of state to pass to the action instance.</typeparam>
		/// <param name="context">The synchronization context provider to use.</param>
		/// <param name="action">The action to execute.</param>
		/// <param name="state">The state to exchange with the action.</param>
		public static void Post<T>(this SynchronizationContext context, Action<T> action, T state)
		{
			Guard.ArgumentNotNull("context", context);
			Guard.ArgumentNotNull("action", action);

			// State travels as object and is cast back to T, so a value-type T is boxed on the
			// way.
			SendOrPostCallback callback = s => action((T)s);

			context.Post(callback, state);
		}

		/// <summary>
		/// Executes the <paramref name="action"/> instance using the provided
		/// <paramref name="context"/>.
		/// </summary>
		/// <param name="context">The synchronization context provider to use.</param>
		/// <param name="action">The action to execute.</param>
		public static void Send(this SynchronizationContext context, Action action)
		{
			Guard.ArgumentNotNull("context", context);
			Guard.ArgumentNotNull("action", action);

			// Send waits for the action to finish, so calling it while the context's thread waits
			// on this one deadlocks.
			context.Send(state => action(), null);
		}

		/// <summary>
		/// Executes the <paramref name="action"/> instance using the provided
		/// <paramref name="context"/> with the given <typeparamref name="T"/>
		/// state parameter.
		/// </summary>
		/// <typeparam name="T">The type of state to pass to the action instance.</typeparam>
		/// <param name="context">The synchronization context provider to use.</param>
		/// <param name="action">The action to execute.</param>
		/// <param name="state">The state to exchange with the action.</param>
		public static void Send<T>(this SynchronizationContext context, Action<T> action, T state)
		{
			Guard.ArgumentNotNull("context", context);
			Guard.ArgumentNotNull("action", action);

			SendOrPostCallback callback = s => action((T)s);

			context.Send(callback, state);
		}
	}
}
