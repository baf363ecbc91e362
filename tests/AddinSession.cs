using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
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

        /// <summary>Stops the add-in and starts it again on the same store, as a restart of Outlook does.</summary>
        public void Restart()
        {
            Addin?.Stop();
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

        public void Dispose()
        {
            Addin?.Stop();
            Addin = null;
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
