using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using TelraLin.OutlookPlugin.SyncServices;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelraLin.OutlookPlugin.Tests
{
    /// <summary>
    /// Starts the add-in as the host does: a fresh registry key and settings folder, a store file
    /// of its own, AddinModule.Start, and Stop on dispose.
    /// </summary>
    internal sealed class AddinSession : IDisposable
    {
        private const string RegistryPath = @"Software\TelraLin\OutlookPlugin\v1";

        public string Folder { get; }
        public Outlook.Application Outlook { get; private set; }
        public AddinModule Addin { get; private set; }
        public ClassFactory Factory => ClassFactory.Instance;
        public TelraLin.Stubs.TelraLinServer.Server Server { get; private set; }

        private AddinSession(string folder)
        {
            Folder = folder;
        }

        /// <summary>A new user: nothing in the registry or the settings folders.</summary>
        public static AddinSession StartNew(string apiUrl = null)
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\TelraLin", false);
            foreach (var root in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                var dir = Path.Combine(Environment.GetFolderPath(root), "TelraLin");
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            if (apiUrl != null)
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue("ApiUrl", apiUrl);
                }
            }
            UseBrowserStandIn();
            var session = new AddinSession(Path.Combine(Path.GetTempPath(), "telralin-test-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(session.Folder);
            session.Restart();
            return session;
        }

        /// <summary>A new user whose add-in points at a server stand-in of its own.</summary>
        public static AddinSession StartWithServer()
        {
            var server = new TelraLin.Stubs.TelraLinServer.Server(0, null);
            server.Start();
            // A redirect port of its own, so that sign-ins of test runs side by side don't meet.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryPath))
            {
                key.SetValue("OAuthRedirectUri", "http://127.0.0.1:" + port + "/oauth/callback/");
            }
            var session = StartNew(server.BaseUrl);
            session.Server = server;
            return session;
        }

        /// <summary>Signs in as the sign-in page does, through MainLogicService, and waits for the descriptors.</summary>
        public void SignIn(bool saveToken = true)
        {
            Factory.MainLogic.AttemptLogin(saveToken);
            for (int i = 0; i < 100 && Factory.UserSettingsLoader.Settings.RemoteDescriptors == null; i++)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Turns contact sync on with the contacts page's default mapping and folder, saved as its
        /// Save does; change adjusts the values first.
        /// </summary>
        public void SaveContactSettings(Action<SyncParameters> change = null)
        {
            var parameters = SyncParameters.CreateDefault(FolderType.Contacts);
            parameters.SyncEnabled = true;
            var settings = parameters.Settings;
            settings.OutlookFolderId = new OutlookFolderId { FolderId = ContactsFolder.EntryID, FolderPath = ContactsFolder.FolderPath };
            parameters.Settings = settings;
            parameters.MapCompanyField = "Name";
            parameters.MapObjectData = new MapObjectData
            {
                MapObjectId = "Contact",
                KeyFields = new[] { Match("Email1Address", "Email") },
                DataFields = new[] { Match("BusinessTelephoneNumber", "Work_Phone"), Match("FirstName", "First_Name"), Match("FullName", "Name"),
                    Match("LastName", "Last_Name"), Match("MobileTelephoneNumber", "Mobile"), Match("Notes", "Description") },
            };
            change?.Invoke(parameters);
            Factory.UserSettingsLoader.Settings.Contacts = parameters;
            Factory.DbRemoteId.SetLastAnchor(FolderType.Contacts, null);
            Addin.HookActiveWindow();
            Factory.UserSettingsLoader.SaveAsync(false).Wait();
        }

        private static FieldMatch Match(string outlook, string telraLin)
        {
            return new FieldMatch { FieldInOutlook = outlook, FieldInTelraLin = telraLin };
        }

        public Outlook.MAPIFolder ContactsFolder => Outlook.Session.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);

        /// <summary>Runs the add-in's sync command and returns its attempt once it has ended.</summary>
        public SyncAttemptDataElement Sync(FolderType folderType, bool fromUi = false)
        {
            Assert.True(Addin.StartSync(folderType, fromUi).Wait(TimeSpan.FromSeconds(60)), "the sync did not end");
            return Factory.SyncAttemptTracker.GetLastAttempt(folderType);
        }

        /// <summary>
        /// Changes a record on the server as another TelraLin client does: a DataAction request with
        /// one row of field elements, e.g. "&lt;Id&gt;20&lt;/Id&gt;&lt;Mobile&gt;1&lt;/Mobile&gt;".
        /// </summary>
        public void ServerAction(string objectName, string action, string row)
        {
            using (var web = new System.Net.WebClient())
            {
                web.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + Factory.PreferenceStorage.AuthenticationToken;
                web.Headers[System.Net.HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                var body = "<Data><" + objectName + ">" + row + "</" + objectName + "></Data>";
                Assert.Contains("<Success>true", web.UploadString(Server.BaseUrl + "DataAction/" + objectName + "?action=" + action, "=" + Uri.EscapeDataString(body)));
            }
        }

        /// <summary>Stops the add-in and starts it again on the same store, as a restart of Outlook does.</summary>
        public void Restart()
        {
            StopAddin();
            Outlook = new Outlook.Application(Path.Combine(Folder, "store.xml"));
            Addin = new AddinModule();
            Addin.Start(Outlook);
            Assert.True(Addin.Initialization.Wait(TimeSpan.FromSeconds(30)), "start-up did not finish");
            Application.DoEvents();
        }

        /// <summary>The sign-in opens the browser with xdg-open: the one in stubs/bin.</summary>
        private static void UseBrowserStandIn()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "bin", "xdg-open")))
            {
                dir = dir.Parent;
            }
            var bin = Path.Combine(dir.FullName, "stubs", "bin");
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (!path.Split(Path.PathSeparator).Contains(bin))
            {
                Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            }
        }

        public static T Find<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T found)
                {
                    return found;
                }
                var inner = Find<T>(child);
                if (inner != null)
                {
                    return inner;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs the action; the first modal dialog it opens (a message box or the folder picker)
        /// is handed to handle, which must close it.
        /// </summary>
        public static void WithDialog(Action action, Action<Form> handle)
        {
            var before = Application.OpenForms.Cast<Form>().ToList();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && !before.Contains(f));
                    if (dialog != null)
                    {
                        timer.Stop();
                        handle(dialog);
                    }
                };
                timer.Start();
                action();
            }
        }

        /// <summary>The text of a message box (Mono's MessageBoxForm keeps it in a field).</summary>
        public static string MessageText(Form messageBox) =>
            (string)messageBox.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(messageBox);

        /// <summary>
        /// Stops the add-in, then finalizes the fonts of its closed panes at once: libgdiplus frees
        /// fonts on the finalizer thread unsafely while this thread makes new ones, and now and then
        /// the test host dies of a double free in GdipDeleteFont.
        /// </summary>
        private void StopAddin()
        {
            Addin?.Stop();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public void Dispose()
        {
            StopAddin();
            Addin = null;
            Server?.Dispose();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
