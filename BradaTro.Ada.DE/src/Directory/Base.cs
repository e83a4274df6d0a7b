// Replacement for the directory service's client assembly (LANDETRO.Directory.*), which is not
// available here: written from its callers in this library, members they call only.
using System;
using System.Collections;
using System.Diagnostics;
using System.DirectoryServices;

namespace LANDETRO.Directory.Base
{
    /// <summary>
    /// Trace output of the directory service client, one line per call under the caller's category.
    /// </summary>
    public static class Diagnostic
    {
        public static void Debug(string format, string category, params object[] args)
        {
            Trace.WriteLine(string.Format(format, args), category);
        }
    }

    /// <summary>
    /// Reads a directory property as text: its first value, or an empty string when it has none.
    /// </summary>
    public static class DirectoryExtensions
    {
        public static string GetProperty(this SearchResult result, string propertyName)
        {
            return FirstValue(result.Properties[propertyName]);
        }

        public static string GetProperty(this DirectoryEntry entry, string propertyName)
        {
            return FirstValue(entry.Properties[propertyName]);
        }

        private static string FirstValue(ICollection values)
        {
            if (values != null)
            {
                foreach (object value in values)
                {
                    return Convert.ToString(value);
                }
            }
            return "";
        }
    }
}
