/*
 * Checks the sign-in session kept by MainLogic against the test server. Signing in sets the user
 * and loads the remote object descriptors, and sign-out ends the session. A restart keeps the
 * session only when the token was saved. An expired access token is renewed on the next API call,
 * while a revoked refresh token ends the session.
 */
using System;
using System.Linq;
using Xunit;

namespace TelraLin.OutlookPlugin.Tests
{
    public class SignInTests
    {
        [Fact]
        public void SignInShowsTheUserAndFetchesTheDescriptorsAndSignOutEndsTheSession()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn(saveToken: true);

                var mainLogic = session.Factory.MainLogic;
                Assert.True(mainLogic.IsLoggedIn);
                Assert.Equal("ada.lund@example.com", mainLogic.LoginUserId);
                var contact = session.Factory.UserSettingsLoader.Settings.RemoteDescriptors.Single(d => d.ApiName == "Contact");
                Assert.Contains(contact.Fields, f => f.Name == "Last_Name");

                mainLogic.Logout();
                Assert.False(mainLogic.IsLoggedIn);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ARestartKeepsTheSessionOnlyWhenRemembered(bool remember)
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn(remember);
                session.Restart();
                // The expected state equals the flag: a saved token survives Restart and an
                // unsaved one does not.
                Assert.Equal(remember, session.Factory.MainLogic.IsLoggedIn);
            }
        }

        [Fact]
        public void AnExpiredAccessTokenIsRefreshed()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                // Only the access token is expired, so the call must refresh it and still return
                // the fields.
                session.Server.ExpireAccessTokens();

                Assert.NotEmpty(session.Factory.ApiClient.GetObjectFields("Account"));
                Assert.True(session.Factory.MainLogic.IsLoggedIn);
            }
        }

        [Fact]
        public void ARefusedRefreshClearsTheSession()
        {
            using (var session = AddinSession.StartWithServer())
            {
                session.SignIn();
                // The refresh token is revoked first, so the refresh triggered by the expired
                // token is refused, the call throws and the session is cleared.
                session.Server.RevokeRefreshTokens();
                session.Server.ExpireAccessTokens();

                Assert.ThrowsAny<Exception>(() => session.Factory.ApiClient.GetObjectFields("Account"));
                Assert.False(session.Factory.MainLogic.IsLoggedIn);
            }
        }
    }
}
