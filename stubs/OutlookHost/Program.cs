// Stand-in for Outlook the program: opens a mail store file, loads the add-in through AddinModule
// as Outlook would, shows the folders and items with a button per add-in command, and stops the
// add-in when the window closes. It does the host's part and no more.
using System;
using System.Drawing;
using System.Windows.Forms;
using TelraLin.OutlookPlugin;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--set-api-url")
            {
                // Points the add-in at a TelraLin server, as an administrator would.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\TelraLin\OutlookPlugin\v1"))
                {
                    key.SetValue("ApiUrl", args[1]);
                }
                return;
            }
            Application.EnableVisualStyles();
            var storeFile = args.Length > 0 ? args[0] : "outlook-store.xml";
            // The Outlook.Application built here takes a store file path and reads its folders and
            // items from that file. The Outlook interop Application takes no constructor argument
            // and works on the profile of the Outlook that is running.
            Application.Run(new HostWindow(new Outlook.Application(storeFile)));
        }
    }

    internal class HostWindow : Form
    {
        private readonly Outlook.Application outlook;
        private readonly AddinModule addin = new AddinModule();
        private readonly ListBox folderList = new ListBox { Dock = DockStyle.Left, Width = 200 };
        private readonly ListBox itemList = new ListBox { Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel commands = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        private readonly Button settings, syncContacts, syncCalendar, addEmail, deleteInTelraLin, deleteItem;

        public HostWindow(Outlook.Application outlook)
        {
            this.outlook = outlook;
            Text = "Outlook (stand-in)";
            ClientSize = new Size(900, 600);
            settings = AddCommand("TelraLin settings", addin.ShowSettings);
            syncContacts = AddCommand("Sync contacts", addin.SyncContacts);
            syncCalendar = AddCommand("Sync calendar", addin.SyncCalendar);
            addEmail = AddCommand("Add e-mail to TelraLin", addin.AddEmailToTelraLin);
            deleteInTelraLin = AddCommand("Delete in TelraLin", addin.DeleteInTelraLin);
            deleteItem = AddCommand("Delete", DeleteSelected);
            Controls.Add(itemList);
            Controls.Add(folderList);
            Controls.Add(commands);

            folderList.SelectedIndexChanged += (s, e) => ShowItems();
            itemList.SelectedIndexChanged += (s, e) => Select();
            Activated += (s, e) => ShowItems();
            addin.RibbonInvalidated += (s, e) => UpdateCommands();
            // Outlook asks the add-in for its commands' state again and again; once a second will do.
            var poll = new Timer { Interval = 1000 };
            poll.Tick += (s, e) => UpdateCommands();
            Load += (s, e) =>
            {
                addin.Start(outlook);
                ShowFolders();
                poll.Start();
            };
            FormClosed += (s, e) =>
            {
                poll.Dispose();
                addin.Stop();
            };
        }

        private Button AddCommand(string text, Action command)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) =>
            {
                command();
                ShowItems();
            };
            commands.Controls.Add(button);
            return button;
        }

        private void ShowFolders()
        {
            AddFolders(outlook.Session.Folders, "");
            folderList.SelectedIndex = 0;
        }

        private void AddFolders(Outlook.Folders folders, string indent)
        {
            for (int i = 1; i <= folders.Count; i++)
            {
                folderList.Items.Add(new Entry(indent + folders[i].Name, folders[i]));
                AddFolders(folders[i].Folders, indent + "    ");
            }
        }

        private void ShowItems()
        {
            if (!(folderList.SelectedItem is Entry entry))
            {
                return;
            }
            var folder = (Outlook.MAPIFolder)entry.Value;
            outlook.ActiveExplorer().CurrentFolder = folder;
            itemList.Items.Clear();
            var items = folder.Items;
            for (int i = 1; i <= items.Count; i++)
            {
                itemList.Items.Add(new Entry(Describe(items[i]), items[i]));
            }
            Select();
        }

        private static string Describe(object item)
        {
            switch (item)
            {
                case Outlook.ContactItem contact:
                    return contact.FullName;
                case Outlook.AppointmentItem appointment:
                    return appointment.Start.ToString("g") + "  " + appointment.Subject;
                case Outlook.MailItem mail:
                    return mail.Subject;
                default:
                    return item.ToString();
            }
        }

        private new void Select()
        {
            var explorer = outlook.ActiveExplorer();
            explorer.ClearSelection();
            if (itemList.SelectedItem is Entry entry)
            {
                explorer.AddToSelection(entry.Value);
            }
            UpdateCommands();
        }

        private void DeleteSelected()
        {
            if (itemList.SelectedItem is Entry entry)
            {
                (entry.Value as Outlook.ContactItem)?.Delete();
                (entry.Value as Outlook.AppointmentItem)?.Delete();
                (entry.Value as Outlook.MailItem)?.Delete();
            }
        }

        private void UpdateCommands()
        {
            syncContacts.Enabled = addin.CanSync(TelraLin.OutlookPlugin.FolderType.Contacts);
            syncCalendar.Enabled = addin.CanSync(TelraLin.OutlookPlugin.FolderType.Calendar);
            addEmail.Enabled = addin.IsLoggedIn;
            deleteInTelraLin.Enabled = addin.CanDeleteInTelraLin;
            deleteItem.Enabled = itemList.SelectedItem != null;
        }

        private sealed class Entry
        {
            public Entry(string text, object value)
            {
                Text = text;
                Value = value;
            }

            public string Text { get; }
            public object Value { get; }

            public override string ToString() => Text;
        }
    }
}
