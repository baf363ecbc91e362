/*
 * Base record for data read from or sent to the API, carrying the ids, the last update time and a
 * data hash. Clone makes a shallow copy, which the connector uses to send an item under another
 * id.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TelraLin.OutlookPlugin.SyncServices
{
    [ComVisible(false)]
    public class ApiDataEntity : IDataEntity, ICloneable
    {
        [Category("System")]
        public string Id { get; set; }
        [Category("System")]
        public string PairedId { get; set; }
        [Category("System")]
        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// ToUniversalTime treats an Unspecified Kind as local time.
        /// </summary>
        public DateTime LastModificationTimeUtc => LastUpdated.ToUniversalTime(); 
        public string DataHash { get; set; }

        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }
}
