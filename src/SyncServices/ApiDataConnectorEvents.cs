/*
 * Binds the generic API connector to calendar events through a private adapter that forwards calls
 * to the event methods of the shared RestApiClient. The adapter also holds a date range:
 * SetDateRange stores it and GetSnapshot passes it to the event query. The range set before a
 * snapshot therefore bounds which events are read, while lookups, deleted queries and updates
 * ignore it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TelraLin.OutlookPlugin.CirrusData;

namespace TelraLin.OutlookPlugin.SyncServices
{
    [ComVisible(false)]
    internal class ApiDataConnectorEvents : ApiDataConnectorBase<EventData, EventDataUpdateResponse>
    {
        public ApiDataConnectorEvents(RestApiClient restApiClient):
            base(new ApiDataWrapper(restApiClient))
        {          
        }

        /// <summary>
        /// The cast holds because the constructor always passes an ApiDataWrapper to the base
        /// class.
        /// </summary>
        private ApiDataWrapper ClientWrapper => (ApiDataWrapper) ApiClient;

        public override void SetDateRange(DateTime dateMin, DateTime dateMax)
        {
            var wrapper = ClientWrapper;
            wrapper.DateMin = dateMin;
            wrapper.DateMax = dateMax;
        }

        private class ApiDataWrapper : IRestApiClient<EventData, EventDataUpdateResponse>
        {
            private readonly RestApiClient restApiClient;

            public ApiDataWrapper(RestApiClient restApiClient)
            {
                this.restApiClient = restApiClient;
            }

            public string[] GetDeletedIds(MapObjectData objectData, IEnumerable<string> recordIds)
            {
                return restApiClient.GetDeletedIds(objectData, recordIds);
            }

            public IEnumerable<EventData> GetSnapshot(MapObjectData objectData, SnapshotScope snapshotScope)
            {
                // Until SetDateRange runs, DateMin and DateMax are both DateTime.MinValue.
                return restApiClient.GetEvents(objectData, snapshotScope, DateMin, DateMax);
            }

            public IEnumerable<EventData> GetDeleted(MapObjectData objectData, SnapshotScope snapshotScope)
            {
                return restApiClient.GetDeletedEvents(objectData, snapshotScope);
            }

            public EventData Lookup(string id, MapObjectData objectData, EventData data, SnapshotScope scope)
            {
                return restApiClient.LookupEvent(id, objectData, data, scope);
            }

            public EventDataUpdateResponse[] UpdateData(SyncParameters syncParameters, EventData[] data,
                ModeUpdate modeUpdate)
            {
                // Only the object mapping is sent; events have no address mapping.
                return restApiClient.UpdateEvents(syncParameters.MapObjectData, data, modeUpdate);
            }

            public DateTime DateMin { get; set; }
            public DateTime DateMax { get; set; }
            public FolderType FolderType => FolderType.Calendar;
        }
    }
}
