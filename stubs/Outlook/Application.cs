// Stand-in for Outlook: the Application (one per store file), its MAPI NameSpace and the active Explorer
// with its selection, as the host and the add-in start use them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        private readonly Explorer explorer;

        /// <summary>Opens the store file, creating it (with Inbox, Sent Items, Deleted Items, Contacts
        /// and Calendar) when it does not exist.</summary>
        public Application(string storeFile)
        {
            var store = new MailStore(storeFile);
            Session = new NameSpace(store);
            store.NameSpace = Session;
            explorer = new Explorer(Session);
        }

        public NameSpace Session { get; }

        /// <summary>Stand-in only: the full path of the store file.</summary>
        public string StoreFile => Session.Store.FilePath;

        public NameSpace GetNamespace(string Type)
        {
            return Session;
        }

        public Explorer ActiveExplorer()
        {
            return explorer;
        }
    }

    public class NameSpace
    {
        internal readonly MailStore Store;

        internal NameSpace(MailStore store)
        {
            Store = store;
        }

        /// <summary>The store; IRDOSession.MAPIOBJECT set to it opens the same store.</summary>
        public object MAPIOBJECT => Store;

        /// <summary>The store owner (kept in the store file) as an SMTP recipient.</summary>
        public Recipient CurrentUser
        {
            get
            {
                Store.GetOwner(out var name, out var address);
                return new Recipient { Name = name, Address = address, SmtpAddress = address };
            }
        }

        /// <summary>Stand-in only: changes the store owner and writes the file.</summary>
        public void SetCurrentUser(string name, string address)
        {
            Store.SetOwner(name, address);
        }

        public Folders Folders => new Folders(Store, null);

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            return Store.FolderObject(Store.DefaultFolder(FolderType).EntryID);
        }

        /// <summary>Throws a COMException for an unknown id.</summary>
        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null)
        {
            return Store.FolderObject(EntryIDFolder);
        }

        /// <summary>A new ContactItem, AppointmentItem or MailItem; throws a COMException for an
        /// unknown id.</summary>
        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            return OutlookItem.Wrap(Store, Store.OpenItem(EntryIDItem));
        }

        /// <summary>A modal dialog listing the store's folders; null when cancelled.</summary>
        public MAPIFolder PickFolder()
        {
            return FolderPicker.Pick(Store);
        }
    }

    public class Explorer
    {
        private readonly NameSpace session;
        private readonly List<object> selection = new List<object>();
        private MAPIFolder currentFolder;

        internal Explorer(NameSpace session)
        {
            this.session = session;
        }

        /// <summary>A snapshot of the selected items.</summary>
        public Selection Selection
        {
            get
            {
                lock (selection)
                    return new Selection(selection.ToArray());
            }
        }

        /// <summary>The Inbox until set.</summary>
        public MAPIFolder CurrentFolder
        {
            get => currentFolder ?? session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
            set => currentFolder = value;
        }

        public void ClearSelection()
        {
            lock (selection)
                selection.Clear();
        }

        public void AddToSelection(object Item)
        {
            lock (selection)
                selection.Add(Item);
        }
    }

    public class Selection : IEnumerable
    {
        private readonly object[] items;

        internal Selection(object[] items)
        {
            this.items = items;
        }

        public int Count => items.Length;

        /// <summary>1-based.</summary>
        public object this[object Index] => items[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}
