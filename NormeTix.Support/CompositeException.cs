/*
 * An exception that bundles several inner exceptions. The constructors fold the inner messages
 * into one message and store the exceptions as an array. Exceptions exposes a read-only view that
 * is built on first use, and serialization carries the array under the "Exceptions" key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace NormeTix.Support
{
	[Serializable]
	public class CompositeException : Exception
	{
		/// <summary>
		/// This field is not serialized, so after deserialization it is null and the getter
		/// rebuilds it from the array.
		/// </summary>
		[NonSerialized] private ReadOnlyCollection<Exception> exceptionsView;
		private Exception[] exceptions;

		public CompositeException(IEnumerable<Exception> exceptions)
			: base(ComposeMessage(null, exceptions))
		{
			// The sequence is enumerated twice, once for the message and once here, so a lazy
			// source must yield the same items both times.
			this.exceptions = exceptions.ToArray();
		}

		public CompositeException(string message, IEnumerable<Exception> exceptions)
			: base(ComposeMessage(message, exceptions))
		{
			this.exceptions = exceptions.ToArray();
		}

		protected CompositeException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			exceptions = (Exception[])info.GetValue("Exceptions", typeof(Exception[]));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("Exceptions", exceptions);
		}

		public ReadOnlyCollection<Exception> Exceptions
		{
			get
			{
				if (exceptionsView == null)
				{
					exceptionsView = new ReadOnlyCollection<Exception>(exceptions);
				}
				return exceptionsView;
			}
		}

		private static string ComposeMessage(string message, IEnumerable<Exception> enumerable)
		{
			if (string.IsNullOrWhiteSpace(message))
			{
				return string.Join(Environment.NewLine, enumerable.Select(e => e.Message));
			}
			else
			{
				// With a message, the first inner message follows on the next line without indent,
				// and each later one gets four spaces. For example, "Failed" with messages x and y
				// gives Failed, newline, x, newline, four spaces, y.
				return message + Environment.NewLine + string.Join(Environment.NewLine + "    ", enumerable.Select(e => e.Message));
			}
		}
	}
}
