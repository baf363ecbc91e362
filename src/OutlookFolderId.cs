/*
 * Identifies an Outlook folder by its id and display path and round-trips it through one string of
 * the form "id|path"; only a non-empty id makes it valid.
 */
using System;
using System.Runtime.InteropServices;

namespace TelraLin.OutlookPlugin
{
    [ComVisible(false)]
    public struct OutlookFolderId : IEquatable<OutlookFolderId>
    {
        public string FolderId { get; set; }

        public string FolderPath { get; set; }

        public bool IsValid => !string.IsNullOrEmpty(FolderId);

        const char SerializeSeparator = '|';

        public override string ToString()
        {
            return FolderId + SerializeSeparator + FolderPath;
        }

        public static OutlookFolderId Deserialize(string data)
        {
            OutlookFolderId result = new OutlookFolderId();
            if (!string.IsNullOrEmpty(data))
            {
                // Splits at the first separator only, so "abc|Inbox|Sub" gives the id "abc" and
                // the path "Inbox|Sub". Text without a separator is taken as the id alone, and
                // null or empty input stays an invalid default.
                var items = data.Split(new char[] { SerializeSeparator }, 2);
                if (items.Length == 2)
                {
                    result.FolderId = items[0];
                    result.FolderPath = items[1];
                }
                else
                {
                    result.FolderId = data;
                }
            }
            return result;
        }

        public bool Equals(OutlookFolderId other)
        {
            // Ids must match exactly, while paths are compared ignoring case.
            return this.FolderId == other.FolderId &&
                string.Equals(this.FolderPath, other.FolderPath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
