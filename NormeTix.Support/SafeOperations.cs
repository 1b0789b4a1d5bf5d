using System;

namespace NormeTix.Support
{
	/// <summary>
	/// Extension methods for safe operations on a method unaware of the user's context.
	/// </summary>
	public static class SafeOperations
	{
		/// <summary>
		/// Acts on the specified <paramref name="source"/> object instance
		/// using the <paramref name="action"/> invocation method. The invocation
		/// method will not be executed if <paramref name="source"/> is null.
		/// </summary>
		/// <typeparam name="T">The type of value to act on.</typeparam>
		/// <typeparam name="TResult">The result to return.</typeparam>
		/// <param name="source">The nullable to act upon.</param>
		/// <param name="defaultValue">Value to return if <paramref name="source"/> is null.</param>
		/// <param name="action">The invocation method to execute on <paramref name="source"/> provided it is not null.</param>
		/// <returns>Returns the value specified by <paramref name="action"/> otherwise the value specified by <paramref name="defaultValue"/>.</returns>
		public static TResult SafeAction<T, TResult>(this T? source, TResult defaultValue, Func<T, TResult> action)
			where T : struct
		{
			// The action is checked before the null test, so a null action is rejected even when
			// source has no value and the action would never run.
			Guard.ArgumentNotNull("action", action);

			// Example: ((int?)4).SafeAction(0, v => v * 2) gives 8, and a null int? gives 0. The
			// action's result is returned unchanged, even if it equals defaultValue.
			return source.HasValue ? action(source.Value) : defaultValue;
		}

		/// <summary>
		/// Acts on the specified <paramref name="source"/> object instance
		/// using the <paramref name="action"/> invocation method. The invocation
		/// method will not be executed if <paramref name="source"/> is null.
		/// </summary>
		/// <typeparam name="T">The type of value to act on.</typeparam>
		/// <typeparam name="TResult">The result to return.</typeparam>
		/// <param name="source">The object to act upon.</param>
		/// <param name="defaultValue">Value to return if <paramref name="source"/> is null.</param>
		/// <param name="action">The invocation method to execute on <paramref name="source"/> provided it is not null.</param>
		/// <returns>Returns the value specified by <paramref name="action"/> otherwise the value specified by <paramref name="defaultValue"/>.</returns>
		public static TResult SafeAction<T, TResult>(this T source, TResult defaultValue, Func<T, TResult> action)
			where T : class
		{
			// Same order as the nullable overload: the action is checked first, whatever source
			// is.
			Guard.ArgumentNotNull("action", action);

			return source != null ? action(source) : defaultValue;
		}

		/// <summary>
		/// Acts on the specified <paramref name="source"/> object instance
		/// using the <paramref name="action"/> invocation method. The invocation
		/// method will not be executed if <paramref name="source"/> is null.
		/// </summary>
		/// <typeparam name="T">The type of value to act on.</typeparam>
		/// <param name="source">The nullable to act upon.</param>
		/// <param name="action">The invocation method to execute on <paramref name="source"/> provided it is not null.</param>
		/// <returns>Returns the value specified by <paramref name="action"/> otherwise null.</returns>
		public static T? SafeAction<T>(this T? source, Func<T, T?> action)
			where T : struct
		{
			Guard.ArgumentNotNull("action", action);

			// The action itself returns T?, so a source with a value can still yield null.
			return source.HasValue ? action(source.Value) : null;
		}

		/// <summary>
		/// Acts on the specified <paramref name="source"/> object instance
		/// using the <paramref name="action"/> invocation method. The invocation
		/// method will not be executed if <paramref name="source"/> is null.
		/// </summary>
		/// <typeparam name="T">The type of value to act on.</typeparam>
		/// <param name="source">The object to act upon.</param>
		/// <param name="action">The invocation method to execute on <paramref name="source"/> provided it is not null.</param>
		/// <returns>Returns the value specified by <paramref name="action"/> otherwise null.</returns>
		public static T SafeAction<T>(this T source, Func<T, T> action)
			where T : class
		{
			Guard.ArgumentNotNull("action", action);

			// default(T) is null here because T is constrained to a reference type.
			return source != null ? action(source) : default(T);
		}

		/// <summary>
		/// Puts the results of calling <see cref="Object.ToString()"/>
		/// into the provided string variable if the object reference is
		/// not null.
		/// </summary>
		/// <param name="source">The <see cref="Object"/> reference to act on.</param>
		/// <param name="defaultValue">
		/// Optional value to set if and only if <paramref name="source"/> is null.
		/// </param>
		/// <returns>
		/// The result of <see cref="Object.ToString()"/> if the <paramref name="source"/>
		/// reference is not null and <paramref name="defaultValue"/> if the
		/// <paramref name="source"/> reference is null.
		/// </returns>
		public static string SafeToString(this object source, string defaultValue = null)
		{
			// Only a null source yields defaultValue. If an override of ToString returns null,
			// that null is returned instead.
			return source == null ? defaultValue : source.ToString();
		}

		/// <summary>
		/// Cleans the <paramref name="source"/> string of leading and trailing whitespace or characters.
		/// </summary>
		/// <param name="source">The text to trim. Can be null.</param>
		/// <param name="trimChars">The characters to remove. These are not case sensitive. No characters is considered whitespace.</param>
		/// <returns>The trimmed input. Can be null or empty.</returns>
		public static string SafeTrim(this string source, params char[] trimChars)
		{
			// Null passes through rather than throwing, so the result of all three trim methods
			// needs its own null check.
			if (source == null)
				return null;

			// A null or empty trimChars falls back to whitespace trimming. Example: " a " gives
			// "a"; "xax" with 'x' gives "a".
			if (trimChars == null || trimChars.Length == 0)
				return source.Trim();

			return source.Trim(trimChars);
		}

		/// <summary>
		/// Cleans the <paramref name="source"/> string of leading whitespace or characters.
		/// </summary>
		/// <param name="source">The text to trim. Can be null.</param>
		/// <param name="trimChars">The characters to remove. These are not case sensitive. No characters is considered whitespace.</param>
		/// <returns>The trimmed input. Can be null or empty.</returns>
		public static string SafeTrimStart(this string source, params char[] trimChars)
		{
			if (source == null)
				return null;

			// Example: "--a--" with '-' gives "a--", because only the start is trimmed.
			if (trimChars == null || trimChars.Length == 0)
				return source.TrimStart();

			return source.TrimStart(trimChars);
		}

		/// <summary>
		/// Cleans the <paramref name="source"/> string of trailing whitespace or characters.
		/// </summary>
		/// <param name="source">The text to trim. Can be null.</param>
		/// <param name="trimChars">The characters to remove. These are not case sensitive. No characters is considered whitespace.</param>
		/// <returns>The trimmed input. Can be null or empty.</returns>
		public static string SafeTrimEnd(this string source, params char[] trimChars)
		{
			if (source == null)
				return null;

			// Example: "--a--" with '-' gives "--a".
			if (trimChars == null || trimChars.Length == 0)
				return source.TrimEnd();

			return source.TrimEnd(trimChars);
		}
	}
}
