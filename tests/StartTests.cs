/*
 * Starts the add-in without a server and checks what it loads: it is the current instance, uses
 * the REST API client and registry preference storage, starts signed out, and opens its settings
 * pane on the sign-in page. Once the session is disposed, the current instance must be cleared.
 */
using System.Windows.Forms;
using TelraLin.OutlookPlugin.CirrusData;
using Xunit;

namespace TelraLin.OutlookPlugin.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsTheAddinAndItsSettingsPaneOpensOnTheSignInPage()
        {
            using (var session = AddinSession.StartNew())
            {
                Assert.Same(session.Addin, AddinModule.CurrentInstance);
                Assert.IsType<RestApiClient>(session.Factory.ApiClient);
                Assert.IsType<RegistryPreferenceStorage>(session.Factory.PreferenceStorage);
                Assert.False(session.Factory.MainLogic.IsLoggedIn);

                session.Addin.ShowSettings();
                // DoEvents lets the pane show before its pages are checked.
                Application.DoEvents();

                var pane = ConfigurationTaskPane.ActiveConfigurationTaskPane;
                Assert.NotNull(pane);
                var signIn = AddinSession.Find<ConfigurationPageLogin>(pane);
                Assert.True(signIn.Visible);
                Assert.False(AddinSession.Find<ConfigurationSyncSettings>(pane).Visible);
            }
            Assert.Null(AddinModule.CurrentInstance);
        }
    }
}
