/*
 * Turns an Outlook mail item into an EmailSnapshot of strings, flags and attachment records, so
 * later code needs no COM calls. Read drives the whole path. It resolves the sender, sorts
 * recipients into To, Cc and Bcc, and fills reply-to and body. It then saves attachments through
 * ReadAttachments and works out the user's own address, the sent flag and the date, in that order.
 * Address lookups go from a MAPI property to an address entry, then an Exchange user, then the raw
 * address or display name. COM objects fetched along the way are passed to Utils.ReleaseComObject,
 * mostly in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelraLin.OutlookPlugin.EmailLinking
{
    /// <summary>Reads an Outlook MailItem into a plain EmailSnapshot. All COM
    /// access (MailItem members, Recipients, Attachments, address entries) is
    /// isolated here so callers work on ordinary data afterwards.</summary>
    [ComVisible(false)]
    internal static class OutlookEmailReader
    {
        // Outlook MAPI property tags (MS-OXPROPS): the recipient SMTP address
        // and the attachment Content-ID, for values the library does not expose.
        private const string PrSmtpAddress = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        private const string PrAttachContentId = "http://schemas.microsoft.com/mapi/proptag/0x3712001F";

        /// <summary>Copies the addresses (SMTP where possible), body (HTML or
        /// plain depending on BodyFormat) and attachments to temporary files.</summary>
        public static EmailSnapshot Read(Outlook.MailItem mail)
        {
            if (mail == null)
            {
                throw new ArgumentNullException("mail");
            }

            // The sender is resolved once because it feeds both From and the later sent check in
            // IsSentByCurrentUser.
            string sender = SenderSmtp(mail);
            EmailSnapshot snapshot = new EmailSnapshot
            {
                Subject = mail.Subject,
                From = sender,
            };

            List<string> to = new List<string>();
            List<string> cc = new List<string>();
            List<string> bcc = new List<string>();
            Outlook.Recipients recipients = mail.Recipients;
            try
            {
                // Outlook collections are 1-based, so the index runs from 1 to Count inclusive.
                for (int index = 1; index <= recipients.Count; index++)
                {
                    Outlook.Recipient recipient = recipients[index];
                    try
                    {
                        string address = RecipientSmtp(recipient);
                        // Recipients that resolve to no address are dropped rather than kept as
                        // empty entries in the joined lists.
                        if (string.IsNullOrEmpty(address))
                        {
                            continue;
                        }
                        // Any type value other than CC or BCC, including the plain To type, lands
                        // in the To list.
                        switch ((Outlook.OlMailRecipientType)recipient.Type)
                        {
                            case Outlook.OlMailRecipientType.olCC:
                                cc.Add(address);
                                break;
                            case Outlook.OlMailRecipientType.olBCC:
                                bcc.Add(address);
                                break;
                            default:
                                to.Add(address);
                                break;
                        }
                    }
                    finally
                    {
                        // Releasing inside the loop frees each recipient before the next is
                        // fetched; the continue above still passes through this finally.
                        Utils.ReleaseComObject(recipient);
                    }
                }
            }
            finally
            {
                Utils.ReleaseComObject(recipients);
            }

            // An empty list joins to an empty string, never null; two Cc addresses "a@x" and "b@y"
            // give "a@x, b@y".
            snapshot.To = string.Join(", ", to);
            snapshot.Cc = string.Join(", ", cc);
            snapshot.Bcc = string.Join(", ", bcc);
            snapshot.ReplyTo = ReplyToSmtp(mail);
            snapshot.IsBodyHtml = mail.BodyFormat == Outlook.OlBodyFormat.olFormatHTML;
            snapshot.PlainBody = mail.Body;
            // Body must be set before ReadAttachments runs, because IsInlineImage searches it for
            // cid references.
            snapshot.Body = snapshot.IsBodyHtml ? mail.HTMLBody : snapshot.PlainBody;

            ReadAttachments(mail, snapshot);

            // The order matters: IsSent needs OwnAddress, and Date needs IsSent to pick SentOn or
            // ReceivedTime.
            snapshot.OwnAddress = CurrentUserSmtp(mail);
            snapshot.IsSent = IsSentByCurrentUser(mail, sender, snapshot.OwnAddress);
            snapshot.Date = EmailDate(mail, snapshot.IsSent);
            return snapshot;
        }

        private static void ReadAttachments(Outlook.MailItem mail, EmailSnapshot snapshot)
        {
            // The limit is read once and compared twice: against the size Outlook reports and
            // against the saved file's length.
            long maxBytes = AdminSettings.EmailAttachmentMaxBytes;
            Outlook.Attachments attachments = null;
            try
            {
                attachments = mail.Attachments;
                for (int index = 1; index <= attachments.Count; index++)
                {
                    Outlook.Attachment attachment = attachments[index];
                    try
                    {
                        // Links/references are excluded.
                        if (attachment.Type == Outlook.OlAttachmentType.olByReference)
                        {
                            continue;
                        }
                        // A blank FileName falls back to DisplayName; the index lets SafeFileName
                        // build a name when both are blank.
                        EmailAttachment item = new EmailAttachment
                        {
                            FileName = SafeFileName(string.IsNullOrWhiteSpace(attachment.FileName)
                                ? attachment.DisplayName : attachment.FileName, index),
                            Size = attachment.Size,
                        };
                        item.IsInline = IsInlineImage(attachment, snapshot);
                        // An attachment whose reported size is over the limit is never saved, so
                        // its TempPath stays null.
                        if (item.Size > maxBytes)
                        {
                            // Listed as too large (User will have to access them through Outlook).
                            item.IsTooLarge = true;
                        }
                        else
                        {
                            // The folder is created lazily, so mails with nothing to save create
                            // no folder; the "N" GUID (32 hex digits, no hyphens) gives each read
                            // its own folder.
                            if (snapshot.TempFolder == null)
                            {
                                snapshot.TempFolder = Path.Combine(Path.GetTempPath(),
                                    "TelraLinEmail", Guid.NewGuid().ToString("N"));
                                Directory.CreateDirectory(snapshot.TempFolder);
                            }
                            // The index prefix keeps attachments with equal names apart, e.g.
                            // "1_report.pdf" and "3_report.pdf".
                            string tempPath = Path.Combine(snapshot.TempFolder,
                                index.ToString(CultureInfo.InvariantCulture) + "_" + item.FileName);
                            try
                            {
                                attachment.SaveAsFile(tempPath);
                                item.TempPath = tempPath;
                                // The size of the saved temp copy decides.
                                item.Size = new FileInfo(tempPath).Length;
                                // A copy that turns out larger than the limit keeps its TempPath
                                // but is flagged too large, so it is not preselected.
                                item.IsTooLarge = item.Size > maxBytes;
                            }
                            catch (COMException)
                            {
                                // Can not be saved, skipped.
                            }
                        }
                        // Everything is preselected except too large and inline
                        // images.
                        item.IsSelected = item.TempPath != null && !item.IsTooLarge && !item.IsInline;
                        // Attachments that failed to save are still listed, with a null TempPath
                        // and IsSelected false.
                        snapshot.Attachments.Add(item);
                    }
                    finally
                    {
                        Utils.ReleaseComObject(attachment);
                    }
                }
            }
            catch (COMException)
            {
                // Attachments not accessible: the rest are left out.
            }
            finally
            {
                // The collection is null when reading mail.Attachments itself threw.
                if (attachments != null)
                {
                    Utils.ReleaseComObject(attachments);
                }
            }
        }

        /// <summary>Whether the attachment is an image embedded in the HTML body.</summary>
        private static bool IsInlineImage(Outlook.Attachment attachment, EmailSnapshot snapshot)
        {
            // Plain-text bodies carry no cid references, so nothing counts as inline and the
            // property read is skipped.
            if (!snapshot.IsBodyHtml || string.IsNullOrEmpty(snapshot.Body))
            {
                return false;
            }
            Outlook.PropertyAccessor accessor = null;
            try
            {
                accessor = attachment.PropertyAccessor;
                string contentId = accessor.GetProperty(PrAttachContentId) as string;
                // The match is a case-insensitive substring search for "cid:" plus the Content-ID
                // anywhere in the HTML.
                return !string.IsNullOrEmpty(contentId)
                    && snapshot.Body.IndexOf("cid:" + contentId,
                        StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (COMException)
            {
                // An unreadable Content-ID is treated as not inline, which leaves the attachment
                // eligible for preselection.
                return false;
            }
            finally
            {
                if (accessor != null)
                {
                    Utils.ReleaseComObject(accessor);
                }
            }
        }

        private static string SafeFileName(string name, int index)
        {
            // Blank names become "attachment" plus the index, e.g. "attachment2" for the second
            // attachment.
            if (string.IsNullOrWhiteSpace(name))
            {
                return "attachment" + index.ToString(CultureInfo.InvariantCulture);
            }
            // Each character the file system forbids becomes '_', e.g. "a:b?.txt" becomes
            // "a_b_.txt".
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }
            const int maxLength = 120;
            // The tail is kept so the extension survives; a 130-character name loses its first 10
            // characters.
            return name.Length <= maxLength ? name : name.Substring(name.Length - maxLength);
        }

        /// <summary>SentOn for sent mail, ReceivedTime otherwise; if one falls
        /// in a year over 4000 (not set), the other, or failing that the
        /// creation time, is used instead.</summary>
        private static DateTime EmailDate(Outlook.MailItem mail, bool isSent)
        {
            DateTime date = isSent ? mail.SentOn : mail.ReceivedTime;
            if (date.Year > 4000)
            {
                date = isSent ? mail.ReceivedTime : mail.SentOn;
            }
            // CreationTime is returned without its own year check.
            return date.Year > 4000 ? mail.CreationTime : date;
        }

        private static string SenderSmtp(Outlook.MailItem mail)
        {
            try
            {
                // When the sender type is SMTP the stored address is already usable; other types
                // are resolved through the Sender address entry.
                if (string.Equals(mail.SenderEmailType, "SMTP", StringComparison.OrdinalIgnoreCase))
                {
                    return mail.SenderEmailAddress;
                }
                Outlook.AddressEntry entry = mail.Sender;
                if (entry != null)
                {
                    string smtp = AddressEntrySmtp(entry);
                    Utils.ReleaseComObject(entry);
                    if (!string.IsNullOrEmpty(smtp))
                    {
                        return smtp;
                    }
                }
            }
            catch (COMException)
            {
            }
            // Reached for non-SMTP senders whose entry yields nothing, or after a COM error; the
            // result may be a non-SMTP address, the display name, or null.
            return mail.SenderEmailAddress ?? mail.SenderName;
        }

        private static string RecipientSmtp(Outlook.Recipient recipient)
        {
            try
            {
                // The MAPI property is tried first; a COM error here, such as a missing property,
                // falls through to the address entry.
                string smtp = recipient.PropertyAccessor.GetProperty(PrSmtpAddress) as string;
                if (!string.IsNullOrEmpty(smtp))
                {
                    return smtp;
                }
            }
            catch (COMException)
            {
            }
            try
            {
                Outlook.AddressEntry entry = recipient.AddressEntry;
                if (entry != null)
                {
                    string smtp = AddressEntrySmtp(entry);
                    Utils.ReleaseComObject(entry);
                    if (!string.IsNullOrEmpty(smtp))
                    {
                        return smtp;
                    }
                }
            }
            catch (COMException)
            {
            }
            // The last fallback may be a non-SMTP address or a display name; Read drops the
            // recipient only when this is null or empty.
            return recipient.Address ?? recipient.Name;
        }

        private static string AddressEntrySmtp(Outlook.AddressEntry entry)
        {
            // Entries that are neither SMTP nor Exchange users give null, which sends callers on
            // to their own fallbacks.
            if (string.Equals(entry.Type, "SMTP", StringComparison.OrdinalIgnoreCase))
            {
                return entry.Address;
            }
            Outlook.ExchangeUser exchangeUser = entry.GetExchangeUser();
            if (exchangeUser != null)
            {
                string smtp = exchangeUser.PrimarySmtpAddress;
                Utils.ReleaseComObject(exchangeUser);
                return smtp;
            }
            return null;
        }

        private static string ReplyToSmtp(Outlook.MailItem mail)
        {
            List<string> addresses = new List<string>();
            Outlook.Recipients replyTo = null;
            try
            {
                // On a COM error partway through, the addresses collected so far are still
                // returned.
                replyTo = mail.ReplyRecipients;
                for (int index = 1; index <= replyTo.Count; index++)
                {
                    Outlook.Recipient recipient = replyTo[index];
                    try
                    {
                        string address = RecipientSmtp(recipient);
                        if (!string.IsNullOrEmpty(address))
                        {
                            addresses.Add(address);
                        }
                    }
                    finally
                    {
                        Utils.ReleaseComObject(recipient);
                    }
                }
            }
            catch (COMException)
            {
            }
            finally
            {
                if (replyTo != null)
                {
                    Utils.ReleaseComObject(replyTo);
                }
            }
            // No reply-to recipients gives an empty string.
            return string.Join(", ", addresses);
        }

        /// <summary>The current user's SMTP address, or null when it can not
        /// be read.</summary>
        private static string CurrentUserSmtp(Outlook.MailItem mail)
        {
            // The locals start as null so the finally block releases only what was actually
            // obtained, in reverse order of fetching.
            Outlook.NameSpace session = null;
            Outlook.Recipient currentUser = null;
            Outlook.AddressEntry entry = null;
            try
            {
                session = mail.Session;
                currentUser = session.CurrentUser;
                entry = currentUser == null ? null : currentUser.AddressEntry;
                return entry == null ? null : AddressEntrySmtp(entry);
            }
            catch (COMException)
            {
                return null;
            }
            finally
            {
                if (entry != null)
                {
                    Utils.ReleaseComObject(entry);
                }
                if (currentUser != null)
                {
                    Utils.ReleaseComObject(currentUser);
                }
                if (session != null)
                {
                    Utils.ReleaseComObject(session);
                }
            }
        }

        /// <summary>Sent when the sender is the current user or the mail lies in
        /// the default "Sent Items" folder.</summary>
        private static bool IsSentByCurrentUser(Outlook.MailItem mail, string senderSmtp, string currentSmtp)
        {
            // The cheap address comparison runs first and ignores case; a null own address skips
            // straight to the folder check.
            if (!string.IsNullOrEmpty(currentSmtp)
                && string.Equals(currentSmtp, senderSmtp, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            Outlook.NameSpace session = null;
            Outlook.MAPIFolder sentFolder = null;
            object parent = null;
            try
            {
                session = mail.Session;
                sentFolder = session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail);
                parent = mail.Parent;
                Outlook.MAPIFolder folder = parent as Outlook.MAPIFolder;
                // EntryID strings are compared rather than the folder objects themselves; a Parent
                // that is not a folder yields false.
                return folder != null && sentFolder != null
                    && string.Equals(folder.EntryID, sentFolder.EntryID, StringComparison.Ordinal);
            }
            catch (COMException)
            {
                // A COM error here means the mail counts as received unless the address comparison
                // already matched.
                return false;
            }
            finally
            {
                // parent is typed object and may not be a COM object.
                if (parent != null && Marshal.IsComObject(parent))
                {
                    Utils.ReleaseComObject(parent);
                }
                if (sentFolder != null)
                {
                    Utils.ReleaseComObject(sentFolder);
                }
                if (session != null)
                {
                    Utils.ReleaseComObject(session);
                }
            }
        }
    }
}
