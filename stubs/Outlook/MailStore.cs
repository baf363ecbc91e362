// Stand-in for Outlook's message store: the folders and items (contacts, appointments, mails) that both
// the Outlook side and the Redemption side read, kept in one XML file that is rewritten on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    internal sealed class FolderRecord
    {
        public string EntryID;
        public string ParentId;
        public string Name;
        public OlItemType ItemType;
        public int DefaultFolder; // an OlDefaultFolders value, 0 for none
    }

    /// <summary>One item. The store holds the saved records; every item object works on its own copy
    /// and Save writes the properties it changed back.</summary>
    internal sealed class ItemRecord
    {
        public string EntryID = ""; // empty until the first Save
        public string FolderId;
        public string MessageClass;
        public Dictionary<string, string> Props = new Dictionary<string, string>();
        public List<Recipient> Recipients = new List<Recipient>();
        public List<Recipient> ReplyRecipients = new List<Recipient>();
        public List<Attachment> Attachments = new List<Attachment>();
        // Working copies only: what Save must write back.
        public HashSet<string> Dirty = new HashSet<string>();
        public bool ListsTouched;

        public ItemRecord Clone()
        {
            return new ItemRecord
            {
                EntryID = EntryID,
                FolderId = FolderId,
                MessageClass = MessageClass,
                Props = new Dictionary<string, string>(Props),
                Recipients = Recipients.Select(r => r.Clone()).ToList(),
                ReplyRecipients = ReplyRecipients.Select(r => r.Clone()).ToList(),
                Attachments = Attachments.Select(a => a.Clone()).ToList(),
            };
        }

        /// <summary>Unset strings read as "" as in Outlook.</summary>
        public string Get(string name)
        {
            return Props.TryGetValue(name, out var value) ? value : "";
        }

        public void Set(string name, string value)
        {
            if (value == null)
                Props.Remove(name);
            else
                Props[name] = value;
            Dirty.Add(name);
        }

        public int GetInt(string name, int defaultValue)
        {
            return Props.TryGetValue(name, out var value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
                ? result : defaultValue;
        }

        public void SetInt(string name, int value)
        {
            Set(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public DateTime? GetUtc(string name)
        {
            return Props.TryGetValue(name, out var value) && value != ""
                ? DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime()
                : (DateTime?)null;
        }

        /// <summary>Local time, or the year-4501 date Outlook reports for an unset date.</summary>
        public DateTime GetLocal(string name)
        {
            return GetUtc(name)?.ToLocalTime() ?? MailStore.Unset;
        }

        /// <summary>A value with an unspecified kind is taken as local or as UTC as the member says; a
        /// year over 4000 clears the date.</summary>
        public void SetDate(string name, DateTime value, bool unspecifiedIsLocal)
        {
            if (value.Year > 4000)
            {
                Set(name, null);
                return;
            }
            DateTime utc = value.Kind == DateTimeKind.Utc ? value
                : value.Kind == DateTimeKind.Local || unspecifiedIsLocal ? value.ToUniversalTime()
                : DateTime.SpecifyKind(value, DateTimeKind.Utc);
            Set(name, utc.ToString("o", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>The store object (NameSpace.MAPIOBJECT). All access locks it: the add-in reads from
    /// background threads while the UI thread writes.</summary>
    internal sealed class MailStore
    {
        internal const int MapiNotFound = unchecked((int)0x8004010F);
        internal static readonly DateTime Unset = new DateTime(4501, 1, 1);
        internal const string ContactClass = "IPM.Contact";
        internal const string AppointmentClass = "IPM.Appointment";
        internal const string NoteClass = "IPM.Note";

        private readonly object sync = new object();
        private readonly List<FolderRecord> folders = new List<FolderRecord>();
        private readonly List<ItemRecord> items = new List<ItemRecord>();
        private readonly Dictionary<string, MAPIFolder> folderObjects = new Dictionary<string, MAPIFolder>(StringComparer.OrdinalIgnoreCase);
        private string storeId;
        private int nextId = 1;
        private string ownerName;
        private string ownerAddress;

        internal string FilePath { get; }
        internal NameSpace NameSpace { get; set; }

        /// <summary>Loads the file, or creates it with the default folders.</summary>
        internal MailStore(string filePath)
        {
            FilePath = Path.GetFullPath(filePath);
            lock (sync)
            {
                if (File.Exists(FilePath))
                {
                    Load();
                    return;
                }
                storeId = Guid.NewGuid().ToString("N").ToUpperInvariant();
                ownerName = "Outlook User";
                ownerAddress = "user@example.com";
                // Unlike Outlook, a new store gets a fixed owner name and address and only these
                // five default folders under its root; Outlook also creates Drafts, Outbox, Tasks
                // and other default folders, so asking DefaultFolder for any of those kinds throws
                // NotFound here.
                string root = NewFolder(null, ownerAddress, OlItemType.olMailItem, 0).EntryID;
                NewFolder(root, "Inbox", OlItemType.olMailItem, OlDefaultFolders.olFolderInbox);
                NewFolder(root, "Sent Items", OlItemType.olMailItem, OlDefaultFolders.olFolderSentMail);
                NewFolder(root, "Deleted Items", OlItemType.olMailItem, OlDefaultFolders.olFolderDeletedItems);
                NewFolder(root, "Contacts", OlItemType.olContactItem, OlDefaultFolders.olFolderContacts);
                NewFolder(root, "Calendar", OlItemType.olAppointmentItem, OlDefaultFolders.olFolderCalendar);
                Write();
            }
        }

        internal static bool SameId(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal static COMException NotFound(string what)
        {
            return new COMException(what + " could not be found.", MapiNotFound);
        }

        internal static string MessageClassFor(object type, OlItemType defaultType)
        {
            if (type is string messageClass)
                return messageClass;
            int kind = type == null ? (int)defaultType : Convert.ToInt32(type, CultureInfo.InvariantCulture);
            switch (kind)
            {
                case (int)OlItemType.olContactItem: return ContactClass;
                case (int)OlItemType.olAppointmentItem: return AppointmentClass;
                default: return NoteClass;
            }
        }

        // ---- owner

        internal void GetOwner(out string name, out string address)
        {
            lock (sync)
            {
                name = ownerName;
                address = ownerAddress;
            }
        }

        internal void SetOwner(string name, string address)
        {
            lock (sync)
            {
                ownerName = name ?? "";
                ownerAddress = address ?? "";
                Write();
            }
        }

        // ---- folders

        private FolderRecord NewFolder(string parentId, string name, OlItemType type, OlDefaultFolders defaultFolder)
        {
            var folder = new FolderRecord { EntryID = NewId(), ParentId = parentId, Name = name, ItemType = type, DefaultFolder = (int)defaultFolder };
            folders.Add(folder);
            return folder;
        }

        private string NewId()
        {
            return "00000000" + storeId + (nextId++).ToString("X8", CultureInfo.InvariantCulture);
        }

        private FolderRecord FindFolder(string id)
        {
            return folders.FirstOrDefault(f => SameId(f.EntryID, id));
        }

        internal FolderRecord GetFolder(string id)
        {
            lock (sync)
                return FindFolder(id) ?? throw NotFound("The folder");
        }

        internal FolderRecord[] ChildFolders(string parentId)
        {
            lock (sync)
                return folders.Where(f => parentId == null ? f.ParentId == null : SameId(f.ParentId, parentId)).ToArray();
        }

        internal FolderRecord DefaultFolder(OlDefaultFolders kind)
        {
            lock (sync)
                return folders.FirstOrDefault(f => f.DefaultFolder == (int)kind) ?? throw NotFound("The default folder");
        }

        internal string FolderPath(string id)
        {
            lock (sync)
            {
                var path = "";
                for (var folder = FindFolder(id); folder != null; folder = folder.ParentId == null ? null : FindFolder(folder.ParentId))
                    path = "\\" + folder.Name + path;
                return "\\" + path;
            }
        }

        internal FolderRecord AddFolder(string parentId, string name, OlItemType type)
        {
            lock (sync)
            {
                // Unlike Outlook, this stub does not check the new name against the parent's
                // existing subfolders: adding a subfolder whose name is already taken simply
                // creates a second folder, where Outlook fails with an error.
                if (parentId != null && FindFolder(parentId) == null)
                    throw NotFound("The folder");
                var folder = NewFolder(parentId, name, type, 0);
                Write();
                return folder;
            }
        }

        /// <summary>One folder object per folder, so BeforeItemMove handlers stay attached whichever
        /// way the folder was reached.</summary>
        internal MAPIFolder FolderObject(string id)
        {
            lock (sync)
            {
                var folder = FindFolder(id) ?? throw NotFound("The folder");
                if (!folderObjects.TryGetValue(folder.EntryID, out var result))
                    folderObjects[folder.EntryID] = result = new MAPIFolder(this, folder.EntryID);
                return result;
            }
        }

        // ---- items

        private ItemRecord FindItem(string id)
        {
            return string.IsNullOrEmpty(id) ? null : items.FirstOrDefault(i => SameId(i.EntryID, id));
        }

        internal ItemRecord TryOpenItem(string id)
        {
            lock (sync)
                return FindItem(id)?.Clone();
        }

        internal ItemRecord OpenItem(string id)
        {
            return TryOpenItem(id) ?? throw NotFound("The item");
        }

        internal List<string> ItemIds(string folderId, Func<ItemRecord, bool> filter)
        {
            lock (sync)
                return items.Where(i => SameId(i.FolderId, folderId) && (filter == null || filter(i))).Select(i => i.EntryID).ToList();
        }

        /// <summary>The folder the saved item is in now, or the folder of a new one.</summary>
        internal string FolderIdOf(ItemRecord working)
        {
            lock (sync)
                return FindItem(working.EntryID)?.FolderId ?? working.FolderId;
        }

        /// <summary>Adds a new item or writes the changed properties of a saved one, moves its
        /// LastModificationTime, writes the file and returns a fresh working copy.</summary>
        internal ItemRecord SaveItem(ItemRecord working)
        {
            lock (sync)
            {
                ItemRecord record;
                if (working.EntryID == "")
                {
                    if (FindFolder(working.FolderId) == null)
                        throw NotFound("The folder");
                    record = working.Clone();
                    record.EntryID = NewId();
                    items.Add(record);
                }
                else
                {
                    record = FindItem(working.EntryID) ?? throw NotFound("The item");
                    foreach (var name in working.Dirty)
                    {
                        if (working.Props.TryGetValue(name, out var value))
                            record.Props[name] = value;
                        else
                            record.Props.Remove(name);
                    }
                    if (working.ListsTouched)
                    {
                        record.Recipients = working.Recipients.Select(r => r.Clone()).ToList();
                        record.ReplyRecipients = working.ReplyRecipients.Select(r => r.Clone()).ToList();
                        record.Attachments = working.Attachments.Select(a => a.Clone()).ToList();
                    }
                }
                // Unlike Outlook, which just records the time of the save, this stub keeps each
                // item's LastModificationTime strictly increasing: if the clock has not moved past
                // the stored value (say both read 12:00:00.000), the new time becomes that value
                // plus one millisecond (12:00:00.001).
                var now = DateTime.UtcNow;
                var last = record.GetUtc("LastModificationTime");
                if (last.HasValue && now <= last.Value)
                    now = last.Value.AddMilliseconds(1);
                record.SetDate("LastModificationTime", now, false);
                if (!record.GetUtc("CreationTime").HasValue)
                    record.SetDate("CreationTime", now, false);
                record.Dirty.Clear();
                Write();
                return record.Clone();
            }
        }

        /// <summary>Removes the item for good (Redemption's Delete).</summary>
        internal void RemoveItem(string id)
        {
            lock (sync)
            {
                var record = FindItem(id) ?? throw NotFound("The item");
                items.Remove(record);
                Write();
            }
        }

        /// <summary>Outlook's Delete: BeforeItemMove on the item's folder (Cancel honoured), then a move
        /// to Deleted Items, or removal when it is already there.</summary>
        internal void DeleteFromOutlook(OutlookItem item)
        {
            string folderId, deletedId;
            lock (sync)
            {
                if (item.Rec.EntryID == "")
                    return; // never saved: nothing in the store
                folderId = (FindItem(item.Rec.EntryID) ?? throw NotFound("The item")).FolderId;
                deletedId = folders.First(f => f.DefaultFolder == (int)OlDefaultFolders.olFolderDeletedItems).EntryID;
            }
            var source = FolderObject(folderId);
            var moveTo = SameId(folderId, deletedId) ? null : FolderObject(deletedId);
            bool cancel = false;
            source.RaiseBeforeItemMove(item, moveTo, ref cancel); // outside the lock: handlers may read the store
            if (cancel)
                return;
            lock (sync)
            {
                var record = FindItem(item.Rec.EntryID);
                if (record == null)
                    return;
                if (moveTo == null)
                    items.Remove(record);
                else
                    record.FolderId = deletedId;
                Write();
            }
            item.Rec.FolderId = deletedId;
        }

        // ---- file

        private static XAttribute Attr(string name, object value)
        {
            return value == null ? null : new XAttribute(name, value);
        }

        private void Write()
        {
            var root = new XElement("store",
                new XAttribute("id", storeId),
                new XAttribute("nextId", nextId),
                new XAttribute("ownerName", ownerName),
                new XAttribute("ownerAddress", ownerAddress),
                folders.Select(f => new XElement("folder",
                    new XAttribute("id", f.EntryID),
                    Attr("parent", f.ParentId),
                    new XAttribute("name", f.Name),
                    new XAttribute("itemType", (int)f.ItemType),
                    f.DefaultFolder != 0 ? new XAttribute("default", f.DefaultFolder) : null)),
                items.Select(i => new XElement("item",
                    new XAttribute("id", i.EntryID),
                    new XAttribute("folder", i.FolderId),
                    new XAttribute("class", i.MessageClass),
                    i.Props.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new XElement("prop", new XAttribute("name", p.Key), p.Value)),
                    i.Recipients.Select(r => RecipientXml(r, "to")),
                    i.ReplyRecipients.Select(r => RecipientXml(r, "reply")),
                    i.Attachments.Select(a => new XElement("attachment",
                        new XAttribute("type", (int)a.Type),
                        new XAttribute("fileName", a.FileName),
                        new XAttribute("displayName", a.DisplayName),
                        Attr("pathName", a.PathName == "" ? null : a.PathName),
                        Attr("contentId", a.ContentId),
                        a.IsContactPhoto ? new XAttribute("contactPhoto", true) : null,
                        a.Data == null ? null : Convert.ToBase64String(a.Data))))));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            new XDocument(root).Save(FilePath);
        }

        private static XElement RecipientXml(Recipient r, string list)
        {
            return new XElement("recipient",
                new XAttribute("list", list),
                new XAttribute("type", r.Type),
                new XAttribute("name", r.Name),
                new XAttribute("address", r.Address),
                new XAttribute("addressType", r.AddressEntryType),
                Attr("smtp", r.SmtpAddress));
        }

        private void Load()
        {
            var root = XDocument.Load(FilePath).Root;
            storeId = (string)root.Attribute("id");
            nextId = (int)root.Attribute("nextId");
            ownerName = (string)root.Attribute("ownerName") ?? "";
            ownerAddress = (string)root.Attribute("ownerAddress") ?? "";
            foreach (var f in root.Elements("folder"))
            {
                folders.Add(new FolderRecord
                {
                    EntryID = (string)f.Attribute("id"),
                    ParentId = (string)f.Attribute("parent"),
                    Name = (string)f.Attribute("name"),
                    ItemType = (OlItemType)(int)f.Attribute("itemType"),
                    DefaultFolder = (int?)f.Attribute("default") ?? 0,
                });
            }
            foreach (var i in root.Elements("item"))
            {
                var record = new ItemRecord
                {
                    EntryID = (string)i.Attribute("id"),
                    FolderId = (string)i.Attribute("folder"),
                    MessageClass = (string)i.Attribute("class"),
                };
                foreach (var p in i.Elements("prop"))
                    record.Props[(string)p.Attribute("name")] = p.Value;
                foreach (var r in i.Elements("recipient"))
                {
                    var recipient = new Recipient
                    {
                        Type = (int)r.Attribute("type"),
                        Name = (string)r.Attribute("name"),
                        Address = (string)r.Attribute("address"),
                        AddressEntryType = (string)r.Attribute("addressType"),
                        SmtpAddress = (string)r.Attribute("smtp"),
                    };
                    ((string)r.Attribute("list") == "reply" ? record.ReplyRecipients : record.Recipients).Add(recipient);
                }
                foreach (var a in i.Elements("attachment"))
                {
                    record.Attachments.Add(new Attachment
                    {
                        Type = (OlAttachmentType)(int)a.Attribute("type"),
                        FileName = (string)a.Attribute("fileName"),
                        DisplayName = (string)a.Attribute("displayName"),
                        PathName = (string)a.Attribute("pathName") ?? "",
                        ContentId = (string)a.Attribute("contentId"),
                        IsContactPhoto = (bool?)a.Attribute("contactPhoto") ?? false,
                        Data = a.Value == "" ? null : Convert.FromBase64String(a.Value),
                    });
                }
                items.Add(record);
            }
        }
    }
}
