/*
 * Reads deployment values from the machine-wide registry key and falls back, value by value, to
 * the compiled Properties.Settings defaults. Each public property calls Get, which asks
 * ReadMachineValue for the named string and then applies the default. Nothing is cached, so every
 * property read goes back to the registry. Blank results become null and all other results are
 * trimmed. ApiUrl has no compiled default, so it is null unless the machine key sets it.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TelraLin.OutlookPlugin
{
    /// <summary>
    /// Machine-wide values (HKLM). When no machine value is present, the
    /// compile-time defaults from Settings are used.
    /// </summary>
    [ComVisible(false)]
    internal static class AdminSettings
    {
        private const string RegistryPath = @"Software\TelraLin\OutlookPlugin\v1";

        /// <summary>
        /// A machine value that is null or only whitespace is replaced by the default, and a blank
        /// default gives null. For example, machine " x " returns "x", and machine "" with default
        /// "" returns null.
        /// </summary>
        private static string Get(string name, string defaultValue)
        {
            var value = ReadMachineValue(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                value = defaultValue;
            }
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        // On a 64-bit OS the 64-bit view is checked first, then the 32-bit view.
        private static string ReadMachineValue(string name)
        {
            var views = Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new[] { RegistryView.Default };
            foreach (var view in views)
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = baseKey.OpenSubKey(RegistryPath, false))
                    {
                        // A value stored as a non-string type, such as a DWORD, casts to null and
                        // is skipped like a missing one. A missing subkey leaves key null.
                        var value = key?.GetValue(name) as string;
                        if (!string.IsNullOrWhiteSpace(value))
                            return value;
                    }
                }
                catch (Exception)
                {
                    // Fall through to next view or Settings default
                }
            }
            return null;
        }

        public static string OAuthClientId => Get("OAuthClientId", Properties.Settings.Default.OAuthClientId);
        public static string OAuthRedirectUri => Get("OAuthRedirectUri", Properties.Settings.Default.OAuthRedirectUri);
        public static string OAuthScope => Get("OAuthScope", Properties.Settings.Default.OAuthScope);
        public static string ApiUrl => Get("ApiUrl", null);

        public static string EmailParentObject => Get("EmailParentObject", Properties.Settings.Default.EmailParentObject);
        public static string EmailParentField => Get("EmailParentField", Properties.Settings.Default.EmailParentField);
        public static string EmailJoinObject => Get("EmailJoinObject", Properties.Settings.Default.EmailJoinObject);
        public static string EmailJoinEmailField => Get("EmailJoinEmailField", Properties.Settings.Default.EmailJoinEmailField);
        public static string EmailJoinRecordField => Get("EmailJoinRecordField", Properties.Settings.Default.EmailJoinRecordField);
        public static long EmailAttachmentMaxBytes
        {
            get
            {
                // Parsing is invariant. Unparsable, zero or negative values fall back to 10 MB.
                // For example, "2.5" gives 2.5 * 1024 * 1024 = 2621440 bytes, and the fallback
                // gives 10485760.
                if (!double.TryParse(Get("EmailAttachmentMaxMegabytes",
                        Properties.Settings.Default.EmailAttachmentMaxMegabytes),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var megabytes)
                    || megabytes <= 0)
                {
                    megabytes = 10;
                }
                return (long)(megabytes * 1024L * 1024L);
            }
        }
    }
}
