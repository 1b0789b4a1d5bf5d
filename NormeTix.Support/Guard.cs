/*
 * Precondition checks that throw on failure. The Argument* methods raise ArgumentException, or
 * ArgumentNullException for a null argument, naming the parameter. The other methods raise
 * InvalidOperationException, or NullReferenceException for NotNull. Every method first checks the
 * supplied name through ArgumentNotNullOrWhiteSpace, except ArgumentNotNullOrWhiteSpace and
 * ArgumentIsOfType, which check it inline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace NormeTix.Support
{
	public static class Guard
	{
		[DebuggerHidden]
		public static void ArgumentNotNull(string argument, object value)
		{
			// The name is passed as the value, so a blank name fails before the value is checked.
			Guard.ArgumentNotNullOrWhiteSpace("argument", argument);
			if (value == null) throw new ArgumentNullException(argument, "The argument \"" + argument + "\" cannot be null");
		}

		public static void ArgumentLessThanOrEqualTo(string argument, int value, int testValue)
		{
			Guard.ArgumentNotNullOrWhiteSpace("argument", argument);
			// The bound is inclusive: value 5 against 5 passes here, but fails ArgumentLessThan.
			if (value > testValue) throw new ArgumentException("The argument \"" + argument + "\" must be less than or equal to " + testValue, argument);
		}

		public static void ArgumentGreaterThanOrEqualTo(string argument, int value, int testValue)
		{
			Guard.ArgumentNotNullOrWhiteSpace("argument", argument);
			// For example, ("count", 0, 1) throws with the message: The argument "count" must be
			// greater than or equal to 1.
			if (value < testValue) throw new ArgumentException("The argument \"" + argument + "\" must be greater than or equal to " + testValue, argument);
		}

		public static void ArgumentLessThan(string argument, int value, int testValue)
		{
			Guard.ArgumentNotNullOrWhiteSpace("argument", argument);
			if (value >= testValue) throw new ArgumentException("The argument \"" + argument + "\" must be less than " + testValue, argument);
		}

		public static void ArgumentGreaterThan(string argument, int value, int testValue)
		{
			Guard.ArgumentNotNullOrWhiteSpace("argument", argument);
			if (value <= testValue) throw new ArgumentException("The argument \"" + argument + "\" must be greater than " + testValue, argument);
		}

		public static void ArgumentIsOneOf<T>(string argument, T value, params T[] values)
		{
			Guard.ArgumentNotNullOrWhiteSpace("argument", argument);
			// An empty candidate list is itself an error, reported against "values", since no
			// value could match it.
			Guard.ArgumentNotNullOrEmpty("values", values);
			// object.Equals treats two nulls as equal, so null is accepted when null is among the
			// candidates.
			if (!values.Any(item => object.Equals(value, item))) throw new ArgumentException("The argument \"" + argument + "\" had an invalid value", argument);
		}

		public static void ArgumentNotAnyOf<T>(string argument, T value, params T[] values)
		{
			Guard.ArgumentNotNullOrWhiteSpace("argument", argument);
			Guard.ArgumentNotNullOrEmpty("values", values);
			// This is the inverse of ArgumentIsOneOf: any match under object.Equals throws.
			if (values.Any(item => object.Equals(value, item))) throw new ArgumentException("The argument \"" + argument + "\" had an invalid value", argument);
		}

		[DebuggerHidden]
		public static void ArgumentNotNullOrEmpty(string argument, string value)
		{
			Guard.ArgumentNotNullOrWhiteSpace("argument", argument);
			// Whitespace-only strings pass here; ArgumentNotNullOrWhiteSpace rejects them.
			if (string.IsNullOrEmpty(value)) throw new ArgumentException("The argument \"" + argument + "\" cannot be null or empty", argument);
		}

		[DebuggerHidden]
		public static void ArgumentNotNullOrEmpty<T>(string argument, IList<T> value)
		{
			Guard.ArgumentNotNullOrWhiteSpace("argument", argument);
			// Arrays and lists bind here through IList<T>, so emptiness is a Count check with no
			// enumeration.
			if ((value == null) || (value.Count == 0)) throw new ArgumentException("The argument \"" + argument + "\" cannot be null or empty", argument);
		}

		[DebuggerHidden]
		public static void ArgumentNotNullOrEmpty(string argument, IEnumerable value)
		{
			Guard.ArgumentNotNullOrWhiteSpace("argument", argument);
			// Other sequences are enumerated only up to their first item to test emptiness.
			if ((value == null) || !value.Cast<object>().Any()) throw new ArgumentException("The argument \"" + argument + "\" cannot be null or empty", argument);
		}

		[DebuggerHidden]
		public static void ArgumentNotNullOrWhiteSpace(string argument, string value)
		{
			// The name and the value are checked with the same message, so a blank name produces
			// an exception that quotes that blank name.
			if (string.IsNullOrWhiteSpace(argument)) throw new ArgumentException("The argument \"" + argument + "\" cannot be null or white space", argument);
			if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("The argument \"" + argument + "\" cannot be null or white space", argument);
		}

		[DebuggerHidden]
		public static void ArgumentIsOfType<T>(string argument, object value)
		{
			if (string.IsNullOrWhiteSpace(argument)) throw new ArgumentException("The argument \"" + argument + "\" cannot be null or white space", argument);
			// "is T" is false for null, so a null value always fails, even when T is a reference
			// type.
			if (!(value is T)) throw new ArgumentException("The argument \"" + argument + "\" must be or inherit from the type " + typeof (T).FullName, argument);
		}

		[DebuggerHidden]
		public static void NotNull(string valueName, object value)
		{
			Guard.ArgumentNotNullOrWhiteSpace("valueName", valueName);
			// A null here raises NullReferenceException instead of ArgumentNullException.
			if (value == null) throw new NullReferenceException("The value \"" + valueName + "\" cannot be null");
		}

		[DebuggerHidden]
		public static void NotNullOrEmpty(string valueName, string value)
		{
			Guard.ArgumentNotNullOrWhiteSpace("valueName", valueName);
			// The value checks from here on throw InvalidOperationException and carry no parameter
			// name.
			if (string.IsNullOrEmpty(value)) throw new InvalidOperationException("The value \"" + valueName + "\" cannot be null or empty");
		}

		[DebuggerHidden]
		public static void NotNullOrEmpty<T>(string valueName, IList<T> value)
		{
			Guard.ArgumentNotNullOrWhiteSpace("valueName", valueName);
			if ((value == null) || (value.Count == 0)) throw new InvalidOperationException("The value \"" + valueName + "\" cannot be null or empty");
		}

		[DebuggerHidden]
		public static void NotNullOrEmpty(string valueName, IEnumerable value)
		{
			Guard.ArgumentNotNullOrWhiteSpace("valueName", valueName);
			if ((value == null) || !value.Cast<object>().Any()) throw new InvalidOperationException("The value \"" + valueName + "\" cannot be null or empty");
		}

		[DebuggerHidden]
		public static void NotNullOrWhiteSpace(string valueName, string value)
		{
			Guard.ArgumentNotNullOrWhiteSpace("valueName", valueName);
			if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("The value \"" + valueName + "\" cannot be null or white space");
		}

		public static void OfType<T>(string valueName, object value)
		{
			Guard.ArgumentNotNullOrWhiteSpace("valueName", valueName);
			// This follows the same rule as ArgumentIsOfType: null never passes.
			if (!(value is T)) throw new InvalidOperationException("The value \"" + valueName + "\" must be or inherit from the type " + typeof (T).FullName);
		}

		public static void OneOf<T>(string valueName, T value, params T[] values)
		{
			Guard.ArgumentNotNullOrWhiteSpace("valueName", valueName);
			// An empty candidate list is rejected as an argument error before the value is
			// compared.
			Guard.ArgumentNotNullOrEmpty("values", values);
			if (!values.Any(item => object.Equals(value, item))) throw new InvalidOperationException("The value \"" + valueName + "\" had an invalid value");
		}

		public static void NotAnyOf<T>(string valueName, T value, params T[] values)
		{
			Guard.ArgumentNotNullOrWhiteSpace("valueName", valueName);
			Guard.ArgumentNotNullOrEmpty("values", values);
			// Throws when the value equals any listed candidate.
			if (values.Any(item => object.Equals(value, item))) throw new InvalidOperationException("The value \"" + valueName + "\" had an invalid value");
		}
	}
}
