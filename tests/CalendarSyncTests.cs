using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Redemption;
using TelraLin.OutlookPlugin.SyncServices;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelraLin.OutlookPlugin.Tests
{
    public class CalendarSyncTests
    {
        [Fact]
        public void TheSyncCommandMovesAppointmentsBothWaysInTheWindowAndASecondRunChangesNothing()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                // The defaults leave the sync off until the Calendar page is saved.
                Assert.False(session.Addin.CanSync(FolderType.Calendar));
                SaveCalendarSettings(session, SyncConflictResolution.OutlookAlwaysWins);
                var lunchStart = DateTime.Today.AddDays(3).AddHours(12);
                var lunch = AddAppointment(session, "Lunch with Maria", lunchStart, lunchStart.AddHours(1), "Bring the offer");
                // Forty days back lies before the window's start, two weeks before today, so this
                // appointment stays in Outlook only.
                AddAppointment(session, "Old meeting", DateTime.Today.AddDays(-40), DateTime.Today.AddDays(-40).AddHours(1), null);
                // This record is inserted through the add-in's own API client. A year ahead is
                // past the six-month window, so it never reaches Outlook.
                session.Factory.ApiClient.InsertRecord("Event", new Dictionary<string, string>
                    { ["Name"] = "Far away", ["Start"] = Utc(DateTime.Today.AddYears(1)), ["End"] = Utc(DateTime.Today.AddYears(1).AddHours(1)) });

                Sync(session);

                // The local start reaches the server as the UTC text that Utc makes of it.
                Assert.Equal(Utc(lunchStart), Event(session, "Lunch with Maria")["Start"]);
                Assert.Equal("Bring the offer", Event(session, "Lunch with Maria")["Description"]);
                Assert.Null(Event(session, "Old meeting"));
                // Only Ada's events in the window came, Ben's and the one a year away did not.
                Assert.Equal(new[] { "Call Thomas Hardy", "Lunch with Maria", "Old meeting", "Quarterly review with Northwind" },
                    Appointments(session).Select(a => a.Subject).OrderBy(s => s));
                // This event is seeded on the server. It reaches Outlook with the same UTC start,
                // and its location and description become the appointment's location and body.
                var review = Appointment(session, "Quarterly review with Northwind");
                Assert.Equal(Event(session, "Quarterly review with Northwind")["Start"], Utc(review.StartUTC));
                Assert.Equal("Berlin office", review.Location);
                Assert.Equal("Agenda: orders, prices.", review.Body);

                // A second run with nothing changed reports no objects, which shows that the first
                // run left both sides matched.
                Assert.Empty(Sync(session).Objects);

                // The server stamps changes to the second; changes within two seconds of a sync don't count.
                Thread.Sleep(2100);
                var lunchItem = Rdo(session, lunch);
                lunchItem.Location = "Cafe Nord";
                lunchItem.Save();
                // On the Outlook side only the body format changes, while the server changes the
                // description of record 30. After the sync, Outlook holds the server's text and
                // the format reads 1.
                review.BodyFormat = 2;
                review.Save();
                session.Server.ChangeRecord("Event", "30", new Dictionary<string, string> { ["Description"] = "New agenda" });
                // The call is deleted in Outlook. After the sync, GetRecords returns no event of
                // that name.
                FindOutlookItem(session, "Call Thomas Hardy").Delete();

                Sync(session);

                Assert.Equal("Cafe Nord", Event(session, "Lunch with Maria")["Location"]);
                review = Appointment(session, "Quarterly review with Northwind");
                Assert.Equal("New agenda", review.Body);
                Assert.Equal(1, review.BodyFormat);
                Assert.Null(Event(session, "Call Thomas Hardy"));
                // A further run again finds nothing to do.
                Assert.Empty(Sync(session).Objects);
            }
        }

        [Fact]
        public void ADateWithNoZoneIsSentWithItsSeconds()
        {
            // With false the date goes out without a zone, and a midnight date still carries
            // 00:00:00.
            Assert.Equal("2024-05-06 00:00:00", CirrusData.RestApiClient.SerializeDate(new DateTime(2024, 5, 6), false));
        }

        /// <summary>The window runs from two weeks before today to six months after it (the defaults).</summary>
        [Theory]
        [InlineData(true, -2, -1, false)]
        [InlineData(true, -1, 1, true)]
        [InlineData(false, -1, 1, true)]
        [InlineData(false, 0, 1, false)]
        public void OnlyAppointmentsOverlappingTheWindowAreSynced(bool atStart, int fromHours, int toHours, bool synced)
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                SaveCalendarSettings(session, SyncConflictResolution.OutlookAlwaysWins);
                // bound is the window's start, 14 days before today, or its end, 6 months after
                // today, and the item spans fromHours to toHours around it. At the start, -2..-1
                // ends an hour early and is not synced, while -1..1 straddles the bound and is. At
                // the end, -1..1 straddles the bound and is synced, while 0..1 begins right at it
                // and is not.
                var bound = atStart ? DateTime.Today.AddDays(-14) : DateTime.Today.AddMonths(6);
                AddAppointment(session, "From Outlook", bound.AddHours(fromHours), bound.AddHours(toHours), null);
                // The same span is also inserted on the server, so both directions get the same
                // overlap check.
                session.Factory.ApiClient.InsertRecord("Event", new Dictionary<string, string>
                    { ["Name"] = "From TelraLin", ["Start"] = Utc(bound.AddHours(fromHours)), ["End"] = Utc(bound.AddHours(toHours)) });

                Sync(session);

                Assert.Equal(synced, Event(session, "From Outlook") != null);
                Assert.Equal(synced, Appointment(session, "From TelraLin") != null);
            }
        }

        /// <summary>A server change is written to Outlook in UTC, but not a move under a minute nor a date far from today.</summary>
        [Theory]
        [InlineData(30, false)]
        [InlineData(90, true)]
        [InlineData(-40 * 365 * 24 * 3600, false)]
        public void AServerMoveReachesOutlookWhenItIsAMinuteOrMoreAndNearToday(int seconds, bool moved)
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                SaveCalendarSettings(session, SyncConflictResolution.OutlookAlwaysWins);
                Sync(session);
                // Record 31 is the seeded event that reaches Outlook under this subject. Its UTC
                // start after the first sync is the base for the move.
                var start = Appointment(session, "Call Thomas Hardy").StartUTC;
                Thread.Sleep(2100);
                // The rename goes with every move, and the lookup by the new name shows it reaches
                // Outlook even when the start stays.
                session.Server.ChangeRecord("Event", "31", new Dictionary<string, string>
                    { ["Name"] = "Call Thomas Hardy back", ["Start"] = Utc(start.AddSeconds(seconds)) });

                Sync(session);

                var item = Appointment(session, "Call Thomas Hardy back");
                // A 30 s move leaves the start as it was, and a 90 s move carries it over. The
                // third case puts the start -40*365*24*3600 = -1,261,440,000 seconds away, about
                // forty years back, and it too is left as it was.
                Assert.Equal(moved ? start.AddSeconds(seconds) : start, item.StartUTC);
            }
        }

        /// <summary>A change on both sides goes by the conflict rule, and so does a deletion in TelraLin.</summary>
        [Theory]
        [InlineData(SyncConflictResolution.OutlookAlwaysWins, "Review (Outlook)", true)]
        [InlineData(SyncConflictResolution.TelraLinAlwaysWins, "Review (TelraLin)", false)]
        public void TheConflictRuleDecidesBetweenChangesOnBothSides(SyncConflictResolution rule, string winner, bool deletedInTelraLinStays)
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                SaveCalendarSettings(session, rule);
                Sync(session);
                Thread.Sleep(2100);
                // Record 30 is renamed on both sides in the same interval, and record 31, the call
                // on the Outlook side, is marked deleted on the server.
                var review = Appointment(session, "Quarterly review with Northwind");
                review.Subject = "Review (Outlook)";
                review.Save();
                session.Server.ChangeRecord("Event", "30", new Dictionary<string, string> { ["Name"] = "Review (TelraLin)" });
                session.Server.ChangeRecord("Event", "31", new Dictionary<string, string> { ["IsDeleted"] = "true" });

                Sync(session);

                // Both the server record and the Outlook appointment end with the winning name.
                Assert.Equal(winner, session.Server.GetRecords("Event").Single(r => r["Id"] == "30")["Name"]);
                Assert.NotNull(Appointment(session, winner));
                // Under OutlookAlwaysWins the appointment of the deleted record stays in Outlook;
                // under TelraLinAlwaysWins it is removed.
                Assert.Equal(deletedInTelraLinStays, Appointment(session, "Call Thomas Hardy") != null);
            }
        }

        /// <summary>Runs the add-in's sync calendar command and returns its attempt.</summary>
        private static SyncAttemptDataElement Sync(AddinSession session)
        {
            // The sync runs as if from the UI and must end within 60 seconds. The attempt must
            // then succeed as a whole, and so must each of its objects.
            Assert.True(session.Addin.StartSync(FolderType.Calendar, true).Wait(TimeSpan.FromSeconds(60)));
            var attempt = session.Factory.SyncAttemptTracker.GetLastAttempt(FolderType.Calendar);
            Assert.True(attempt.Success, attempt.Error);
            Assert.All(attempt.Objects, o => Assert.True(o.Success, o.ErrorDescription));
            return attempt;
        }

        /// <summary>The Calendar page's default mapping and rules, saved as its Save does.</summary>
        private static void SaveCalendarSettings(AddinSession session, SyncConflictResolution rule)
        {
            var events = SyncParameters.CreateDefault(FolderType.Calendar);
            events.SyncEnabled = true;
            // Settings is taken out, changed and set back as a whole.
            var settings = events.Settings;
            settings.ConflictBehavior = rule;
            events.Settings = settings;
            // Subject, start and end together are the key fields that pair an appointment with an
            // Event. Description and location are data fields only.
            events.MapObjectData = new MapObjectData
            {
                MapObjectId = "Event",
                KeyFields = new[] { Match("Subject", "Name"), Match("StartDate", "Start"), Match("EndDate", "End") },
                DataFields = new[] { Match("Description", "Description"), Match("Location", "Location") },
            };
            var loader = session.Factory.UserSettingsLoader;
            loader.Settings.Events = events;
            session.Addin.HookActiveWindow();
            loader.SaveAsync(false).Wait();
            // With sync turned on and the settings saved, the command becomes available.
            Assert.True(session.Addin.CanSync(FolderType.Calendar));
        }

        private static FieldMatch Match(string outlook, string telraLin) =>
            new FieldMatch { FieldInOutlook = outlook, FieldInTelraLin = telraLin };

        /// <summary>
        /// For example, local noon on 2024-05-09 on a UTC+2 machine becomes "2024-05-09 10:00:00Z".
        /// The invariant culture keeps the digits and separators fixed.
        /// </summary>
        private static string Utc(DateTime time) =>
            time.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "Z";

        /// <summary>
        /// Returns null when no record has that name, and throws when more than one does.
        /// </summary>
        private static IDictionary<string, string> Event(AddinSession session, string name) =>
            session.Server.GetRecords("Event").SingleOrDefault(r => r.TryGetValue("Name", out var n) && n == name);

        /// <summary>An appointment made in Outlook, in the category the default settings sync.</summary>
        private static string AddAppointment(AddinSession session, string subject, DateTime start, DateTime end, string body)
        {
            var item = (Outlook.AppointmentItem)Calendar(session).Items.Add(Outlook.OlItemType.olAppointmentItem);
            item.Subject = subject;
            item.Start = start;
            item.End = end;
            // The TelraLin category is the one that the default settings sync.
            item.Categories = "TelraLin";
            item.Save();
            // The body is set through Redemption, on the saved item found again by its EntryID.
            if (body != null)
            {
                var rdo = Rdo(session, item.EntryID);
                rdo.Body = body;
                rdo.Save();
            }
            return item.EntryID;
        }

        private static Outlook.MAPIFolder Calendar(AddinSession session) =>
            session.Outlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);

        /// <summary>
        /// Single throws unless exactly one appointment has that subject.
        /// </summary>
        private static Outlook.AppointmentItem FindOutlookItem(AddinSession session, string subject) =>
            Calendar(session).Items.Cast<Outlook.AppointmentItem>().Single(a => a.Subject == subject);

        /// <summary>The Redemption side of an item, for the fields the Outlook side lacks.</summary>
        private static IRDOAppointmentItem Rdo(AddinSession session, string entryId)
        {
            // A new Redemption session shares the Outlook session's MAPI object, so it sees the
            // same store.
            var rdo = RedemptionLoader.new_RDOSession();
            rdo.MAPIOBJECT = session.Outlook.Session.MAPIOBJECT;
            return (IRDOAppointmentItem)rdo.GetMessageFromID(entryId);
        }

        /// <summary>
        /// Each item gets a Redemption session of its own.
        /// </summary>
        private static List<IRDOAppointmentItem> Appointments(AddinSession session) =>
            Calendar(session).Items.Cast<Outlook.AppointmentItem>().Select(a => Rdo(session, a.EntryID)).ToList();

        private static IRDOAppointmentItem Appointment(AddinSession session, string subject) =>
            Appointments(session).SingleOrDefault(a => a.Subject == subject);
    }
}
