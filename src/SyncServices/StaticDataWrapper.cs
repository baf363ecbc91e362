/*
 * Holds an item together with its id, modification time and picture. GetPicture returns the stored
 * picture, or else calls PictureAccessor and stores what it returns.
 */
using System;
using System.Runtime.InteropServices;

namespace TelraLin.OutlookPlugin.SyncServices
{
    [ComVisible(false)]
    public class StaticDataWrapper<T> : IDataWrapper<T>
    {
        public T Data { get; set; }
        public string Id { get; set; }
        public DateTime LastModificationTimeUtc { get; set; }
        public string DataHash { get; set; }

        public byte[] Picture { get; set; }
        public Func<byte[]> PictureAccessor { get; set; }

        public byte[] GetPicture()
        {
            // A null result is stored as well, so the accessor is called again on the next
            // request.
            var result = Picture ?? PictureAccessor?.Invoke();
            Picture = result;
            return result;
        }

        public void Dispose()
        {
            
        }
    }
}
