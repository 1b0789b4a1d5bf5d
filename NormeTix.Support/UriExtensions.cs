/*
 * Parses a URI's query into a case-insensitive read-only dictionary, and returns an empty one when
 * the URI has no query.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NormeTix.Support
{
	public static class UriExtensions
	{
		public static ReadOnlyDictionary<string, string> GetQueryArgumentDictionary(this Uri uri)
		{
			Guard.ArgumentNotNull("uri", uri);

			var uriString = uri.ToString();
			var questionMarkIndex = uriString.IndexOf('?');
			if (questionMarkIndex >= 0)
			{
				// The query is everything after the first ? up to any #. For example,
				// ?a=1&B=2&c#top yields a=1, B=2 and c.
				var querySource = uriString.Substring(questionMarkIndex + 1).Split('#')[0];
				// Pieces without = become null-key pairs and are dropped, so c is ignored.
				var queryKeyValuePairs = querySource.Split('&')
					.Select(ToKeyValuePair)
					.Where(p => p.Key != null);

				var dictionary = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
				foreach (var queryPair in queryKeyValuePairs)
				{
					// Keys compare ignoring case, so a later A=3 overwrites a=1.
					dictionary[queryPair.Key] = queryPair.Value;
				}

				return new ReadOnlyDictionary<string, string>(dictionary);
			}

			return ReadOnlyDictionary<string, string>.Empty;
		}

		private static KeyValuePair<string, string> ToKeyValuePair(string querySource)
		{
			Guard.ArgumentNotNull("querySource", querySource);

			var index = querySource.IndexOf("=");
			if (index == -1)
				return new KeyValuePair<string, string>(null, null);

			var key = querySource.Substring(0, index);
			// The split is at the first =, so a=b=c gives key a and value b=c, and =x keeps an
			// empty key.
			var value = querySource.Substring(index + 1);
			return new KeyValuePair<string, string>(key, value);
		}
	}
}
