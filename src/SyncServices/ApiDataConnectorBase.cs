/*
 * Connects one kind of remote API record to the sync engine. It reads snapshots, deleted records
 * and single lookups through the injected REST client, and writes back the changes that the import
 * manager has queued. Import and Delete only queue work; CompleteImport then drains the queue in
 * order, first deletes, then inserts, then updates, and sends each batch through
 * ProcessUpdateData. Each batch response is matched back to its source items, recorded in the sync
 * tracker and stored as an id mapping. Pictures gathered during Import wait in an in-memory queue
 * until a successful response supplies the remote id, and are uploaded after that batch.
 * SetParameters has to run before any member that reads _parameters, or those members hit a null
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using TelraLin.OutlookPlugin.CirrusData;
using TelraLin.OutlookPlugin.Properties;

namespace TelraLin.OutlookPlugin.SyncServices
{
    /// <summary>
    /// T is the entity type and TResponse is a response that is also a T. Because of this, a failed
    /// call can be turned into responses with new(), and a successful response can be stored
    /// directly as the API side of a mapping.
    /// </summary>
    [ComVisible(false)]
    internal class ApiDataConnectorBase<T, TResponse> : IDataConnector<T>, IDeletedDataConnector<T> where T : ApiDataEntity where TResponse : T, IUpdateResponse, new()
    {
        /// <summary>
        /// Type-specific client supplied by the subclass; all reads and batch writes go through it.
        /// </summary>
        private readonly IRestApiClient<T, TResponse> restApiClient;
        protected IRestApiClient<T, TResponse> ApiClient => restApiClient;
        /// <summary>
        /// Holds imported and deleted items until CompleteImport pulls them out in batches.
        /// </summary>
        private readonly ImportManager<T> importManager = new ImportManager<T>();
        /// <summary>
        /// Picture bytes keyed by item id, kept from Import until a successful batch response gives
        /// them a remote id and the upload succeeds.
        /// </summary>
        private readonly IPictureDataQueue pictureDataQueue = new InMemoryPictureDataQueue();
        /// <summary>
        /// Null unless SetParameters found a picture field mapping; while it is null, pictures are
        /// neither queued nor uploaded.
        /// </summary>
        private IPictureUploader pictureUploader;
        private SyncParameters _parameters;
        private IApiClient ApiClientCore => ClassFactory.Instance.ApiClient;
        private IDbRemoteId DbRemoteId => ClassFactory.Instance.DbRemoteId;

        private ILogger Logger => ClassFactory.Instance.Logger;

        public ApiDataConnectorBase(IRestApiClient<T, TResponse> apiClient)
        {
            restApiClient = apiClient;
        }

        /// <summary>
        /// Passes the ids, together with the current object mapping, to the client's deleted-id
        /// query and returns its answer unchanged.
        /// </summary>
        public IEnumerable<string> VerifyDeletedObjectIds(string[] ids)
        {
            return restApiClient.GetDeletedIds(_parameters.MapObjectData, ids);
        }

        /// <summary>
        /// Only the copy gets the new id. The original keeps its own Id and PairedId, which are
        /// what responses are later matched against.
        /// </summary>
        private static T CloneWithId(T source, string id)
        {
            var result = (T) source.Clone();
            result.Id = id;
            return result;
        }

        /// <summary>
        /// Used when the items sent are the same objects that the response is matched against.
        /// </summary>
        private void ProcessUpdateData(SyncAttemptDataElement syncTracker, T[] data, ModeUpdate modeUpdate)
        {
            ProcessUpdateData(syncTracker, data, data, modeUpdate);
        }

        /// <summary>
        /// data is what goes to the server; sourceData is what the responses are matched to. For
        /// updates these are the originals, before their ids were replaced.
        /// </summary>
        private void ProcessUpdateData(SyncAttemptDataElement syncTracker, T[] data, T[] sourceData, ModeUpdate modeUpdate)
        {
            TResponse[] response;
            try
            {
                response = restApiClient.UpdateData(_parameters, data, modeUpdate);
            }
            catch (Exception ex)
            {
                // A failing call does not abort the sync: every item gets a failed response
                // carrying the exception message. These responses have no ids, so in a batch of
                // two or more each one is reported as unmatched, while a single-item batch still
                // pairs directly.
                response = data.Select(a => new TResponse()
                {
                    Success = false,
                    ErrorMessage = ex.Message
                }).ToArray();
            }
            ProcessUploadResponse(syncTracker, sourceData, response, modeUpdate);
        }

        /// <summary>
        /// Only queues the item, and the server call happens in CompleteImport; null is returned
        /// because no result element exists yet.
        /// </summary>
        public SyncElementObject Delete(SyncAttemptDataElement syncTracker, IDataWrapper<T> data)
        {
            importManager.Delete(data.Data);
            return null;
        }

        /// <summary>
        /// Deletions are sent first. Updates are fetched only when no inserts remain, and after
        /// every update batch the loop checks for inserts again. Each loop ends when its source is
        /// empty or after 10,000 batches.
        /// </summary>
        public void CompleteImport(SyncAttemptDataElement syncTracker)
        {
            for (var i = 0; i < 10_000; i++)
            {
                var itemsToDelete = importManager.GetDelete();
                if (!itemsToDelete.Any())
                {
                    break;
                }
                ProcessUpdateData(syncTracker, itemsToDelete, ModeUpdate.Delete);
            }

            for (var i = 0; i < 10_000; i++)
            {
                var itemsToAdd = importManager.GetInsert();
                if (itemsToAdd.Any())
                {
                    ProcessUpdateData(syncTracker, itemsToAdd, ModeUpdate.Insert);
                    // Goes back to check for more inserts, so every pending insert is sent before
                    // any update batch.
                    continue;
                }

                var itemsToUpdate = importManager.GetUpdate();
                if (!itemsToUpdate.Any())
                {
                    break;
                }

                // Each update entry pairs the local item (Item1) with the remote id (Item2). The
                // copies carrying the remote id are sent, while the originals are used to match
                // the responses.
                var itemsWithNewIds = new T[itemsToUpdate.Length];
                var originalData = new T[itemsToUpdate.Length];
                for (var j = 0; j < itemsToUpdate.Length; j++)
                {
                    var elem = itemsToUpdate[j];
                    var item = elem.Item1;
                    itemsWithNewIds[j] = CloneWithId(item, elem.Item2);
                    originalData[j] = item;
                }
                
                ProcessUpdateData(syncTracker, itemsWithNewIds, originalData, ModeUpdate.Update);
            }
        }

        /// <summary>
        /// The first item wins for a duplicated key. Null or empty keys are skipped, so an item
        /// without that key cannot be matched through this table.
        /// </summary>
        private static void CollectHash(string key, T value, Dictionary<string, T> hash)
        {
            if (!string.IsNullOrEmpty(key) && !hash.ContainsKey(key))
            {
                hash.Add(key, value);
            }
        }

        /// <summary>
        /// Returns null for a null or empty key, and for a key that is not present.
        /// </summary>
        private static T PickFromHash(string key, Dictionary<string, T> hash)
        {
            if (!string.IsNullOrEmpty(key) && hash.ContainsKey(key))
            {
                return hash[key];
            }
            return null;
        }

        private void ProcessUploadResponse(SyncAttemptDataElement syncTracker, T[] source, TResponse[] response,
            ModeUpdate modeUpdate)
        {
            if (source.Length != response.Length)
            {
                // This should not happen, but just in  case ...
                Logger.WriteDebugLog($"Response of {typeof(T).FullName} has unexpected length: source {source.Length}, response {response.Length}");
            }
            var unknown = 0;
            var folderType = restApiClient.FolderType;
            // When the folder type is Unknown, nothing is recorded: no tracker entries, no
            // mappings and no picture uploads.
            if (folderType == FolderType.Unknown)
            {
                return;
            }

            // Tracker elements keyed by source Id, so that a later picture upload failure can be
            // written onto its element.
            var dictSyncElementsById = new Dictionary<string, SyncElementObject>();

            var hashSourceOutlookIds = new Dictionary<string, T>();
            var hashSourceRemoteIds = new Dictionary<string, T>();

            // The table keyed by source Id is named the remote table, and the one keyed by
            // PairedId the Outlook table.
            foreach (var s in source)
            {
                CollectHash(s.Id, s, hashSourceRemoteIds);
                CollectHash(s.PairedId, s, hashSourceOutlookIds);
            }
            
            for (var i = 0; i < response.Length; i ++)
            {
                var r = response[i];
                T data;
                // One source item and one response are paired directly, even when their ids do not
                // match; this also covers a failure response that has no ids.
                if (response.Length == 1 && source.Length == 1)
                {
                    data = source[0];
                }
                else
                {
                    // First the response's PairedId is tried against source Ids, then the
                    // response's Id against source PairedIds. Example: a response whose PairedId
                    // is "a1" matches the source item whose Id is "a1".
                    data = PickFromHash(r.PairedId, hashSourceRemoteIds) ?? PickFromHash(r.Id, hashSourceOutlookIds);
                }

                // Id: the id from a successful response wins. Otherwise the source id is used, and
                // only when both are missing, the response id. Data falls back to the response
                // itself when no source item matched.
                var syncElem = new SyncElementObject()
                {
                    Id = (r.Success ? r.Id : null) ?? data?.Id ?? r.Id,
                    ErrorDescription = r.ErrorMessage,
                    Success = r.Success,
                    SyncDirection = SyncDirection.OutlookToTelraLin,
                    Data = data ?? r,
                    IsDeleted = modeUpdate == ModeUpdate.Delete
                };
                // Added before the unmatched check, so unmatched responses still show up in the
                // tracker.
                syncTracker.Add(syncElem);
                if (data == null)
                {
                    unknown ++;
                    continue;
                }

                // If several responses map to the same source Id, the last one is kept.
                dictSyncElementsById[data.Id] = syncElem;

                // A failed response leaves the id mappings and the picture queue untouched.
                if (r.Success)
                {
                    if (modeUpdate == ModeUpdate.Delete)
                    {
                        // A deletion stores the mapping with no local side.
                        DbRemoteId.SetMapping(folderType, new DataEntityPair()
                        {
                            ApiEntity = r,
                            OutlookEntity = null
                        });
                    }
                    else
                    {
                        DbRemoteId.SetMapping(folderType, new DataEntityPair()
                        {
                            ApiEntity = r,
                            OutlookEntity = data
                        });
                        // Sets the remote id on the picture queued under the same source Id at
                        // Import, if any; this makes it ready for ExecuteUploadPicture.
                        pictureDataQueue?.MarkReadyToProceed(data.Id, r.Id);
                    }
                }
            }

            // Runs once per batch, after all mappings for the batch are stored.
            ExecuteUploadPicture(dictSyncElementsById);

            if (unknown > 0)
            {
                ClassFactory.Instance?.NotificationService?.NotifyWarning(
                    string.Format(CultureInfo.CurrentCulture, Resources.ResponseCannotBeMapped, unknown));
            }
        }

        /// <summary>
        /// Uploads every queued picture that has a remote id, including ones marked during earlier
        /// batches. A successful upload removes the entry. A failed one stays queued and is tried
        /// again the next time this method runs.
        /// </summary>
        private void ExecuteUploadPicture(Dictionary<string, SyncElementObject> dictSyncElementsById)
        {
            if (pictureUploader == null)
            {
                return;
            }

            var uploadItems = pictureDataQueue.GetReadyToProceed();
            foreach (var itemId in uploadItems)
            {
                var item = pictureDataQueue.Get(itemId);
                var picture = item.Item1;
                var remoteId = item.Item2;
                // Such entries stay in the queue.
                if (picture == null || string.IsNullOrEmpty(remoteId))
                {
                    continue;
                }
                try
                {
                    pictureUploader.UploadPicture(remoteId, picture);
                    pictureDataQueue.MarkDone(itemId);
                }
                catch (Exception ex)
                {
                    Logger.Log("Unable to upload picture for Outlook item id " + itemId, ex);
                    ClassFactory.Instance.NotificationService.NotifyError(
                        Resources.ErrorWhileUploadingPicture, ex);
                    // An existing server error is kept; the upload message is written only when
                    // the description is empty.
                    if (dictSyncElementsById.ContainsKey(itemId))
                    {
                        var elem = dictSyncElementsById[itemId];
                        if (string.IsNullOrEmpty(elem.ErrorDescription))
                        {
                            elem.ErrorDescription = ex.Message;
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The Everything policy reads all objects; any other policy reads only the objects owned
        /// by the current user.
        /// </summary>
        private SnapshotScope SnapshotScope => _parameters.Settings.DownloadPolicy == SyncDownloadPolicy.Everything
            ? SnapshotScope.AllObjects
            : SnapshotScope.OwnedBySelfOnly;

        /// <summary>
        /// Returns null when the lookup finds nothing.
        /// </summary>
        public virtual IDataWrapper<T> FindMatch(string id, T source)
        {
            var data = ApiClient.Lookup(id, _parameters.MapObjectData, source, SnapshotScope);
            return data == null ? null : Wrap(data);
        }

        /// <summary>
        /// Copies the Id and modification time onto the wrapper. For a contact that has a picture
        /// file name, the picture is downloaded from the server only when GetPicture is first
        /// called, using the wrapper's Id.
        /// </summary>
        private IDataWrapper<T> Wrap(T data)
        {
            
            var result = new StaticDataWrapper<T>()
            {
                Data = data,
                Id = data.Id,
                LastModificationTimeUtc = data.LastModificationTimeUtc
            };
            if (!string.IsNullOrEmpty((data as ContactData)?.PictureFileName))
            {
                result.PictureAccessor = () =>
                    ApiClientCore.DownloadFile(_parameters, result.Id);
            }

            return result;
        }

        /// <summary>
        /// Iterator: the server is called only when enumeration starts, and each record is wrapped
        /// as it is yielded.
        /// </summary>
        public IEnumerable<IDataWrapper<T>> GetDeleted()
        {
            var data = restApiClient.GetDeleted(_parameters.MapObjectData, SnapshotScope);
            foreach (var d in data)
            {
                yield return Wrap(d);
            }
        }

        public void ConfirmObjectDeleted(string id)
        {
            // Nothing to do
        }

        public void DropDeletedInfo(string id)
        {
            // Nothing to do
        }

        /// <summary>
        /// Also lazy; the snapshot query runs when enumeration begins.
        /// </summary>
        public IEnumerable<IDataWrapper<T>> GetSnapshot()
        {
            var data = restApiClient.GetSnapshot(_parameters.MapObjectData, SnapshotScope);
            foreach (var d in data)
            {
                yield return Wrap(d);
            }
        }

        /// <summary>
        /// The picture is stored under the new data's Id. ProcessUploadResponse later uses that
        /// same key to mark the picture ready for upload.
        /// </summary>
        public void Import(SyncAttemptDataElement syncTracker, IDataWrapper<T> connectedData, IDataWrapper<T> newDataWrapper)
        {
            if (pictureUploader != null)
            {
                var picture = newDataWrapper.GetPicture();
                if (picture != null)
                {
                    pictureDataQueue.Put(newDataWrapper.Data.Id, picture);
                }
            }
            importManager.Import(connectedData, newDataWrapper.Data);
        }

        /// <summary>
        /// Does nothing here; the events connector overrides it to bound its snapshot query.
        /// </summary>
        public virtual void SetDateRange(DateTime dateMin, DateTime dateMax)
        {
        }

        /// <summary>
        /// A new uploader is created on each call when a picture field is mapped, and an empty
        /// mapping switches picture handling off.
        /// </summary>
        public void SetParameters(SyncParameters parameters)
        {
            _parameters = parameters;
            if (!string.IsNullOrEmpty(_parameters.MapPictureField))
            {
                pictureUploader = new PictureUploaderApi(parameters);
            }
            else
            {
                pictureUploader = null;
            }
        }

        /// <summary>
        /// Keyed by item id, ignoring case. An entry becomes ready once it has a remote id, and is
        /// removed once uploaded.
        /// </summary>
        private class InMemoryPictureDataQueue : IPictureDataQueue
        {
            private readonly Dictionary<string, PictureBufferData> buffer = new Dictionary<string, PictureBufferData>(StringComparer.OrdinalIgnoreCase);

            public void Put(string outlookId, byte[] pictureData)
            {
                // Replaces any earlier picture for the same id and clears its remote id, so the
                // entry has to be marked ready again.
                buffer[outlookId] = new PictureBufferData()
                {
                    Data = pictureData,
                    RemoteId = null
                };
            }

            public Tuple<byte[], string> Get(string outlookId)
            {
                if (buffer.ContainsKey(outlookId))
                {
                    var result = buffer[outlookId];
                    return Tuple.Create(result.Data, result.RemoteId);
                }
                return null;
            }

            public void MarkReadyToProceed(string outlookId, string remoteId)
            {
                // Ids without a queued picture are ignored.
                if (buffer.ContainsKey(outlookId))
                {
                    buffer[outlookId].RemoteId = remoteId;
                }
            }

            public void MarkDone(string outlookId)
            {
                buffer.Remove(outlookId);
            }

            public IEnumerable<string> GetReadyToProceed()
            {
                // ToArray takes a copy, so callers can call MarkDone while iterating over the
                // result.
                return buffer.Where(d => !string.IsNullOrEmpty(d.Value.RemoteId)).Select(d => d.Key).ToArray();
            }

            private class PictureBufferData
            {
                public string RemoteId { get; set; }
                public byte[] Data { get; set; }
            }
        }
    }
}
