/*
 * Event data that carries a value's old and new state. The generic subclass stores both values as
 * objects in the base class and hides the base properties with typed ones that cast back. Callers
 * that hold the base type therefore see the same values, untyped.
 */
using System;

namespace NormeTix.Support
{
    public class ValueChangedEventArgs : EventArgs
    {
        private readonly object oldValue;
        private readonly object newValue;

        public ValueChangedEventArgs(object oldValue, object newValue)
        {
            this.oldValue = oldValue;
            this.newValue = newValue;
        }

        public object OldValue
        {
            get { return this.oldValue; }
        }

        public object NewValue
        {
            get { return this.newValue; }
        }
    }

    public class ValueChangedEventArgs<T> : ValueChangedEventArgs
    {
        public ValueChangedEventArgs(T oldValue, T newValue) : base(oldValue, newValue)
        {
        }

        public new T OldValue
        {
            get { return (T)base.OldValue; }
        }

        public new T NewValue
        {
            get { return (T)base.NewValue; }
        }
    }
}
