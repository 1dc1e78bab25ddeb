using System;
using System.Text.RegularExpressions;

namespace garretec.cloud.io.Framework
{
    /// <summary>
    /// String helpers used by the stores and the program.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Replaces only the first occurrence of oldValue; the string is returned unchanged when
        /// oldValue does not occur.
        /// </summary>
        public static string ReplaceFirstOccurrence(this string source, string oldValue, string newValue)
        {
            int index = source.IndexOf(oldValue, StringComparison.Ordinal);
            if (index < 0)
                return source;

            return source.Substring(0, index) + newValue + source.Substring(index + oldValue.Length);
        }

        /// <summary>
        /// Hides the signature of a SAS URI so that it can be logged; a null or empty URI is
        /// returned as it is.
        /// </summary>
        public static string MaskSasUri(this string sasUri)
        {
            if (string.IsNullOrEmpty(sasUri))
                return sasUri;

            return Regex.Replace(sasUri, "(?<=[?&]sig=)[^&]*", "xxxxx", RegexOptions.IgnoreCase);
        }
    }
}
