// Stand-in for Outlook: folders (MAPIFolder with its BeforeItemMove event), the Folders and Items
// collections and the PickFolder dialog, over the store's records.
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Outlook
{
    public class MAPIFolder
    {
        private readonly MailStore store;

        internal MAPIFolder(MailStore store, string entryId)
        {
            this.store = store;
            EntryID = entryId;
        }

        public string EntryID { get; }

        public string Name => store.GetFolder(EntryID).Name;

        /// <summary>Like \\user@example.com\Contacts.</summary>
        public string FolderPath => store.FolderPath(EntryID);

        public OlItemType DefaultItemType => store.GetFolder(EntryID).ItemType;

        public Folders Folders => new Folders(store, EntryID);

        public Items Items => new Items(store, EntryID);

        /// <summary>Raised by an Outlook-side item's Delete(): MoveTo is Deleted Items, or null when
        /// the item is already there and is removed for good. Redemption's Delete does not raise it.</summary>
        public event MAPIFolderEvents_12_BeforeItemMoveEventHandler BeforeItemMove;

        internal void RaiseBeforeItemMove(object item, MAPIFolder moveTo, ref bool cancel)
        {
            BeforeItemMove?.Invoke(item, moveTo, ref cancel);
        }
    }

    /// <summary>The subfolders of a folder, or the top folders of the store (NameSpace.Folders).</summary>
    public class Folders : IEnumerable
    {
        private readonly MailStore store;
        private readonly string parentId;

        internal Folders(MailStore store, string parentId)
        {
            this.store = store;
            this.parentId = parentId;
        }

        public int Count => store.ChildFolders(parentId).Length;

        /// <summary>1-based index, or a folder name.</summary>
        public MAPIFolder this[object Index]
        {
            get
            {
                var children = store.ChildFolders(parentId);
                var folder = Index is string name
                    ? children.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                    : children.ElementAtOrDefault(Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1);
                return store.FolderObject(folder?.EntryID ?? throw MailStore.NotFound("The folder"));
            }
        }

        /// <summary>Type is olFolderContacts or olFolderCalendar for a contact or calendar folder,
        /// anything else for mail; by default the parent's kind.</summary>
        public MAPIFolder Add(string Name, object Type = null)
        {
            OlItemType itemType;
            if (Type == null)
                itemType = parentId == null ? OlItemType.olMailItem : store.GetFolder(parentId).ItemType;
            else
            {
                switch ((OlDefaultFolders)Convert.ToInt32(Type, CultureInfo.InvariantCulture))
                {
                    case OlDefaultFolders.olFolderContacts: itemType = OlItemType.olContactItem; break;
                    case OlDefaultFolders.olFolderCalendar: itemType = OlItemType.olAppointmentItem; break;
                    default: itemType = OlItemType.olMailItem; break;
                }
            }
            return store.FolderObject(store.AddFolder(parentId, Name, itemType).EntryID);
        }

        public IEnumerator GetEnumerator()
        {
            return store.ChildFolders(parentId).Select(f => store.FolderObject(f.EntryID)).ToList().GetEnumerator();
        }
    }

    /// <summary>The items of a folder, read live; each access returns a new item object.</summary>
    public class Items : IEnumerable
    {
        private readonly MailStore store;
        private readonly string folderId;

        internal Items(MailStore store, string folderId)
        {
            this.store = store;
            this.folderId = folderId;
        }

        public int Count => store.ItemIds(folderId, null).Count;

        /// <summary>1-based.</summary>
        public object this[object Index]
        {
            get
            {
                var ids = store.ItemIds(folderId, null);
                int index = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
                if (index < 1 || index > ids.Count)
                    throw new IndexOutOfRangeException("Array index out of bounds.");
                return OutlookItem.Wrap(store, store.OpenItem(ids[index - 1]));
            }
        }

        /// <summary>A new unsaved item in this folder (OlItemType; default: the folder's kind); it is
        /// stored and gets its EntryID on Save().</summary>
        public object Add(object Type = null)
        {
            var record = new ItemRecord
            {
                FolderId = folderId,
                MessageClass = MailStore.MessageClassFor(Type, store.GetFolder(folderId).ItemType),
            };
            return OutlookItem.Wrap(store, record);
        }

        public IEnumerator GetEnumerator()
        {
            return store.ItemIds(folderId, null)
                .Select(store.TryOpenItem).Where(r => r != null)
                .Select(r => OutlookItem.Wrap(store, r)).ToList().GetEnumerator();
        }
    }

    /// <summary>The folder picker behind NameSpace.PickFolder: a form "PickFolderDialog" with a tree
    /// "folderTree" and OK/Cancel buttons.</summary>
    internal static class FolderPicker
    {
        internal static MAPIFolder Pick(MailStore store)
        {
            using (var form = new Form())
            {
                form.Name = "PickFolderDialog";
                form.Text = "Select Folder";
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(320, 360);
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;

                var tree = new TreeView { Name = "folderTree", Dock = DockStyle.Fill, HideSelection = false };
                AddNodes(store, tree.Nodes, null);
                tree.ExpandAll();

                var ok = new Button { Name = "okButton", Text = "OK", DialogResult = DialogResult.OK, Enabled = false };
                var cancel = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel };
                // Read on selection: under Mono the tree has no selected node once the dialog is closed.
                string picked = null;
                tree.AfterSelect += (s, e) => ok.Enabled = (picked = (string)e.Node?.Tag) != null;
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);

                form.Controls.Add(tree);
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                if (form.ShowDialog() != DialogResult.OK || picked == null)
                    return null;
                return store.FolderObject(picked);
            }
        }

        private static void AddNodes(MailStore store, TreeNodeCollection nodes, string parentId)
        {
            foreach (var folder in store.ChildFolders(parentId))
            {
                var node = nodes.Add(folder.Name);
                node.Tag = folder.EntryID;
                AddNodes(store, node.Nodes, folder.EntryID);
            }
        }
    }
}
