/*
 * Uploads picture bytes to the record with the given remote id through the shared API client,
 * using the sync parameters given at construction.
 */
namespace TelraLin.OutlookPlugin.SyncServices
{
    internal class PictureUploaderApi : IPictureUploader
    {
        private readonly SyncParameters _syncParameters;
        /// <summary>
        /// Taken from ClassFactory once, when the uploader is created.
        /// </summary>
        private readonly CirrusData.IApiClient apiClient = ClassFactory.Instance.ApiClient;

        public PictureUploaderApi(SyncParameters syncParameters)
        {
            _syncParameters = syncParameters;
        }

        public void UploadPicture(string remoteId, byte[] pictureData)
        {
            // The same file name is sent with every upload.
            apiClient.UploadFile("image.png", remoteId, _syncParameters, pictureData);
        }
    }
}
