/*
 * Holds the data captured from an email for linking to records. The snapshot carries addresses,
 * body, date and a list of attachments, plus a temporary folder that DeleteTempFiles removes with
 * all its contents. Attachments report whether they can be uploaded and format their size for
 * display. Link targets and linked records fall back to a second property for their display text,
 * and AddEmailResult collects counts and error messages.
 */
using System.Collections.Generic;
using System.IO;

namespace TelraLin.OutlookPlugin.EmailLinking
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public sealed class EmailSnapshot
    {
        public string Subject { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string ReplyTo { get; set; }
        public string Body { get; set; }
        public string PlainBody { get; set; }
        public bool IsBodyHtml { get; set; }
        public System.DateTime Date { get; set; }
        public bool IsSent { get; set; }
        public string OwnAddress { get; set; }

        public List<EmailAttachment> Attachments { get; } = new List<EmailAttachment>();

        public string TempFolder { get; set; }

        /// <summary>
        /// Deletes the folder recursively. A null or missing folder does nothing and any exception
        /// is swallowed, so this can be called unconditionally during cleanup.
        /// </summary>
        public void DeleteTempFiles()
        {
            try
            {
                if (TempFolder != null && Directory.Exists(TempFolder))
                {
                    Directory.Delete(TempFolder, true);
                }
            }
            catch (System.Exception)
            {
                // Leftover temp files are harmless.
            }
        }
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    public sealed class EmailAttachment
    {
        public string FileName { get; set; }
        public long Size { get; set; }
        public bool IsInline { get; set; }
        public bool IsTooLarge { get; set; }
        public string TempPath { get; set; }
        public bool IsSelected { get; set; }

        /// <summary>
        /// Uploadable only when a temp copy exists and the size flag is clear; IsSelected plays no
        /// part here.
        /// </summary>
        public bool CanUpload => TempPath != null && !IsTooLarge;

        public override string ToString()
        {
            return FileName + " (" + FormatSize(Size) + ")";
        }

        /// <summary>
        /// Below 1 MiB the size rounds up to whole KB with a floor of 1, so 0 bytes shows 1 KB and
        /// 1500 bytes gives (1500+1023)/1024 = 2 KB. From 1048576 bytes on it switches to MB with
        /// one decimal, so 1572864 shows 1.5 MB, using the current culture's decimal separator.
        /// </summary>
        internal static string FormatSize(long bytes)
        {
            if (bytes < 1024 * 1024)
            {
                return System.Math.Max(1L, (bytes + 1023) / 1024).ToString(System.Globalization.CultureInfo.CurrentCulture) + " KB";
            }
            return (bytes / (1024.0 * 1024.0)).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " MB";
        }
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    public sealed class LinkTarget
    {
        public string ObjectName { get; set; }
        public bool IsParent { get; set; }
        public string Label { get; set; }

        public override string ToString()
        {
            // Label wins when non-empty; otherwise ObjectName is shown.
            return string.IsNullOrEmpty(Label) ? ObjectName : Label;
        }
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    public sealed class LinkedRecord
    {
        public LinkTarget Target { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string MatchedBy { get; set; }

        public override string ToString()
        {
            // Name wins when non-empty; otherwise the Id is shown.
            return string.IsNullOrEmpty(Name) ? Id : Name;
        }
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    public sealed class AddEmailResult
    {
        public int Added { get; set; }
        public int AlreadyAdded { get; set; }
        public int AttachmentsAdded { get; set; }
        public List<string> Errors { get; } = new List<string>();
    }
}
