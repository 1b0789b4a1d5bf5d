/*
 * Reads an assembly's version and file version from its attributes, either as strings or as parsed
 * Version objects. The Version-returning methods call the matching string method and parse only
 * when a string came back, so a missing file-version attribute gives null rather than an
 * exception.
 */
using System;
using System.Linq;
using System.Reflection;

namespace NormeTix.Support
{
    public static class AssemblyExtensions
    {
        public static Version GetVersion(this Assembly assembly)
        {
            Guard.ArgumentNotNull("assembly", assembly);

            var versionString = assembly.GetVersionString();

            if (versionString != null)
                return new Version(versionString);

            return null;
        }

        public static Version GetFileVersion(this Assembly assembly)
        {
            Guard.ArgumentNotNull("assembly", assembly);

            var versionString = assembly.GetFileVersionString();
            
            if (versionString != null)
                return new Version(versionString);

            return null;
        }

        public static string GetVersionString(this Assembly assembly)
        {
            Guard.ArgumentNotNull("assembly", assembly);

            // SingleOrDefault yields null when the attribute is absent and throws if more than one
            // is found.
            var attribute = assembly.GetCustomAttributes(typeof(AssemblyVersionAttribute), false).OfType<AssemblyVersionAttribute>().SingleOrDefault();

            if (attribute == null)
                return assembly.GetName().Version.ToString();

            return attribute.Version;
        }

        public static string GetFileVersionString(this Assembly assembly)
        {
            Guard.ArgumentNotNull("assembly", assembly);

            var attribute = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false).OfType<AssemblyFileVersionAttribute>().SingleOrDefault();

            if (attribute == null)
                return null;

            return attribute.Version;
        }
    }
}
