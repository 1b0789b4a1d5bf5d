using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Linq.Expressions;

namespace NormeTix.Support
{
	/// <summary>
	/// Provides extension methods for <see cref="System.ComponentModel.INotifyPropertyChanged"/> objects.
	/// </summary>
	public static class ObserverExtension
	{
		/// <summary>
		/// Only a direct property access such as x =&gt; x.Name is accepted. A body wrapped in a
		/// conversion, e.g. an int property selected as object, is not a MemberExpression and
		/// throws.
		/// </summary>
		private static string GetPropertyName<T, Tfield>(this T dataSource, Expression<Func<T, Tfield>> expression)
		{
			if (expression == null) { throw new ArgumentNullException("expression"); }
			MemberExpression me = expression.Body as MemberExpression;
			if (me == null) { throw new InvalidOperationException("Expected Member Expression"); }
			if (me.Member.MemberType != System.Reflection.MemberTypes.Property) { throw new InvalidOperationException("Expected Property Member"); }
			return me.Member.Name;
		}

		/// <summary>
		/// Non-generic so handlers for different T can share one dictionary per source.
		/// </summary>
		private interface IChangeDetectionHandler : IDisposable
		{
			void RemoveBinding(string propertyName);
			bool IsEmpty();
		}

		/// <summary>
		/// One handler per source and static type T. It subscribes once to PropertyChanged and fans
		/// each event out to its bindings.
		/// </summary>
		private class ChangeDetectionHandler<T> : IChangeDetectionHandler
		{
			private INotifyPropertyChanged source;
			/// <summary>
			/// A list rather than a dictionary, so one property can have several actions, run in
			/// the order added.
			/// </summary>
			private List<KeyValuePair<string, Action<T>>> bindings = new List<KeyValuePair<string, Action<T>>>();

			public ChangeDetectionHandler(INotifyPropertyChanged source)
			{
				this.source = source;
				this.source.PropertyChanged += new PropertyChangedEventHandler(propertyChanged_PropertyChanged);
			}

			void propertyChanged_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				this.SignalChange(e.PropertyName);
			}

			public void AddBinding(string propertyName, Action<T> action)
			{
				lock (bindings)
					bindings.Add(new KeyValuePair<string, Action<T>>(propertyName, action));
			}

			public void RemoveBinding(string propertyName)
			{
				lock (bindings)
				{
					// Removes only the most recently added binding for this name; earlier ones for
					// the same name stay.
					var binding = bindings.LastOrDefault(b => b.Key == propertyName);
					bindings.Remove(binding);
				}
			}

			public void SignalChange(string propertyName)
			{
				Action<T>[] actions;
				lock (bindings)
					actions = bindings.Where(b => string.IsNullOrEmpty(propertyName) || propertyName == b.Key).Select(b => b.Value).ToArray();

				actions.ForEach(a => a((T)source));
			}

			public void Dispose()
			{
				lock (bindings)
				{
					// A fresh delegate instance unsubscribes the original because delegate
					// equality compares target and method.
					source.PropertyChanged -= new PropertyChangedEventHandler(propertyChanged_PropertyChanged);
					bindings.Clear();
					source = null;
				}
			}

			public bool IsEmpty()
			{
				return bindings.Count == 0;
			}
		}

		/// <summary>
		/// Keyed by source, using the source's own Equals and GetHashCode; inner dictionaries are
		/// keyed by the static type T. An entry keeps its source referenced until StopListening or
		/// the last StopListeningTo removes it.
		/// </summary>
		private static readonly Dictionary<object, Dictionary<Type, IChangeDetectionHandler>> cache =
			new Dictionary<object, Dictionary<Type, IChangeDetectionHandler>>();

		/// <summary>
		/// Removes all property change listeners.
		/// </summary>
		/// <typeparam name="T">The <typeparamref name="T"/> object to stop listening to.</typeparam>
		/// <param name="source">The object to stop listening to.</param>
		public static void StopListening<T>(this T source)
			where T : INotifyPropertyChanged
		{
			Dictionary<Type, IChangeDetectionHandler> handlers;
			lock (cache)
				if (cache.TryGetValue(source, out handlers))
				{
					// Each handler is disposed so it unsubscribes from the source's
					// PropertyChanged.
					foreach (var handle in handlers.Values)
						handle.Dispose();
					handlers.Clear();
					cache.Remove(source);
				}
		}

