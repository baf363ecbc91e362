/*
 * Builds folder selectors that ask the running Outlook for a contacts or calendar folder and turn
 * it into an OutlookFolderId holding an entry id and a path. Each call opens its own session scope
 * and releases the folder COM objects it obtains before returning. The folder type decides both
 * the default folder and the item kind a picked folder must hold: Calendar maps to appointments,
 * and any other type maps to contacts.
 */
using System.Windows.Forms;
using TelraLin.OutlookPlugin.OutlookApi;
using TelraLin.OutlookPlugin.Properties;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelraLin.OutlookPlugin
{
    /// <summary>Picks Outlook folders through the running Outlook session.</summary>
    internal class OutlookFolderSelectorFactory : IFolderSelectorFactory
    {
        public IFolderSelector CreateFolderSelector(FolderType folderType, Control parent)
        {
            return new OutlookFolderSelector(folderType, parent);
        }

        /// <summary>
        /// There is nothing to prepare here, because selectors open a session on each call.
        /// </summary>
        public void Initialize()
        {
        }

        private class OutlookFolderSelector : IFolderSelector
        {
            private readonly FolderType folderType;
            private readonly Control parent;

            public OutlookFolderSelector(FolderType folderType, Control parent)
            {
                this.folderType = folderType;
                this.parent = parent;
            }

            /// <summary>
            /// Any type other than Calendar, including Unknown and Undefined, expects contact
            /// items.
            /// </summary>
            private Outlook.OlItemType ItemType =>
                folderType == FolderType.Calendar ? Outlook.OlItemType.olAppointmentItem : Outlook.OlItemType.olContactItem;

            public OutlookFolderId DefaultFolderPath()
            {
                using (var scope = OutlookHelper.CurrentOutlookSession())
                {
                    // Uses the same Calendar-or-contacts split as ItemType.
                    var folder = scope.Value.GetDefaultFolder(folderType == FolderType.Calendar
                        ? Outlook.OlDefaultFolders.olFolderCalendar : Outlook.OlDefaultFolders.olFolderContacts);
                    return ToFolderId(folder);
                }
            }

            /// <summary>
            /// An empty id when the user cancels, or picks a folder that holds another kind of
            /// item; the latter is also told to the user.
            /// </summary>
            public OutlookFolderId PickFolderPath()
            {
                using (var scope = OutlookHelper.CurrentOutlookSession())
                {
                    var folder = scope.Value.PickFolder();
                    if (folder == null)
                    {
                        return new OutlookFolderId();
                    }
                    // Compared with the folder's default item type. For example, picking a mail
                    // folder while choosing contacts shows MismatchInSelectedFolder next to the
                    // parent control.
                    if (folder.DefaultItemType != ItemType)
                    {
                        Utils.ReleaseComObject(folder);
                        ClassFactory.Instance.NotificationService.NotifyWarning(parent, Resources.MismatchInSelectedFolder);
                        return new OutlookFolderId();
                    }
                    return ToFolderId(folder);
                }
            }

            /// <summary>
            /// Both properties are read before the finally block releases the folder, so the
            /// returned id holds only strings and no live COM reference.
            /// </summary>
            private static OutlookFolderId ToFolderId(Outlook.MAPIFolder folder)
            {
                try
                {
                    return new OutlookFolderId { FolderId = folder.EntryID, FolderPath = folder.FolderPath };
                }
                finally
                {
                    Utils.ReleaseComObject(folder);
                }
            }
        }
    }
}
