using System;
using System.Threading;
using TelraLin.OutlookPlugin.SyncServices;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelraLin.OutlookPlugin.Tests
{
    public class AutoSyncTests
    {
        private static void EnableContactSync(AddinSession session)
        {
            var contacts = SyncParameters.CreateDefault(FolderType.Contacts);
            contacts.SyncEnabled = true;
            contacts.MapObjectData = new MapObjectData
            {
                MapObjectId = "Contact",
                KeyFields = new[] { new FieldMatch { FieldInOutlook = "Email1Address", FieldInTelraLin = "Email" } },
                DataFields = new[] { new FieldMatch { FieldInOutlook = "LastName", FieldInTelraLin = "Last_Name" } }
            };
            session.Factory.UserSettingsLoader.Settings.Contacts = contacts;
            session.Factory.UserSettingsLoader.SaveAsync(false).Wait();
        }

        [Fact]
        public void TheTimerSyncsAFolderOnlyOnceItsPeriodHasPassed()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                EnableContactSync(session);

                // The period is 24 hours; the last sync started an hour ago, then a day ago.
                session.Factory.PreferenceStorage.SetLastSync(FolderType.Contacts, DateTime.Now.AddHours(-1));
                session.Restart();
                Assert.False(session.Factory.MainLogic.CanAutoSyncNow(FolderType.Contacts));

                session.Factory.PreferenceStorage.SetLastSync(FolderType.Contacts, DateTime.Now.AddHours(-25));
                session.Restart();
                Assert.True(session.Factory.MainLogic.CanAutoSyncNow(FolderType.Contacts));

                session.Addin.RunDueSyncs();
                var attempt = session.Factory.SyncAttemptTracker.GetLastAttempt(FolderType.Contacts);
                Assert.False(attempt.AttemptFromUi);
                for (int i = 0; i < 300 && !attempt.Completed.HasValue; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(attempt.Success, attempt.Error);
                Assert.NotEqual(0, session.Outlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts).Items.Count);
                Assert.False(session.Factory.MainLogic.CanAutoSyncNow(FolderType.Contacts));
            }
        }

        [Fact]
        public void ARunningAttemptBlocksASecondOne()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                EnableContactSync(session);
                session.Factory.SyncAttemptTracker.StartNewAttempt(FolderType.Contacts, true);

                Assert.False(session.Factory.MainLogic.CanAutoSyncNow(FolderType.Contacts));
            }
        }
    }
}