		/// <summary>
		/// Removes the property changed method listener specifed by the <paramref name="propertyName"/>.
		/// </summary>
		/// <typeparam name="T">The object type to listen to.</typeparam>
		/// <param name="source">The object to listen to.</param>
		/// <param name="propertyName">The name of the property to stop listening to.</param>
		public static void StopListeningTo<T>(this T source, string propertyName)
			where T : INotifyPropertyChanged
		{
			lock (cache)
			{
				Dictionary<Type, IChangeDetectionHandler> handlers;
				IChangeDetectionHandler handler;
				// Looked up by the static type T, so the call must use the same compile-time type
				// as the WhenPropertyChanges call, or nothing is found.
				if (cache.TryGetValue(source, out handlers) && handlers.TryGetValue(typeof(T), out handler))
				{
					handler.RemoveBinding(propertyName);
					// The handler is disposed only once its last binding is gone. An empty inner
					// dictionary then removes the source entry as well.
					if (handler.IsEmpty())
					{
						handler.Dispose();
						handlers.Remove(typeof(T));
						if (handlers.Count == 0)
							cache.Remove(source);
					}
				}
			}
		}

		/// <summary>
		/// Removes the property changed method listener specifed by the <paramref name="propertySelector"/>.
		/// </summary>
		/// <typeparam name="T">The object type to listen to.</typeparam>
		/// <typeparam name="Tfield">The <typeparamref name="Tfield"/> to stop listening for.</typeparam>
		/// <param name="source">The object to listen to.</param>
		/// <param name="propertySelector">An expression used to determine which property to start listening to.</param>
		public static void StopListeningTo<T, Tfield>(this T source, Expression<Func<T, Tfield>> propertySelector)
			where T : INotifyPropertyChanged
		{
			source.StopListeningTo(source.GetPropertyName(propertySelector));
		}

		#region WhenPropertyChanges Methods

		private static ChangeDetectionHandler<T> GetOrCreateHandler<T>(this T source)
			where T : INotifyPropertyChanged
		{
			lock (cache)
			{
				Dictionary<Type, IChangeDetectionHandler> handlers;
				IChangeDetectionHandler handler;

				// Creation happens under the lock so two threads cannot build two handlers for one
				// source and type, which would subscribe twice.
				if (!cache.TryGetValue(source, out handlers))
					cache[source] = handlers = new Dictionary<Type, IChangeDetectionHandler>();
				if (!handlers.TryGetValue(typeof(T), out handler))
					handlers[typeof(T)] = handler = new ChangeDetectionHandler<T>(source);

				// This cast always succeeds: entries under typeof(T) are only ever created as
				// ChangeDetectionHandler<T>.
				return (ChangeDetectionHandler<T>)handler;
			}
		}

		/// <summary>
		/// Never creates a handler, so signalling an object with no listeners does nothing.
		/// </summary>
		private static ChangeDetectionHandler<T> GetHandler<T>(this T source)
			where T : INotifyPropertyChanged
		{
			lock (cache)
			{
				Dictionary<Type, IChangeDetectionHandler> handlers;
				IChangeDetectionHandler handler;

				if (!cache.TryGetValue(source, out handlers))
					return null;
				if (!handlers.TryGetValue(typeof(T), out handler))
					return null;

				return (ChangeDetectionHandler<T>)handler;
			}
		}

		/// <summary>
		/// Adds an action that will be invoked when the property changes. The invoking object will be the <paramref name="source"/>.
		/// </summary>
		/// <typeparam name="T">The object type to listen to.</typeparam>
		/// <param name="source">The object to listen to.</param>
		/// <param name="propertyName">The name of the property to watch.</param>
		/// <param name="flags">Event flags.</param>
		/// <param name="action">An action delegate to execute when the given property changes.</param>
		public static void WhenPropertyChanges<T>(this T source, string propertyName, ObserverFlags flags, Action<T> action)
			where T : INotifyPropertyChanged
		{
			var handler = source.GetOrCreateHandler();
			handler.AddBinding(propertyName, action);
			// Signalling after AddBinding lets the new action run at once with the current state.
			// Earlier bindings for the same name run too.
			if ((flags & ObserverFlags.SignalNow) == ObserverFlags.SignalNow)
				source.SignalPropertyChange(propertyName);
		}

