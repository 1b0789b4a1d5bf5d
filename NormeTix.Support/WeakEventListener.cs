/*
 * Lets an event source call back into a target without holding either one strongly. The listener
 * keeps weak references to the target and to the instance that raises the event, and the
 * caller-supplied connect and disconnect callbacks attach and detach Invoke on that instance.
 * Invoke forwards each event to eventCallback with the live target and disposes the listener once
 * the target has been collected. Disposal disconnects, then drops every callback and reference.
 */
using System;

namespace NormeTix.Support
{
    public class WeakEventListener<TTarget, TInstance, TEventArgs> : Disposable 
        where TTarget : class
        where TInstance : class
        where TEventArgs : EventArgs
    {
        private Action<WeakEventListener<TTarget, TInstance, TEventArgs>, TInstance> connectCallback;
        private Action<WeakEventListener<TTarget, TInstance, TEventArgs>, TInstance> disconnectCallback;
        private Action<TTarget, TInstance, TEventArgs> eventCallback;

        private WeakReference<TTarget> weakTarget;
        private WeakReference<TInstance> weakInstance;

        public WeakEventListener(
            TTarget target,
            TInstance instance,
            Action<WeakEventListener<TTarget, TInstance, TEventArgs>, TInstance> connectCallback,
            Action<WeakEventListener<TTarget, TInstance, TEventArgs>, TInstance> disconnectCallback,
            Action<TTarget, TInstance, TEventArgs> eventCallback)
        {
            Guard.ArgumentNotNull("target", target);
            Guard.ArgumentNotNull("instance", instance);
            Guard.ArgumentNotNull("connectCallback", connectCallback);
            Guard.ArgumentNotNull("disconnectCallback", disconnectCallback);
            Guard.ArgumentNotNull("eventCallback", eventCallback);

            this.weakTarget = new WeakReference<TTarget>(target);
            this.weakInstance = new WeakReference<TInstance>(instance);
            this.connectCallback = connectCallback;
            this.disconnectCallback = disconnectCallback;
            this.eventCallback = eventCallback;

            // Subscribes at once, so a newly constructed listener already receives events.
            Connect();
        }

        protected virtual void Connect()
        {
            if (this.IsDisposed)
                return;

            var instance = this.weakInstance.Target;

            if (instance == null)
            {
                // If the instance has already been collected there is nothing to attach to, so the
                // listener disposes itself.
                this.Dispose();
                return;
            }

            this.connectCallback(this, instance);
        }

        protected virtual void Disconnect()
        {
            if (this.IsDisposed)
                return;

            var instance = this.weakInstance.Target;

            if (instance == null)
            {
                Dispose();
                return;
            }

            this.disconnectCallback(this, instance);
        }

        protected override void OnDispose(DisposeSource source)
        {
            base.OnDispose(source);

            // Disconnect reads weakInstance and disconnectCallback, so the fields are cleared only
            // after it runs.
            this.Disconnect();
            
            this.connectCallback = null;
            this.disconnectCallback = null;
            this.eventCallback = null;
            this.weakTarget = null;
            this.weakInstance = null;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public void Invoke(object sender, TEventArgs e)
        {
            if (this.IsDisposed)
                return;

            var target = this.weakTarget.Target;

            if (target == null)
            {
                this.Dispose();
                return;
            }

            // The sender stands in for the instance, so the callback receives the object that
            // raised the event, cast to TInstance.
            this.eventCallback(target, (TInstance)sender, e);
        }
    }
}
