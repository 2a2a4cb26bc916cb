/*
 * Exercises the version-control API client end to end against a real in-process server. The
 * constructor loads fixed users, releases and a policy from JSON, starts the server on a free
 * loopback port, and Dispose stops it, so each test gets its own server. Tests build clients
 * either anonymously or already logged in as admin. They then check typed calls that throw on
 * failure against raw calls that return a result object.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenmeTor.VcApiServer;
using RenmeTor.VersionControlApi;
using Xunit;

namespace RenmeTor.VersionControlApi.Tests
{
    /// <summary>002's typed and raw calls against the server replacement, started on a free loopback port.</summary>
    public sealed class VcApiClientTests : IDisposable
    {
        /// <summary>
        /// Kept short so the token-expiry tests can outwait an access token by sleeping this many
        /// seconds plus half a second.
        /// </summary>
        private const int TokenLifetimeSeconds = 2;
        private readonly VersionControlServer _server;
        private readonly string _baseAddress;

        public VcApiClientTests()
        {
            // Three releases for the same plugin: 2.0.0 is inactive, so the latest active one must
            // be chosen between 1.2.0 and 1.10.0. The policy forces updates below 1.2.0.
            var data = JsonConvert.DeserializeObject<ServerData>(@"{
              ""token_lifetime_seconds"": " + TokenLifetimeSeconds + @",
              ""users"": [ { ""username"": ""admin"", ""password"": ""pw"", ""role"": ""admin"" } ],
              ""releases"": [
                { ""plugin_name"": ""renmetor"", ""version"": ""1.2.0"", ""changelog"": ""terrain"", ""is_active"": true },
                { ""plugin_name"": ""renmetor"", ""version"": ""1.10.0"", ""changelog"": ""newest"", ""is_active"": true },
                { ""plugin_name"": ""renmetor"", ""version"": ""2.0.0"", ""changelog"": ""withdrawn"", ""is_active"": false } ],
              ""policies"": [ { ""plugin_name"": ""renmetor"", ""force_update_enabled"": true, ""min_force_version"": ""1.2.0"" } ] }");
            // Binding to port 0 makes the OS pick a free port, which is read back and released
            // before the server binds it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new VersionControlServer(data, null);
            _server.Start(port);
            _baseAddress = "http://127.0.0.1:" + port + "/api/v1/";
        }

        /// <summary>
        /// Stopping here lets every test leave the server running; stopping it again after the
        /// unreachable-server test is expected to be harmless.
        /// </summary>
        public void Dispose() => _server.Stop();

        /// <summary>
        /// The client is told it owns the HttpClient, so disposing the client in each using block
        /// also disposes the HttpClient.
        /// </summary>
        private RenmetorVcApiClient NewClient() =>
            new RenmetorVcApiClient(new HttpClient { BaseAddress = new Uri(_baseAddress) }, ownsHttpClient: true);

        private async Task<RenmetorVcApiClient> LoggedInClient()
        {
            var client = NewClient();
            var login = await client.SendAsync<LoginResponse>(RenmetorVcApiEndpoints.AdminAuthLogin, new LoginRequest { Username = "admin", Password = "pw" });
            // Expiry is computed locally from ExpiresIn, e.g. 2 seconds from now, so the client
            // knows when the access token lapses.
            client.SetTokens(login.AccessToken, login.RefreshToken, DateTime.UtcNow.AddSeconds(login.ExpiresIn));
            return client;
        }

        [Fact]
        public async Task ClientCheck_AnswersLatestActiveReleaseAndForcedUpdate()
        {
            using (var client = NewClient())
            {
                // The plugin name differs in case from the stored "renmetor", yet a match is
                // expected.
                var res = await client.ClientCheckAsync(new ClientCheckRequest { Cdk = "CDK-1", PluginName = "RenmeTor", PluginVersion = "1.0.0" });
                // 1.10.0 must win over 1.2.0, which a plain string comparison would get wrong, and
                // inactive 2.0.0 must be skipped. ForceUpdate holds because 1.0.0 is below the
                // 1.2.0 minimum.
                Assert.Equal("1.10.0", res.LatestVersion);
                Assert.Equal("newest", res.Changelog);
                Assert.True(res.ForceUpdate);
            }
        }

        [Fact]
        public async Task FeatureUsage_IsCountedAndReadBackThroughARawCall()
        {
            using (var client = NewClient())
            {
                var usage = new ClientFeatureUsageRequest { Cdk = "CDK-1", PluginName = "renmetor", PluginVersion = "1.2.0" };
                usage.Events.Add(new ClientFeatureUsageEvent { FeatureKey = "plugin.start", Action = "use" });
                // The first event has no Count; the later total of 1 for it shows it defaults to
                // one use.
                usage.Events.Add(new ClientFeatureUsageEvent { FeatureKey = "cmd.rsaimodeler", Action = "use", Count = 3 });
                Assert.Equal(2, (await client.ClientFeatureUsageAsync(usage)).Inserted);
                // The same request object is reused. Dropping plugin.start leaves only
                // cmd.rsaimodeler with Count 3, sent under a second CDK.
                usage.Cdk = "CDK-2";
                usage.Events.RemoveAt(0);
                Assert.Equal(1, (await client.ClientFeatureUsageAsync(usage)).Inserted);
            }
            using (var admin = await LoggedInClient())
            {
                var raw = await admin.SendRawResultAsync(RenmetorVcApiEndpoints.AdminStatsFeatureUsageTop, query: new System.Collections.Generic.Dictionary<string, string> { ["action"] = "use" });
                Assert.True(raw.Ok, raw.ErrorMessage);
                var top = JsonConvert.DeserializeObject<FeatureUsageTopResponse>(raw.BodyText);
                // Items come ordered by total: cmd.rsaimodeler has 3 + 3 = 6 from two CDKs, ahead
                // of plugin.start with 1 from CDK-1 alone.
                Assert.Equal("cmd.rsaimodeler", top.Items[0].FeatureKey);
                Assert.Equal(6, top.Items[0].TotalCount);
                Assert.Equal(2, top.Items[0].UniqueCdks);
                Assert.Equal(1, top.Items[1].TotalCount);
            }
        }

        [Fact]
        public async Task MalformedUsageBatch_GivesTheClientsErrorWithInvalidArgument()
        {
            using (var client = NewClient())
            {
                // No events and no version makes the batch invalid on the server.
                var empty = new ClientFeatureUsageRequest { Cdk = "CDK-1", PluginName = "renmetor" };
                var ex = await Assert.ThrowsAsync<RenmetorVcApiException>(() => client.ClientFeatureUsageAsync(empty));
                Assert.Equal(HttpStatusCode.BadRequest, ex.StatusCode);
                Assert.Contains("INVALID_ARGUMENT", ex.ResponseText);

                // The same bad request sent raw does not throw. It reports the 400 in the result,
                // with a failure prefix on the message and the server's body kept.
                var raw = await client.SendRawResultAsync(RenmetorVcApiEndpoints.ClientFeatureUsage, empty);
                Assert.False(raw.Ok);
                Assert.Equal(HttpStatusCode.BadRequest, raw.StatusCode);
                Assert.StartsWith("请求失败 (HTTP 400)：", raw.ErrorMessage);
                Assert.Contains("INVALID_ARGUMENT", raw.BodyText);
            }
        }

        [Fact]
        public async Task UnreachableServer_GivesAFailedResultWithoutStatus()
        {
            // With the listener stopped, the request never gets an HTTP response.
            _server.Stop();
            using (var client = NewClient())
            {
                var raw = await client.SendRawResultAsync(RenmetorVcApiEndpoints.ClientCheck, new ClientCheckRequest());
                Assert.False(raw.Ok);
                // A zero status marks a transport failure rather than any HTTP status, and its
                // message uses a different prefix from the HTTP-failure case.
                Assert.Equal((HttpStatusCode)0, raw.StatusCode);
                Assert.StartsWith("请求异常：", raw.ErrorMessage);
            }
        }

        [Fact]
        public async Task AdminMe_AfterLoginAndAfterTheTokenExpires_RefreshesAndRetries()
        {
            using (var client = await LoggedInClient())
            {
                Assert.Equal("admin", (await client.AdminMeAsync()).Username);
                // Waiting past the 2-second lifetime makes the second call hit an expired token,
                // which the client must refresh before retrying.
                await Task.Delay(TimeSpan.FromSeconds(TokenLifetimeSeconds + 0.5));
                var me = await client.AdminMeAsync();
                Assert.Equal("admin", me.Username);
                Assert.Equal("admin", me.Role);
            }
        }

        [Fact]
        public async Task AdminMe_AfterTheTokenExpiresWithItsExpiryUnknown_RefreshesAndRetries()
        {
            using (var client = NewClient())
            {
                var login = await client.SendAsync<LoginResponse>(RenmetorVcApiEndpoints.AdminAuthLogin, new LoginRequest { Username = "admin", Password = "pw" });
                // MinValue leaves the expiry unknown, so the client cannot refresh ahead of time.
                // Success shows it recovers after the server rejects the token.
                client.SetTokens(login.AccessToken, login.RefreshToken, DateTime.MinValue);
                await Task.Delay(TimeSpan.FromSeconds(TokenLifetimeSeconds + 0.5));
                Assert.Equal("admin", (await client.AdminMeAsync()).Username);
            }
        }

        [Fact]
        public async Task AdminMe_WithAnExpiredTokenAndNoRefreshToken_ThrowsTheServers401()
        {
            using (var client = await LoggedInClient())
            {
                var login = await client.SendAsync<LoginResponse>(RenmetorVcApiEndpoints.AdminAuthLogin, new LoginRequest { Username = "admin", Password = "pw" });
                // An empty refresh token leaves no way to renew, so the server's 401 reaches the
                // caller as an exception.
                client.SetTokens(login.AccessToken, "", DateTime.UtcNow.AddSeconds(login.ExpiresIn));
                await Task.Delay(TimeSpan.FromSeconds(TokenLifetimeSeconds + 0.5));
                var ex = await Assert.ThrowsAsync<RenmetorVcApiException>(() => client.AdminMeAsync());
                Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
                Assert.Contains("UNAUTHENTICATED", ex.ResponseText);
            }
        }
    }
}
