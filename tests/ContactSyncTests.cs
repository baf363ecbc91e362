using System;
using System.IO;
using System.Linq;
using System.Threading;
using Redemption;
using TelraLin.OutlookPlugin.SyncServices;
using Xunit;

namespace TelraLin.OutlookPlugin.Tests
{
    public class ContactSyncTests
    {
        // The server keeps whole seconds: a change made in the second of the last sync is not seen.
        private static readonly TimeSpan NextSecond = TimeSpan.FromSeconds(2.1);

        [Fact]
        public void ASyncMovesContactsBothWaysAndASecondSyncChangesNothing()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                session.SaveContactSettings(p =>
                {
                    p.Settings = With(p.Settings, SyncConflictResolution.OutlookAlwaysWins);
                    p.MapAddressData = new MapAddressData { MapAddressType = MapAddressType.Business, CityField = "City" };
                });
                // These bytes are attached as the contact's picture and must come back unchanged
                // from the server.
                var picture = new byte[] { 1, 2, 3 };
                var olga = AddContact(session, "Olga Berg", "olga@example.com", "Fabrikam Ltd");
                olga.BusinessAddressCity = "Oslo";
                var file = Path.GetTempFileName();
                File.WriteAllBytes(file, picture);
                olga.AddPicture(file);
                olga.Save();
                File.Delete(file);
                // Sensitivity 2 makes this contact private, and the next contact gets empty
                // categories. Each of them is counted once among the skipped.
                var pia = AddContact(session, "Pia Private", "pia@example.com", "");
                pia.Sensitivity = 2;
                pia.Save();
                AddContact(session, "Nico Plain", "nico@example.com", "", categories: "");

                var attempt = session.Sync(FolderType.Contacts, fromUi: true);

                Assert.Null(attempt.Error);
                Assert.Equal((1, 1), (attempt.SkippedPrivate, attempt.SkippedNoCategory));
                var maria = Contact(session, "Maria Anders");
                // A seeded server contact arrives with its company, the TelraLin category and its
                // city in the business address.
                Assert.Equal(("Northwind Traders", "TelraLin", "Berlin"), (maria.CompanyName, maria.Categories, maria.BusinessAddressCity));
                Assert.Equal(session.Server.GetFile("Contact", "Picture", "20"), PictureOf(maria));
                var record = session.Server.GetRecords("Contact").Single(r => r["Email"] == "olga@example.com");
                // The company name is looked up among the server's accounts by the Name field, and
                // that account's Id goes into AccountId. The city follows MapAddressData.
                Assert.Equal(("Olga Berg", "11", "Oslo"), (record["Name"], record["AccountId"], record["City"]));
                Assert.Equal(picture, session.Server.GetFile("Contact", "Picture", record["Id"]));
                // The local id store pairs the new contact's EntryID with the Id of the record the
                // sync created.
                Assert.Equal(record["Id"], session.Factory.DbRemoteId.ByEntryId(olga.EntryID).ApiEntity.Id);

                Thread.Sleep(NextSecond);
                olga = Contact(session, "Olga Berg");
                olga.MobileTelephoneNumber = "+47 400 00 001";
                olga.Save();
                // Each side changes a different contact, so there is no conflict and both changes
                // travel.
                session.ServerAction("Contact", "update", "<Id>20</Id><Mobile>+49 170 0000002</Mobile>");
                session.Sync(FolderType.Contacts);

                Assert.Equal("+47 400 00 001", session.Server.GetRecords("Contact").Single(r => r["Id"] == record["Id"])["Mobile"]);
                Assert.Equal("+49 170 0000002", Contact(session, "Maria Anders").MobileTelephoneNumber);

                // After a restart the mappings kept in the registry and the anchor still hold.
                var store = File.ReadAllText(session.Outlook.StoreFile);
                var records = Dump(session);
                session.Restart();
                var log = new StringWriter();
                // The server log captures the requests. The query must filter on ModificationDate,
                // which shows the anchor stored before the restart was used.
                session.Server.Log = log;
                attempt = session.Sync(FolderType.Contacts);

