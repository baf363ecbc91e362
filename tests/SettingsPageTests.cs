/*
 * Tests the contacts and calendar pages of the settings pane. A changed field mapping and a folder
 * picked through the browse dialog are saved, read back from storage and shown again after a
 * restart, and a save with no key field is refused. OpenPage opens the pane through the add-in
 * command and switches to the page's tab, while WithDialog, ClickForMessage and Find work the
 * dialogs and controls by their names. The saved settings are read back from storage in a polling
 * loop with a freshly built loader.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TelraLin.OutlookPlugin.Properties;
using TelraLin.OutlookPlugin.SyncServices;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelraLin.OutlookPlugin.Tests
{
    public class SettingsPageTests
    {
        /// <summary>
        /// Each row gives the folder type, its Outlook default folder, the TelraLin combo to
        /// change, the Outlook field that combo maps, the label to pick and the TelraLin field
        /// expected in the saved mapping. The calendar row picks "(not mapped)", which is saved as
        /// an empty field.
        /// </summary>
        [Theory]
        [InlineData(FolderType.Contacts, Outlook.OlDefaultFolders.olFolderContacts, "cmbMatchCSField07", "Position", "Job Title", "JobTitle")]
        [InlineData(FolderType.Calendar, Outlook.OlDefaultFolders.olFolderCalendar, "cmbMatchCSField02", "Location", "(not mapped)", "")]
        public void APageSavesAChangedMappingAndFolderAndShowsThemAfterARestart(
            FolderType type, Outlook.OlDefaultFolders defaultFolder, string combo, string outlookField, string label, string field)
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                // A Team subfolder under the default folder gives the browse dialog a target other
                // than the default shown at first.
                var folder = session.Outlook.Session.GetDefaultFolder(defaultFolder).Folders.Add("Team");
                var page = OpenPage(session, type);
                Assert.Equal(session.Outlook.Session.GetDefaultFolder(defaultFolder).FolderPath, Find<TextBox>(page, "txtFolderPath").Text);

                var csCombo = Find<ComboBox>(page, combo);
                // FindStringExact gives the index of the item with exactly that label.
                csCombo.SelectedIndex = csCombo.FindStringExact(label);
                AddinSession.WithDialog(() => Find<Button>(page, "btnBrowse").PerformClick(), picker =>
                {
                    var tree = Find<TreeView>(picker, "folderTree");
                    // Nodes flattens the whole tree, and the node is matched by the folder's
                    // EntryID kept in its Tag.
                    tree.SelectedNode = Nodes(tree.Nodes).Single(n => (string)n.Tag == folder.EntryID);
                    Find<Button>(picker, "okButton").PerformClick();
                });
                // Null means no message box appeared, so the save passed the page's checks.
                Assert.Null(ClickForMessage(page, "cmdSave"));

                SyncParameters saved = null;
                // Up to 100 tries of 100 ms each, about ten seconds, until the stored settings
                // show sync enabled.
                for (int i = 0; i < 100 && saved?.SyncEnabled != true; i++)
                {
                    Thread.Sleep(100);
                    // A helper of its own: the running one's file entries keep what they saw at start.
                    var storage = session.Factory.PreferenceStorage;
                    saved = new UserSettingsFileSystemLoader(storage, new FileSystemHelper(storage), session.Factory.NotificationService)
                        .Settings[type];
                }
                Assert.True(saved.SyncEnabled);
                Assert.Equal(folder.EntryID, saved.Settings.OutlookFolderId.FolderId);
                Assert.Contains(saved.MapObjectData.DataFields, m => m.FieldInOutlook == outlookField && m.FieldInTelraLin == field);

                // After a restart the page must show the stored folder path and label rather than
                // the defaults.
                session.Restart();
                page = OpenPage(session, type);
                Assert.Equal(folder.FolderPath, Find<TextBox>(page, "txtFolderPath").Text);
                Assert.Equal(label, Find<ComboBox>(page, combo).Text);
            }
        }

        [Fact]
        public void ASaveWithoutAKeyFieldIsRefusedWithThePagesMessage()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                var page = OpenPage(session, FolderType.Contacts);
                // Selecting index 0 in the unique-field combo is expected to draw the
                // missing-key-field message on save.
                Find<ComboBox>(page, "cmbMatchCSUnique01").SelectedIndex = 0;

                Assert.Equal(Resources.AtLeastOneKeyFieldMustBeMatched, ClickForMessage(page, "cmdSave"));
                // Contacts sync stays off, because the refused save stored nothing.
                Assert.False(session.Factory.UserSettingsLoader.Settings.Contacts.SyncEnabled);
            }
        }

        /// <summary>Opens the settings pane as the host's command does and shows the page's tab.</summary>
        private static ConfigurationSyncSettings OpenPage(AddinSession session, FolderType type)
        {
            session.Addin.ShowSettings();
            // DoEvents lets the pane create and lay out its controls before they are searched.
            Application.DoEvents();
            var pane = ConfigurationTaskPane.ActiveConfigurationTaskPane;
            Find<Button>(pane, type == FolderType.Contacts ? "btnContacts" : "btnEvents").PerformClick();
            Application.DoEvents();
            // The page's parent holds one settings page per folder type, and the one whose
            // ItemType matches is taken.
            var page = AddinSession.Find<ConfigurationSyncSettings>(pane).Parent.Controls
                .OfType<ConfigurationSyncSettings>().Single(p => p.ItemType == type);
            Assert.True(page.Visible && page.Enabled);
            return page;
        }

        /// <summary>Clicks the button; the text of the message box it shows, if any, closed.</summary>
        private static string ClickForMessage(Control page, string button)
        {
            string message = null;
            AddinSession.WithDialog(() => Find<Button>(page, button).PerformClick(), box =>
            {
                message = AddinSession.MessageText(box);
                box.Close();
            });
            return message;
        }

        private static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) =>
            nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

        /// <summary>
        /// Searches all descendants; Single fails unless exactly one control has that name.
        /// </summary>
        private static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();
    }
}
