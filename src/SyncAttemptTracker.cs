/*
 * Keeps the latest sync attempt for each folder type in memory and copies its start time into the
 * preference storage's last-sync value. A type not yet seen is seeded from that stored time, so
 * after a restart the attempt is rebuilt with equal start and completion times. GetHistory reports
 * at most that one attempt.
 */
using System;
using System.Collections.Generic;
using TelraLin.OutlookPlugin.SyncServices;

namespace TelraLin.OutlookPlugin
{
    class SyncAttemptTracker : ISyncAttemptTracker
    {
        private readonly Dictionary<FolderType, SyncAttemptDataElement> currentSyncAttempts = new Dictionary<FolderType, SyncAttemptDataElement>();

        private readonly IPreferenceStorage _preferenceStorage;

        public SyncAttemptTracker(IPreferenceStorage preferenceStorage)
        {
            _preferenceStorage = preferenceStorage;
        }

        public SyncAttemptDataElement GetLastAttempt(FolderType folderType)
        {
            // When nothing is stored, null is returned and nothing is cached, so the next call
            // reads the storage again.
            if (!currentSyncAttempts.TryGetValue(folderType, out var attempt))
            {
                var lastSync = _preferenceStorage.GetLastSync(folderType);
                if (lastSync.HasValue)
                {
                    attempt = new SyncAttemptDataElement
                    {
                        ItemsType = folderType,
                        Started = lastSync.Value,
                        Completed = lastSync.Value
                    };
                    currentSyncAttempts[folderType] = attempt;
                }
            }
            return attempt;
        }

        public void SaveState()
        {
        }

        public SyncAttemptDataElement StartNewAttempt(FolderType folderType, bool fromUi)
        {
            var attempt = new SyncAttemptDataElement
            {
                AttemptFromUi = fromUi,
                ItemsType = folderType,
                Started = DateTime.Now,
                CurrentSession = true
            };
            currentSyncAttempts[folderType] = attempt;
            // The local start time goes through SetLastSync, which saves it in UTC.
            _preferenceStorage.SetLastSync(folderType, attempt.Started);
            return attempt;
        }

        public IEnumerable<SyncAttemptDataElement> GetHistory(DateTime minStart, FolderType folderType)
        {
            var lastAttempt = GetLastAttempt(folderType);
            // Yields only the latest attempt, and only when it started strictly after minStart.
            if (lastAttempt != null && lastAttempt.Started > minStart)
                yield return lastAttempt;
        }
    }
}
