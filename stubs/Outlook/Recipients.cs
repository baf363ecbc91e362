// Stand-in for Outlook: recipients, address entries, Exchange users, attachments and the
// PropertyAccessor values the add-in reads (PR_SMTP_ADDRESS, PR_ATTACH_CONTENT_ID).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public class Recipients : IEnumerable
    {
        private readonly List<Recipient> list;

        internal Recipients(List<Recipient> list)
        {
            this.list = list;
        }

        public int Count => list.Count;

        /// <summary>1-based.</summary>
        public Recipient this[object Index] => list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        /// <summary>A To recipient; Address is Name when Name looks like an address. Save the item to
        /// keep it.</summary>
        public Recipient Add(string Name)
        {
            var recipient = new Recipient { Name = Name, Address = Name != null && Name.Contains("@") ? Name : "" };
            list.Add(recipient);
            return recipient;
        }

        public void Remove(int Index)
        {
            list.RemoveAt(Index - 1);
        }

        public IEnumerator GetEnumerator()
        {
            return list.ToList().GetEnumerator();
        }
    }

    public class Recipient
    {
        private string name = "", address = "", addressEntryType = "SMTP";

        internal Recipient()
        {
        }

        public string Name { get => name; set => name = value ?? ""; }

        /// <summary>An SMTP address, or the X.500 address when AddressEntryType is "EX".</summary>
        public string Address { get => address; set => address = value ?? ""; }

        /// <summary>An OlMailRecipientType value; olTo by default.</summary>
        public int Type { get; set; } = (int)OlMailRecipientType.olTo;

        /// <summary>Stand-in only: "SMTP" (default) or "EX" (AddressEntry.Type).</summary>
        public string AddressEntryType { get => addressEntryType; set => addressEntryType = value ?? ""; }

        /// <summary>Stand-in only: the PR_SMTP_ADDRESS value (and the Exchange user's primary SMTP
        /// address); when null, an SMTP recipient reports Address and an EX one has none.</summary>
        public string SmtpAddress { get; set; }

        public AddressEntry AddressEntry => new AddressEntry(Name, Address, AddressEntryType, SmtpAddress);

        public PropertyAccessor PropertyAccessor => new PropertyAccessor(schema =>
            schema.EndsWith("/0x39FE001E", StringComparison.OrdinalIgnoreCase) || schema.EndsWith("/0x39FE001F", StringComparison.OrdinalIgnoreCase)
                ? SmtpAddress ?? (string.Equals(AddressEntryType, "SMTP", StringComparison.OrdinalIgnoreCase) && Address != "" ? Address : null)
                : null);

        internal Recipient Clone()
        {
            return (Recipient)MemberwiseClone();
        }
    }

    public class AddressEntry
    {
        private readonly string smtp;

        internal AddressEntry(string name, string address, string type, string smtp)
        {
            Name = name;
            Address = address;
            Type = type;
            this.smtp = smtp;
        }

        public string Name { get; }
        public string Address { get; }

        /// <summary>"SMTP" or "EX".</summary>
        public string Type { get; }

        /// <summary>Null unless the entry is an Exchange ("EX") one.</summary>
        public ExchangeUser GetExchangeUser()
        {
            return string.Equals(Type, "EX", StringComparison.OrdinalIgnoreCase) ? new ExchangeUser(Name, smtp) : null;
        }
    }

    public class ExchangeUser
    {
        internal ExchangeUser(string name, string primarySmtpAddress)
        {
            Name = name;
            PrimarySmtpAddress = primarySmtpAddress;
        }

        public string Name { get; }
        public string PrimarySmtpAddress { get; }
    }

    public class PropertyAccessor
    {
        private readonly Func<string, object> read;

        internal PropertyAccessor(Func<string, object> read)
        {
            this.read = read;
        }

        /// <summary>Throws a COMException for a property that is not set, as Outlook does.</summary>
        public object GetProperty(string SchemaName)
        {
            return read(SchemaName ?? "") ?? throw new COMException(
                "The property \"" + SchemaName + "\" is unknown or cannot be found.", MailStore.MapiNotFound);
        }
    }

    public class Attachments : IEnumerable
    {
        private readonly List<Attachment> list;

        internal Attachments(List<Attachment> list)
        {
            this.list = list;
        }

        public int Count => list.Count;

        /// <summary>1-based.</summary>
        public Attachment this[object Index] => list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        /// <summary>Source is a file path: its bytes are copied (olByValue, default) or only the path is
        /// kept (olByReference). Save the item to keep it.</summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            var path = (string)Source;
            var type = Type == null ? OlAttachmentType.olByValue : (OlAttachmentType)Convert.ToInt32(Type, CultureInfo.InvariantCulture);
            var attachment = new Attachment
            {
                Type = type,
                FileName = Path.GetFileName(path),
                DisplayName = (DisplayName as string) ?? Path.GetFileName(path),
            };
            if (type == OlAttachmentType.olByReference)
                attachment.PathName = path;
            else
                attachment.Data = File.ReadAllBytes(path);
            list.Add(attachment);
            return attachment;
        }

        public void Remove(int Index)
        {
            list.RemoveAt(Index - 1);
        }

        public IEnumerator GetEnumerator()
        {
            return list.ToList().GetEnumerator();
        }
    }

    public class Attachment
    {
        private string fileName = "", displayName = "", pathName = "";

        internal Attachment()
        {
        }

        public OlAttachmentType Type { get; set; } = OlAttachmentType.olByValue;
        public string FileName { get => fileName; set => fileName = value ?? ""; }
        public string DisplayName { get => displayName; set => displayName = value ?? ""; }

        /// <summary>The target of an olByReference attachment.</summary>
        public string PathName { get => pathName; set => pathName = value ?? ""; }

        /// <summary>Stand-in only: the PR_ATTACH_CONTENT_ID value (an inline image is referenced from
        /// HTMLBody as "cid:" + ContentId); null for none.</summary>
        public string ContentId { get; set; }

        /// <summary>Stand-in only: the contents.</summary>
        public byte[] Data { get; set; }

        public int Size => Data?.Length ?? 0;

        /// <summary>Set on the picture Redemption's AddPicture stores.</summary>
        internal bool IsContactPhoto { get; set; }

        /// <summary>Writes the contents; a COMException for an olByReference attachment.</summary>
        public void SaveAsFile(string Path)
        {
            if (Type == OlAttachmentType.olByReference)
                throw new COMException("Cannot save the attachment. This operation is not supported for this type of attachment.", unchecked((int)0x80004005));
            File.WriteAllBytes(Path, Data ?? new byte[0]);
        }

        public PropertyAccessor PropertyAccessor => new PropertyAccessor(schema =>
            schema.EndsWith("/0x3712001F", StringComparison.OrdinalIgnoreCase) || schema.EndsWith("/0x3712001E", StringComparison.OrdinalIgnoreCase)
                ? (string.IsNullOrEmpty(ContentId) ? null : ContentId)
                : null);

        internal Attachment Clone()
        {
            var copy = (Attachment)MemberwiseClone();
            copy.Data = (byte[])Data?.Clone();
            return copy;
        }
    }
}
