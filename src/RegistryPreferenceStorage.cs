/*
 * Stores per-user preferences and tokens as values under an HKCU key, which is opened or created
 * once per instance and closed by Dispose. The access token, user id and email strings are cached
 * after the first read and written through on set. The refresh token is encrypted with DPAPI for
 * the current user. Times are stored as round-trip UTC strings, spans in the invariant constant
 * format, and flags as DWORD 1 or 0. Missing or malformed values become a default or null rather
 * than an exception.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TelraLin.OutlookPlugin.SyncServices;
using Microsoft.Win32;

namespace TelraLin.OutlookPlugin
{
    [ComVisible(false)]
    public sealed class RegistryPreferenceStorage : IPreferenceStorage, IDisposable
    {
        private const string NameUserEmail = "UserEmail";
        private const string NameApiUrl = "ApiUrl";
        private const string NameAuthenticationToken = "AuthenticationToken";
        private const string NameRefreshToken = "RefreshTokenProtected";
        private const string NameAccessTokenExpiresUtc = "AccessTokenExpiresUtc";
        private const string NameUserPrivateId = "UserPrivateId";
        private const string NamePreserveAuthentication = "PreserveAuthentication";
        private const string NameVerboseLogsEnabled = "VerboseLogs";
        private const string NameDebugLogsEnabled = "DebugLogs";
        private const string NameHistoricalLogsEnabled = "HistoricalLogs";
        private const string NameDeleteWatchHandlerEnabled = "DeleteWatchHandlerEnabled";
        private const string NameDeleteInCsButtonVisible = "DeleteInCsButtonVisible";
        private const string NameSelectedOutlookFolder = "SelectedOutlookFolder";
        private const string NameSelectedOutlookFolderCalendar = "SelectedOutlookFolderCalendar";
        private const string NameSelectedOutlookFolderContacts = "SelectedOutlookFolderContacts";
        private const string NameLastSync = "LastSync";
        private const string NameLastSyncCalendar = "LastSyncCalendar";
        private const string NameLastSyncContacts = "LastSyncContacts";
        private const string NameVerifyHashThreshold = "VerifyHashThreshold";
        private const string NameUseComparisonThresholdOutlook = "UseComparisonThresholdOutlook";
        private const string NameUseComparisonThresholdServer = "UseComparisonThresholdServer";
        private const string NameLocaleId = "LocaleId";

        private const string RegistryPath = @"Software\TelraLin\OutlookPlugin\v1";

        private string _authenticationToken;
        private string _userPrivateId;
        private string _userEmail;
        private Uri _apiUrl;

        private const string DateTimeFormat = "O";

        /// <summary>
        /// Only contacts and calendar have a named value. Any other type gets null, which
        /// GetSelectedFolder and the last-sync methods treat as nothing stored.
        /// </summary>
        private static string GetSelectedOutlookFolderName(FolderType folderType)
        {
            switch (folderType)
            {
                case FolderType.Contacts: return NameSelectedOutlookFolderContacts;
                case FolderType.Calendar: return NameSelectedOutlookFolderCalendar;
                default: return null;
            }
        }

        private static string GetLastSyncName(FolderType folderType)
        {
            switch (folderType)
            {
                case FolderType.Contacts: return NameLastSyncContacts;
                case FolderType.Calendar: return NameLastSyncCalendar;
                default: return null;
            }
        }

        /// <summary>
        /// Returns any string value under the user key by name. A missing or non-string value gives
        /// null.
        /// </summary>
        public string this[string key] => RegistryKey.GetValue(key) as string;

        /// <summary>
        /// OpenSubKey returns null when the path is missing, so callers must check the result.
        /// </summary>
        public static RegistryKey GetSubKeyIfExists(RegistryKey parent, string path, bool writable)
        {
            return parent.OpenSubKey(path, writable);
        }

        /// <summary>
        /// Creates the subkey only when write access is requested. A missing key opened read-only
        /// gives null.
        /// </summary>
        public static RegistryKey EnsureSubKey(RegistryKey parent, string path, bool writable)
        {
            var key = parent.OpenSubKey(path, writable);
            if (key == null && writable)
            {
                return parent.CreateSubKey(path);
            }
            else
            {
                return key;
            }
        }

        public void Dispose()
        {
            RegistryKey?.Dispose();
        }

        private TimeSpan? GetTimespan(string name)
        {
            var stored = RegistryKey.GetValue(name) as string;
            // Parsing is invariant and accepts the constant format that VerifyHashThreshold
            // writes; for example, 90 minutes is stored as "01:30:00". Empty or unparsable text
            // gives null.
            if (!string.IsNullOrEmpty(stored) && TimeSpan.TryParse(stored, CultureInfo.InvariantCulture, out var timeSpan))
            {
                return timeSpan;
            }
            return null;
        }

        public TimeSpan? UseComparisonThresholdOutlook => GetTimespan(NameUseComparisonThresholdOutlook);

        public TimeSpan? UseComparisonThresholdServer => GetTimespan(NameUseComparisonThresholdServer);

        public TimeSpan VerifyHashThreshold
        {
            // A missing or unparsable threshold reads as zero.
            get => GetTimespan(NameVerifyHashThreshold) ?? TimeSpan.Zero;
            set => RegistryKey.SetValue(NameVerifyHashThreshold, value.ToString("c", CultureInfo.InvariantCulture));
        }

        public string AuthenticationToken
        {
            // The first read loads the registry value into the field, and a missing value becomes
            // "". Later reads do not touch the registry, so a change made outside this instance is
            // not seen.
            get { return _authenticationToken = _authenticationToken ?? RegistryKey.GetValue(NameAuthenticationToken) as string ?? ""; }
            set
            {
                _authenticationToken = value;
                // Setting null stores "" in the registry and leaves the field null. The next get
                // therefore rereads the registry and returns "".
                RegistryKey.SetValue(NameAuthenticationToken, value ?? "");
            }
        }

        public string RefreshToken
        {
            get
            {
                // The value holds base64 of DPAPI-protected UTF-8 bytes. Bad base64, data
                // protected for another user and any other failure return null, just like a
                // missing value.
                var protectedB64 = RegistryKey.GetValue(NameRefreshToken) as string;
                if (string.IsNullOrEmpty(protectedB64)) return null;
                try
                {
                    var bytes = Convert.FromBase64String(protectedB64);
                    var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plain);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set
            {
                // A null or empty token deletes the value, with no error if it is already absent.
                if (string.IsNullOrEmpty(value))
                {
                    RegistryKey.DeleteValue(NameRefreshToken, false);
                    return;
                }
                var plain = Encoding.UTF8.GetBytes(value);
                var protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                RegistryKey.SetValue(NameRefreshToken, Convert.ToBase64String(protectedBytes));
            }
        }

        public DateTime? AccessTokenExpiresUtc
        {
            get
            {
                var s = RegistryKey.GetValue(NameAccessTokenExpiresUtc) as string;
                // RoundtripKind keeps the Kind written into the text. A value saved with a
                // trailing Z therefore parses as UTC, and ToUniversalTime leaves it unchanged.
                if (!string.IsNullOrEmpty(s) &&
                    DateTime.TryParseExact(s, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
                {
                    return dt.ToUniversalTime();
                }
                return null;
            }
            set
            {
                if (value.HasValue)
                    RegistryKey.SetValue(NameAccessTokenExpiresUtc, value.Value.ToUniversalTime().ToString(DateTimeFormat, CultureInfo.InvariantCulture));
                else
                    RegistryKey.DeleteValue(NameAccessTokenExpiresUtc, false);
            }
        }

        public string UserPrivateId
        {
            get { return _userPrivateId = _userPrivateId ?? RegistryKey.GetValue(NameUserPrivateId) as string ?? ""; }
            set
            {
                _userPrivateId = value;
                RegistryKey.SetValue(NameUserPrivateId, value ?? "");
            }
        }

        public string UserEmail
        {
            get { return _userEmail = _userEmail ?? RegistryKey.GetValue(NameUserEmail) as string ?? ""; }
            set
            {
                _userEmail = value;
                RegistryKey.SetValue(NameUserEmail, value ?? "");
            }
        }

        public string LocaleId => RegistryKey.GetValue(NameLocaleId) as string;

        public Uri ApiUrl
        {
            get
            {
                if (_apiUrl == null)
                {
                    // The machine value comes first, then the user's ApiUrl value, then the
                    // compiled default. A blank or non-absolute string such as "api/v1" falls
                    // through to the default. The result is cached for the life of the instance.
                    var adminOrUser = AdminSettings.ApiUrl ?? (RegistryKey.GetValue(NameApiUrl) as string);
                    if (string.IsNullOrWhiteSpace(adminOrUser) || !Uri.TryCreate(adminOrUser, UriKind.Absolute, out _apiUrl))
                    {
                        _apiUrl = Properties.Settings.Default.DefaultApiUri;
                    }
                }
                return _apiUrl;
            }
        }

        /// <summary>
        /// Opened writable under HKCU when the object is built, creating the path if needed. Every
        /// accessor uses this one handle.
        /// </summary>
        public RegistryKey RegistryKey { get; } = EnsureSubKey(Registry.CurrentUser, RegistryPath, true);

        public bool PreserveAuthentication
        {
            get
            {
                try
                {
                    var v = RegistryKey.GetValue(NamePreserveAuthentication);
                    // Only a DWORD counts. A missing value, another type or a read failure all
                    // mean true.
                    if (v is int i)
                        return i != 0;
                }
                catch { }
                return true;
            }
            set => RegistryKey.SetValue(NamePreserveAuthentication, value ? 1 : 0);
        }

        /// <summary>
        /// Returns null unless the value is a DWORD, so each property can choose its own default:
        /// HistoricalLogs false, DeleteWatchHandler true, VerboseLogs true, DebugLogs false. Any
        /// nonzero number reads as true.
        /// </summary>
        private bool? GetValueBool(string key)
        {
            try
            {
                var v = RegistryKey.GetValue(key);
                if (v is int i)
                    return i != 0;
            }
            catch { }
            return null;
        }

        private void SetValue(string key, bool value)
        {
            RegistryKey.SetValue(key, value ? 1 : 0);
        }

        public bool HistoricalLogsEnabled
        {
            get => GetValueBool(NameHistoricalLogsEnabled) ?? false;
            set => SetValue(NameHistoricalLogsEnabled, value);
        }

        public bool DeleteWatchHandlerEnabled
        {
            get => GetValueBool(NameDeleteWatchHandlerEnabled) ?? true;
            set => SetValue(NameDeleteWatchHandlerEnabled, value);
        }

        public bool? DeleteInCsButtonVisible => GetValueBool(NameDeleteInCsButtonVisible);

        public bool VerboseLogsEnabled
        {
            get => GetValueBool(NameVerboseLogsEnabled) ?? true;
            set => SetValue(NameVerboseLogsEnabled, value);
        }

        public bool DebugLogsEnabled => GetValueBool(NameDebugLogsEnabled) ?? false;

        public OutlookFolderId GetSelectedFolder(FolderType folderType)
        {
            var name = GetSelectedOutlookFolderName(folderType);
            // A type without a folder value gives the default OutlookFolderId. Otherwise the
            // stored string, or null when it is missing, goes to OutlookFolderId.Deserialize.
            return string.IsNullOrEmpty(name)
                ? default
                : OutlookFolderId.Deserialize(RegistryKey.GetValue(name) as string);
        }

        public void SetSelectedFolder(FolderType folderType, OutlookFolderId value)
        {
            // Writes the ToString form that GetSelectedFolder reads back through
            // OutlookFolderId.Deserialize.
            RegistryKey.SetValue(GetSelectedOutlookFolderName(folderType), value.ToString());
        }

        public DateTime? GetLastSync(FolderType folderType)
        {
            var name = GetLastSyncName(folderType);
            if (!string.IsNullOrEmpty(name))
            {
                var stored = RegistryKey.GetValue(name) as string;
                // Parses the round-trip text written by SetLastSync. Empty text, unparsable text
                // or an unknown type gives null.
                if (!string.IsNullOrEmpty(stored) && DateTime.TryParseExact(stored, DateTimeFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var lastSync))
                {
                    return lastSync;
                }
            }
            return null;
        }

        public void SetLastSync(FolderType folderType, DateTime? value)
        {
            var name = GetLastSyncName(folderType);
            if (!string.IsNullOrEmpty(name))
            {
                // Null removes the entry, so GetLastSync then returns null. Other values are saved
                // in UTC, and unknown folder types are ignored.
                if (value == null)
                {
                    RegistryKey.DeleteValue(name, false);
                }
                else
                {
                    RegistryKey.SetValue(name, value.Value.ToUniversalTime().ToString(DateTimeFormat, CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
