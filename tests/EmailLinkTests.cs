/*
 * Drives the add-in's add-email command end to end against a test server. A received mail with one
 * attachment is put in the inbox and selected, the command opens its dialog, and AddEmail works
 * that dialog from a WinForms timer while the command blocks. The tests then read the Email,
 * EmailLink and Document records back from the server. FailingOnce wraps the API client in a
 * remoting proxy so that one GetObjectFields call fails, and Get reads the dialog's private fields
 * by reflection, so renaming those fields breaks these tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Windows.Forms;
using TelraLin.OutlookPlugin.CirrusData;
using TelraLin.OutlookPlugin.EmailLinking;
using TelraLin.OutlookPlugin.Properties;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelraLin.OutlookPlugin.Tests
{
    public class EmailLinkTests
    {
        [Fact]
        public void AReceivedMailWithAnAttachmentIsAddedToTheMatchedContactAndAnAccount()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                Select(session, AddReceivedMail(session));

                var (message, tempFolder, okWhileBusy) = AddEmail(session, "Northwind");

                // The expected text is built from the same resource the add-in formats, filled
                // with the three counts this case should produce.
                Assert.Equal(string.Format(Resources.AddEmailDone, 2, 0, 1), message);
                // False means that, right after OK, neither OK nor the results list was enabled
                // when the found account was checked again.
                Assert.False(okWhileBusy);
                var email = session.Server.GetRecords("Email").Single(r => r["Subject"] == "Price list");
                Assert.Equal("maria.anders@northwind.example", email["From"]);
                Assert.Equal("Received", email["EmailStatus"]);
                Assert.Equal("20", email["ContactId"]); // Maria Anders, matched by the sender's address
                var link = session.Server.GetRecords("EmailLink").Single(r => r["EmailId"] == email["Id"]);
                Assert.Equal("10", link["RecordId"]); // Northwind Traders, found by name
                var document = session.Server.GetRecords("Document").Single(r => r["EmailId"] == email["Id"]);
                Assert.Equal("prices.txt", document["Name"]);
                // The attachment's bytes are read from the server's file store and compared, as
                // UTF-8, with the text AddReceivedMail wrote.
                Assert.Equal("Tea 4.50", Encoding.UTF8.GetString(session.Server.GetFile("Document", "File", document["Id"])));
                // The temporary folder for the attachments must be removed once the add finishes.
                Assert.False(Directory.Exists(tempFolder));
            }
        }

        [Fact]
        public void ASecondAddReusesTheEmailAndAddsOnlyWhatIsMissing()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                Select(session, AddReceivedMail(session));
                // The first add picks no account, so the mail and its document are stored with
                // only the matched contact; the second add, which names the account, finds those
                // already in place.
                AddEmail(session, null);

                var (message, _, _) = AddEmail(session, "Northwind");

                Assert.Equal(string.Format(Resources.AddEmailDone, 1, 1, 0), message);
                var email = session.Server.GetRecords("Email").Single(r => r["Subject"] == "Price list");
                // Single rather than merely present: the second add must not duplicate the link or
                // the document.
                Assert.Single(session.Server.GetRecords("EmailLink"), r => r["EmailId"] == email["Id"]);
                Assert.Single(session.Server.GetRecords("Document"), r => r["EmailId"] == email["Id"]);
            }
        }

        [Fact]
        public void ALinkObjectThatCouldNotBeReadIsReadAgainOnTheNextUse()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                // The proxy fails the first GetObjectFields call for EmailLink, so the first
                // GetLinkTargets lists only Contact; the second call must ask again and then
                // include Account.
                var service = new EmailLinkService(FailingOnce.Wrap(session.Factory.ApiClient, "EmailLink"));

                Assert.Equal(new[] { "Contact" }, service.GetLinkTargets().Select(t => t.ObjectName));
                Assert.Contains(service.GetLinkTargets(), t => t.ObjectName == "Account");
            }
        }

        /// <summary>
        /// Both zero and two selected mails must lead to the prompt asking for exactly one.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void UnlessOneMailIsSelectedTheAddinAsksForOne(int selectedMails)
        {
            // No server is started here; the test only checks the prompt.
            using (var session = AddinSession.StartNew())
            {
                session.Outlook.ActiveExplorer().ClearSelection();
                for (int i = 0; i < selectedMails; i++)
                {
                    session.Outlook.ActiveExplorer().AddToSelection(AddReceivedMail(session));
                }

                session.Addin.AddEmailToTelraLin();

                // The prompt is found as an open form whose caption is the resource text; Single
                // fails if it is missing or shown twice. It is closed so it does not outlive the
                // session.
                var balloon = Application.OpenForms.Cast<Form>().Single(f => f.Text == Resources.AddEmailSelectOneEmail);
                balloon.Close();
            }
        }

        private static Outlook.MailItem AddReceivedMail(AddinSession session)
        {
            var inbox = session.Outlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
            // Builds the mail directly in the inbox with a sender, a recipient, an HTML body, sent
            // and received times and one attachment, then saves it so the add-in reads a stored
            // item.
            var mail = (Outlook.MailItem)inbox.Items.Add(Outlook.OlItemType.olMailItem);
            mail.Subject = "Price list";
            mail.SenderName = "Maria Anders";
            mail.SenderEmailAddress = "maria.anders@northwind.example";
            mail.Recipients.Add("user@example.com");
            mail.HTMLBody = "<html><body><p>The new prices.</p></body></html>";
            mail.SentOn = mail.ReceivedTime = new DateTime(2024, 5, 6, 9, 30, 0);
            // The attachment is written under the session's folder first, because Attachments.Add
            // takes a file path.
            var file = Path.Combine(session.Folder, "prices.txt");
            File.WriteAllText(file, "Tea 4.50");
            mail.Attachments.Add(file);
            mail.Save();
            return mail;
        }

        private static void Select(AddinSession session, object item)
        {
            var explorer = session.Outlook.ActiveExplorer();
            // Clearing first keeps the selection to this one item, since the command needs exactly
            // one mail.
            explorer.ClearSelection();
            explorer.AddToSelection(item);
        }

        /// <summary>
        /// Runs the command and works its dialog as a user does: once the matches are chosen,
        /// searches the accounts for <paramref name="account"/> and checks the first found (none when
        /// null), presses OK and closes the message that follows. Returns that message, the
        /// folder the attachments were saved to, and whether OK or the results list was on while
        /// the add ran and the found account was checked again.
        /// </summary>
        private static (string message, string tempFolder, bool okWhileBusy) AddEmail(AddinSession session, string account)
        {
            // This state is shared with the timer handler, which runs on the UI thread while
            // AddEmailToTelraLin blocks in its dialog.
            frmAddEmailToRecord form = null;
            string message = null, tempFolder = null;
            bool okWhileBusy = false;
            // step goes from 0 to 1 once the dialog lists its chosen matches, then from 1 to 2
            // after OK; at step 2 the handler only waits for the message box.
            int step = 0;
            // After thirty seconds in all the dialog is closed, so a stalled add cannot hang the
            // test.
            var deadline = DateTime.Now.AddSeconds(30);
            // A Windows Forms timer ticks on the UI thread through the dialog's message loop, so
            // the handler can touch the controls directly.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The message box is checked before the dialog on every tick. Its text is read
                // from a private field, and then it is closed.
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (box != null)
                {
                    message = Get<string>(box, "msgbox_text");
                    box.Close();
                    return;
                }
                // The dialog is found once and kept; until it is shown, or after it is gone, the
                // tick does nothing.
                form = form ?? Application.OpenForms.OfType<frmAddEmailToRecord>().FirstOrDefault();
                if (form == null || form.IsDisposed || !form.Visible)
                {
                    return;
                }
                // The temporary folder is read on each tick while the dialog is open, so the value
                // seen last is returned even though the folder is deleted afterwards.
                tempFolder = Get<EmailSnapshot>(form, "_email").TempFolder;
                var results = Get<ListView>(form, "lstResults");
                // This branch is reached when a message was read but the dialog still shows, or
                // when time has run out.
                if (message != null || DateTime.Now > deadline)
                {
                    form.Close(); // the add failed: the dialog stays open
                }
                else if (step == 0 && Get<ListView>(form, "lstChosen").Items.Count > 0)
                {
                    step = 1;
                    if (account != null)
                    {
                        var type = Get<ComboBox>(form, "cboType");
                        // Choosing the Account type and typing the name start the dialog's search;
                        // its hits fill lstResults on a later tick.
                        type.SelectedItem = type.Items.Cast<LinkTarget>().First(t => t.ObjectName == "Account");
                        Get<TextBox>(form, "txtSearch").Text = account;
                    }
                }
                else if (step == 1 && (account == null || results.Items.Count > 0))
                {
                    if (account != null)
                    {
                        results.Items[0].Checked = true;
                    }
                    var ok = Get<Button>(form, "btnOk");
                    // PerformClick starts the add, and the next lines run right after it, while
                    // the add may still be under way.
                    ok.PerformClick();
                    if (account != null)
                    {
                        // Unchecking and checking again after OK probes whether the dialog still
                        // takes edits during the add; okWhileBusy records whether OK or the list
                        // was enabled at that moment.
                        results.Items[0].Checked = false;
                        results.Items[0].Checked = true;
                        okWhileBusy = ok.Enabled || results.Enabled;
                    }
                    step = 2;
                }
            };
            timer.Start();
            try
            {
                // This call blocks until the dialog closes, and the timer drives the dialog in the
                // meantime.
                session.Addin.AddEmailToTelraLin();
            }
            finally
            {
                // Disposed in finally, so a failing command does not leave the timer ticking into
                // later tests.
                timer.Dispose();
            }
            return (message, tempFolder, okWhileBusy);
        }

        /// <summary>The add-in's API client, but the first read of one object's fields fails as a dropped connection does.</summary>
        private sealed class FailingOnce : RealProxy
        {
            private readonly IApiClient api;
            /// <summary>
            /// Set to null after the first failure, so every later call passes through to the real
            /// client.
            /// </summary>
            private string failing;

            private FailingOnce(IApiClient api, string objectName) : base(typeof(IApiClient))
            {
                this.api = api;
                failing = objectName;
            }

            /// <summary>
            /// Callers get a transparent proxy typed as IApiClient, and each call on it reaches
            /// Invoke as a message.
            /// </summary>
            public static IApiClient Wrap(IApiClient api, string objectName) => (IApiClient)new FailingOnce(api, objectName).GetTransparentProxy();

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                // Only GetObjectFields whose first argument is the named object fails.
                if (call.MethodName == nameof(IApiClient.GetObjectFields) && (string)call.Args[0] == failing)
                {
                    failing = null;
                    // A ReturnMessage carrying an exception makes the proxy throw that exception
                    // to the caller, as a closed connection would.
                    return new ReturnMessage(new System.Net.WebException("The connection was closed."), call);
                }
                // Every other call runs on the real client, and its result is passed back with no
                // out arguments.
                return new ReturnMessage(call.MethodBase.Invoke(api, call.Args), null, 0, call.LogicalCallContext, call);
            }
        }

        private static T Get<T>(object owner, string field)
        {
            // Reads a private instance field by name; if the field is renamed, GetField returns
            // null and the call throws.
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
    }
}
