/*
 * Contracts of the sync engine. An IDataConnector is one side of a sync, the Outlook side or the
 * TelraLin API side, and gives wrapped items for snapshots, matching, import and deletion.
 * IDeletedDataConnector reports the items deleted on a side. IDbRemoteId looks up a DataEntityPair
 * either by remote id within a folder type or by entry id alone, and keeps an anchor per folder
 * type. ISyncAttemptTracker records each run as a SyncAttemptDataElement. The remaining interfaces
 * cover REST access, pictures and Outlook item details.
 */
using System;
using System.Collections.Generic;

namespace TelraLin.OutlookPlugin.Entities
{
}

namespace TelraLin.OutlookPlugin.SyncServices.Adapters
{
}

namespace TelraLin.OutlookPlugin.SyncServices
{
    public interface IDataEntity
    {
        string Id { get; }
        DateTime LastModificationTimeUtc { get; }
        string DataHash { get; }
    }

    public interface IDataWrapper<T> : IDataEntity, IDisposable
    {
        T Data { get; }
        byte[] GetPicture();
    }

    public interface IDataConnector<T> : IDisposable
    {
        IEnumerable<IDataWrapper<T>> GetSnapshot();
        void SetParameters(SyncParameters parameters);
        void SetDateRange(DateTime dateMin, DateTime dateMax);
        void CompleteImport(SyncAttemptDataElement syncTracker);
        IEnumerable<string> VerifyDeletedObjectIds(string[] ids);
        SyncElementObject Delete(SyncAttemptDataElement syncTracker, IDataWrapper<T> data);
        IDataWrapper<T> FindMatch(string id, T source);
        void Import(SyncAttemptDataElement syncTracker, IDataWrapper<T> connectedData, IDataWrapper<T> newDataWrapper);
    }

    /// <summary>
    /// Implemented both by the API connectors and by ClassFactory's queue-based Outlook connectors,
    /// so both sides report deletions through the same calls.
    /// </summary>
    public interface IDeletedDataConnector<T>
    {
        IEnumerable<IDataWrapper<T>> GetDeleted();
        void ConfirmObjectDeleted(string id);
        void DropDeletedInfo(string id);
    }

    /// <summary>
    /// T is the item type; TResponse is the result type that UpdateData returns as an array.
    /// </summary>
    internal interface IRestApiClient<T, TResponse>
    {
        FolderType FolderType { get; }
        string[] GetDeletedIds(MapObjectData objectData, IEnumerable<string> recordIds);
        T Lookup(string id, MapObjectData objectData, T data, SnapshotScope scope);
        IEnumerable<T> GetSnapshot(MapObjectData objectData, SnapshotScope snapshotScope);
        IEnumerable<T> GetDeleted(MapObjectData objectData, SnapshotScope snapshotScope);
        TResponse[] UpdateData(SyncParameters syncParameters, T[] data, ModeUpdate modeUpdate);
    }

    public interface IDbRemoteId
    {
        bool IsolatedByOutlookFolder { get; }
        void SetMapping(FolderType folderType, DataEntityPair data);
        /// <summary>
        /// ByRemoteId is scoped by folder type, while ByEntryId takes the entry id alone.
        /// </summary>
        DataEntityPair ByRemoteId(FolderType folderType, string remoteId);
        DataEntityPair ByEntryId(string entryId);
        /// <summary>
        /// The anchor is kept per folder type, like IPreferenceStorage's last-sync value.
        /// </summary>
        DateTime? GetLastAnchor(FolderType folderType);
        void SetLastAnchor(FolderType folderType, DateTime? value);
    }

    internal interface IDeletedQueue
    {
        void DropDeleted(string id);
    }

    internal interface IUpdateResponse
    {
        bool Success { get; set; }
        string ErrorMessage { get; set; }
    }

    internal interface IHasNameAndValue
    {
        string Name { get; }
        object Value { get; }
    }

    internal interface IFieldDescriptor
    {
        string Name { get; }
        string Label { get; }
    }

    internal interface IOutlookItemWrapper
    {
        string Categories { get; }
        int Sensitivity { get; }
    }

    /// <summary>
    /// These counts correspond to SyncAttemptDataElement.SkippedNoCategory and SkippedPrivate.
    /// </summary>
    internal interface ISkippedItemCounter
    {
        int SkippedNoCategoryCount { get; }
        int SkippedPrivateCount { get; }
    }

    internal interface IRDOWrapper
    {
        void Delete();
    }

    internal interface ISpecialFieldsMapping
    {
        string MapPictureField { get; }
        MapAddressData MapAddressData { get; }
    }

    internal interface IPictureUploader
    {
        void UploadPicture(string remoteId, byte[] pictureData);
    }

    internal interface IPictureDataQueue
    {
        void Put(string outlookId, byte[] pictureData);
        Tuple<byte[], string> Get(string outlookId);
        void MarkReadyToProceed(string outlookId, string remoteId);
        void MarkDone(string outlookId);
        IEnumerable<string> GetReadyToProceed();
    }

    public interface ISyncAttemptTracker
    {
        /// <summary>
        /// Attempts are kept per folder type. StartNewAttempt returns the element the run then
        /// fills in, and GetLastAttempt reads back the latest one for a type.
        /// </summary>
        SyncAttemptDataElement StartNewAttempt(FolderType folderType, bool fromUi);
        SyncAttemptDataElement GetLastAttempt(FolderType folderType);
        void SaveState();
    }
}
