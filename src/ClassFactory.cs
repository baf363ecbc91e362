/*
 * Builds the add-in's services in the private constructor in dependency order, publishes the
 * single instance through the static Instance property, and tears it down in Dispose. Concrete
 * objects stay in private fields and are handed out as interfaces. The contacts and events API
 * connectors each serve as both the live-data and the remote-deleted connector. Deleted-item
 * queues are created lazily per folder type and cached under a lock. Instance is null until Create
 * runs and is cleared only when that same instance is disposed, so callers such as LoginWorker
 * depend on this order.
 */
using System;
using System.Collections.Generic;
using TelraLin.OutlookPlugin.CirrusData;
using TelraLin.OutlookPlugin.SyncServices;

namespace TelraLin.OutlookPlugin
{
    /// <summary>
    /// Creates the add-in's services once and hands them out; AddinModule makes the instance at
    /// start and disposes it at stop.
    /// </summary>
    internal sealed class ClassFactory : IDisposable
    {
        /// <summary>
        /// Set only by Create and cleared only by Dispose of the same object; a second Create
        /// replaces it without disposing the earlier one.
        /// </summary>
        public static ClassFactory Instance { get; private set; }

        private readonly RegistryPreferenceStorage preferenceStorage;
        private readonly FileSystemHelper fileSystemHelper;
        private readonly RestApiClient apiClient;
        private readonly DbRemoteId dbRemoteId;
        /// <summary>
        /// Holds one queue per folder type, filled by GetDeletedQueue and guarded by locking the
        /// dictionary itself.
        /// </summary>
        private readonly Dictionary<FolderType, RegistryQueue> deletedQueues = new Dictionary<FolderType, RegistryQueue>();
        private readonly ApiDataConnectorContacts remoteContacts;
        private readonly ApiDataConnectorEvents remoteEvents;

        /// <summary>
        /// Each service is built after the ones passed to its constructor. Preference storage comes
        /// first because the file helper, settings loader, API client, remote-id store and attempt
        /// tracker all take it. The two Outlook-deleted connectors come last because they call
        /// GetDeletedQueue, which needs preferenceStorage and deletedQueues, and they also take
        /// dbRemoteId.
        /// </summary>
        private ClassFactory()
        {
            preferenceStorage = new RegistryPreferenceStorage();
            fileSystemHelper = new FileSystemHelper(preferenceStorage);
            Logger = new TraceLogger(fileSystemHelper);
            NotificationService = new NotificationService(Logger);
            UserSettingsLoader = new UserSettingsFileSystemLoader(preferenceStorage, fileSystemHelper, NotificationService);
            apiClient = new RestApiClient(preferenceStorage, Logger);
            dbRemoteId = new DbRemoteId(preferenceStorage, apiClient);
            SyncAttemptTracker = new SyncAttemptTracker(preferenceStorage);
            MainLogic = new MainLogicService(fileSystemHelper, UserSettingsLoader, preferenceStorage, SyncAttemptTracker, apiClient);
            FolderSelectorFactory = new OutlookFolderSelectorFactory();
            remoteContacts = new ApiDataConnectorContacts(apiClient);
            remoteEvents = new ApiDataConnectorEvents(apiClient);
            // The factory turns a given name into a ContactData with only FullName set; the
            // calendar connector below sets only Subject on an EventData.
            OutlookDeletedContactDataConnector = new QueueBasedDeletedOutlookObjectConnector<ContactData>(
                GetDeletedQueue(FolderType.Contacts), name => new ContactData { FullName = name }, FolderType.Contacts, dbRemoteId);
            OutlookDeletedEventDataConnector = new QueueBasedDeletedOutlookObjectConnector<EventData>(
                GetDeletedQueue(FolderType.Calendar), name => new EventData { Subject = name }, FolderType.Calendar, dbRemoteId);
        }

        /// <summary>
        /// Assigns and returns in one expression, so Instance is published as soon as the
        /// constructor finishes.
        /// </summary>
        public static ClassFactory Create()
        {
            return Instance = new ClassFactory();
        }

        public ILogger Logger { get; }
        public INotificationService NotificationService { get; }
        public IUserSettingsLoader UserSettingsLoader { get; }
        public IPreferenceStorage PreferenceStorage => preferenceStorage;
        public IFileSystemHelper FileSystemHelper => fileSystemHelper;
        public IApiClient ApiClient => apiClient;
        public IDbRemoteId DbRemoteId => dbRemoteId;
        public ISyncAttemptTracker SyncAttemptTracker { get; }
        public MainLogicService MainLogic { get; }
        public IFolderSelectorFactory FolderSelectorFactory { get; }

        /// <summary>
        /// The same remoteContacts object backs both the data and the deleted-data views, as
        /// remoteEvents does for events.
        /// </summary>
        public IDataConnector<ContactData> RemoteContactDataConnector => remoteContacts;
        public IDeletedDataConnector<ContactData> RemoteDeletedContactDataConnector => remoteContacts;
        public IDeletedDataConnector<ContactData> OutlookDeletedContactDataConnector { get; }
        public IDataConnector<EventData> RemoteEventDataConnector => remoteEvents;
        public IDeletedDataConnector<EventData> RemoteDeletedEventDataConnector => remoteEvents;
        public IDeletedDataConnector<EventData> OutlookDeletedEventDataConnector { get; }

        /// <summary>A new Outlook-side connector per sync run; the caller disposes it.</summary>
        public IDataConnector<ContactData> CreateConnectorContacts() => new RDOConnectorContacts();

        /// <summary>
        /// Like CreateConnectorContacts, this returns a new instance on each call; it is not
        /// tracked here and is not disposed by Dispose.
        /// </summary>
        public IDataConnector<EventData> CreateConnectorEvents() => new RDOConnectorAppointments();

        /// <summary>The queue of items deleted in Outlook that are still to be deleted in TelraLin.</summary>
        public RegistryQueue GetDeletedQueue(FolderType folderType)
        {
            // The lock makes the lookup-then-add step atomic, so concurrent callers asking for the
            // same folder type share one queue.
            lock (deletedQueues)
            {
                if (!deletedQueues.TryGetValue(folderType, out var queue))
                {
                    // The storage name comes from the enum name, so FolderType.Contacts gives
                    // "DeletedContacts" and FolderType.Calendar gives "DeletedCalendar".
                    deletedQueues[folderType] = queue = new RegistryQueue(preferenceStorage, "Deleted" + folderType);
                }
                return queue;
            }
        }

        /// <summary>
        /// Disposes the connectors and queues first, then dbRemoteId and the file helper, and
        /// preference storage last, because the earlier objects were built on it. Logger,
        /// NotificationService, MainLogic and the other services are not disposed here.
        /// </summary>
        public void Dispose()
        {
            remoteContacts.Dispose();
            remoteEvents.Dispose();
            foreach (var queue in deletedQueues.Values)
            {
                queue.Dispose();
            }
            dbRemoteId.Dispose();
            fileSystemHelper.Dispose();
            preferenceStorage.Dispose();
            // Clears the static only when it still points at this object, so disposing an older,
            // replaced instance leaves the current one in place.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
