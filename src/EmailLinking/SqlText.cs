using System;
using System.Runtime.InteropServices;

namespace TelraLin.OutlookPlugin.EmailLinking
{
    /// <summary>SQL string-literal helper: wraps a value in single quotes and
    /// doubles the quotes inside it.</summary>
    [ComVisible(false)]
    internal static class SqlText
    {
        /// <summary>
        /// A null value becomes an empty literal, so O'Brien gives 'O''Brien' and null gives ''.
        /// </summary>
        public static string Quote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
    }
}
