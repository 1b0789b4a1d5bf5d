/*
 * Base class for the dispose pattern. Dispose and the finalizer both route to OnDispose with their
 * DisposeSource. The base OnDispose marks the object disposed and cancels finalization.
 */
using System;
using System.Diagnostics;

namespace NormeTix.Support
{
	public abstract class Disposable : IDisposable
	{
		private bool isDisposed;

		~Disposable()
		{
			if (!isDisposed)
			{
				OnDispose(DisposeSource.Finalizer);
			}
		}

		[DebuggerNonUserCode]
		protected bool IsDisposed { get { return isDisposed; } }

		[DebuggerNonUserCode]
		protected void VerifyUndisposed()
		{
			if (isDisposed)
			{
				throw new ObjectDisposedException(GetType().Name);
			}
		}

		public void Dispose()
		{
			if (isDisposed) return;
			OnDispose(DisposeSource.Dispose);
		}

		/// <summary>
		/// Overrides must call this base method, or isDisposed stays false and a later Dispose runs
		/// the cleanup again.
		/// </summary>
		protected virtual void OnDispose(DisposeSource source)
		{
			GC.SuppressFinalize(this);
			isDisposed = true;
		}
	}
}