                Assert.Null(attempt.Error);
                Assert.Empty(attempt.Objects);
                Assert.Equal(store, File.ReadAllText(session.Outlook.StoreFile));
                Assert.Equal(records, Dump(session));
                Assert.Contains("from Contact where OwnerId=1 AND ModificationDate>", Uri.UnescapeDataString(log.ToString()));
            }
        }

        [Theory]
        [InlineData(SyncConflictResolution.OutlookAlwaysWins, "+49 1 outlook")]
        [InlineData(SyncConflictResolution.TelraLinAlwaysWins, "+49 2 telralin")]
        public void AChangeOnBothSidesFollowsTheConflictRule(SyncConflictResolution rule, string winner)
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                session.SaveContactSettings(p => p.Settings = With(p.Settings, rule));
                session.Sync(FolderType.Contacts);

                Thread.Sleep(NextSecond);
                var thomas = Contact(session, "Thomas Hardy");
                thomas.MobileTelephoneNumber = "+49 1 outlook";
                thomas.Save();
                // The same contact's mobile is changed on both sides in one interval. The rule
                // picks whose value both sides end with.
                session.ServerAction("Contact", "update", "<Id>21</Id><Mobile>+49 2 telralin</Mobile>");
                session.Sync(FolderType.Contacts);

                Assert.Equal(winner, Contact(session, "Thomas Hardy").MobileTelephoneNumber);
                Assert.Equal(winner, session.Server.GetRecords("Contact").Single(r => r["Id"] == "21")["Mobile"]);
            }
        }

        [Theory]
        [InlineData("", "Fabrikam Ltd", "Empty: E-mail 1")]
        [InlineData("uma@example.com", "Smith & Sons", "Account not found: 'Smith & Sons'")]
        public void AnOutlookContactThatCannotBeSentIsReportedAndNotSent(string email, string company, string error)
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                // Sync runs one way only, from Outlook, so the seeded server contacts do not come
                // in, and this contact is the only object reported.
                session.SaveContactSettings(p => p.Settings = With(p.Settings, SyncConflictResolution.OutlookAlwaysWins, SyncDirection.OutlookToTelraLin));
                AddContact(session, "Uma Stone", email, company);

                var attempt = session.Sync(FolderType.Contacts);

                var result = Assert.Single(attempt.Objects);
                // An empty e-mail fails as an empty key field. A company with no server account
                // fails the account lookup, and neither contact is sent.
                Assert.Equal(("Uma Stone", false, error), (result.Data.ToString(), result.Success, result.ErrorDescription));
                Assert.DoesNotContain(session.Server.GetRecords("Contact"), r => r["Name"] == "Uma Stone");
            }
        }

        [Fact]
        public void ARecordDeletedInTelraLinDeletesItsContact()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                session.SaveContactSettings();
                session.Sync(FolderType.Contacts);

                // Record 20 is the seeded contact that is deleted here; the sync must remove its
                // Outlook contact and leave the others alone.
                session.ServerAction("Contact", "delete", "<Id>20</Id>");
                var attempt = session.Sync(FolderType.Contacts);

                Assert.Contains(attempt.Objects, o => o.IsDeleted && o.Success && o.Data.ToString() == "Maria Anders");
                Assert.Null(Contact(session, "Maria Anders"));
                Assert.NotNull(Contact(session, "Thomas Hardy"));
            }
        }

        /// <summary>Before sign-in no descriptors are loaded; signed in, the server is gone.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ASyncThatCannotRunEndsWithItsError(bool signedIn)
        {
            using (var session = AddinSession.StartWithServer())
            {
                // Without a sign-in no descriptors are loaded, so the sync ends with SyncNotReady.
                // Signed in with the server stopped, the connection is refused.
                if (signedIn)
                {
                    session.SignIn();
                    session.SaveContactSettings();
                    session.Server.Stop();
                }

                var attempt = session.Sync(FolderType.Contacts);

                Assert.Equal((false, Properties.Resources.Stage_FinishedWithError), (attempt.Success, attempt.CurrentStage));
                Assert.Contains(signedIn ? "refused" : Properties.Resources.SyncNotReady, attempt.Error);
            }
        }

        [Fact]
        public void WithNoContactFieldRelatedToTheCompanyObjectTheAccountIdFieldIsTheConfiguredOne()
        {
            var parameters = SyncParameters.CreateDefault(FolderType.Contacts);
            parameters.MapObjectData = new MapObjectData { MapObjectId = "Contact" };
            // The only lookup field relates to User and not to the company object, so AccountId is
            // the answer.
            var contact = new CirrusData.ObjectDescriptor
            {
                ApiName = "Contact",
                Fields = new[] { new CirrusData.FieldDescriptor { Name = "OwnerId", DataType = CirrusData.FieldDataType.LookupRelationship, RelatedObjectTypes = "User" } },
            };

            Assert.Equal("AccountId", parameters.MapLocalAccountIdField(new[] { contact }));
        }

        /// <summary>
        /// Changes the given settings and returns them; callers must assign the result back to
        /// p.Settings.
        /// </summary>
        private static SyncSettings With(SyncSettings settings, SyncConflictResolution rule, SyncDirection direction = SyncDirection.BothWays)
        {
            settings.SyncDirection = direction;
            settings.ConflictBehavior = rule;
            return settings;
        }

        private static IRDOContactItem AddContact(AddinSession session, string fullName, string email, string company, string categories = "TelraLin")
        {
            var contact = (IRDOContactItem)Folder(session).Items.Add(rdoItemType.olContactItem);
            // The name is split at spaces, and the first two parts are the first and last name. A
            // name with no space throws at index 1.
            contact.FirstName = fullName.Split(' ')[0];
            contact.LastName = fullName.Split(' ')[1];
            contact.Email1Address = email;
            contact.CompanyName = company;
            contact.Categories = categories;
            contact.Save();
            return contact;
        }

        /// <summary>The contact of that name on the Redemption side, which has every field; null when there is none.</summary>
        private static IRDOContactItem Contact(AddinSession session, string fullName)
        {
            var items = Folder(session).Items;
            // GetFirst and GetNext walk the items until they return null. The first full-name
            // match is returned.
            for (var item = items.GetFirst(); item != null; item = items.GetNext())
            {
                if (((IRDOContactItem)item).FullName == fullName)
                {
                    return (IRDOContactItem)item;
                }
            }
            return null;
        }

        private static RDOFolder Folder(AddinSession session)
        {
            var rdo = RedemptionLoader.new_RDOSession();
            rdo.MAPIOBJECT = session.Outlook.Session.MAPIOBJECT;
            return rdo.GetFolderFromID(session.ContactsFolder.EntryID);
        }

        private static byte[] PictureOf(IRDOContactItem contact)
        {
            var path = Path.GetTempFileName();
            // The first attachment, at index 1, is taken as the picture. It is saved to a
            // temporary file and read back.
            contact.Attachments.Item(1).SaveAsFile(path);
            var bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return bytes;
        }

        private static string Dump(AddinSession session)
        {
            // Each record becomes one line of its fields sorted by key, so that two dumps of the
            // same data compare equal.
            return string.Join("\n", session.Server.GetRecords("Contact", true).Select(r => string.Join(",", r.OrderBy(f => f.Key))));
        }
    }
}
