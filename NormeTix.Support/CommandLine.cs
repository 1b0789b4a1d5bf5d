using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace NormeTix.Support
{
	/// <summary>
	/// Manages command line arguments, switches and key-value pairs.
	/// </summary>
	public class CommandLine
	{
		/// <summary>
		/// Built from Environment.CommandLine, so the first token is the running program as the
		/// process received it.
		/// </summary>
		private static readonly CommandLine current;
		private static readonly Regex SwitchMatch;
		private static readonly Regex PropertyMatch;

		static CommandLine()
		{
			// A switch is a slash followed only by word characters, e.g. "/verbose"; "/dry-run"
			// fails here and is kept as a plain argument.
			SwitchMatch = new Regex(@"^/\w+$",
				RegexOptions.Compiled | RegexOptions.Singleline
			);
			// Everything after the first '=' is the value, so "/mode=" gives an empty value and
			// "/a=b=c" gives key "a" with value "b=c".
			PropertyMatch = new Regex(@"^/(\w+)=(.*)",
				RegexOptions.Compiled | RegexOptions.Singleline
			);

			// Must stay after the two Regex assignments: the constructor calls Sort, which uses
			// them and would find null fields if this ran first.
			current = new CommandLine(Environment.CommandLine);
		}

		/// <summary>
		/// Current command line.
		/// </summary>
		public static CommandLine Current
		{
			get { return current; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CommandLine"/> class.
		/// </summary>
		/// <param name="commandString">Command string to parse.</param>
		public CommandLine(string commandString)
		{
			string exe = null;
			List<string> arguments = new List<string>();
			List<string> switches = new List<string>();
			// Property keys ignore case; a repeated key keeps its last value.
			Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

			StringBuilder buffer = new StringBuilder();
			bool isWithinQuote = false;
			bool isFirstValue = true;

			for (int i = 0; i < commandString.Length; i++)
				switch (commandString[i])
				{
					// Quotes only toggle grouping and are dropped, with no escape, so a"b c"d
					// yields the single token "ab cd". An unclosed quote joins everything after
					// it.
					case '"':
						isWithinQuote = !isWithinQuote;
						continue;
					// Only the space character separates tokens; tabs stay inside a token.
					case ' ':
						if (isWithinQuote)
						{
							buffer.Append(commandString[i]);
							continue;
						}
						// Runs of spaces and an empty "" add no token, since the buffer is still
						// empty.
						if (buffer.Length > 0)
						{
							// The first token is always taken as the executable, even when the
							// string passed in holds no program name.
							if (isFirstValue)
							{
								isFirstValue = false;
								exe = buffer.ToString();
							}
							else
								Sort(buffer.ToString(), arguments, switches, properties);
							buffer.Length = 0;
						}
						continue;
					default:
						buffer.Append(commandString[i]);
						continue;
				}

			// Flushes the last token, which no trailing space ended. An empty command string
			// leaves Executable null and every collection empty.
			if (buffer.Length > 0)
			{
				if (isFirstValue)
					exe = buffer.ToString();
				else
					Sort(buffer.ToString(), arguments, switches, properties);
			}

			Executable = exe;
			Arguments = new ReadOnlyCollection<string>(arguments);
			Switches = new ReadOnlyCollection<string>(switches);
			Properties = new ReadOnlyDictionary<string, string>(properties);
		}

		/// <summary>
		/// EXE name of the execurable that has been called.
		/// </summary>
		public string Executable { get; private set; }

		/// <summary>
		/// Collection of loose arguments passed at the command line.
		/// </summary>
		public ReadOnlyCollection<string> Arguments { get; private set; }

		/// <summary>
		/// Collection of switches passed in at the command line.
		/// </summary>
		public ReadOnlyCollection<string> Switches { get; private set; }

		/// <summary>
		/// Collection of named properties, in the form of key-value pairs, passed in at the command line.
		/// </summary>
		public ReadOnlyDictionary<string, string> Properties { get; private set; }

		/// <summary>
		/// Determines whether the provided arguments contains an argument not matching
		/// what is provided as valid.
		/// </summary>
		/// <param name="validSwitches">Collection of valid switches.</param>
		/// <returns>Collection of invalid switches.</returns>
		public string[] GetInvalidSwitches(params string[] validSwitches)
		{
			List<string> mismatch = new List<string>();

			// Switches are stored without their slash, so names in validSwitches must be given
			// without it too. With no names given, every switch is reported.
			foreach (string switchKey in this.Switches)
				if (!validSwitches.Any(s => s.Equals(switchKey, StringComparison.InvariantCultureIgnoreCase)))
					mismatch.Add(switchKey);

			return mismatch.ToArray();
		}

		/// <summary>
		/// Determines whether the provided switch was passed in at the command line.
		/// </summary>
		/// <param name="switchKeys">Switches to look for, with or without the leading slash.</param>
		/// <returns><c>true</c> if switch is found; <c>false</c> otherwise.</returns>
		public bool IsSet(params string[] switchKeys)
		{
			// Whitespace-only names are skipped, but the list itself must hold at least one entry.
			if (switchKeys == null || switchKeys.Length == 0)
				throw new ArgumentNullException("switchKeys");

			foreach (string switchName in switchKeys)
				if (!string.IsNullOrWhiteSpace(switchName))
				{
					string switchKey = switchName.Trim();
					// Only one leading slash is removed: "//x" is looked up as "/x".
					if (switchKey.StartsWith("/"))
						switchKey = switchKey.Substring(1);

					if (Switches.Any(s => s.Equals(switchKey, StringComparison.InvariantCultureIgnoreCase)))
						return true;
				}

			return false;
		}

		private static void Sort(string value,
			List<string> arguments, List<string> switches, Dictionary<string, string> properties)
		{
			var match = PropertyMatch.Match(value);
			if (match.Success)
			{
				properties[match.Groups[1].Value] = match.Groups[2].Value;
				return;
			}

			if (SwitchMatch.IsMatch(value))
			{
				switches.Add(value.Substring(1));
				return;
			}

			arguments.Add(value);
		}
	}
}
