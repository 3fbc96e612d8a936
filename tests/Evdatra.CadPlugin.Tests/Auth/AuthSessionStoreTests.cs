using System;
using System.IO;
using System.Net;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Infrastructure.Auth;
using Evdatra.CadPlugin.Tests.Support;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Auth
{
    // Mono makes the user's ProtectedData key on its first use, and first uses on several threads
    // at once each make their own, so data saved under one fails to load. In the server's
    // collection this test never runs beside the other tests that save sessions.
    [Collection(EvdatraServerCollection.Name)]
    public class AuthSessionStoreTests
    {
        [Fact]
        public void SessionSurvivesSaveAndLoadUntilCleared()
        {
            var folderName = "evdatra-auth-" + Guid.NewGuid().ToString("N");
            var store = new AuthSessionStore(folderName);
            var baseUri = new Uri("http://127.0.0.1:5000/");
            var cookies = new CookieContainer();
            cookies.Add(new Uri(baseUri, "/api/auth/login"), new Cookie("refresh_token", "refresh-secret", "/api/auth") { HttpOnly = true });
            cookies.Add(baseUri, new Cookie("sid", "sid-1", "/"));

            store.SaveSession(baseUri, cookies, "access-secret", new AuthUser { Username = "ivanov" });

            var raw = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folderName, "auth-session.json"));
            Assert.DoesNotContain("access-secret", raw);
            Assert.DoesNotContain("refresh-secret", raw);

            var restored = new CookieContainer();
            var session = new AuthSessionStore(folderName).LoadSession(baseUri, restored);
            Assert.Equal("access-secret", session.AccessToken);
            Assert.Equal("ivanov", session.User.Username);
            var refresh = restored.GetCookies(new Uri(baseUri, "/api/auth/refresh"))["refresh_token"];
            Assert.Equal("refresh-secret", refresh.Value);
            Assert.True(refresh.HttpOnly);
            Assert.Equal("sid-1", restored.GetCookies(baseUri)["sid"].Value);
            Assert.Null(restored.GetCookies(baseUri)["refresh_token"]);

            store.Clear();
            var empty = new CookieContainer();
            var cleared = store.LoadSession(baseUri, empty);
            Assert.Equal(string.Empty, cleared.AccessToken);
            Assert.Null(cleared.User);
            Assert.Equal(0, empty.Count);
        }
    }
}
