using System;
using System.Threading;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelraLin.OutlookPlugin.Tests
{
    public class AutoSyncTests
    {
        [Fact]
        public void TheTimerSyncsAFolderOnlyOnceItsPeriodHasPassed()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                session.SaveContactSettings();

                // The period is 24 hours; the last sync started an hour ago, then a day ago.
                session.Factory.PreferenceStorage.SetLastSync(FolderType.Contacts, DateTime.Now.AddHours(-1));
                session.Restart();
                // One hour is inside the 24-hour period, so no automatic sync is due yet.
                Assert.False(session.Factory.MainLogic.CanAutoSyncNow(FolderType.Contacts));

                session.Factory.PreferenceStorage.SetLastSync(FolderType.Contacts, DateTime.Now.AddHours(-25));
                session.Restart();
                // Twenty-five hours is past the period, so a sync is now due.
                Assert.True(session.Factory.MainLogic.CanAutoSyncNow(FolderType.Contacts));

                // The loop below polls Completed up to 300 times at 100 ms, 30 seconds in all,
                // because the attempt may still be running when RunDueSyncs returns.
                session.Addin.RunDueSyncs();
                var attempt = session.Factory.SyncAttemptTracker.GetLastAttempt(FolderType.Contacts);
                // An attempt started by the timer is not marked as coming from the UI.
                Assert.False(attempt.AttemptFromUi);
                for (int i = 0; i < 300 && !attempt.Completed.HasValue; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(attempt.Success, attempt.Error);
                Assert.NotEqual(0, session.Outlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts).Items.Count);
                // Once this sync has run, no further automatic sync is due.
                Assert.False(session.Factory.MainLogic.CanAutoSyncNow(FolderType.Contacts));
            }
        }

        [Fact]
        public void ARunningAttemptBlocksASecondOne()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                session.SaveContactSettings();
                // This attempt is started and never ended, so it stays running, and that alone
                // makes the check fail.
                session.Factory.SyncAttemptTracker.StartNewAttempt(FolderType.Contacts, true);

                Assert.False(session.Factory.MainLogic.CanAutoSyncNow(FolderType.Contacts));
            }
        }
    }
}
