/*
 * Holds one user's sync configuration: a SyncParameters for contacts and one for calendar events,
 * plus remote descriptors and a user id that are kept out of XML. The Contacts and Events getters
 * create defaults when empty, so they never return null. Their setters stamp the matching folder
 * type. SharedSettings projects both parameters' Settings into a struct and writes them back.
 * RemoteInfoCache and SharedSyncSettings are the shapes the loader writes to its other two files.
 */
using System;
using System.Xml.Serialization;
using TelraLin.OutlookPlugin.CirrusData;
using TelraLin.OutlookPlugin.SyncServices;

namespace TelraLin.OutlookPlugin
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public class UserConfigurableSettings : IEquatable<UserConfigurableSettings>
    {
        #region Fields
        private SyncParameters contacts;
        private SyncParameters events;
        #endregion

        #region Properties
        public SyncParameters Contacts
		{
			// A null stored through the setter is replaced by a fresh default on the next read.
			get { return contacts ?? (contacts = SyncParameters.CreateDefault(FolderType.Contacts)); }
			set
			{
                contacts = value;                
                if (contacts != null)
                {
                    // Stamping the folder type keeps each object consistent with its slot,
                    // whatever a deserialized or cloned value carried.
                    contacts.FolderType = FolderType.Contacts;
                }
            }
		}

        public SyncParameters Events
		{
			get { return events ?? (events = SyncParameters.CreateDefault(FolderType.Calendar)); }
			set
			{
                events = value;
                if (events != null)
                {
                    events.FolderType = FolderType.Calendar;
                }
            }
		}

        /// <summary>
        /// Excluded from the per-user XML; the loader serializes this projection to a separate
        /// shared file.
        /// </summary>
        [XmlIgnore]
        public SharedSyncSettings SharedSettings
		{
            get
            {
                var syncSettings = new SharedSyncSettings();
                syncSettings.Contacts = Contacts.Settings;
                syncSettings.Events = Events.Settings;
                return syncSettings;
            }

            set
            {
                // Writes through the getters, so missing parameters are first created as defaults
                // and then receive the shared values.
                Contacts.Settings = value.Contacts;
                Events.Settings = value.Events;
            }
		}

        [XmlIgnore]
        public ObjectDescriptor[] RemoteDescriptors { get; set; }

        [XmlIgnore]
        public string UserId { get; set; }
		#endregion

        #region Members
		/// <summary>
		/// Parameters are copied with their own Clone and descriptors with Utils.Clone, so the copy
		/// can serve as a change-detection baseline.
		/// </summary>
		public UserConfigurableSettings Clone()
		{
            return new UserConfigurableSettings
            {
                Contacts = Contacts.Clone(),
                Events = Events.Clone(),
                RemoteDescriptors = Utils.Clone(RemoteDescriptors),
                UserId = UserId
            };
		}

        public bool Equals(UserConfigurableSettings other)
        {
            // Reads go through the getters, so an unset slot compares as its default parameters.
            return Contacts.Equals(other.Contacts) && Events.Equals(other.Events) &&
                UserId == other.UserId && Utils.AreSame(RemoteDescriptors, other.RemoteDescriptors);
        }

        public SyncParameters this[FolderType folderType]
		{
			get
			{
				switch (folderType)
				{
					case FolderType.Contacts:
						return Contacts;
					case FolderType.Calendar:
						return Events;
					default:
						// Any folder type other than Contacts or Calendar has no parameters and
						// yields null.
						return null;
				}
			}
		}
        #endregion
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    public class RemoteInfoCache
    {
        public DateTime DownloadedUtc { get; set; }

        /// <summary>
        /// Array.Clone copies only the array itself, not its elements, and DownloadedUtc is left at
        /// its default.
        /// </summary>
        public RemoteInfoCache Clone() => new RemoteInfoCache
        {
            RemoteDescriptors = (ObjectDescriptor[])RemoteDescriptors?.Clone()
        };

        public ObjectDescriptor[] RemoteDescriptors { get; set; }

        public bool Equals(RemoteInfoCache other)
        {
            // Ignores DownloadedUtc, so two caches match whenever their descriptors match.
            return Utils.AreSame(RemoteDescriptors, other.RemoteDescriptors);
        }
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    public struct SharedSyncSettings
    {
        public SyncSettings Contacts { get; set; }
        public SyncSettings Events { get; set; }
    }
}
