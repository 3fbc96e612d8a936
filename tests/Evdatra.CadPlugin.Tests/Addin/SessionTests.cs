/*
 * Checks how the pane handles sign-in state: a failed login, a successful login, logout, and
 * sessions stored before the harness starts. A successful login writes a session file under the
 * user's application-data folder without the plain token. It also caches permission, limit and
 * capability JSON in the settings. Logout and a session the server refuses both remove that file,
 * which the tests check on disk after driving the pane's buttons.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using Evdatra.CadPlugin.Core.Infrastructure.Auth;
using Evdatra.CadPlugin.Core.Integration;
using Evdatra.CadPlugin.Tests.Support;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Addin
{
    [Collection(EvdatraServerCollection.Name)]
    public class SessionTests
    {
        private readonly EvdatraServerFixture _server;

        public SessionTests(EvdatraServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void LoginStoresEncryptedSessionAndBootstrapAndLogoutClearsThem() => UiThread.Run(() =>
        {
            using (var h = new AddinHarness(_server))
            {
                // A wrong password leaves a single error message, and the login button stays
                // enabled.
                h.Login("designer", "wrong");
                Assert.StartsWith("Ошибка входа в EVDATRA: ", Assert.Single(h.Messages));
                Assert.True(h.Find<Button>("loginButton").Enabled);

                h.Login();
                Assert.True(h.Find<Button>("logoutButton").Enabled);
                // Loads the session back through a store with the add-in's name, giving the plain
                // access token to look for in the file.
                string token = new AuthSessionStore(AddinHarness.PluginName).LoadSession(new Uri(_server.BaseUrl), new CookieContainer()).AccessToken;
                Assert.False(string.IsNullOrEmpty(token));
                Assert.DoesNotContain(token, File.ReadAllText(SessionFile));
                Assert.Equal("designer", h.Settings.LastUsername);
                Assert.Contains("\"cadWrite\":true", h.Settings.CadPermissionsJson);
                Assert.Contains("maxUploadBytes", h.Settings.CadLimitsJson);
                Assert.Contains("\"nodeUsage\":true", h.Settings.CadCapabilitiesJson);
                // The project list fills asynchronously after login, so the test waits for both
                // projects instead of checking at once.
                h.WaitFor(() => h.Find<ListView>("projectList").Items.Count == 2, "the catalog refresh after login");

                h.Click("logoutButton");
                Assert.False(File.Exists(SessionFile));
                Assert.True(h.Find<Button>("loginButton").Enabled);
                Assert.Equal(0, h.Find<ListView>("projectList").Items.Count);
                Assert.Contains("Требуется вход", h.Status);
                // The only message is the earlier login error; logout adds none.
                Assert.Single(h.Messages);
            }
        });

        [Fact]
        public void StoredSessionTheServerRefusesIsReportedInThePane() => UiThread.Run(() =>
        {
            // A session closed on the server by another client: the stored one is dropped.
            string token = StoreSession("designer", "designer123");
            using (var http = new HttpClient())
            using (var logout = new HttpRequestMessage(HttpMethod.Post, _server.BaseUrl + "/api/auth/logout"))
            {
                // Logging out with the stored token ends the session on the server, while the
                // session file stays on disk for the next harness to find.
                logout.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                AddinHarness.Await(() => http.SendAsync(logout)).Dispose();
            }

            using (var h = new AddinHarness(_server))
            {
                h.WaitFor(() => h.Status.Contains("Сессия EVDATRA устарела. Войдите заново."), "the expired session message");
                Assert.True(h.Find<Button>("loginButton").Enabled);
                Assert.False(File.Exists(SessionFile));
            }

            // A user without CAD rights keeps the session but gets no server actions.
            StoreSession("viewer", "viewer123");
            using (var h = new AddinHarness(_server))
            {
                h.WaitFor(() => h.Status.Contains("CAD-доступ запрещен: У пользователя viewer нет прав CAD. Войдите заново или попросите администратора выдать права CAD."), "the CAD access message");
                Assert.True(h.Find<Button>("logoutButton").Enabled);
                // Project selection stays disabled because the user has no CAD rights.
                Assert.False(h.Find<Button>("selectProjectButton").Enabled);
                Assert.True(File.Exists(SessionFile));
            }
        });

        /// <summary>
        /// Path of the session file the add-in writes; tests check whether it exists.
        /// </summary>
        private static string SessionFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AddinHarness.PluginName, "auth-session.json");

        /// <summary>
        /// Logs in through a separate API client that uses the add-in's store name, so the session
        /// is saved where the next harness loads it. Returns the access token.
        /// </summary>
        private string StoreSession(string login, string password)
        {
            using (var api = new EvdatraApiClient(_server.BaseUrl, new AuthSessionStore(AddinHarness.PluginName)))
            {
                return AddinHarness.Await(() => api.LoginAsync(login, password)).AccessToken;
            }
        }
    }
}
