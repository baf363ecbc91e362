/*
 * Declares the calls the add-in makes to the remote API: sign-in state and the sign-in lifecycle,
 * object and field metadata, record lookups, queries and inserts, and uploading and downloading
 * files for synced records.
 */
using System.Collections.Generic;
using TelraLin.OutlookPlugin.SyncServices;

namespace TelraLin.OutlookPlugin.CirrusData
{
    /// <summary>What the add-in asks of the TelraLin API; RestApiClient answers it.</summary>
    public interface IApiClient
    {
        bool IsAuthenticated { get; }
        bool TokenPersisted { get; set; }
        string UserId { get; }
        string CurrentUserId { get; }
        void Initialize();
        void SignIn();
        void CancelSignIn();
        void Logout();
        IEnumerable<ObjectDescriptor> GetObjectDescriptors(ObjectDescriptor[] objectDescriptors);
        string GetObjectId(string apiTableName, string apiFieldName, string apiFieldValue);
        IList<FieldDescriptor> GetObjectFields(string objectName);
        /// <summary>
        /// maxRecords caps one call and offset skips records for paging; the default offset of 0
        /// starts at the first record.
        /// </summary>
        IList<IDictionary<string, string>> QueryRecords(string objectName, string[] fields, string where, int maxRecords, int offset = 0);
        string InsertRecord(string objectName, IDictionary<string, string> fieldValues, IEnumerable<string> multiLookupFields = null);
        void UploadRecordFile(string objectName, string fieldName, string recordId, string fileName, byte[] data);
        byte[] DownloadFile(SyncParameters syncParameters, string recordId);
        void UploadFile(string fileName, string recordId, SyncParameters syncParameters, byte[] data);
    }
}
