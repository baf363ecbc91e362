// Stand-in for Outlook: the item objects (ContactItem, AppointmentItem, MailItem). Each works on its own
// copy of a store record; Save() writes it back, Delete() moves it to Deleted Items as Outlook does.
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>Stand-in only: what the three item kinds share.</summary>
    public abstract class OutlookItem
    {
        internal readonly MailStore Store;
        internal ItemRecord Rec;

        internal OutlookItem(MailStore store, ItemRecord record)
        {
            Store = store;
            Rec = record;
        }

        internal static OutlookItem Wrap(MailStore store, ItemRecord record)
        {
            switch (record.MessageClass)
            {
                case MailStore.ContactClass: return new ContactItem(store, record);
                case MailStore.AppointmentClass: return new AppointmentItem(store, record);
                default: return new MailItem(store, record);
            }
        }

        protected string Get([CallerMemberName] string name = null) => Rec.Get(name);

        protected void Set(string value, [CallerMemberName] string name = null) => Rec.Set(name, value);

        /// <summary>Empty until the first Save.</summary>
        public string EntryID => Rec.EntryID;

        public string Categories { get => Get(); set => Set(value); }

        /// <summary>The MAPIFolder holding the item.</summary>
        public object Parent => Store.FolderObject(Store.FolderIdOf(Rec));

        public NameSpace Session => Store.NameSpace;

        public void Save()
        {
            Rec = Store.SaveItem(Rec);
        }

        /// <summary>Raises BeforeItemMove on the item's folder (MoveTo = Deleted Items, or null when the
        /// item is already in Deleted Items); unless cancelled, moves the item there (or removes it) and
        /// writes the store. An unsaved item is just dropped.</summary>
        public void Delete()
        {
            Store.DeleteFromOutlook(this);
        }
    }

    public class ContactItem : OutlookItem
    {
        internal ContactItem(MailStore store, ItemRecord record) : base(store, record)
        {
        }

        /// <summary>FirstName and LastName joined; setting it splits at the last space.</summary>
        public string FullName
        {
            get => ContactNames.FullName(Rec);
            set => ContactNames.SetFullName(Rec, value);
        }

        public string FirstName { get => Get(); set => Set(value); }
        public string LastName { get => Get(); set => Set(value); }
        public string CompanyName { get => Get(); set => Set(value); }
        public string Email1Address { get => Get(); set => Set(value); }
    }

    internal static class ContactNames
    {
        internal static string FullName(ItemRecord record)
        {
            return (record.Get("FirstName") + " " + record.Get("LastName")).Trim();
        }

        internal static void SetFullName(ItemRecord record, string value)
        {
            value = (value ?? "").Trim();
            int space = value.LastIndexOf(' ');
            record.Set("FirstName", space < 0 ? value : value.Substring(0, space).Trim());
            record.Set("LastName", space < 0 ? "" : value.Substring(space + 1));
        }
    }

    public class AppointmentItem : OutlookItem
    {
        internal AppointmentItem(MailStore store, ItemRecord record) : base(store, record)
        {
        }

        public string Subject { get => Get(); set => Set(value); }

        /// <summary>Local time (an unspecified kind is taken as local); year 4501 when unset.</summary>
        public DateTime Start
        {
            get => Rec.GetLocal("StartUTC");
            set => Rec.SetDate("StartUTC", value, true);
        }

        public DateTime End
        {
            get => Rec.GetLocal("EndUTC");
            set => Rec.SetDate("EndUTC", value, true);
        }
    }

    public class MailItem : OutlookItem
    {
        internal MailItem(MailStore store, ItemRecord record) : base(store, record)
        {
        }

        public string Subject { get => Get(); set => Set(value); }

        /// <summary>The plain text; when only HTMLBody is set, that text without its tags.</summary>
        public string Body
        {
            get
            {
                var body = Get();
                return body == "" && Get(nameof(HTMLBody)) != ""
                    ? Regex.Replace(Get(nameof(HTMLBody)), "<[^>]*>", "").Trim()
                    : body;
            }
            set => Set(value);
        }

        public string HTMLBody { get => Get(); set => Set(value); }

        /// <summary>When never set: olFormatHTML if HTMLBody is set, else olFormatPlain.</summary>
        public OlBodyFormat BodyFormat
        {
            get => (OlBodyFormat)Rec.GetInt(nameof(BodyFormat),
                (int)(Get(nameof(HTMLBody)) != "" ? OlBodyFormat.olFormatHTML : OlBodyFormat.olFormatPlain));
            set => Rec.SetInt(nameof(BodyFormat), (int)value);
        }

        public string SenderName { get => Get(); set => Set(value); }

        /// <summary>An SMTP address, or for an Exchange sender (SenderEmailType "EX") its X.500
        /// address.</summary>
        public string SenderEmailAddress { get => Get(); set => Set(value); }

        /// <summary>"SMTP" or "EX"; "SMTP" when never set and there is an address.</summary>
        public string SenderEmailType
        {
            get
            {
                var type = Get();
                return type == "" && SenderEmailAddress != "" ? "SMTP" : type;
            }
            set => Set(value);
        }

        /// <summary>Stand-in only: the SMTP address of an Exchange sender (what
        /// Sender.GetExchangeUser().PrimarySmtpAddress returns).</summary>
        public string SenderSmtpAddress { get => Get(); set => Set(value); }

        /// <summary>Null when there is no sender address.</summary>
        public AddressEntry Sender => SenderEmailAddress == "" ? null
            : new AddressEntry(SenderName, SenderEmailAddress, SenderEmailType,
                SenderSmtpAddress != "" ? SenderSmtpAddress : null);

        /// <summary>To, Cc and Bcc (Recipient.Type).</summary>
        public Recipients Recipients
        {
            get
            {
                Rec.ListsTouched = true;
                return new Recipients(Rec.Recipients);
            }
        }

        public Recipients ReplyRecipients
        {
            get
            {
                Rec.ListsTouched = true;
                return new Recipients(Rec.ReplyRecipients);
            }
        }

        public Attachments Attachments
        {
            get
            {
                Rec.ListsTouched = true;
                return new Attachments(Rec.Attachments);
            }
        }

        /// <summary>Local time; year 4501 when unset, as in Outlook.</summary>
        public DateTime SentOn
        {
            get => Rec.GetLocal(nameof(SentOn));
            set => Rec.SetDate(nameof(SentOn), value, true);
        }

        public DateTime ReceivedTime
        {
            get => Rec.GetLocal(nameof(ReceivedTime));
            set => Rec.SetDate(nameof(ReceivedTime), value, true);
        }

        /// <summary>Set by the first Save unless set before; year 4501 for an unsaved item.</summary>
        public DateTime CreationTime
        {
            get => Rec.GetLocal(nameof(CreationTime));
            set => Rec.SetDate(nameof(CreationTime), value, true);
        }
    }
}
