/*
 * Connects one Outlook folder, reached through Redemption RDO COM objects, to the sync engine for
 * one data type. Subclasses convert between TRDO items and TData, and this base lists, finds,
 * creates, updates and deletes the items. SetParameters must be called first, because resolving
 * the folder, filtering items and naming the folder type all read the stored sync parameters. The
 * folder and its item collection are resolved lazily and cached until Dispose releases them. Items
 * read from the folder are filtered by privacy and, when enabled, by a required category, and
 * skips are counted. Delete and Import record their results in the supplied sync tracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TelraLin.OutlookPlugin.SyncServices
{
    internal abstract class RDOConnector<TData, TRDO> : RDOConnectorBase<TRDO>, IDataConnector<TData>, IDisposable, ISkippedItemCounter
        where TData : ApiDataEntity
        where TRDO : class, Redemption.IRDOMail
    {
        /// <summary>
        /// A static field in a generic class exists once per TData/TRDO combination, so connectors
        /// of the same type share the last logged path and log repeated use of the same folder only
        /// once.
        /// </summary>
        private static FolderLogger folderLogger = new FolderLogger();
        private class FolderLogger
        {
            private string lastLoggedFolderPath;
            public void WriteInitializedFolder(Redemption.RDOFolder folder)
            {
                // Falls back to the folder name when the folder does not expose FolderPath.
                var path = (folder as Redemption.RDOFolder2)?.FolderPath ?? folder.Name;
                if (lastLoggedFolderPath != path)
                {
                    lastLoggedFolderPath = path;
                    ClassFactory.Instance.Logger.WriteDebugLog($"Synchronizing with folder {path}");
                }
            }
        }

        private readonly Redemption.rdoItemType _itemType;
        protected RDOConnector(Redemption.rdoItemType itemType)
        {
            _itemType = itemType;
        }

        /// <summary>
        /// Always yields an empty sequence, so this connector reports none of the given ids.
        /// </summary>
        public IEnumerable<string> VerifyDeletedObjectIds(string[] ids)
        {
            yield break;
        }

        private IDbRemoteId _dbRemoteId;
        public IDbRemoteId DbRemoteId
        {
            // Uses an instance assigned through the setter if there is one, and otherwise the
            // shared one from ClassFactory.
            get { return _dbRemoteId ?? ClassFactory.Instance.DbRemoteId; }
            set { _dbRemoteId = value; }
        }

        /// <summary>
        /// A null source never counts as a change, and a null target compares as empty: ("", null)
        /// gives false, while ("a", null) gives true.
        /// </summary>
        protected static bool HasChanged(string sourceValue, string targetValue)
        {
            return sourceValue != null
                && sourceValue != (targetValue ?? "");
        }

        protected abstract bool UpdateRDO(TData source, TRDO value);

        protected abstract TData FromRDO(TRDO value);

        protected abstract IEnumerable<string> GetFieldsForHash(TData outlookItem);

        protected virtual byte[] GetPicture(TRDO source)
        {
            return null;
        }

        protected virtual bool SetPicture(byte[] value, TRDO target)
        {
            return false;
        }

        protected virtual IDataWrapper<TData> Wrap(TRDO item)
        {
            // Passes UpdateRDOWithCategory, not the bare UpdateRDO, as the update delegate, and
            // the last argument is true only for contact items.
            return new RDOWrapper<TData, TRDO>(item, FromRDO, FormatForLogs, GetFieldsForHash, UpdateRDOWithCategory, GetPicture, SetPicture, _itemType == Redemption.rdoItemType.olContactItem);
        }

        private bool UpdateRDOWithCategory(TData source, TRDO value)
        {
            var hasChanged = false;

            // When custom categories are on, an item that lacks the configured category gets it
            // appended to its existing category list before the field update runs.
            if (syncParameters.Settings.UseCustomCategory)
            {
                var testCategoryResult = HasOutlookCategory(value, false);

                if (!testCategoryResult.Contains)
                {
                    value.Categories = testCategoryResult.NewCategories;
                    hasChanged = true;
                }
            }

            // This is kept as a separate check so UpdateRDO still runs when the category step
            // already changed the item. The result is true if either step changed anything.
            if (UpdateRDO(source, value))
                hasChanged = true;

            return hasChanged;
        }

        protected abstract string FormatForLogs(TRDO outlookItem);

        private Redemption.RDOItems rdoItems;
        private Redemption.RDOItems Items
        {
            get
            {
                // Cached after first use; Dispose releases it and clears the cache.
                return rdoItems = (rdoItems ?? Folder.Items);
            }
        }

        private Redemption.RDOFolder rdoFolder;
        protected Redemption.RDOFolder Folder
        {
            get
            {
                if (rdoFolder == null)
                {
                    // The resolution order of this id is described at OutlookFolderId. Failures
                    // from GetFolderFromID propagate to the caller, and Initialize turns them into
                    // an InvalidOperationException.
                    var folderEntryId = OutlookFolderId;
                    rdoFolder = rdoFolder ?? Session.GetFolderFromID(folderEntryId);
                    folderLogger.WriteInitializedFolder(rdoFolder);
                }
                return rdoFolder;
            }
        }

        /// <summary>
        /// Nulling the fields after release makes a later access resolve fresh COM objects instead
        /// of reusing released ones.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (rdoFolder != null)
            {
                Utils.ReleaseComObject(rdoFolder);
                rdoFolder = null;
            }

            if (rdoItems != null)
            {
                Utils.ReleaseComObject(rdoItems);
                rdoItems = null;
            }

            base.Dispose(isDisposing);
        }

        public virtual IEnumerable<IDataWrapper<TData>> GetSnapshot()
        {
            return GetSnapshot(Items);
        }

        /// <summary>
        /// This is a lazy iterator: nothing is read until enumeration, and the skip counters fill
        /// as items are visited. A COMException on the first read gives an empty sequence, and one
        /// on GetNext ends it early. Matching items are wrapped and handed to the caller, while all
        /// others, including objects that are not TRDO, are released here.
        /// </summary>
        protected IEnumerable<IDataWrapper<TData>> GetSnapshot(Redemption.RDOItems items)
        {
            object current = null;
            try
            {
                if (items.Count > 0)
                    current = items.GetFirst();
            }
            catch (COMException) { }

            while (current != null)
            {
                var item = current as TRDO;
                if (item != null && IsMatch(item, false))
                {
                    yield return Wrap(item);
                }
                else
                {
                    Utils.ReleaseComObject(current);
                }

                try
                {
                    current = items.GetNext();
                }
                catch (COMException)
                {
                    current = null;
                }
            }
        }

        /// <summary>
        /// The dates are not used in this base, which only checks that the folder is reachable;
        /// derived connectors can override it.
        /// </summary>
        public virtual void SetDateRange(DateTime dateMin, DateTime dateMax)
        {
            Initialize();
        }

        /// <summary>
        /// Forces the lazy folder lookup so that a missing or inaccessible folder fails here. The
        /// error message names the folder type and carries any original exception as the inner
        /// exception.
        /// </summary>
        public void Initialize()
        {
            Exception accessError = null;
            Redemption.RDOFolder folder;
            try
            {
                folder = Folder;
            }
            catch (Exception ex)
            {
                accessError = ex;
                folder = null;
            }

            if (folder == null)
            {
                throw new InvalidOperationException($"Unable to access synchronization folder for {FolderType}. Please use Settings to set up a valid folder.", accessError);
            }
        }

        FolderType FolderType
        {
            get { return syncParameters.FolderType; }
        }

        private SyncParameters syncParameters;
        public void SetParameters(SyncParameters parameters)
        {
            this.syncParameters = parameters;
        }

        public override string OutlookFolderId
        {
            get
            {
                // Takes the first non-null value of the base id, the id saved in settings, and the
                // default folder for this folder type.
                return base.OutlookFolderId
                    ?? syncParameters.Settings.OutlookFolderId.FolderId
                    ?? ClassFactory.Instance.FolderSelectorFactory.CreateFolderSelector(FolderType, null).DefaultFolderPath().FolderId;
            }
        }

        private ILogger logger;
        private ILogger Logger
        {
            get { return logger = logger ?? ClassFactory.Instance.Logger; }
        }

        /// <summary>
        /// The sets are keyed by EntryID, or by the log text when there is no EntryID, so an item
        /// seen twice is counted once.
        /// </summary>
        public int SkippedNoCategoryCount { get { return skippedNoCategory.Count; } }
        public int SkippedPrivateCount { get { return skippedPrivate.Count; } }
        readonly HashSet<string> skippedNoCategory = new HashSet<string>();
        readonly HashSet<string> skippedPrivate = new HashSet<string>();

        /// <summary>
        /// With sensitivityOnly true, only the privacy test applies and nothing is counted, so a
        /// lookup by id accepts items that lack the required category. Snapshot enumeration passes
        /// false and records each skip.
        /// </summary>
        private bool IsMatch(TRDO outlookItem, bool sensitivityOnly)
        {
            var outlookItemWrapper = new RDOOutlookItemWrapper { Item = outlookItem };

            var tester = new TestSensitivityAndCategoryHelper
            {
                SyncParameters = this.syncParameters,
                Item = outlookItemWrapper,
            };

            if (!tester.TestSensitivity())
            {
                Logger.WriteDebugLog($"Outlok item skipped because it is Private: {FormatForLogs(outlookItem)}, Sensitivity {outlookItem.Sensitivity}, ID {outlookItem.EntryID}");
                if (!sensitivityOnly)
                    skippedPrivate.Add(outlookItem.EntryID ?? FormatForLogs(outlookItem));
                return false;
            }

            if (!sensitivityOnly && !tester.TestCategory())
            {
                Logger.WriteDebugLog($"Outlok item skipped because it is not in required category {TestCategoryResult.OutlookCategory}: {FormatForLogs(outlookItem)}, Categories '{outlookItem.Categories}', ID {outlookItem.EntryID}");
                skippedNoCategory.Add(outlookItem.EntryID ?? FormatForLogs(outlookItem));
                return false;
            }

            return true;
        }

        private static TestCategoryResult HasOutlookCategory(TRDO outlookItem, bool testOnly)
        {
            return TestCategoryResult.HasOutlookCategory(new RDOOutlookItemWrapper { Item = outlookItem }, testOnly);
        }


        /// <summary>
        /// Uses the given Outlook id, or else looks up the Outlook id mapped to the source's remote
        /// id. It returns null when there is no id, when the object is not found or is not TRDO, or
        /// when it fails the privacy test.
        /// </summary>
        public IDataWrapper<TData> FindMatch(string id, TData source)
        {
            var searchId = id;

            if (string.IsNullOrEmpty(searchId)
                && !string.IsNullOrEmpty(source.Id))
            {
                searchId = DbRemoteId.ByRemoteId(FolderType, source.Id).OutlookEntity?.Id;
            }

            if (!string.IsNullOrEmpty(searchId))
            {
                TRDO found = null;
                try
                {
                    found = FindObjectById(searchId) as TRDO;
                    if (found != null && IsMatch(found, true))
                    {
                        var result = Wrap(found);
                        found = null; // To prevent call to Marshal.ReleaseComObject further, because now result refers to found
                        return result;
                    }
                }
                finally
                {
                    if (found != null)
                    {
                        Utils.ReleaseComObject(found);
                    }
                }
            }
            return null;
        }

        public SyncElementObject Delete(SyncAttemptDataElement syncTracker, IDataWrapper<TData> connectedData)
        {
            // The data and id are recorded before deleting, so the tracker entry identifies the
            // item even if the delete throws. Any error, including a wrapper that is not
            // IRDOWrapper, becomes ErrorDescription with Success left false, and the entry is
            // always added.
            var result = new SyncElementObject { SyncDirection = SyncDirection.TelraLinToOutlook, IsDeleted = true };
            try
            {
                result.Data = connectedData.Data;
                result.Id = connectedData.Id;

                ((IRDOWrapper)connectedData).Delete();
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.ErrorDescription = ex.Message;
            }
            syncTracker.Add(result);
            return result;
        }

        public void Import(SyncAttemptDataElement syncTracker, IDataWrapper<TData> connectedData, IDataWrapper<TData> newDataWrapper)
        {
            string errorDescription;

            TData newData = newDataWrapper.Data;
            IDisposable createdData = null;
            string newId = null;

            try
            {
                // With no connected item, a new one is created in the folder, and only that
                // wrapper is disposed at the end; a wrapper supplied by the caller stays with the
                // caller.
                if (connectedData == null)
                {
                    var itemRDO = (TRDO)Items.Add(_itemType);
                    connectedData = Wrap(itemRDO);
                    createdData = connectedData;
                }
                RDOWrapper<TData, TRDO> connection = (RDOWrapper<TData, TRDO>)connectedData;
                connection.Update(newDataWrapper);
                newId = connectedData.Id;

                // Stores the link between the API entity and the Outlook item, which lets a later
                // FindMatch with an empty id find this item through its remote id.
                DbRemoteId.SetMapping(FolderType, new DataEntityPair { ApiEntity = newData, OutlookEntity = connection });

                errorDescription = null;
            }
            catch (Exception ex)
            {
                errorDescription = ex.Message;
            }
            finally
            {
                if (createdData != null)
                    createdData.Dispose();
            }
            // Each call adds exactly one tracker entry. When no Outlook id was obtained, for
            // example because creation failed, the API entity's id is reported instead.
            syncTracker.Add(new SyncElementObject { Data = newData, ErrorDescription = errorDescription, Success = errorDescription == null, Id = newId ?? newData.Id, IsDeleted = false, SyncDirection = SyncDirection.TelraLinToOutlook });
        }

        public virtual void CompleteImport(SyncAttemptDataElement syncTracker)
        {

        }

        /// <summary>
        /// Adapts an RDO item to IOutlookItemWrapper so the shared sensitivity and category tests
        /// can read its Categories and Sensitivity.
        /// </summary>
        private struct RDOOutlookItemWrapper : IOutlookItemWrapper
        {
            public TRDO Item { get; set; }

            public string Categories => Item.Categories;

            public int Sensitivity => Item.Sensitivity;
        }
    }
}
