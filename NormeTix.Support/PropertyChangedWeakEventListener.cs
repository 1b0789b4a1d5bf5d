/*
 * Specialises the weak event listener for PropertyChanged. It passes the base attach and detach
 * lambdas that hook and unhook the listener's Invoke on the instance, and forwards the caller's
 * callback unchanged.
 */
using System;
using System.ComponentModel;

namespace NormeTix.Support
{
    public class PropertyChangedWeakEventListener<TTarget, TInstance> : WeakEventListener<TTarget, TInstance, PropertyChangedEventArgs>
        where TTarget : class
        where TInstance : class
    {
        public PropertyChangedWeakEventListener(TTarget target, TInstance instance, Action<TTarget, TInstance, PropertyChangedEventArgs> eventCallback)
            : base(
                target,
                instance,
                (l, t) =>
                {
                    var notifier = t as INotifyPropertyChanged;

                    // An instance that doesn't implement INotifyPropertyChanged is skipped, so no
                    // subscription is made and detaching is a matching no-op.
                    if (notifier != null)
                        notifier.PropertyChanged += l.Invoke;
                },

                (l, t) =>
                {
                    var notifier = t as INotifyPropertyChanged;

                    if (notifier != null)
                        notifier.PropertyChanged -= l.Invoke;
                },

                eventCallback
            )
        {
        }
    }
}
