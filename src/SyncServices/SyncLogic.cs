/*
 * Reconciles one kind of entity between an Outlook-side connector and an API-side connector, using
 * a remote-id store that records the pair of entities seen at the last sync. A run first sets the
 * date range and comparison thresholds, then loads the API's active and deleted items into two
 * dictionaries keyed by id, on parallel tasks in RunAsync or one after another in
 * RunSynchronously. It then walks every Outlook item and decides, per item, whether to push it to
 * the API, update it from the API, or queue it for deletion, noting which ids on each side were
 * touched. After that it sends Outlook-side deletions to the API, adds unseen API items to
 * Outlook, finishes both connectors' imports and confirms assumed deletions.
 */
using TelraLin.OutlookPlugin.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace TelraLin.OutlookPlugin.SyncServices
{
    /// <summary>
    /// Everything gathered during a run lives in instance fields: the two caches, the processed-id
    /// sets and the deletions to confirm. Only the two caches are emptied, and only by Dispose.
    /// </summary>
    [ComVisible(false)]
    public sealed class SyncLogic<T> : IDisposable where T : ApiDataEntity
    {
        /// <summary>
        /// Outlook connector. It supplies the snapshot walked by ScanOutlook and is also used for
        /// FindMatch, Import, Delete and CompleteImport.
        /// </summary>
        private readonly IDataConnector<T> _outlookSide;
        /// <summary>
        /// API connector. Its snapshot fills hashApi, and it receives the imports, deletes and
        /// deletion-verification queries.
        /// </summary>
        private readonly IDataConnector<T> _apiSide;
        /// <summary>
        /// Store of deletions seen on the Outlook side. It is read in PrepareSendDeletesToServer
        /// and told to confirm or drop entries by id.
        /// </summary>
        private readonly IDeletedDataConnector<T> _deletedOnOutlook;
        /// <summary>
        /// Source of API-side deletions, which CacheDeletedApiData copies into hashDeletedApi.
        /// </summary>
        private readonly IDeletedDataConnector<T> _deletedOnApi;

        /// <summary>
        /// Smallest gap between a new and a recorded Outlook modification time that HasChanged
        /// treats as a change. PreInitialize may replace it from preference storage.
        /// </summary>
        private TimeSpan UpdatedComparisonThresholdOutlook { get; set; } = Settings.Default.UpdatedComparisonThresholdOutlook;
        /// <summary>
        /// The same minimum gap, applied when the compared entities come from the API side.
        /// </summary>
        private TimeSpan UpdatedComparisonThresholdServer { get; set; } = Settings.Default.UpdatedComparisonThresholdServer;
        /// <summary>
        /// An Outlook-side gap that reaches the threshold but stays below this value is
        /// double-checked by data hash in HasChanged.
        /// </summary>
        private TimeSpan VerifyHashThreshold { get; set; } = Settings.Default.VerifyHashThresholdDefault;

        /// <summary>
        /// Backing field for KeyMatcher, built on first use.
        /// </summary>
        private ReflectorKeyFieldMatcher<T> keyMatcher;

        /// <summary>
        /// Built from the Outlook-side names of the configured key fields. It reads syncParameters,
        /// so it is only usable after the constructor has run.
        /// </summary>
        private ReflectorKeyFieldMatcher<T> KeyMatcher
        {
            get
            {
                if (keyMatcher == null)
                {
                    keyMatcher = new ReflectorKeyFieldMatcher<T>(
                        from k in syncParameters.MapObjectData.KeyFields
                        select k.FieldInOutlook
                    );
                }
                return keyMatcher;
            }
        }

        /// <summary>
        /// Active API items keyed by wrapper id. CacheApiData fills it, and the wrappers are
        /// released by Dispose.
        /// </summary>
        private readonly Dictionary<string, IDataWrapper<T>> hashApi = new Dictionary<string, IDataWrapper<T>>();
        /// <summary>
        /// Deleted API items keyed by id. CacheDeletedApiData fills it, and ProcessOutlookItem and
        /// PrepareSendDeletesToServer consult it.
        /// </summary>
        private readonly Dictionary<string, IDataWrapper<T>> hashDeletedApi = new Dictionary<string, IDataWrapper<T>>();

        /// <summary>
        /// Disposes every cached wrapper and then empties the dictionary, so a second call finds
        /// nothing left to release.
        /// </summary>
        private static void DisposeHash(Dictionary<string, IDataWrapper<T>> hash)
        {
            foreach (var wrapper in hash.Values)
                wrapper.Dispose();
            hash.Clear();
        }

        /// <summary>
        /// Releases only the two caches. Wrappers met during the Outlook scan are disposed inside
        /// ScanOutlook.
        /// </summary>
        public void Dispose()
        {
            DisposeHash(hashApi);
            DisposeHash(hashDeletedApi);
        }

        /// <summary>
        /// Counts the wrappers loaded by both cache methods combined. The running total is shown in
        /// the stage text.
        /// </summary>
        private volatile int downloadedApiObjects = 0;

        /// <summary>
        /// If enabled, speeds up checking which items belong to Outlook
        /// only more quickly by not checking if the item has been updated
        /// on TelraLin's side.
        /// </summary>
        public bool QuickSkipCheckingServerSideObjectsDuringOlToCs { get; set; } = true;

        /// <summary>
        /// Parameters for this run, passed to both data connectors in the constructor.
        /// </summary>
        private readonly SyncParameters syncParameters;
        private readonly IDbRemoteId _remoteId;
        private readonly SyncAttemptDataElement _syncTracker;
        /// <summary>
        /// Bounds of the settings' time window. They are resolved once in the constructor and
        /// handed to both connectors in PreInitialize.
        /// </summary>
        private readonly DateTime setDateMin;
        private readonly DateTime setDateMax;

        /// <summary>
        /// Bumps the shared counter and refreshes the stage text. For example, after the 250th
        /// wrapper the resource string is formatted with 250.
        /// </summary>
        private void IncreaseDownloadedApiObjectsCount()
        {
            downloadedApiObjects++;
            _syncTracker.CurrentStage = string.Format(CultureInfo.CurrentUICulture,
                Resources.Stage_DownloadedObjects, downloadedApiObjects);
        }

        /// <summary>
        /// Loads the whole API snapshot into hashApi. If Add throws, for example on a duplicate id,
        /// the failing wrapper is not in the dictionary, so it is disposed here before the
        /// exception propagates. Wrappers already added stay cached.
        /// </summary>
        public void CacheApiData()
        {
            foreach (var wrapper in _apiSide.GetSnapshot())
            {
                try
                {
                    hashApi.Add(wrapper.Id, wrapper);
                    IncreaseDownloadedApiObjectsCount();
                }
                catch
                {
                    wrapper.Dispose();
                    throw;
                }
            }

            // The format groups digits, so a count of 12345 appears as 12,345 under a culture that
            // uses commas.
            ClassFactory.Instance.Logger.WriteDebugLog(string.Format(
                "Loaded {0:#,##0} active objects/{1}.", hashApi.Count, typeof(T).Name));
        }

        /// <summary>
        /// Same pattern as CacheApiData, but for the deleted-items feed, and the results go into
        /// hashDeletedApi.
        /// </summary>
        public void CacheDeletedApiData()
        {
            foreach (var wrapper in _deletedOnApi.GetDeleted())
            {
                try
                {
                    hashDeletedApi.Add(wrapper.Id, wrapper);
                    IncreaseDownloadedApiObjectsCount();
                }
                catch
                {
                    // The wrapper that failed to be added is released here, because Dispose only
                    // reaches wrappers that are in the dictionary.
                    wrapper.Dispose();
                    throw;
                }
            }

            ClassFactory.Instance.Logger.WriteDebugLog(string.Format(
                "Loaded {0:#,##0} deleted objects/{1}.", hashDeletedApi.Count, typeof(T).Name));
        }

        public SyncParameters SyncParameters
        {
            get { return syncParameters; }
        }

        // For troubleshooting quick sync issue: IDs of items on server side that have been found in Outlook scan.
        private readonly HashSet<string> processedServerSideIds = new HashSet<string>();
        // For troubleshooting quick sync issue: IDs of items in Outlook that have been scanned.
        private readonly HashSet<string> processedOutlookSideEntryIds = new HashSet<string>();

        // List of IDs thought to be deleted; after the sync is done these entities are confirmed explicitly.
        private readonly HashSet<string> deletedIdsToConfirm = new HashSet<string>();

        /// <summary>
        /// Passes the parameters to both data connectors before resolving the time window. The
        /// deleted-item connectors are stored without receiving parameters.
        /// </summary>
        public SyncLogic(IDataConnector<T> outlookSide, IDataConnector<T> apiSide, IDeletedDataConnector<T> deletedOnOutlook, IDeletedDataConnector<T> deletedOnApi, IDbRemoteId remoteId, SyncParameters parameters, SyncAttemptDataElement syncTracker)
        {
            this.syncParameters = parameters;
            this._outlookSide = outlookSide;
            this._deletedOnOutlook = deletedOnOutlook;
            this._deletedOnApi = deletedOnApi;
            this._apiSide = apiSide;
            this._remoteId = remoteId;
            this._syncTracker = syncTracker;

            _apiSide.SetParameters(parameters);
            _outlookSide.SetParameters(parameters);

            var tw = parameters.Settings.ResolveTimeWindow();
            setDateMin = tw.DateMin;
            setDateMax = tw.DateMax;
        }

        /// <summary>
        /// PreInitialize runs first and synchronously, so the date ranges and thresholds are set
        /// before any caching starts. CompleteRun waits until both caches have been filled.
        /// </summary>
        public async Task RunAsync()
        {
            PreInitialize();

            // Enumerating ConcurrentInitializeActions runs its getter body, which sets the stage
            // text and yields zero to two actions; each action gets its own Task.Run. If either
            // one throws, WhenAll faults and CompleteRun is skipped.
            await Task.WhenAll(ConcurrentInitializeActions.Select(a => Task.Run(a)));

            CompleteRun();
        }

        /// <summary>
        /// Order matters here. ScanOutlook fills both processed-id sets. PrepareSendDeletesToServer
        /// adds the ids it handled to processedServerSideIds, so AddNewItemsToOutlook does not
        /// bring those API items back. The API side's CompleteImport runs before the deletions are
        /// verified.
        /// </summary>
        private void CompleteRun()
        {
            try
            {
                ScanOutlook();

                PrepareSendDeletesToServer();

                AddNewItemsToOutlook();

                _syncTracker.CurrentStage = Resources.Stage_UpdatingServer;
                _apiSide.CompleteImport(_syncTracker);

                if (deletedIdsToConfirm.Any())
                {
                    _syncTracker.CurrentStage = string.Format(CultureInfo.CurrentUICulture,
                        Resources.Stage_ConfirmingDeletionsAtServer, deletedIdsToConfirm.Count);
                    VerifyDeletedObjects();
                }

                _syncTracker.CurrentStage = Resources.Stage_CompletingImportOutlook;
                _outlookSide.CompleteImport(_syncTracker);
            }
            catch (Exception ex)
            {
                // The abort is logged with the entity type and the exception is rethrown
                // unchanged.
                Logger.WriteDebugLog($"Sync aborted: {typeof(T)}, {ex.Message}");
                throw;
            }
            finally
            {
                // Runs on both success and failure, so an aborted run logs both messages.
                Logger.WriteDebugLog($"Sync complete: {typeof(T)}");
            }
        }

        /// <summary>
        /// Asks the API which of the queued ids it reports as deleted. Only those ids are confirmed
        /// in the Outlook deleted store; any others remain recorded.
        /// </summary>
        private void VerifyDeletedObjects()
        {
            foreach (var id in _apiSide.VerifyDeletedObjectIds(deletedIdsToConfirm.ToArray()))
            {
                _deletedOnOutlook.ConfirmObjectDeleted(id);
            }
        }

        /// <summary>
        /// The API snapshot is skipped only for OutlookToTelraLin. In that mode hashApi stays
        /// empty, so matching in ProcessOutlookItem falls back to per-item FindMatch calls.
        /// </summary>
        private bool ExecutePreCachingApi => this.SyncParameters.Settings.SyncDirection != SyncDirection.OutlookToTelraLin;

        /// <summary>
        /// Lazy iterator: the stage text is set only when the sequence is enumerated, not when the
        /// property is read.
        /// </summary>
        private IEnumerable<Action> ConcurrentInitializeActions
        {
            get
            {
                _syncTracker.CurrentStage = Resources.Stage_DownloadingDataInProgress;

                if (ExecutePreCachingApi)
                    yield return this.CacheApiData;

                // Deleted API items are cached for TelraLinToOutlook, or for BothWays when the
                // conflict policy resolves to TelraLinToOutlook. Otherwise hashDeletedApi stays
                // empty and ProcessOutlookItem never queues an Outlook deletion.
                if (IsConflictSyncDirection(SyncDirection.TelraLinToOutlook))
                    yield return this.CacheDeletedApiData;
            }
        }

        /// <summary>
        /// This is true when the configured direction equals the given one. It is also true when
        /// the direction is BothWays and the conflict policy resolves to the given direction. For
        /// example, with BothWays and OutlookAlwaysWins, IsConflictSyncDirection(OutlookToTelraLin)
        /// is true.
        /// </summary>
        private bool IsConflictSyncDirection(SyncDirection syncDirection)
        {
            var configured = syncParameters.Settings.SyncDirection;
            // With BothWays and an unrecognised conflict policy, ConflictSyncDirection returns
            // null, so this yields false for every direction other than BothWays itself.
            return configured == syncDirection
                || configured == SyncDirection.BothWays && ConflictSyncDirection == syncDirection;
        }

        /// <summary>
        /// Sets the connectors' date range and applies preference overrides to the thresholds. Both
        /// run paths call it before any caching.
        /// </summary>
        private void PreInitialize()
        {
            _syncTracker.CurrentStage = Resources.Stage_InitializingInProgress;
            _syncTracker.Direction = SyncParameters.Settings.SyncDirection;

            Logger.WriteDebugLog(string.Format("Initializing sync of {0}, {1}", typeof(T), SyncParameters.Settings.SyncDirection));

            _apiSide.SetDateRange(setDateMin, setDateMax);
            _outlookSide.SetDateRange(setDateMin, setDateMax);

            // Only a positive override is applied; zero or a negative value keeps the settings
            // default.
            TimeSpan verifyThresholdOverride = ClassFactory.Instance.PreferenceStorage.VerifyHashThreshold;
            if (verifyThresholdOverride > TimeSpan.Zero)
                VerifyHashThreshold = verifyThresholdOverride;

            // A null preference keeps the current value. A non-null zero is applied, and then any
            // non-negative difference, even an identical timestamp, counts as a change.
            UpdatedComparisonThresholdOutlook = ClassFactory.Instance.PreferenceStorage.UseComparisonThresholdOutlook ?? UpdatedComparisonThresholdOutlook;
            UpdatedComparisonThresholdServer = ClassFactory.Instance.PreferenceStorage.UseComparisonThresholdServer ?? UpdatedComparisonThresholdServer;
        }

        /// <summary>
        /// Same sequence as RunAsync, but the cache actions run one after another on the calling
        /// thread.
        /// </summary>
        public void RunSynchronously()
        {
            PreInitialize();

            foreach (Action func in ConcurrentInitializeActions)
                func();

            CompleteRun();
        }

        /// <summary>
        /// Returns true when the new entity's modification time is at least the side's threshold
        /// later than the recorded one. Outlook-side changes whose gap is below VerifyHashThreshold
        /// are also suppressed when the recorded hash is non-empty and equal to the new hash.
        /// API-side changes are never hash-checked.
        /// </summary>
        private bool HasChanged(
            IDataEntity recordedEntity, bool updateOnOutlookSide,
            IDataEntity newEntity, string logMessage)
        {
            // Worked example: recorded 10:00:00 and new 10:00:05 give diff = 5 s. With a 1 s
            // threshold that counts as a candidate change. A newer recorded time gives a negative
            // diff, which fails any non-negative threshold.
            var diff = newEntity.LastModificationTimeUtc.Subtract(recordedEntity.LastModificationTimeUtc);
            TimeSpan threshold = updateOnOutlookSide
                ? UpdatedComparisonThresholdOutlook
                : UpdatedComparisonThresholdServer;

            if (diff >= threshold)
            {
                // Difference exceeds the threshold.

                bool confirmedItemUpdate = true;

                // If the recorded hash is null or empty, the update is accepted on the timestamp
                // alone.
                if (updateOnOutlookSide && diff < VerifyHashThreshold)
                {
                    var oldHash = recordedEntity.DataHash;
                    if (!string.IsNullOrEmpty(oldHash))
                    {
                        string newHash = newEntity.DataHash;
                        if (newHash == oldHash)
                        {
                            // No hash change on Outlook item update.
                            Logger.WriteDebugLog(string.Format("SUPPRESSED because hash {0} hasn't changed, threshold {1:d\\.hh\\:mm\\:ss}: {2} recorded timestamp is {3:G} and the new item's is {4:G}, difference {5:d\\.hh\\:mm\\:ss}",
                                newHash, VerifyHashThreshold, logMessage, recordedEntity.LastModificationTimeUtc, newEntity.LastModificationTimeUtc, diff
                            ));

                            confirmedItemUpdate = false;
                        }
                        else
                        {
                            Logger.WriteDebugLog(string.Format("HASH CHANGED from '{0}' to '{1}', threshold {2:d\\.hh\\:mm\\:ss}: {3} recorded timestamp is {4:G} and the new item's is {5:G}, difference {6:d\\.hh\\:mm\\:ss}",
                                oldHash, newHash, VerifyHashThreshold, logMessage, recordedEntity.LastModificationTimeUtc, newEntity.LastModificationTimeUtc, diff
                            ));
                        }
                    }
                }

                if (confirmedItemUpdate)
                {
                    // Confirmed update.

                    if (!string.IsNullOrEmpty(logMessage))
                    {
                        Logger.WriteDebugLog(logMessage +
                            string.Format(": recorded timestamp is {0:G} and the new item's is {1:G}, difference {2:d\\.hh\\:mm\\:ss}",
                                recordedEntity.LastModificationTimeUtc,
                                newEntity.LastModificationTimeUtc,
                                diff
                            )
                        );
                    }

                    return true; // Signal the data has been updated.
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first key field whose value is null or a whitespace-only string, or null
        /// when all are filled or the array is empty.
        /// </summary>
        private static IHasNameAndValue FindNullField(IHasNameAndValue[] keyFields)
        {
            foreach (var f in keyFields)
            {
                if (!ValidateNotNullValue(f.Value))
                    return f;
            }
            return null;
        }

        /// <summary>
        /// Only null and blank strings are rejected; any other non-null value, including 0 or
        /// false, passes.
        /// </summary>
        private static bool ValidateNotNullValue(object value)
        {
            bool invalid = value == null;

            if (!invalid)
            {
                if (value is string s && string.IsNullOrWhiteSpace(s))
                    invalid = true;
            }

            return !invalid;
        }

        /// <summary>
        /// This function allows to skip particular items from being imported into
        /// Outlook, returning a diagnostic message string explaining the reason.
        /// </summary>
        public Func<T, string> OutlookItemVerification { get; set; }

        private ILogger logger;

        /// <summary>
        /// The logger is fetched from ClassFactory on first access and reused afterwards.
        /// </summary>
        private ILogger Logger
        {
            get { return logger ?? (logger = ClassFactory.Instance.Logger); }
        }

        /// <summary>
        /// Scans all items in Outlook, and performs actions based on comparison of data to the
        /// API's data.
        /// </summary>
        public void ScanOutlook()
        {
            _syncTracker.CurrentStage = Resources.Stage_EnumeratingOutlookInProgress;
            var processed = 0;

            // Deletions found while walking the snapshot are held here and carried out only after
            // the loop has ended.
            List<IPendingOperation> pendingDeletions = new List<IPendingOperation>();

            try
            {
                foreach (IDataWrapper<T> outlookItem in _outlookSide.GetSnapshot())
                {
                    IPendingOperation pendingOperation = null;

                    try
                    {
                        // Cannot submit null objects.
                        if (outlookItem.Data == null)
                            continue;

                        try
                        {
                            pendingOperation = ProcessOutlookItem(outlookItem);
                            // The entry id is recorded only when processing succeeds. An item that
                            // throws is left out, so AddNewItemsToOutlook treats its paired API
                            // item as not seen.
                            processedOutlookSideEntryIds.Add(outlookItem.Id);
                        }
                        catch (Exception ex)
                        {
                            // A failure on one item is logged and recorded as a failed element,
                            // and the scan moves on to the next item.
                            Logger.Log(ex);

                            _syncTracker.Add(new SyncElementObject
                            {
                                Data = outlookItem.Data,
                                ErrorDescription = ex.Message,
                                Success = false,
                                SyncDirection = syncParameters.Settings.SyncDirection,
                                IsDeleted = false,
                                Id = outlookItem.Id,
                            });
                        }

                        ++processed;
                        _syncTracker.Examined = processed;
                        _syncTracker.CurrentStage = string.Format(CultureInfo.CurrentUICulture,
                            Resources.Stage_OutlookItemsProcessed, processed);
                    }
                    finally
                    {
                        // Ownership hand-off: without a pending operation the wrapper is disposed
                        // now; otherwise the operation takes the wrapper and disposes it later.
                        if (pendingOperation == null)
                        {
                            outlookItem.Dispose();
                        }
                        else
                        {
                            pendingDeletions.Add(pendingOperation);
                            pendingOperation.SetOutlookItem(outlookItem);
                        }
                    }
                }

                // Runs only if the whole loop finished. If one Complete throws, the rest are
                // skipped, but the finally block still disposes every pending operation.
                foreach (var pendingDeletion in pendingDeletions)
                {
                    pendingDeletion.Complete(this);
                }
            }
            finally
            {
                foreach (var pendingDeletion in pendingDeletions)
                {
                    pendingDeletion.Dispose();
                }

                // The skip counters are copied even when the scan threw, provided the connector
                // exposes them.
                if (_outlookSide is ISkippedItemCounter skipped)
                {
                    _syncTracker.SkippedNoCategory = skipped.SkippedNoCategoryCount;
                    _syncTracker.SkippedPrivate = skipped.SkippedPrivateCount;
                }
            }
        }

        /// <summary>
        /// Runs for OutlookToTelraLin, or for BothWays when the policy lets Outlook win. Each id
        /// from the Outlook deleted store is compared against API ids and then handled in one of
        /// two ways. If the API already has it among its deleted items, the deletion is simply
        /// confirmed locally. Otherwise it is deleted on the API and queued for later confirmation.
        /// </summary>
        private void PrepareSendDeletesToServer()
        {
            if (IsConflictSyncDirection(SyncDirection.OutlookToTelraLin))
            {
                foreach (var deletedWrapper in _deletedOnOutlook.GetDeleted())
                {
                    using (deletedWrapper)
                    {
                        string id = deletedWrapper.Id;
                        // Entries with a null or empty id are disposed and ignored.
                        if (!string.IsNullOrEmpty(id))
                        {
                            if (hashDeletedApi.ContainsKey(id))
                            {
                                // For consistency with deletes on Outlook side.
                                _deletedOnOutlook.ConfirmObjectDeleted(id);
                            }
                            else
                            {
                                if (hashApi.ContainsKey(id))
                                {
                                    _apiSide.Delete(_syncTracker, hashApi[id]);
                                }
                                else
                                {
                                    // Used when the id is not in the cache, for example because
                                    // the API snapshot was skipped in OutlookToTelraLin mode.
                                    // FindMatch is called with no data, so only the id is
                                    // available to it.
                                    using (var apiItem = _apiSide.FindMatch(id, null))
                                    {
                                        if (apiItem != null)
                                            _apiSide.Delete(_syncTracker, apiItem);
                                    }
                                }

                                // Queued even when no API item was found, so VerifyDeletedObjects
                                // still asks the API about it.
                                deletedIdsToConfirm.Add(id);
                            }

                            // Protect against double deletion.
                            processedServerSideIds.Add(id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Work that ScanOutlook defers until the snapshot walk is over. SetOutlookItem passes the
        /// scanned wrapper to the operation, which disposes it.
        /// </summary>
        private interface IPendingOperation : IDisposable
        {
            void Complete(SyncLogic<T> parent);
            void SetOutlookItem(IDataWrapper<T> outlookItem);
        }

        /// <summary>
        /// Deletes the scanned Outlook item through the Outlook connector. When the connector
        /// returns a result and the deleted API wrapper has data, the result's Data is set to the
        /// API data.
        /// </summary>
        private sealed class PendingOutlookDeletion : IPendingOperation
        {
            public IDataWrapper<T> DeletedWrapper { get; set; }
            private IDataWrapper<T> outlookItem { get; set; }
            public void SetOutlookItem(IDataWrapper<T> outlookItem)
            {
                this.outlookItem = outlookItem;
            }

            public void Complete(SyncLogic<T> parent)
            {
                var deleted = parent._outlookSide.Delete(parent._syncTracker, outlookItem);
                if (deleted != null && DeletedWrapper.Data != null)
                {
                    deleted.Data = DeletedWrapper.Data;
                }
            }

            /// <summary>
            /// Nulling both references after disposal makes a repeated Dispose call do nothing.
            /// </summary>
            public void Dispose()
            {
                DeletedWrapper?.Dispose();
                outlookItem?.Dispose();

                DeletedWrapper = null;
                outlookItem = null;
            }
        }

        /// <summary>
        /// Finds the API counterpart of one Outlook item in a fixed order: the previously mapped id
        /// in the cache, then key-field matching over the cache, then a connector FindMatch for new
        /// or changed items. It then decides whether to push, pull or skip the item. It returns a
        /// non-null operation only when the mapped API item is cached as deleted.
        /// </summary>
        private IPendingOperation ProcessOutlookItem(IDataWrapper<T> outlookItem)
        {
            Logger.WriteDebugLog(string.Format("Examining Outlook item: {0}", outlookItem.Data));

            IDataWrapper<T> apiMatch = null;

            string outlookItemEntryId = outlookItem.Id;
            var previousSyncMapping = _remoteId.ByEntryId(outlookItemEntryId);

            // This logic allows to skip checking server side objects if they possibly could
            // not have been updated in case of OL->TelraLin sync, this allows for a much
            // faster sync process for unfortunate larger bulks of data.
            if (QuickSkipCheckingServerSideObjectsDuringOlToCs)
            {
                // Applies only to OutlookToTelraLin with an existing mapping. An unchanged Outlook
                // item returns before any API lookup, and ScanOutlook still records its entry id
                // as processed.
                if (this.SyncParameters.Settings.SyncDirection == SyncDirection.OutlookToTelraLin && previousSyncMapping.HasValue)
                {
                    var notChanged = !HasChanged(
                        previousSyncMapping.OutlookEntity, true, outlookItem,
                        "Item detected as updated at Outlook side during TelraLin->OL sync");

                    if (notChanged)
                    {
                        return null;
                    }
                }
            }

            // When there is no mapping or it lacks an API entity, this is null and the cache
            // lookups below are skipped.
            string apiEntityId = previousSyncMapping.ApiEntity?.Id;

            if (!string.IsNullOrEmpty(apiEntityId))
            {
                if (hashApi.ContainsKey(apiEntityId))
                    apiMatch = hashApi[apiEntityId];

                // Item has been deleted remotely, need to delete it in Outlook as well.
                if (apiMatch == null &&
                    hashDeletedApi.ContainsKey(apiEntityId))
                {
                    // Only reachable when deleted API items were cached; see
                    // ConcurrentInitializeActions.
                    var item = hashDeletedApi[apiEntityId];
                    if (item != null)
                    {
                        return new PendingOutlookDeletion()
                        {
                            DeletedWrapper = item
                        };
                    }
                }
            }

            // Wrapped once here so the same key values serve both the cache match and the
            // empty-key check before sending.
            IHasNameAndValue[] keyFields = KeyMatcher.Wrap(outlookItem.Data);

            if (apiMatch == null)
            {
                // Matching is skipped entirely when the cache is empty. When several API items
                // share the same keys, the first one returned by the filter is taken.
                if (hashApi.Any())
                {
                    apiMatch = KeyMatcher.Filter(keyFields, hashApi.Values, v => v.Data).FirstOrDefault();
                }

                if (apiMatch == null)
                {
                    bool pendingChange = false;
                    // When in conflict resolution mode, don't bother checking for changes if the item hasn't been synced before, treat it a new item:
                    // if everything keys checks out, the import will report a conflict later on anyway.
                    if (this.SyncParameters.Settings.SyncDirection != SyncDirection.TelraLinToOutlook)
                    {
                        // A never-synced Outlook item always counts as pending, and an
                        // already-mapped one counts only if HasChanged confirms an Outlook-side
                        // update.
                        if (!previousSyncMapping.HasValue)
                        {
                            pendingChange = true;
                            Logger.WriteDebugLog("No match information is found for the Outlook item, treating as a potential new item");
                        }
                        else if (HasChanged(
                            previousSyncMapping.OutlookEntity, true,
                            outlookItem, "Item detected as updated at Outlook side")
                            )
                        {
                            pendingChange = true;
                        }
                    }

                    if (pendingChange)
                    {
                        // Matching device access not found. This calls for a complex match=ing operation.
                        apiMatch = _apiSide.FindMatch(apiEntityId, outlookItem.Data);

                        if (apiMatch != null)
                        {
                            Logger.WriteDebugLog(string.Format("Found matching server record {0} {1}", apiMatch.Id, apiMatch.Data));

                            // A new mapping is written only when none existed, pairing the found
                            // API record with this Outlook item.
                            if (!previousSyncMapping.HasValue)
                            {
                                _remoteId.SetMapping(
                                    this.SyncParameters.FolderType,
                                    new DataEntityPair { ApiEntity = apiMatch, OutlookEntity = outlookItem });
                            }
                        }
                        else
                        {
                            Logger.WriteDebugLog("Matching server record not found, data will be inserted");
                        }
                    }
                    else
                    {
                        // Neither new nor changed, and no cached match: the item is left alone. In
                        // TelraLinToOutlook mode every item with no cached match ends here.
                        return null;
                    }
                }
            }

            bool sendToCloud = false;
            bool addNew = false;

            if (apiMatch != null)
            {
                // Marking the API id as processed stops AddNewItemsToOutlook from importing it a
                // second time.
                processedServerSideIds.Add(apiMatch.Id); // For tracking of deletions.

                if (!previousSyncMapping.HasValue)
                {
                    // Covers an Outlook item with no mapping of its own whose API match is already
                    // mapped, looked up by the API id instead.
                    previousSyncMapping = _remoteId.ByRemoteId(syncParameters.FolderType, apiMatch.Id);
                }

                SyncDirection? dir;

                if (previousSyncMapping.HasValue)
                {
                    bool serverItemUpdated = HasChanged(
                        previousSyncMapping.ApiEntity, false,
                        apiMatch, "Update on API side detected");

                    bool outlookItemUpdated = HasChanged(
                        previousSyncMapping.OutlookEntity, true,
                        outlookItem, "Update on Outlook side detected");

                    // Outlook changed and API changed gives BothWays, meaning a conflict. Outlook
                    // changed alone gives OutlookToTelraLin, API changed alone gives
                    // TelraLinToOutlook, and neither changed gives null, which skips the item.
                    if (outlookItemUpdated)
                    {
                        dir = serverItemUpdated
                            ? SyncDirection.BothWays
                            : SyncDirection.OutlookToTelraLin;
                    }
                    else if (serverItemUpdated)
                    {
                        // Update Outlook side
                        dir = SyncDirection.TelraLinToOutlook;
                    }
                    else
                    {
                        // Nothing seems to have been changed, don't perform any action that could overwrite
                        // any possibly valid changes.
                        Logger.WriteDebugLog("Neither API nor Outlook item have been updated, skipping the item.");
                        dir = null;
                    }
                }
                else
                {
                    Logger.WriteDebugLog("No data on previous sync attempt, resolving direction of synchronization as a conflict.");
                    // Without history both sides are treated as changed, so the conflict rules
                    // below pick the winner.
                    dir = SyncDirection.BothWays;
                }

                if (dir.HasValue)
                {
                    SyncDirection targetDirection = syncParameters.Settings.SyncDirection;
                    bool process;

                    // With BothWays configured, a one-sided change follows its own direction and a
                    // conflict follows the policy; an invalid policy skips the item. With a single
                    // configured direction, a conflict goes that way and an opposite one-sided
                    // change is ignored. For example, configured OutlookToTelraLin with only the
                    // API changed gives dir TelraLinToOutlook, which does not match, so nothing
                    // happens.
                    if (targetDirection == SyncDirection.BothWays)
                    {
                        process = true;
                        if (dir == SyncDirection.BothWays)
                        {
                            var resolve = ConflictSyncDirection;
                            if (resolve.HasValue)
                                targetDirection = resolve.Value;
                            else
                                process = false;
                        }
                        else
                        {
                            targetDirection = dir.Value;
                        }
                    }
                    else
                    {
                        process = (dir == SyncDirection.BothWays || dir == targetDirection);
                        if (!process)
                        {
                            Logger.WriteDebugLog(string.Format("Prescribed sync direction is {0} but the change was detected in {1}. Ignoring the item.", targetDirection, dir));
                        }
                    }

                    if (process)
                    {
                        // A TelraLinToOutlook result is imported into Outlook immediately during
                        // the scan. An OutlookToTelraLin result only sets flags; the actual send
                        // happens in the block below.
                        switch (targetDirection)
                        {
                            case SyncDirection.OutlookToTelraLin:
                                Logger.WriteDebugLog("Sending as an update to TelraLin API.");
                                sendToCloud = true; addNew = false;
                                break;

                            case SyncDirection.TelraLinToOutlook:
                                // Update Outlook side
                                Logger.WriteDebugLog("Updating Outlook item.");
                                _outlookSide.Import(_syncTracker, outlookItem, apiMatch);
                                // Clear the deleted data hash because the item is being updated.
                                _deletedOnOutlook.DropDeletedInfo(apiMatch.Id);
                                break;
                        }
                    }
                }
            }
            else
            {
                // No match found on the cloud side.
                bool pending;

                // No API counterpart was found. A mapped item is recreated on the API only if
                // Outlook changed it and the API has not reported its mapped item as deleted.
                if (previousSyncMapping.HasValue)
                {
                    // For delete-protection logic (issue #51): items that are being deleted at API side and found
                    // in Outlook during OL->CS will also be dropped from Outlook, without comparing date of last
                    // change, which doesn't work for data that is subject to truncation of time. As this scenario
                    // (syncing from Outlook to TelraLin) always knows whether the item has been removed from
                    // the API speed, this is always safe to apply. The block below was introduced as a fix but then
                    // I realized it's suitable for all OL->CS and CS->OL transfers.
                    if (IsConflictSyncDirection(SyncDirection.TelraLinToOutlook) && hashDeletedApi.ContainsKey(previousSyncMapping.ApiEntity.Id))
                    {
                        Logger.WriteDebugLog("SUPPRESSED because item " + previousSyncMapping.ApiEntity.Id + " has been deleted at the API side, and the delete on the Outlook side is pending");
                        pending = false;
                    }
                    else
                    {
                        pending = HasChanged(
                            previousSyncMapping.OutlookEntity, true, outlookItem,
                            "Item detected as updated at Outlook side, recreating at API side");
                    }
                }
                else
                {
                    // A never-synced item with no API match is treated as new.
                    pending = true;
                }

                if (pending)
                {
                    // Potentially new item or an update to existing item found at Outlook side.
                    SyncDirection syncDirection = this.syncParameters.Settings.SyncDirection;

                    // TelraLinToOutlook never creates API items, so pending items are dropped in
                    // that mode.
                    if (syncDirection == SyncDirection.OutlookToTelraLin
                        || syncDirection == SyncDirection.BothWays)
                    {
                        Logger.WriteDebugLog("Importing to API side as a new item.");
                        sendToCloud = true; addNew = true;
                    }
                }
            }

            // Before sending, an empty key field blocks the item with "Empty: " followed by the
            // field name. Otherwise the optional verification callback may return a reason. Any
            // non-blank reason is recorded as a failed element and the item is not sent.
            if (sendToCloud)
            {
                var emptyKeyField = FindNullField(keyFields);

                string verificationResult = null;
                if (emptyKeyField != null)
                    verificationResult = "Empty: " + emptyKeyField.Name;
                else
                    verificationResult = OutlookItemVerification?.Invoke(outlookItem.Data);

                if (!string.IsNullOrWhiteSpace(verificationResult))
                {
                    _syncTracker.Add(new SyncElementObject()
                    {
                        Data = outlookItem.Data,
                        ErrorDescription = verificationResult,
                        Success = false,
                        IsDeleted = false,
                        SyncDirection = SyncDirection.OutlookToTelraLin,
                        Id = outlookItem.Id,
                    });
                }
                else
                {
                    // A new item has its PairedId cleared and no target. An update carries the API
                    // id in PairedId and the API wrapper as the target.
                    var apiDataMatch = addNew ? null : apiMatch;
                    outlookItem.Data.PairedId = apiDataMatch != null ? apiDataMatch.Id : null;
                    _apiSide.Import(_syncTracker, apiDataMatch, outlookItem);
                }
            }

            // Every non-deletion path ends here with null, so ScanOutlook disposes the Outlook
            // wrapper right away.
            return null;
        }

        /// <summary>
        /// Maps the two "always wins" policies to a direction. Any other value is logged and
        /// returns null, and since this is read per conflict, the log line can repeat once per
        /// affected item.
        /// </summary>
        private SyncDirection? ConflictSyncDirection
        {
            get
            {
                switch (syncParameters.Settings.ConflictBehavior)
                {
                    case SyncConflictResolution.OutlookAlwaysWins:
                        return SyncDirection.OutlookToTelraLin;

                    case SyncConflictResolution.TelraLinAlwaysWins:
                        return SyncDirection.TelraLinToOutlook;

                    default:
                        Logger.WriteDebugLog(string.Format("Invalid conflict resolution policy: {0}", syncParameters.Settings.ConflictBehavior));
                        return null;
                }
            }
        }

        /// <summary>
        /// Outlook only receives new items when the configured direction includes
        /// TelraLinToOutlook.
        /// </summary>
        private bool CanAddToOutlook => syncParameters.Settings.SyncDirection == SyncDirection.BothWays
            || syncParameters.Settings.SyncDirection == SyncDirection.TelraLinToOutlook;

        /// <summary>
        /// Considers only cached API items whose ids were not touched during the scan or the delete
        /// pass. HashSet.Add both tests and marks each id. Candidates are collected first, then
        /// imported in a second pass.
        /// </summary>
        public void AddNewItemsToOutlook()
        {
            if (CanAddToOutlook)
            {
                Dictionary<IDataWrapper<T>, bool> itemsToAdd = new Dictionary<IDataWrapper<T>, bool>();
                bool skipDeleted = IsConflictSyncDirection(SyncDirection.OutlookToTelraLin);
                foreach (IDataWrapper<T> apiItem in hashApi.Values)
                {
                    if (processedServerSideIds.Add(apiItem.Id))
                    {
                        var syncMapping = _remoteId.ByRemoteId(syncParameters.FolderType, apiItem.Id);

                        bool hasChanged, reimportIfMissing = false;
                        // An API item with no mapping is always imported, counted as changed.
                        if (!syncMapping.HasValue)
                        {
                            Logger.WriteDebugLog("Item " + apiItem.Id + " will be imported because it's new to sync");
                            hasChanged = true;
                        }
                        else
                        {
                            // A missing Outlook id is looked up as an empty string.
                            string outlookId = syncMapping.OutlookEntity.Id ?? "";
                            bool seen = processedOutlookSideEntryIds.Contains(outlookId);

                            // When deletions flow from Outlook to the API, a mapped item whose
                            // Outlook counterpart was not seen in the scan is treated as deleted
                            // in Outlook and is not brought back.
                            if (skipDeleted && !seen)
                            {
                                hasChanged = false;
                                Logger.WriteDebugLog("Ignoring item " + apiItem.Id + " because it had been imported to Outlook, but the original item was not found during the scan, deeming it deleted. This behavior is triggered by setting Conflict resolution OL->CS, flip the switch to re-import all deleted items into OL.");
                            }
                            else
                            {
                                hasChanged = HasChanged(
                                    syncMapping.ApiEntity, false,
                                    apiItem, "Item detected as updated at API side");

                                // An unchanged item whose Outlook copy was not seen is re-imported
                                // only when the remote-id store is not isolated by Outlook folder.
                                if (!hasChanged && !_remoteId.IsolatedByOutlookFolder && !seen)
                                {
                                    reimportIfMissing = true;
                                    Logger.WriteDebugLog("Attempting to re-import " + apiItem.Id + " because the original item was not found during initial scan of Outlook");
                                }
                            }
                        }

                        if (hasChanged || reimportIfMissing)
                        {
                            // The value records whether the item actually changed, as opposed to
                            // being a re-import candidate only.
                            itemsToAdd.Add(apiItem, hasChanged);
                        }
                    }
                }

                int processed = 0;

                foreach (var apiItemChanged in itemsToAdd)
                {
                    ++processed;

                    var apiItem = apiItemChanged.Key;
                    // Shows progress such as 3 of 10, formatted through the resource string.
                    _syncTracker.CurrentStage = string.Format(CultureInfo.CurrentUICulture,
                       Resources.Stage_AddingNewOutlookItems, processed, itemsToAdd.Count);

                    // Looks for an existing Outlook item by data alone; the match is disposed when
                    // this block ends.
                    using (var matched = _outlookSide.FindMatch(null, apiItem.Data))
                    {
                        var hasChanged = apiItemChanged.Value;
                        // Changed items are always imported, into the match or as new when there
                        // is none. Re-import-only items are imported only when Outlook has no
                        // match. Each import clears the Outlook deleted record for that API id.
                        if (matched == null || hasChanged)
                        {
                            _outlookSide.Import(_syncTracker, matched, apiItem);
                            _deletedOnOutlook.DropDeletedInfo(apiItem.Id);
                        }
                    }
                }
            }
        }
    }
}
