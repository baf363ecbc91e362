/*
 * Binds the generic API connector to contact records. A private adapter forwards each
 * IRestApiClient call to the matching contact method of the shared RestApiClient. It also reports
 * the Contacts folder type, which the base class needs before it records any response.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TelraLin.OutlookPlugin.CirrusData;

namespace TelraLin.OutlookPlugin.SyncServices
{
    [ComVisible(false)]
    internal class ApiDataConnectorContacts : ApiDataConnectorBase<ContactData, ContactDataUpdateResponse>
    {
        /// <summary>
        /// The adapter is built here, so callers pass only the shared client.
        /// </summary>
        public ApiDataConnectorContacts(RestApiClient restApiClient) : base(new ApiDataWrapper(restApiClient))
        {
        }

        private class ApiDataWrapper : IRestApiClient<ContactData, ContactDataUpdateResponse>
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

            public ContactData Lookup(string id, MapObjectData objectData, ContactData data, SnapshotScope scope)
            {
                return restApiClient.LookupContact(id, objectData, data, scope);
            }

            public IEnumerable<ContactData> GetSnapshot(MapObjectData objectData, SnapshotScope snapshotScope)
            {
                return restApiClient.GetContactSnapshot(objectData, snapshotScope);
            }

            public ContactDataUpdateResponse[] UpdateData(SyncParameters syncParameters, ContactData[] data,
                ModeUpdate modeUpdate)
            {
                // Contact updates also send the address field mapping from the sync parameters,
                // unlike event updates.
                return restApiClient.UpdateContacts(syncParameters.MapObjectData, syncParameters.MapAddressData, data,
                    modeUpdate);
            }

            public IEnumerable<ContactData> GetDeleted(MapObjectData objectData, SnapshotScope snapshotScope)
            {
                return restApiClient.GetDeletedContacts(objectData, snapshotScope);
            }

            /// <summary>
            /// A value other than Unknown lets the base class record responses and mappings under
            /// the Contacts folder.
            /// </summary>
            public FolderType FolderType => FolderType.Contacts;
        }
    }
}
