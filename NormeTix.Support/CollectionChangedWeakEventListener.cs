/*
 * Specializes the weak event listener for CollectionChanged. Its connect and disconnect callbacks
 * add and remove the listener's Invoke on the instance when it implements
 * INotifyCollectionChanged, and do nothing otherwise. Collection changes then reach eventCallback
 * only while the target is alive.
 */
using System.Collections.Specialized;

namespace NormeTix.Support
{
    public class CollectionChangedWeakEventListener<TTarget, TInstance> : WeakEventListener<TTarget, TInstance, NotifyCollectionChangedEventArgs>
        where TTarget : class
        where TInstance : class
    {
        public CollectionChangedWeakEventListener(TTarget target, TInstance instance, System.Action<TTarget, TInstance, NotifyCollectionChangedEventArgs> eventCallback)
            : base(target, instance,
                (l, t) => // Connect
                {
                    var notifier = t as INotifyCollectionChanged;
                    if (notifier != null) notifier.CollectionChanged += l.Invoke;
                },
                (l, t) => // Disconnect
                {
                    var notifier = t as INotifyCollectionChanged;
                    if (notifier != null) notifier.CollectionChanged -= l.Invoke;
                },
                eventCallback)
        {
        }
    }
}
