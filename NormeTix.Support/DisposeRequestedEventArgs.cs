using System;

namespace NormeTix.Support
{
	/// <summary>
	/// Event arguments for the DisposeRequested event that is part of the IDisposableController
	/// interface for IDisposable objects that need to be managed by a manager.
	/// </summary>
	public class DisposeRequestedEventArgs : EventArgs
	{
		private bool cancel;

		/// <summary>
		/// Initializes a new instance of the <see cref="DisposeRequestedEventArgs"/> class.
		/// </summary>
		/// <param name="isCancellable">If <c>false</c>, <see cref="DisposeRequestedEventArgs.Cancel"/> must be <c>false</c>.
		/// Otherwise, <see cref="DisposeRequestedEventArgs.Cancel"/> may be <c>true</c>.</param>
		public DisposeRequestedEventArgs(bool isCancellable)
		{
			// Fixed at construction; the private setter keeps listeners from making a
			// non-cancellable request cancellable.
			this.IsCancellable = isCancellable;
		}

		/// <summary>
		/// Property that determines whether the DisposeRequested event can be
		/// canceled.
		/// This property is <c>true</c> unless the object has been specifically
		/// opted-out of the cancel mechanism.
		/// </summary>
		public bool IsCancellable { get; private set; }

		/// <summary>
		/// Property that gets or sets whether the DisposeRequested event should
		/// be canceled.
		/// This is used by event listeners to indicate that they want to block
		/// the disposing of the object.
		/// </summary>
		/// <exception cref="InvalidOperationException">
		/// When setting the property to <c>true</c> and the <c>IsCancelable</c>
		/// property is set to <c>false</c>.
		/// </exception>
		public bool Cancel
		{
			get
			{
				return this.cancel;
			}
			set
			{
				// Only setting true is guarded, so clearing Cancel is always allowed. A rejected
				// set throws before the field is written, so the previous value stays in place.
				if (value == true && !this.IsCancellable)
					throw new InvalidOperationException("Cancel cannot be set to true when the event is not cancellable.");
				this.cancel = value;
			}
		}
	}
}
