// Stand-in for Redemption (RDO): the interfaces, enums and RedemptionLoader the add-in uses, with
// implementations over the same store records the Outlook side reads (IRDOSession.MAPIOBJECT =
// NameSpace.MAPIOBJECT opens that store).
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;

namespace Redemption
{
    public enum rdoItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1,
        olContactItem = 2,
    }

    public enum rdoRecurrenceState
    {
        olApptNotRecurring = 0,
        olApptMaster = 1,
        olApptOccurrence = 2,
        olApptException = 3,
    }

    public static class RedemptionLoader
    {
        /// <summary>
        /// This stub loads no Redemption DLL and builds the session in process. The real
        /// RedemptionLoader creates the session from the Redemption DLL at the location it is
        /// given.
        /// </summary>
        public static IRDOSession new_RDOSession()
        {
            return new RdoSession();
        }
    }

    public interface IRDOSession
    {
        /// <summary>Set to an Outlook NameSpace.MAPIOBJECT before anything else.</summary>
        object MAPIOBJECT { get; set; }

        /// <summary>A COMException (MAPI_E_NOT_FOUND) for an unknown id.</summary>
        IRDOMail GetMessageFromID(string EntryIDMessage);

        bool CompareEntryIDs(string EntryID1, string EntryID2);

        /// <summary>A COMException (MAPI_E_NOT_FOUND) for an unknown id.</summary>
        RDOFolder GetFolderFromID(string EntryIDFolder);
    }

    public interface IRDOMail
    {
        /// <summary>Empty until the first Save.</summary>
        string EntryID { get; }

        /// <summary>Local time; moves on every Save.</summary>
        DateTime LastModificationTime { get; }

        string Categories { get; set; }

        /// <summary>0 normal, 1 personal, 2 private, 3 confidential.</summary>
        int Sensitivity { get; set; }

        string Subject { get; set; }
        string Body { get; set; }
        RDOAttachments Attachments { get; }

        /// <summary>The RDOFolder holding the item.</summary>
        object Parent { get; }

        void Save();

        /// <summary>Removes the item for good (no move to Deleted Items, no Outlook event).</summary>
        void Delete();
    }

    public interface IRDOContactItem : IRDOMail
    {
        /// <summary>FirstName and LastName joined.</summary>
        string FullName { get; }

        string CompanyName { get; set; }
        string Email1Address { get; set; }
        string Email1DisplayName { get; set; }
        string Email2Address { get; set; }
        string Email2DisplayName { get; set; }
        string Email3Address { get; set; }
        string Email3DisplayName { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string JobTitle { get; set; }
        string WebPage { get; set; }
        string MobileTelephoneNumber { get; set; }
        string BusinessTelephoneNumber { get; set; }
        string HomeTelephoneNumber { get; set; }
        string Home2TelephoneNumber { get; set; }
        string HomeAddressStreet { get; set; }
        string HomeAddressCity { get; set; }
        string HomeAddressState { get; set; }
        string HomeAddressPostalCode { get; set; }
        string HomeAddressCountry { get; set; }
        string HomeAddressPostOfficeBox { get; set; }
        string MailingAddressStreet { get; set; }
        string MailingAddressCity { get; set; }
        string MailingAddressState { get; set; }
        string MailingAddressPostalCode { get; set; }
        string MailingAddressCountry { get; set; }
        string MailingAddressPostOfficeBox { get; set; }
        string BusinessAddressStreet { get; set; }
        string BusinessAddressCity { get; set; }
        string BusinessAddressState { get; set; }
        string BusinessAddressPostalCode { get; set; }
        string BusinessAddressCountry { get; set; }
        string BusinessAddressPostOfficeBox { get; set; }
        string OtherAddressStreet { get; set; }
        string OtherAddressCity { get; set; }
        string OtherAddressState { get; set; }
        string OtherAddressPostalCode { get; set; }
        string OtherAddressCountry { get; set; }
        string OtherAddressPostOfficeBox { get; set; }

        bool HasPicture { get; }

        /// <summary>Stores the file's bytes as the attachment "ContactPicture.jpg", replacing any
        /// picture.</summary>
        void AddPicture(string Path);

        void RemovePicture();
    }

    public interface IRDOAppointmentItem : IRDOMail
    {
        /// <summary>Local time.</summary>
        DateTime Start { get; }

        DateTime StartUTC { get; set; }
        DateTime EndUTC { get; set; }
        string Location { get; set; }

        /// <summary>1 plain text (default), 2 HTML, 3 rich text.</summary>
        int BodyFormat { get; set; }

        /// <summary>As stored; nothing expands series.</summary>
        rdoRecurrenceState RecurrenceState { get; set; }
    }

    public interface RDOFolder
    {
        string EntryID { get; }
        string Name { get; }
        RDOItems Items { get; }
    }

    public interface RDOFolder2 : RDOFolder
    {
        string FolderPath { get; }

        /// <summary>The folder's appointments overlapping [StartTime, EndTime), by start.</summary>
        RDOItems GetActivitiesForTimeRange(DateTime StartTime, DateTime EndTime, bool IncludeRecurrences);
    }

    public interface RDOItems
    {
        int Count { get; }
        object GetFirst();

        /// <summary>Null after the last item.</summary>
        object GetNext();

        /// <summary>A new unsaved item (rdoItemType; default: the folder's kind) in the folder; it is
        /// stored and gets its EntryID on Save().</summary>
        object Add(object Type = null);
    }

    public interface RDOAttachments
    {
        int Count { get; }

        /// <summary>1-based.</summary>
        RDOAttachment Item(object Index);
    }

    public interface RDOAttachment
    {
        string FileName { get; }
        void SaveAsFile(string Path);
    }

    internal sealed class RdoSession : IRDOSession
    {
        private MailStore store;

        public object MAPIOBJECT
        {
            get => store;
            set => store = value as MailStore ?? throw new COMException("MAPIOBJECT must be an Outlook NameSpace.MAPIOBJECT.", unchecked((int)0x80070057));
        }

        private MailStore Store => store ?? throw new COMException("The session is not logged on.", unchecked((int)0x80040111));

        public IRDOMail GetMessageFromID(string EntryIDMessage)
        {
            return RdoMail.Wrap(Store, Store.OpenItem(EntryIDMessage));
        }

        public bool CompareEntryIDs(string EntryID1, string EntryID2)
        {
            return MailStore.SameId(EntryID1, EntryID2);
        }

        public RDOFolder GetFolderFromID(string EntryIDFolder)
        {
            return new RdoFolder(Store, Store.GetFolder(EntryIDFolder).EntryID);
        }
    }

    internal sealed class RdoFolder : RDOFolder2
    {
        private readonly MailStore store;

        public RdoFolder(MailStore store, string entryId)
        {
            this.store = store;
            EntryID = entryId;
        }

        public string EntryID { get; }
        public string Name => store.GetFolder(EntryID).Name;
        public string FolderPath => store.FolderPath(EntryID);
        public RDOItems Items => new RdoItems(store, EntryID, null);

        /// <summary>
        /// IncludeRecurrences is ignored in this stub, and every appointment record in the folder
        /// is matched by its stored StartUTC and EndUTC only. Redemption, when the flag is true,
        /// also returns the occurrences of recurring series that fall in the range.
        /// </summary>
        public RDOItems GetActivitiesForTimeRange(DateTime StartTime, DateTime EndTime, bool IncludeRecurrences)
        {
            DateTime from = StartTime.ToUniversalTime(), to = EndTime.ToUniversalTime();
            return new RdoItems(store, EntryID, record =>
            {
                if (record.MessageClass != MailStore.AppointmentClass)
                    return false;
                var start = record.GetUtc("StartUTC");
                var end = record.GetUtc("EndUTC") ?? start;
                return start.HasValue && start.Value < to && (end.Value > from || (end.Value == start.Value && start.Value >= from));
            }, record => record.GetUtc("StartUTC"));
        }
    }

    internal sealed class RdoItems : RDOItems
    {
        private readonly MailStore store;
        private readonly string folderId;
        private readonly Func<ItemRecord, bool> filter;
        private readonly Func<ItemRecord, DateTime?> sortKey;
        private string[] ids;
        private int position;

        public RdoItems(MailStore store, string folderId, Func<ItemRecord, bool> filter, Func<ItemRecord, DateTime?> sortKey = null)
        {
            this.store = store;
            this.folderId = folderId;
            this.filter = filter;
            this.sortKey = sortKey;
        }

        public int Count => store.ItemIds(folderId, filter).Count;

        /// <summary>Takes the list of ids; GetNext skips items deleted or moved since.</summary>
        public object GetFirst()
        {
            var list = store.ItemIds(folderId, filter);
            if (sortKey != null)
                list = list.Select(store.TryOpenItem).Where(r => r != null).OrderBy(sortKey).Select(r => r.EntryID).ToList();
            ids = list.ToArray();
            position = -1;
            return GetNext();
        }

        public object GetNext()
        {
            while (ids != null && ++position < ids.Length)
            {
                var record = store.TryOpenItem(ids[position]);
                if (record != null && MailStore.SameId(record.FolderId, folderId))
                    return RdoMail.Wrap(store, record);
            }
            return null;
        }

        public object Add(object Type = null)
        {
            var record = new ItemRecord
            {
                FolderId = folderId,
                MessageClass = MailStore.MessageClassFor(Type, store.GetFolder(folderId).ItemType),
            };
            return RdoMail.Wrap(store, record);
        }
    }

    internal class RdoMail : IRDOMail
    {
        protected readonly MailStore Store;
        internal ItemRecord Rec;

        internal RdoMail(MailStore store, ItemRecord record)
        {
            Store = store;
            Rec = record;
        }

        internal static RdoMail Wrap(MailStore store, ItemRecord record)
        {
            switch (record.MessageClass)
            {
                case MailStore.ContactClass: return new RdoContactItem(store, record);
                case MailStore.AppointmentClass: return new RdoAppointmentItem(store, record);
                default: return new RdoMail(store, record);
            }
        }

        protected string Get([CallerMemberName] string name = null) => Rec.Get(name);

        protected void Set(string value, [CallerMemberName] string name = null) => Rec.Set(name, value);

        public string EntryID => Rec.EntryID;
        public DateTime LastModificationTime => Rec.GetLocal(nameof(LastModificationTime));
        public string Categories { get => Get(); set => Set(value); }
        public int Sensitivity { get => Rec.GetInt(nameof(Sensitivity), 0); set => Rec.SetInt(nameof(Sensitivity), value); }
        public string Subject { get => Get(); set => Set(value); }
        public string Body { get => Get(); set => Set(value); }
        public RDOAttachments Attachments => new RdoAttachments(Rec);
        public object Parent => new RdoFolder(Store, Store.FolderIdOf(Rec));

        public void Save()
        {
            Rec = Store.SaveItem(Rec);
        }

        public void Delete()
        {
            if (Rec.EntryID != "")
                Store.RemoveItem(Rec.EntryID);
        }
    }

    internal sealed class RdoContactItem : RdoMail, IRDOContactItem
    {
        private const string PictureName = "ContactPicture.jpg";

        internal RdoContactItem(MailStore store, ItemRecord record) : base(store, record)
        {
        }

        public string FullName => ContactNames.FullName(Rec);
        public string CompanyName { get => Get(); set => Set(value); }
        public string Email1Address { get => Get(); set => Set(value); }
        public string Email1DisplayName { get => Get(); set => Set(value); }
        public string Email2Address { get => Get(); set => Set(value); }
        public string Email2DisplayName { get => Get(); set => Set(value); }
        public string Email3Address { get => Get(); set => Set(value); }
        public string Email3DisplayName { get => Get(); set => Set(value); }
        public string FirstName { get => Get(); set => Set(value); }
        public string LastName { get => Get(); set => Set(value); }
        public string JobTitle { get => Get(); set => Set(value); }
        public string WebPage { get => Get(); set => Set(value); }
        public string MobileTelephoneNumber { get => Get(); set => Set(value); }
        public string BusinessTelephoneNumber { get => Get(); set => Set(value); }
        public string HomeTelephoneNumber { get => Get(); set => Set(value); }
        public string Home2TelephoneNumber { get => Get(); set => Set(value); }
        public string HomeAddressStreet { get => Get(); set => Set(value); }
        public string HomeAddressCity { get => Get(); set => Set(value); }
        public string HomeAddressState { get => Get(); set => Set(value); }
        public string HomeAddressPostalCode { get => Get(); set => Set(value); }
        public string HomeAddressCountry { get => Get(); set => Set(value); }
        public string HomeAddressPostOfficeBox { get => Get(); set => Set(value); }
        public string MailingAddressStreet { get => Get(); set => Set(value); }
        public string MailingAddressCity { get => Get(); set => Set(value); }
        public string MailingAddressState { get => Get(); set => Set(value); }
        public string MailingAddressPostalCode { get => Get(); set => Set(value); }
        public string MailingAddressCountry { get => Get(); set => Set(value); }
        public string MailingAddressPostOfficeBox { get => Get(); set => Set(value); }
        public string BusinessAddressStreet { get => Get(); set => Set(value); }
        public string BusinessAddressCity { get => Get(); set => Set(value); }
        public string BusinessAddressState { get => Get(); set => Set(value); }
        public string BusinessAddressPostalCode { get => Get(); set => Set(value); }
        public string BusinessAddressCountry { get => Get(); set => Set(value); }
        public string BusinessAddressPostOfficeBox { get => Get(); set => Set(value); }
        public string OtherAddressStreet { get => Get(); set => Set(value); }
        public string OtherAddressCity { get => Get(); set => Set(value); }
        public string OtherAddressState { get => Get(); set => Set(value); }
        public string OtherAddressPostalCode { get => Get(); set => Set(value); }
        public string OtherAddressCountry { get => Get(); set => Set(value); }
        public string OtherAddressPostOfficeBox { get => Get(); set => Set(value); }

        public bool HasPicture => Rec.Attachments.Any(a => a.IsContactPhoto);

        public void AddPicture(string Path)
        {
            RemovePicture();
            Rec.Attachments.Add(new Attachment
            {
                FileName = PictureName,
                DisplayName = PictureName,
                Data = File.ReadAllBytes(Path),
                IsContactPhoto = true,
            });
        }

        public void RemovePicture()
        {
            Rec.ListsTouched = true;
            Rec.Attachments.RemoveAll(a => a.IsContactPhoto);
        }
    }

    internal sealed class RdoAppointmentItem : RdoMail, IRDOAppointmentItem
    {
        internal RdoAppointmentItem(MailStore store, ItemRecord record) : base(store, record)
        {
        }

        public DateTime Start => Rec.GetLocal(nameof(StartUTC));

        public DateTime StartUTC
        {
            get => Rec.GetUtc(nameof(StartUTC)) ?? MailStore.Unset;
            set => Rec.SetDate(nameof(StartUTC), value, false);
        }

        public DateTime EndUTC
        {
            get => Rec.GetUtc(nameof(EndUTC)) ?? MailStore.Unset;
            set => Rec.SetDate(nameof(EndUTC), value, false);
        }

        public string Location { get => Get(); set => Set(value); }
        public int BodyFormat { get => Rec.GetInt(nameof(BodyFormat), 1); set => Rec.SetInt(nameof(BodyFormat), value); }

        public rdoRecurrenceState RecurrenceState
        {
            get => (rdoRecurrenceState)Rec.GetInt(nameof(RecurrenceState), 0);
            set => Rec.SetInt(nameof(RecurrenceState), (int)value);
        }
    }

    internal sealed class RdoAttachments : RDOAttachments
    {
        private readonly ItemRecord record;

        public RdoAttachments(ItemRecord record)
        {
            this.record = record;
        }

        public int Count => record.Attachments.Count;

        public RDOAttachment Item(object Index)
        {
            int index = Convert.ToInt32(Index);
            if (index < 1 || index > record.Attachments.Count)
                throw new COMException("Index out of bounds.", unchecked((int)0x8002000B));
            return new RdoAttachment(record.Attachments[index - 1]);
        }
    }

    internal sealed class RdoAttachment : RDOAttachment
    {
        private readonly Attachment attachment;

        public RdoAttachment(Attachment attachment)
        {
            this.attachment = attachment;
        }

        public string FileName => attachment.FileName;

        public void SaveAsFile(string Path)
        {
            attachment.SaveAsFile(Path);
        }
    }
}
