/*
 * Exercises EvdatraApiClient against the fixture server and against a small HttpListener. One test
 * covers a session that outlives its short access token by refreshing through the cookie, is
 * restored in a second client and is then logged out. Others cover many requests refreshing at
 * once, and a wrong password or a user without CAD rights. The last uses a base URL with a
 * sub-path: login, and the refresh after restoring, must keep that prefix and send the restored
 * cookie.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Evdatra.CadPlugin.Core.Infrastructure.Auth;
using Evdatra.CadPlugin.Core.Integration;
using Evdatra.CadPlugin.Tests.Support;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Integration
{
    [Collection(EvdatraServerCollection.Name)]
    public class EvdatraApiClientTests
    {
        private readonly EvdatraServerFixture _server;

        public EvdatraApiClientTests(EvdatraServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task SessionIsRefreshedRestoredAndClosed()
        {
            var folder = "evdatra-session-" + Guid.NewGuid().ToString("N");
            // Every client in this test uses the same session folder, which is how the later
            // clients find the first one's saved login.
            using (var api = new EvdatraApiClient(_server.BaseUrl, new AuthSessionStore(folder)))
            {
                await api.LoginAsync("designer", "designer123");
                var cad = new EvdatraCadClient(api);
                // Bootstrap reports the cadWrite permission for the designer account, and the
                // project list includes the fixture's project.
                Assert.True((bool)(await cad.EnsureBootstrapAsync()).Permissions["cadWrite"]);
                Assert.Contains((await cad.ListProjectsAsync()).Items, p => p.ProjectCode == EvdatraServerFixture.ProjectCode);

                // The expired access token is refreshed once through the cookie and the call repeated.
                var version = api.SessionVersion;
                // Waiting past the token lifetime plus half a second makes the access token expire
                // before the next call.
                await Task.Delay(TimeSpan.FromSeconds(EvdatraServerFixture.TokenLifetimeSeconds + 0.5));
                Assert.NotEmpty((await cad.ListProjectsAsync()).Items);
                // SessionVersion goes up by exactly one, so the expired call led to a single
                // refresh.
                Assert.Equal(version + 1, api.SessionVersion);

                using (var restored = new EvdatraApiClient(_server.BaseUrl, new AuthSessionStore(folder)))
                {
                    // CurrentUser is set before this client makes any request, so it comes from
                    // the saved session.
                    Assert.Equal("designer", restored.CurrentUser.Username);
                    await Task.Delay(TimeSpan.FromSeconds(EvdatraServerFixture.TokenLifetimeSeconds + 0.5));
                    // After another expiry, the restored client refreshes with the saved cookie
                    // and the listing still succeeds.
                    Assert.NotEmpty((await new EvdatraCadClient(restored).ListProjectsAsync()).Items);

                    // After logout the saved session is gone: a third client on the same folder
                    // starts unauthorized, and the first client can no longer refresh.
                    await restored.LogoutAsync();
                    Assert.False(restored.IsAuthorized);
                }

                Assert.False(new EvdatraApiClient(_server.BaseUrl, new AuthSessionStore(folder)).IsAuthorized);
                Assert.False(await api.RefreshAsync());
            }
        }

        [Fact]
        public async Task RequestsRefreshingAtOnceDoNotFailEachOther()
        {
            using (var api = new EvdatraApiClient(_server.BaseUrl, new AuthSessionStore("evdatra-session-" + Guid.NewGuid().ToString("N"))))
            {
                await api.LoginAsync("designer", "designer123");
                var cad = new EvdatraCadClient(api);
                await Task.Delay(TimeSpan.FromSeconds(EvdatraServerFixture.TokenLifetimeSeconds + 0.5));

                // Each request finds the token expired and refreshes it, saving the session file.
                var results = await Task.WhenAll(Enumerable.Range(0, 16).Select(_ => cad.ListProjectsAsync()));
                Assert.All(results, r => Assert.NotEmpty(r.Items));
            }
        }

        [Fact]
        public async Task WrongPasswordAndUserWithoutCadRightsAreRefused()
        {
            using (var api = new EvdatraApiClient(_server.BaseUrl))
            {
                var wrong = await Assert.ThrowsAsync<EvdatraApiException>(() => api.LoginAsync("designer", "wrong"));
                // A wrong password surfaces as EvdatraApiException with status 401 and leaves the
                // client unauthorized.
                Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
                Assert.False(api.IsAuthorized);

                await api.LoginAsync("viewer", "viewer123");
                // The viewer account can log in, but CAD calls are refused with 403 and a body
                // naming cad_access_denied.
                var denied = await Assert.ThrowsAsync<EvdatraApiException>(() => new EvdatraCadClient(api).ListProjectsAsync());
                Assert.Equal(HttpStatusCode.Forbidden, denied.StatusCode);
                Assert.Contains("cad_access_denied", denied.ResponseBody);
            }
        }

        [Fact]
        public async Task ServerUnderASubPathGetsItsRequestsAndTheRestoredRefreshCookie()
        {
            // Binding to port 0 gets a free port from the OS. The listener is stopped at once so
            // that HttpListener can take the same port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var root = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            var seen = new List<string>();
            using (var server = new HttpListener())
            {
                // Answers every path, so a request that lost the sub-path is seen too.
                server.Prefixes.Add(root);
                server.Start();
                var answering = Task.Run(async () =>
                {
                    // Exactly two requests are answered, first the login and then the refresh.
                    for (var i = 0; i < 2; i++)
                    {
                        var context = await server.GetContextAsync();
                        seen.Add(context.Request.Url.AbsolutePath + " " + context.Request.Headers["Cookie"]);
                        // Each answer sets a refresh cookie scoped to /evdatra/api/auth. The
                        // cookie therefore goes back only on requests whose path keeps the
                        // /evdatra prefix.
                        context.Response.Headers.Add("Set-Cookie", "evdatra_refresh=r" + i + "; Path=/evdatra/api/auth");
                        // The body is a minimal login answer with an access token and a user,
                        // numbered a0, a1 per request.
                        var body = Encoding.UTF8.GetBytes("{\"accessToken\":\"a" + i + "\",\"user\":{\"username\":\"designer\"}}");
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });

                var folder = "evdatra-session-" + Guid.NewGuid().ToString("N");
                using (var api = new EvdatraApiClient(root + "evdatra", new AuthSessionStore(folder)))
                {
                    // Disposing the first client right after login leaves the saved session as the
                    // only thing the second client can use.
                    await api.LoginAsync("designer", "designer123");
                }

                using (var restored = new EvdatraApiClient(root + "evdatra", new AuthSessionStore(folder)))
                {
                    Assert.True(await restored.RefreshAsync());
                }

                await answering;
                // The login is sent with no cookie. The refresh keeps the /evdatra prefix and
                // carries the r0 cookie restored from the session file.
                Assert.Equal(new[] { "/evdatra/api/auth/login ", "/evdatra/api/auth/refresh evdatra_refresh=r0" }, seen);
            }
        }
    }
}