		/// <summary>
		/// Adds an action that will be invoked when the property changes. The invoking object will be the <paramref name="source"/>.
		/// </summary>
		/// <typeparam name="T">The object type to listen to.</typeparam>
		/// <param name="source">The object to listen to.</param>
		/// <param name="propertyName">The name of the property to watch.</param>
		/// <param name="action">An action delegate to execute when the given property changes.</param>
		public static void WhenPropertyChanges<T>(this T source, string propertyName, Action<T> action)
			where T : INotifyPropertyChanged
		{
			source.WhenPropertyChanges(propertyName, ObserverFlags.Default, action);
		}

		/// <summary>
		/// Adds an action that will be invoked when the property changes. The invoking object will be the <paramref name="source"/>.
		/// </summary>
		/// <typeparam name="T">The object type to listen to.</typeparam>
		/// <typeparam name="Tfield">The field type to listen to.</typeparam>
		/// <param name="source">The object to listen to.</param>
		/// <param name="propertySelector">An expression used to determine which property to start listening to.</param>
		/// <param name="flags">Event flags.</param>
		/// <param name="action">An action delegate to execute when the given property changes.</param>
		public static void WhenPropertyChanges<T, Tfield>(this T source, Expression<Func<T, Tfield>> propertySelector, ObserverFlags flags, Action<T> action)
			where T : INotifyPropertyChanged
		{
			source.WhenPropertyChanges(source.GetPropertyName(propertySelector), flags, action);
		}

		/// <summary>
		/// Adds an action that will be invoked when the property changes. The invoking object will be the <paramref name="source"/>.
		/// </summary>
		/// <typeparam name="T">The object type to listen to.</typeparam>
		/// <typeparam name="Tfield">The field type to listen to.</typeparam>
		/// <param name="source">The object to listen to.</param>
		/// <param name="propertySelector">An expression used to determine which property to start listening to.</param>
		/// <param name="action">An action delegate to execute when the given property changes.</param>
		public static void WhenPropertyChanges<T, Tfield>(this T source, Expression<Func<T, Tfield>> propertySelector, Action<T> action)
			where T : INotifyPropertyChanged
		{
			source.WhenPropertyChanges(source.GetPropertyName(propertySelector), ObserverFlags.Default, action);
		}

		#endregion

		#region SignalPropertyChange Methods

		/// <summary>
		/// Signals all property change listeners that a property has changed.
		/// </summary>
		/// <typeparam name="T">The <typeparamref name="T"/> object to signal to.</typeparam>
		/// <param name="source">The object to signal to.</param>
		public static void SignalPropertyChange<T>(this T source)
			where T : INotifyPropertyChanged
		{
			var handler = source.GetHandler();
			if (handler != null)
				handler.SignalChange(null);
		}

		/// <summary>
		/// Signals the given named property change, triggering all listeners.
		/// </summary>
		/// <typeparam name="T">The <typeparamref name="T"/> object to signal to.</typeparam>
		/// <param name="source">The object to signal to.</param>
		/// <param name="propertyName">The name of the property to signal for changes.</param>
		public static void SignalPropertyChange<T>(this T source, string propertyName)
			where T : INotifyPropertyChanged
		{
			var handler = source.GetHandler();
			if (handler != null)
				handler.SignalChange(propertyName);
		}

		/// <summary>
		/// Signals a given specified property change.
		/// </summary>
		/// <typeparam name="T">The <typeparamref name="T"/> object to start listening for.</typeparam>
		/// <typeparam name="Tfield">The <typeparamref name="Tfield"/> to start listening for.</typeparam>
		/// <param name="source">The object to signal to.</param>
		/// <param name="propertySelector">An expression used to determine which property to signal for changes.</param>
		public static void SignalPropertyChange<T, Tfield>(this T source, Expression<Func<T, Tfield>> propertySelector)
			where T : INotifyPropertyChanged
		{
			source.SignalPropertyChange(source.GetPropertyName(propertySelector));
		}

		#endregion
	}
}
