// Stand-in for the TelraLin server's field value rules: how a value of each data type is checked,
// stored and written back (dates as RestApiClient.SerializeDate writes them, in UTC).
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelraLin.Stubs.TelraLinServer
{
    internal static class Values
    {
        private static readonly Regex DatePattern = new Regex(
            @"^(?<y>\d{4})-(?<mo>\d{1,2})-(?<d>\d{1,2})" +
            @"(?:[ T](?<h>\d{1,2}):(?<mi>\d{2})(?::(?<s>\d{2})(?:\.(?<f>\d{1,7}))?)?)?" +
            @"\s*(?<tz>Z|(?<sign>[+-]|\s)(?<tzh>\d{1,2})(?::?(?<tzm>\d{2}))?)?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>"yyyy-MM-dd HH:mm:ssZ", the form SerializeDate gives for a UTC time.</summary>
        public static string FormatInstant(DateTime utc)
        {
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "Z";
        }

        public static string Now() => FormatInstant(DateTime.UtcNow);

        /// <summary>
        /// Reads a date in SerializeDate form ("2020-01-02 03:04:05Z", "...+05", "...-05:30") or ISO form;
        /// a value without offset is taken as UTC, as RestApiClient reads it.
        /// </summary>
        public static bool TryParseInstant(string text, out DateTime utc)
        {
            utc = default(DateTime);
            Match m = DatePattern.Match((text ?? "").Trim());
            if (!m.Success) { return false; }
            try
            {
                var local = new DateTime(
                    Int(m, "y"), Int(m, "mo"), Int(m, "d"),
                    Int(m, "h"), Int(m, "mi"), Int(m, "s"), DateTimeKind.Unspecified);
                if (m.Groups["f"].Success)
                {
                    local = local.AddTicks(long.Parse(m.Groups["f"].Value.PadRight(7, '0'), CultureInfo.InvariantCulture));
                }
                TimeSpan offset = TimeSpan.Zero;
                if (m.Groups["tzh"].Success)
                {
                    offset = new TimeSpan(Int(m, "tzh"), Int(m, "tzm"), 0);
                    if (m.Groups["sign"].Value == "-") { offset = offset.Negate(); }
                }
                utc = DateTime.SpecifyKind(local - offset, DateTimeKind.Utc);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        private static int Int(Match m, string group) =>
            m.Groups[group].Success ? int.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture) : 0;

        public static bool TryParseBool(string text, out bool value)
        {
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "1": case "yes": value = true; return true;
                case "false": case "0": case "no": value = false; return true;
                default: value = false; return false;
            }
        }

        public static bool TryParseNumber(string text, out decimal value) =>
            decimal.TryParse((text ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// The stored form of <paramref name="text"/> for <paramref name="field"/>, or "" for no value;
        /// <paramref name="error"/> says why a value cannot be stored.
        /// </summary>
        public static string Normalize(FieldDef field, string text, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(text)) { return ""; }
            bool textLike = !(field.IsDateTime || field.IsDate || field.IsCheckbox || field.IsNumber || field.IsLookup);
            if (!textLike && string.IsNullOrWhiteSpace(text)) { return ""; }

            if (field.IsDateTime)
            {
                DateTime utc;
                if (!TryParseInstant(text, out utc)) { error = "'" + text + "' is not a date and time for " + field.Name + "."; return null; }
                return FormatInstant(utc);
            }
            if (field.IsDate)
            {
                DateTime utc;
                if (!TryParseInstant(text, out utc)) { error = "'" + text + "' is not a date for " + field.Name + "."; return null; }
                return utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            if (field.IsCheckbox)
            {
                bool b;
                if (!TryParseBool(text, out b)) { error = "'" + text + "' is not true or false for " + field.Name + "."; return null; }
                return b ? "true" : "false";
            }
            if (field.IsNumber)
            {
                decimal d;
                if (!TryParseNumber(text, out d)) { error = "'" + text + "' is not a number for " + field.Name + "."; return null; }
                return d.ToString(CultureInfo.InvariantCulture);
            }
            if (field.IsLookup)
            {
                string[] ids = field.IsMultiLookup
                    ? text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => t.Length > 0).ToArray()
                    : new[] { text.Trim() };
                if (!field.IsMultiLookup && ids.Length != 1 || ids.Any(t => !long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
                {
                    error = "'" + text + "' is not a record id for " + field.Name + ".";
                    return null;
                }
                return string.Join(",", ids.Select(t => long.Parse(t, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)));
            }
            if (field.Length > 0 && text.Length > field.Length)
            {
                error = field.Name + " is longer than " + field.Length.ToString(CultureInfo.InvariantCulture) + " characters.";
                return null;
            }
            return text;
        }
    }
}
