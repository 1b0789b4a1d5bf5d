using System;
using System.Runtime.Serialization;

namespace NormeTix.Support
{
	/// <summary>
	/// Represents a weak reference, which references an object while still allowing
	/// that object to be reclaimed by garbage collection.
	/// </summary>
	/// <typeparam name="T">The type that the target object must derive from.</typeparam>
	public class WeakReference<T> : WeakReference where T : class
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="WeakReference&lt;T&gt;" /> class,
		/// referencing the specified object.
		/// </summary>
		/// <param name="target">The object to track or null.</param>
		public WeakReference(T target) : base(target)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="WeakReference&lt;T&gt;" /> class,
		/// referencing the specified object and using the specified resurrection
		/// tracking.
		/// </summary>
		/// <param name="target">An object to track.</param>
		/// <param name="trackResurrection"><c>true</c> to track the object after finalization; <c>false</c> to track the object only until finalization.</param>
		public WeakReference(T target, bool trackResurrection) : base(target, trackResurrection)
		{
		}

		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="WeakReference&lt;T&gt;" /> class using
		/// deserialized data from the specified serialization and stream objects.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data.</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		protected WeakReference(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Gets the object (the target) referenced by the current
		///     <see cref="WeakReference&lt;T&gt;" /> object.
		/// </summary>
		public new T Target
		{
			// This hides only the getter. The base Target setter still accepts any object through
			// a WeakReference-typed reference.
			get
			{
				// This gives null both when the target was collected and when it is not a T. The
				// object can be collected between two reads, so copy it to a local once and test
				// that.
				return base.Target as T;
			}
		}
	}
}
