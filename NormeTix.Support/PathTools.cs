/*
 * Path helpers. They create a directory chain one level at a time, express a path relative to a
 * folder, match file names against wildcard filters, and collapse . and .. segments in a path
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NormeTix.Support
{
    public class PathTools
    {
        public static void CreateDirectoryHierarchy(String path)
        {
            path = Path.GetFullPath(path);
            string[] folders = path.Split("\\/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            int index = 0;
            StringBuilder builder = new StringBuilder();

            // A drive root must already exist. Its segment seeds the builder and is skipped by the
            // loop below.
            if (folders.Length > 0 && folders[0].EndsWith(":"))
            {
                builder.Append(folders[0]);
                if (!Directory.Exists(builder.ToString()))
                {
                    throw new DriveNotFoundException();
                }
                index++;
            }

            // For a UNC path, \\server\share\dir seeds \\server, and the loop then visits
            // \\server\share and \\server\share\dir.
            if (path.StartsWith("\\\\"))
            {
                builder.Append("\\\\" + folders[0]);
                index++;
            }

            if (folders.Length == 1)
            {
                return;
            }
        
            // Each prefix is joined with a backslash and created only if it is missing. For
            // example, C:\a\b visits C:\a, then C:\a\b.
            while (index < folders.Length)
            {
                if (builder.Length != 0)
                {
                    builder.Append("\\");
                }
                builder.Append(folders[index]);
                string current = builder.ToString();
                if (!Directory.Exists(current))
                {
                    Directory.CreateDirectory(current);
                }
                index++;
            }
        }

        public static string GetRelativePath(string path, string parentPath = null)
        {
            string parentDirectory = Path.GetFullPath(parentPath ?? Environment.CurrentDirectory);
            // Without the trailing backslash, MakeRelativeUri treats the last folder as a file.
            // C:\work against C:\work\src\a.cs would then give work\src\a.cs instead of src\a.cs.
            if (!parentDirectory.EndsWith(@"\"))
            {
                parentDirectory += @"\";
            }

            Uri uri = new Uri(path);
            // Unescaping turns %20 back into spaces, and slashes become backslashes. A path
            // outside the parent comes out with ..\ segments.
            string relativePath = Uri.UnescapeDataString(new Uri(parentDirectory).MakeRelativeUri(uri).ToString()).Replace('/', '\\');
            return relativePath;
        }

        public static bool MatchWildcards(string filename, string filter)
        {
            // Escaped filter tokens become regex: ** is any text, * is any run without a
            // separator, ? is one character, and ; starts an alternative. The match must begin at
            // the start or right after a backslash and run to the end, so *.cs;*.txt matches
            // src\a.cs.
            string pattern = @"(?:\A|\\)(?:" + Regex.Replace(Regex.Escape(filter),
                @"\\\*\\\*|\\\*|\\\?|;", match =>
                {
                    switch (match.Value)
                    {
                        case @"\*\*": return @".*";
                        case @"\*": return @"[^/\\]*";
                        case @"\?": return @".";
                        case ";": return @"|";

                        default: return match.Value;
                    }
                }) + @")\z";

            return Regex.IsMatch(filename, pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase);
        }

        public static string Canonify(string path)
        {
            Guard.ArgumentNotNull("path", path);

            // Reversing before filling the stack puts the first segment on top, so pops come in
            // path order.
            var inputStack = path
                .Split(new[] {Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar})
                .Reverse()
                .ToStack();

            var resultStack = new Stack<string>();

            while (inputStack.Count > 0)
            {
                var current = inputStack.Pop();

                switch (current)
                {
                    case ".":
                        continue;
                    case "..":
                        // .. removes the previous kept segment. When nothing but .. has been kept,
                        // .. is kept itself, so a/../../b gives ..\b.
                        if (resultStack.Count > 0 && resultStack.Any(a => a != ".."))
                        {
                            resultStack.Pop();
                            continue;
                        }
                        break;
                }

                resultStack.Push(current);
            }

            return string.Join(Path.DirectorySeparatorChar.ToString(), resultStack.Reverse());
        }
    }
}
