using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NormeTix.Support
{
    public static class StringExtensions
    {
        /// <summary>
        /// The optional group is greedy, so when eight hex digits are available all of them are
        /// consumed; for example, 0001F600 yields the value 0x1F600.
        /// </summary>
        private static readonly Regex UnicodeMatcher = new Regex(@"\G[0-9a-fA-F]{4}(?:[0-9a-fA-F]{4})?", RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex ShortUnicodeMatcher = new Regex(@"\G[0-9a-fA-F]{4}", RegexOptions.Singleline | RegexOptions.Compiled);
        /// <summary>
        /// Matches one to four digits, greedily: \x41 and \x0041 both give 'A', and \x41BC consumes
        /// all four digits.
        /// </summary>
        private static readonly Regex HexMatcher = new Regex(@"\G[0-9a-fA-F]{1,4}", RegexOptions.Singleline | RegexOptions.Compiled);

        public static string Unescape(this string source)
        {
            if (source == null) return null;

            var resultBuilder = new StringBuilder();

            for (var i = 0; i < source.Length; i++)
            {
                var c = source[i];

                if (c == '\\')
                {
                    // Steps past the backslash. A lone trailing backslash ends the loop and is
                    // dropped from the output.
                    i++;
                    if (i == source.Length)
                        break;

                    c = source[i];

                    switch (c)
                    {
                        case '0':
                            resultBuilder.Append('\0');
                            break;
                        case 'a':
                            resultBuilder.Append('\a');
                            break;
                        case 'b':
                            resultBuilder.Append('\b');
                            break;
                        case 'f':
                            resultBuilder.Append('\f');
                            break;
                        case 'n':
                            resultBuilder.Append('\n');
                            break;
                        case 'r':
                            resultBuilder.Append('\r');
                            break;
                        case 't':
                            resultBuilder.Append('\t');
                            break;
                        case 'v':
                            resultBuilder.Append('\v');
                            break;
                        case 'U':
                        case 'u':
                            {
                                i++;
                                var m = (c == 'u' ? ShortUnicodeMatcher : UnicodeMatcher).Match(source, i);
                                if (m.Success)
                                {
                                    i += m.Length - 1;
                                    var v = Int32.Parse(m.Value, NumberStyles.HexNumber);

                                    // Values above 0xFFFF become a surrogate pair.
                                    // ConvertFromUtf32 throws for values beyond 0x10FFFF or inside
                                    // the surrogate range, and eight digits can reach both.
                                    resultBuilder.Append(v > 0xFFFF ? Char.ConvertFromUtf32(v) : ((char)v).ToString());
                                    break;
                                }
                                i--;
                                break;
                            }
                        case 'x':
                            {
                                i++;
                                var m = HexMatcher.Match(source, i);
                                if (m.Success)
                                {
                                    i += m.Length - 1;
                                    var v = Int32.Parse(m.Value, NumberStyles.HexNumber);

                                    resultBuilder.Append((char)v);
                                    break;
                                }
                                i--;
                                break;
                            }
                        default:
                            {
                                // An unknown escape keeps only the character after the backslash,
                                // so a doubled backslash gives one backslash and a backslash
                                // followed by a quote gives a quote.
                                resultBuilder.Append(c);
                                break;
                            }
                    }
                }
                else
                {
                    resultBuilder.Append(c);
                }
            }

            return resultBuilder.ToString();
        }

        public static string Escape(this string source)
        {
            if (source == null) return null;

            var resultBuilder = new StringBuilder();

            for (var i = 0; i < source.Length; i++)
            {
                var c = source[i];

                switch (c)
                {
                    case '"':
                        resultBuilder.Append("\\\"");
                        break;
                    case '\\':
                        resultBuilder.Append("\\\\");
                        break;
                    case '\0':
                        resultBuilder.Append(@"\0");
                        break;
                    case '\a':
                        resultBuilder.Append(@"\a");
                        break;
                    case '\b':
                        resultBuilder.Append(@"\b");
                        break;
                    case '\f':
                        resultBuilder.Append(@"\f");
                        break;
                    case '\n':
                        resultBuilder.Append(@"\n");
                        break;
                    case '\r':
                        resultBuilder.Append(@"\r");
                        break;
                    case '\t':
                        resultBuilder.Append(@"\t");
                        break;
                    case '\v':
                        resultBuilder.Append(@"\v");
                        break;
                    default:
                        if (Char.IsControl(source, i))
                        {
                            var value = (int)c;
                            resultBuilder.AppendFormat("\\u{0:x04}", value);
                        }
                        else
                        {
                            resultBuilder.Append(c);
                        }
                        break;
                }
            }

            return resultBuilder.ToString();
        }

        public static bool IsNullOrEmpty(this string source)
        {
            return String.IsNullOrEmpty(source);
        }

        public static bool IsNullOrWhiteSpace(this string source)
        {
            return String.IsNullOrWhiteSpace(source);
        }
    }
}
