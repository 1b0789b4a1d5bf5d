using System;

namespace NormeTix.Support
{
	/// <summary>
	/// Wrapper type for passing arbitrary information to an event handler.
	/// </summary>
	public class ItemEventArgs : EventArgs
	{
		/// <summary>
		/// Item is fixed at construction, so handlers can read it but not replace it.
		/// </summary>
		public ItemEventArgs(object item)
		{
			Item = item;
		}

		/// <summary>
		/// Object being wrapped;
		/// </summary>
		public object Item { get; private set; }
	}

	/// <summary>
	/// Wrapper type for passing cancellable information to an event handler.
	/// </summary>
	public class CancelItemEventArgs : ItemEventArgs
	{
		/// <summary>
		/// Cancel starts false. A handler sets it to true to ask that the event be cancelled.
		/// </summary>
		public CancelItemEventArgs(object item) : base(item)
		{
		}

		/// <summary>
		/// Indicates if the event being passed around should be canceled.
		/// </summary>
		public bool Cancel { get; set; }
	}

	/// <summary>
	/// Wrapper type for passing arbitrary information to an event handler.
	/// </summary>
	public class ItemEventArgs<T> : EventArgs
	{
		/// <summary>
		/// Typed form, so handlers need no cast on Item.
		/// </summary>
		public ItemEventArgs(T item)
		{
			Item = item;
		}

		/// <summary>
		/// Object being wrapped;
		/// </summary>
		public T Item { get; private set; }
	}

	/// <summary>
	/// Wrapper type for passing cancellable information to an event handler.
	/// </summary>
	public class CancelItemEventArgs<T> : ItemEventArgs<T>
	{
		public CancelItemEventArgs(T item) : base(item)
		{
		}

		/// <summary>
		/// Indicates if the event being passed around should be canceled.
		/// </summary>
		public bool Cancel { get; set; }
	}
}
