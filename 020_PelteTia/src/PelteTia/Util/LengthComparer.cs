using System;
using System.Collections.Generic;

namespace PelteTia.Util
{
    /// <summary>
    /// Orders replacement keys longest first, so that a longer key is replaced before a shorter key
    /// it contains. Keys of the same length are ordered ordinally, so a sorted dictionary keeps both.
    /// </summary>
    public class LengthComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            var byLength = (y?.Length ?? 0).CompareTo(x?.Length ?? 0);
            return byLength != 0 ? byLength : string.CompareOrdinal(x, y);
        }
    }
}
