/*
 * Runs a contacts sync from the add-in's command and checks the progress pane it opens. The test
 * covers the four summary tiles' counts, the examined and skipped lines, each tile's record list
 * with errors and the copy button, the limit on listed records, and the CSV report opened through
 * xdg-open. A second test stops the server first and checks the shown error. EnableContactSync
 * stores two-way contact settings, AddContact puts local contacts into Outlook, and
 * StartSyncFromCommand waits on the pane's status label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TelraLin.OutlookPlugin.Properties;
using TelraLin.OutlookPlugin.SyncServices;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelraLin.OutlookPlugin.Tests
{
    public class SyncProgressTests
    {
        [Fact]
        public void ThePaneCountsTheSyncListsATilesRecordsAndWritesTheReport()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                EnableContactSync(session);
                // Its company is not in TelraLin: the upload fails. The second has no category: skipped.
                AddContact(session, "Zoe Quist", "Nowhere Inc", "TelraLin");
                AddContact(session, "Ned Plain", null, null);

                var panel = StartSyncFromCommand(session);
                var attempt = session.Factory.SyncAttemptTracker.GetLastAttempt(FolderType.Contacts);
                Assert.True(attempt.Success, attempt.Error);
                // The tiles in this order show one failed upload, no successful uploads, two
                // records brought down and no failed downloads.
                Assert.Equal(new[] { 1, 0, 2, 0 }, new[] { "outlookToCsFail", "outlookToCsSuccess", "csToOutlookSuccess", "csToOutlookFail" }
                    .Select(name => Named<SyncProgressSummaryElement>(panel, name).DataCount));
                // One local contact was examined and one was skipped for lacking the TelraLin
                // category; both lines share one label, joined by a newline.
                Assert.Contains(All(panel), c => c.Visible && c.Text == string.Format(Resources.SyncStatsExamined, 1) + Environment.NewLine
                    + string.Format(Resources.SyncStatsSkippedCategory, 1, "TelraLin"));

                // The failed tile lists the record with its error, which the copy button copies.
                Named<Button>(Named<Control>(panel, "outlookToCsFail"), "btnView").PerformClick();
                Assert.Equal(new[] { "Zoe Quist", "zoe@nowhere.example", "Nowhere Inc", "Account not found: 'Nowhere Inc'" },
                    new[] { "fieldValue1", "fieldValue2", "fieldValue3", "txtError" }.Select(name => Named<Control>(panel, name).Text));
                var record = AddinSession.Find<SyncProgressRecordView>(panel);
                // The error box must end inside panel1; otherwise the row is clipped.
                Assert.True(Named<Control>(record, "txtError").Bottom <= Named<Control>(record, "panel1").Height, "the error row is cut off");
                Named<Button>(panel, "btnCopyError").PerformClick();
                Assert.Equal("Account not found: 'Nowhere Inc'", Clipboard.GetText());
                var ok = Named<Button>(panel, "cmdOk");
                // In the record list the OK button reads Back and returns to the summary.
                Assert.Equal(Resources.ButtonLabelBack, ok.Text);
                ok.PerformClick();
                Assert.True(Named<Control>(panel, "SyncProgressSummaryPanel").Visible);

                // Beyond the limit the list says how many it shows.
                panel.MaxRecordsToShow = 1;
                Named<Button>(Named<Control>(panel, "csToOutlookSuccess"), "btnView").PerformClick();
                Assert.Equal("Maria Anders", Named<Control>(panel, "fieldValue1").Text);
                Assert.False(Named<Control>(panel, "txtError").Visible);
                Assert.Contains(All(panel), c => c.Visible && c.Text == string.Format(Resources.ShowingFirstElements, 1, 3));
                ok.PerformClick();

                // The report is a quoted CSV with a header row and one row per record, giving
                // success, direction, the shown fields and the error, which is left empty for
                // successes.
                var opened = OpenReport(session, panel);
                Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelraLin", "CSOutlookPlugin", "Export"),
                    Path.GetDirectoryName(opened));
                Assert.Equal(new[]
                {
                    "\"Succeeded\",\"Direction\",\"Full name\",\"E-mail\",\"Company\",\"Error\"",
                    "\"No\",\"Outlook to TelraLin\",\"Zoe Quist\",\"zoe@nowhere.example\",\"Nowhere Inc\",\"Account not found: 'Nowhere Inc'\"",
                    "\"Yes\",\"TelraLin to Outlook\",\"Maria Anders\",\"maria.anders@northwind.example\",\"Northwind Traders\",",
                    "\"Yes\",\"TelraLin to Outlook\",\"Thomas Hardy\",\"thomas.hardy@northwind.example\",\"Northwind Traders\","
                }, File.ReadAllLines(opened));

                var form = panel.FindForm();
                // Back on the summary, OK closes the pane's form.
                ok.PerformClick();
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void AFailedSyncShowsItsError()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                EnableContactSync(session);
                // Disposing the server makes the sync's calls fail, so the attempt ends with an
                // error.
                session.Server.Dispose();

                var panel = StartSyncFromCommand(session);

                var attempt = session.Factory.SyncAttemptTracker.GetLastAttempt(FolderType.Contacts);
                Assert.False(string.IsNullOrEmpty(attempt.Error));
                // The status shows the attempt's duration, Completed minus Started, together with
                // its error, formatted with the current culture.
                Assert.Equal(string.Format(CultureInfo.CurrentCulture, Resources.SyncSummaryError, attempt.Completed.Value - attempt.Started, attempt.Error),
                    Named<Control>(panel, "lblSyncStatus").Text);
            }
        }

        private static void EnableContactSync(AddinSession session)
        {
            // Starts from the defaults, then enables two-way contacts sync keyed by e-mail, with
            // first and last names as data fields and the company mapped to the Name field.
            var contacts = SyncParameters.CreateDefault(FolderType.Contacts);
            contacts.SyncEnabled = true;
            var settings = contacts.Settings;
            settings.SyncDirection = SyncDirection.BothWays;
            contacts.Settings = settings;
            contacts.MapCompanyField = "Name";
            contacts.MapObjectData = new MapObjectData
            {
                MapObjectId = "Contact",
                KeyFields = new[] { new FieldMatch { FieldInOutlook = "Email1Address", FieldInTelraLin = "Email" } },
                DataFields = new[]
                {
                    new FieldMatch { FieldInOutlook = "FirstName", FieldInTelraLin = "First_Name" },
                    new FieldMatch { FieldInOutlook = "LastName", FieldInTelraLin = "Last_Name" }
                }
            };
            session.Factory.UserSettingsLoader.Settings.Contacts = contacts;
            // Waited on so the settings are stored before the sync command reads them.
            session.Factory.UserSettingsLoader.SaveAsync(false).Wait();
        }

        private static void AddContact(AddinSession session, string fullName, string company, string categories)
        {
            var folder = session.Outlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
            var contact = (Outlook.ContactItem)folder.Items.Add();
            contact.FullName = fullName;
            contact.CompanyName = company;
            // The address is the first name in lower case at a fixed domain; e-mail is the key
            // field the sync matches on.
            contact.Email1Address = fullName.Split(' ')[0].ToLowerInvariant() + "@nowhere.example";
            // A null category leaves the contact out of the sync, where it is counted as skipped.
            contact.Categories = categories;
            contact.Save();
        }

        /// <summary>The sync command; returns its pane once the pane's timer has shown the end.</summary>
        private static SyncProgressContentPanel StartSyncFromCommand(AddinSession session)
        {
            session.Addin.SyncContacts();
            // The pane sits on one of the open forms, so each form is searched and the single hit
            // is kept.
            var panel = Application.OpenForms.Cast<Form>().Select(AddinSession.Find<SyncProgressContentPanel>).Single(p => p != null);
            var status = Named<Control>(panel, "lblSyncStatus");
            // The command returns while the sync is still running, so the label still reads
            // Syncing.
            Assert.StartsWith("Syncing", status.Text);
            // Up to 300 waits of 50 ms each, about fifteen seconds, pumping messages so the pane's
            // timer can update the label.
            for (int i = 0; i < 300 && status.Text.StartsWith("Syncing"); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return panel;
        }

        /// <summary>Clicks Report with an xdg-open that records what it opens; returns that path.</summary>
        private static string OpenReport(AddinSession session, SyncProgressContentPanel panel)
        {
            var bin = Path.Combine(session.Folder, "bin");
            var log = Path.Combine(session.Folder, "opened.txt");
            Directory.CreateDirectory(bin);
            // A shell script named xdg-open writes its first argument to the log, so the report
            // path is recorded rather than opened.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + log + "'\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // Putting bin first on PATH means this script is found before any installed xdg-open;
            // PATH is restored in finally.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            // An error box from a failed open would wait for a click: it is closed, and the test fails.
            var closer = new System.Windows.Forms.Timer { Interval = 500, Enabled = true };
            closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(f => f.Close());
            try
            {
                var report = Named<Button>(panel, "cmdReport");
                report.PerformClick();
                // Waits up to ten seconds for the log to exist and for Report to be enabled again.
                for (int i = 0; i < 200 && !(File.Exists(log) && report.Enabled); i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                // Trim drops the newline that echo adds.
                return File.ReadAllText(log).Trim();
            }
            finally
            {
                closer.Dispose();
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        private static T Named<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

        /// <summary>
        /// Yields every descendant control depth-first, hidden ones included, so callers check
        /// visibility themselves.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }
}
