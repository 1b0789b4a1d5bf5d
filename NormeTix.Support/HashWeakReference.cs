/*
 * A weak reference that records its target's hash code at construction and keeps returning it
 * after the target is collected, so the reference can serve as a stable key in hash-based
 * collections. Implicit conversions wrap a target in a new reference or unwrap a reference to its
 * current target.
 */
using System;
using System.Runtime.Serialization;

namespace NormeTix.Support
{
    public class HashWeakReference<T> : WeakReference<T> where T : class
    {
        private readonly int hashCode;

        public HashWeakReference(T target)
            : base(target)
        {
            Guard.ArgumentNotNull("target", target);
            this.hashCode = target.GetHashCode();
        }

        public HashWeakReference(T target, bool trackResurrection)
            : base(target, trackResurrection)
        {
            Guard.ArgumentNotNull("target", target);
            this.hashCode = target.GetHashCode();
        }

        protected HashWeakReference(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public override int GetHashCode()
        {
            return this.hashCode;
        }

        public static implicit operator HashWeakReference<T>(T input)
        {
            return new HashWeakReference<T>(input);
        }

        public static implicit operator T(HashWeakReference<T> input)
        {
            // Yields null once the target has been collected.
            return input.Target;
        }
    }
}
