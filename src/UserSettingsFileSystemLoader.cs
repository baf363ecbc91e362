/*
 * Loads and saves a user's settings as three XML files obtained from IFileSystemHelper: per-user
 * settings, shared settings and a per-user remote info cache. The Settings getter loads lazily and
 * reloads whenever the current user email differs from the loaded settings' UserId.
 * originalSettings holds a clone of what was last loaded or saved. SaveAsync compares the current
 * settings against that clone and only writes, on a pool thread, when they differ. Loading and
 * saving both run under settingsLoaderLock.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using TelraLin.OutlookPlugin.Properties;

namespace TelraLin.OutlookPlugin
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class UserSettingsFileSystemLoader : IUserSettingsLoader
    {
    #region Fields
        private readonly IFileSystemHelper _fileSystemHelper;
        private readonly INotificationService _notificationService;
        private readonly IPreferenceStorage _preferenceStorage;
        /// <summary>
        /// Read outside the lock by the getter, the setter and HasChanges, while SaveSettings reads
        /// it on a pool thread.
        /// </summary>
        private volatile UserConfigurableSettings settings;
        /// <summary>
        /// Baseline for HasChanges; replaced after every load and successful save.
        /// </summary>
        private UserConfigurableSettings originalSettings;
        private readonly object settingsLoaderLock = new object();
        private readonly XmlSerializer sharedSettingsSerializer =
            new XmlSerializer(typeof(SharedSyncSettings));
        private readonly XmlSerializer settingsSerializer =
            new XmlSerializer(typeof(UserConfigurableSettings));
        private readonly XmlSerializer remoteInfoSerializer =
            new XmlSerializer(typeof(RemoteInfoCache));
        #endregion

        public UserSettingsFileSystemLoader(IPreferenceStorage preferenceStorage,
            IFileSystemHelper fileSystemHelper,
            INotificationService notificationService)
        {
            _preferenceStorage = preferenceStorage;
            _fileSystemHelper = fileSystemHelper;
            _notificationService = notificationService;
        }

    #region IUserSettingsLoader-implementation
    #region Properties
        public UserConfigurableSettings Settings
        {
            get
            {
                // Only reloads when the user changed; the field is read after the lock has been
                // released.
                LoadSettings(false);
                return settings;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                // Leaves the baseline untouched, so HasChanges reports the replacement until it is
                // saved. UserId is not stamped here.
                settings = value;
            }
        }
    #endregion

    #region Members
        private Task RunSaveSettingsAsync(string userId, bool notifySaved)
        {
            return Task.Run(() =>
            {
                SaveSettings(userId, notifySaved);
            });
        }

        public Task SaveAsync(bool notifySaved)
        {
            // UserId is read on the calling thread before the save task starts.
            if (HasChanges)
            {
                return RunSaveSettingsAsync(UserId, notifySaved);
            }

            // With nothing to write, the saved notification is still raised if requested, and an
            // already-completed task is returned.
            if (notifySaved)
            {
                NotifySaved();
            }

            return Task.Delay(TimeSpan.Zero);
        }

        /// <summary>
        /// Before any load there is no baseline, which counts as having changes.
        /// </summary>
        private bool HasChanges => originalSettings == null || !originalSettings.Equals(settings);

        private void SaveSettings(string userId, bool notifySaved)
        {
            // One save or load at a time: the files and the baseline are written together.
            lock (settingsLoaderLock)
            {
                // A local copy, so the whole save uses one object even if the setter swaps the
                // field meanwhile.
                var settings = this.settings;
                if (settings == null)
                {
                    throw new InvalidOperationException("Settings are not loaded");
                }

                using (Stream stream = _fileSystemHelper.Settings(userId).Create())
                {
                    settingsSerializer.Serialize(stream, settings);
                }

                using (Stream stream = _fileSystemHelper.SharedSettings.Create())
                {
                    sharedSettingsSerializer.Serialize(stream, settings.SharedSettings);
                }

                // The remote cache file is rewritten only when the descriptors differ from the
                // stored ones. DownloadedUtc is therefore stamped only on a real change, since
                // Equals ignores the timestamp.
                if (settings.RemoteDescriptors != null)
                {
                    var remoteInfoCache = LoadRemoteInfoCache(userId) ?? new RemoteInfoCache();
                    var original = remoteInfoCache.Clone();
                    remoteInfoCache.RemoteDescriptors = settings.RemoteDescriptors;
                    if (!remoteInfoCache.Equals(original))
                    {
                        remoteInfoCache.DownloadedUtc = DateTime.UtcNow;
                        using (Stream stream = _fileSystemHelper.RemoteInfo(userId).Create())
                        {
                            remoteInfoSerializer.Serialize(stream, remoteInfoCache);
                        }
                    }
                }

                // The baseline moves only after every write succeeds; an exception earlier leaves
                // HasChanges true.
                originalSettings = settings.Clone();
            }

            // The notification is raised outside the lock.
            if (notifySaved)
            {
                NotifySaved();
            }
        }

        private void NotifySaved() =>
            _notificationService.NotifyInformation(Resources.SettingsSavedSuccessfully);

        /// <summary>
        /// Forces a reread from disk even for the same user, replacing any unsaved changes held in
        /// settings.
        /// </summary>
        public void PreloadSettings() => LoadSettings(true);
    #endregion
    #endregion

    #region Private functions
        private string UserId => _preferenceStorage.UserEmail;

        private void LoadSettings(bool force)
        {
            lock (settingsLoaderLock)
            {
                var userId = UserId;
                if (force || settings?.UserId != userId)
                {
                    UserConfigurableSettings userSettings = null;
                    // A null stream means the file could not be read. Malformed XML raises
                    // InvalidOperationException, which is caught so a default settings object is
                    // used instead.
                    using (var stream = _fileSystemHelper.Settings(userId).Read())
                    {
                        if (stream != null)
                        {
                            try
                            {
                                userSettings = (UserConfigurableSettings)settingsSerializer.Deserialize(stream);
                            }
                            catch (InvalidOperationException)
                            {
                            }
                        }
                    }

                    if (userSettings == null)
                    {
                        userSettings = new UserConfigurableSettings();
                    }

                    // Shared values are applied on top of the per-user file, so the shared file
                    // decides both parameters' Settings.
                    using (var stream = _fileSystemHelper.SharedSettings.Read())
                    {
                        if (stream != null)
                        {
                            try
                            {
                                userSettings.SharedSettings = (SharedSyncSettings)sharedSettingsSerializer.Deserialize(stream);
                            }
                            catch (InvalidOperationException)
                            {
                            }
                        }
                    }

                    // UserId is stamped here because it is excluded from XML and drives the reload
                    // check in the Settings getter.
                    userSettings.UserId = userId;
                    settings = userSettings;
                    // Cached descriptors replace the current ones only when the cache file exists
                    // and parses.
                    var remoteDescriptors = LoadRemoteInfoCache(userId)?.RemoteDescriptors;
                    if (remoteDescriptors != null)
                    {
                        settings.RemoteDescriptors = remoteDescriptors;
                    }
                    originalSettings = settings.Clone();
                }
            }
        }


        /// <summary>
        /// Returns null when the file is missing or its XML cannot be deserialized.
        /// </summary>
        private RemoteInfoCache LoadRemoteInfoCache(string userId)
        {
            using (var stream = _fileSystemHelper.RemoteInfo(userId).Read())
            {
                if (stream != null)
                {
                    try
                    {
                        return (RemoteInfoCache)remoteInfoSerializer.Deserialize(stream);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
            return null;
        }
    #endregion
    }
}
