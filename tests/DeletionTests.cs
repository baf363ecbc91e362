/*
 * Checks that a contact removed from the synced Outlook contacts folder is deleted on the TelraLin
 * server at the next contacts sync, whether it was deleted directly or through the add-in's delete
 * command. Each test starts from StartSynced, which signs in, sets contacts to two-way sync with
 * Outlook winning conflicts, and runs a first sync so that the record with Id 21 exists in Outlook
 * with a remote-id mapping. After the deletion the test syncs again. AssertDeletedAndCleared then
 * checks the server's deleted flag, the empty deleted queue and the removed mapping together.
 */
using System.Linq;
using TelraLin.OutlookPlugin.SyncServices;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelraLin.OutlookPlugin.Tests
{
    public class DeletionTests
    {
        [Fact]
        public void AContactDeletedInTheWatchedFolderIsDeletedInTelraLinAtTheNextSync()
        {
            using (var session = StartSynced())
            {
                Thomas(session).Delete();

                // At this point the delete is only queued locally, keyed by the remote Id with the
                // contact's full name as its value; nothing reaches the server until the sync
                // below.
                Assert.Equal("Thomas Hardy", session.Factory.GetDeletedQueue(FolderType.Contacts).ReadAll().Single(e => e.Key == "21").Value);
                var attempt = session.Sync(FolderType.Contacts);

                Assert.Contains(attempt.Objects, o => o.IsDeleted && o.Success && o.Id == "21");
                AssertDeletedAndCleared(session);
            }
        }

        /// <summary>
        /// In the first case the add-in command deletes while TelraLin still has the record, so the
        /// attempt holds one successful delete. In the second the contact is deleted in Outlook
        /// after the server already deleted it, so the attempt holds none.
        /// </summary>
        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void TheDeleteCommandDoesTheSameAndARecordAlreadyDeletedIsOnlyConfirmed(bool byCommand, bool deletedInTelraLin)
        {
            using (var session = StartSynced())
            {
                var thomas = Thomas(session);
                if (byCommand)
                {
                    // The command acts on the explorer's selection, so the contacts folder must be
                    // current and the contact selected before it runs.
                    var explorer = session.Outlook.ActiveExplorer();
                    explorer.CurrentFolder = session.ContactsFolder;
                    explorer.AddToSelection(thomas);
                    session.Addin.DeleteInTelraLin();
                    // The command also removes the item from Outlook, so the lookup finds nothing.
                    Assert.Null(Thomas(session));
                }
                else
                {
                    thomas.Delete();
                }
                if (deletedInTelraLin)
                {
                    // Deletes Id 21 on the server before the sync, so the sync finds it already
                    // gone.
                    session.ServerAction("Contact", "delete", "<Id>21</Id>");
                }

                var attempt = session.Sync(FolderType.Contacts);

                // A record deleted in TelraLin already is only confirmed: no delete is sent.
                Assert.Equal(deletedInTelraLin ? 0 : 1, attempt.Objects.Count(o => o.IsDeleted && o.Success && o.Id == "21"));
                AssertDeletedAndCleared(session);
            }
        }

        /// <summary>Both ways with Outlook winning, the direction that sends deletes, after a first sync.</summary>
        private static AddinSession StartSynced()
        {
            var session = AddinSession.StartWithServer();
            session.SignIn();
            session.SaveContactSettings(p =>
            {
                var settings = p.Settings;
                settings.SyncDirection = SyncDirection.BothWays;
                settings.ConflictBehavior = SyncConflictResolution.OutlookAlwaysWins;
                p.Settings = settings;
            });
            // This first sync creates the Outlook contact and the remote-id mapping that both
            // tests delete.
            session.Sync(FolderType.Contacts);
            return session;
        }

        private static Outlook.ContactItem Thomas(AddinSession session)
        {
            // Returns null when no contact has that full name; SingleOrDefault throws if two have
            // it.
            return session.ContactsFolder.Items.Cast<Outlook.ContactItem>().SingleOrDefault(c => c.FullName == "Thomas Hardy");
        }

        private static void AssertDeletedAndCleared(AddinSession session)
        {
            // The server keeps deleted records, so they are read with includeDeleted and checked
            // by the flag, which comes back as the string "true".
            Assert.Equal("true", session.Server.GetRecords("Contact", includeDeleted: true).Single(r => r["Id"] == "21")["IsDeleted"]);
            Assert.Empty(session.Factory.GetDeletedQueue(FolderType.Contacts).ReadAll());
            // The remote-id mapping for 21 must be gone as well as the queued entry.
            Assert.False(session.Factory.DbRemoteId.ByRemoteId(FolderType.Contacts, "21").HasValue);
        }
    }
}
