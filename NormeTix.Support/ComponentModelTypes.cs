/*
 * Declares contracts for disposal notification, reference adding, sealing and thread locking; no
 * behaviour is shown here, since implementers supply it all.
 */
using System;

namespace NormeTix.Support
{
    public enum DisposeSource
    {
        Unknown,
        Dispose,
        Finalizer
    }


    public interface INotifyingDisposable
        : IDisposable
    {
        event EventHandler Disposing;
        bool IsDisposed { get; }
    }


    public interface IReferences
        : IDisposable
    {
        object AddReference();
    }

    /// <summary>
    /// The out modifier makes T covariant, so an IReferences&lt;string&gt; can be used as
    /// IReferences&lt;object&gt;.
    /// </summary>
    public interface IReferences <out T>
        : IReferences
        where T: class
    {
        /// <summary>
        /// new hides the object-returning AddReference, so callers through this interface get a
        /// typed T.
        /// </summary>
        new T AddReference();
    }


    public interface ISealable
    {
        bool IsSealed { get; }
        event EventHandler Sealed;
        void Seal();
    }


    public enum SyncFlags
    {
        Asynchronous,
        Synchronous
    }

    public interface ISynchronizable
    {
        object SyncObject { get; }
        IDisposable LockThread();
    }


    /// <summary>
    /// Extends INotifyingDisposable, so implementers also raise Disposing and report IsDisposed.
    /// </summary>
    public interface ITryNotifyingDisposable
        : INotifyingDisposable
    {
        event EventHandler<DisposeRequestedEventArgs> DisposeRequested;
        bool CanDispose();
        bool TryDispose();
    }
}
