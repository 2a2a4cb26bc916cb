/*
 * A typed HTTP client for a plugin version-control service, with JSON request and response classes
 * for plugins, users, releases, check-ins, policies, login and feature usage. Each call names a
 * RenmetorVcApiEndpoint, which carries the method, the path template and whether a bearer token is
 * needed. The request is built from the path, route values and query, sent through the supplied
 * HttpClient, and the body is returned as text, as a deserialized object, or as a
 * RenmetorVcApiRawResult. Access and refresh tokens are held in shared fields. When a bearer
 * endpoint answers 401, the client refreshes once under a semaphore and retries the request once.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RenmeTor.VersionControlApi
{
    /// <summary>
    /// Plugin record as the server returns it. A string property absent from the JSON keeps its ""
    /// initializer rather than becoming null.
    /// </summary>
    public sealed class PluginDto
    {
        [JsonProperty("is_active")]
        public bool IsActive { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("display_name")]
        public string DisplayName { get; set; } = "";

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; } = "";
    }

    /// <summary>
    /// List envelope for plugins. Items starts as an empty list, so a response without "items"
    /// still gives a usable, empty collection.
    /// </summary>
    public sealed class PluginListResponse
    {
        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("items")]
        public System.Collections.Generic.List<PluginDto> Items { get; set; } = new System.Collections.Generic.List<PluginDto>();
    }

    /// <summary>
    /// Body for creating a plugin. IsActive is nullable and the default serializer settings include
    /// nulls, so an unset value is sent as "is_active": null.
    /// </summary>
    public sealed class PluginCreateRequest
    {
        [JsonProperty("is_active")]
        public bool? IsActive { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("display_name")]
        public string DisplayName { get; set; } = "";
    }

    /// <summary>
    /// Patch body with no initializers. Unset properties are serialized as JSON null, not left out,
    /// because SerializeObject is called with default settings.
    /// </summary>
    public sealed class PluginPatchRequest
    {
        [JsonProperty("display_name")]
        public string DisplayName { get; set; }

        [JsonProperty("is_active")]
        public bool? IsActive { get; set; }
    }

    /// <summary>
    /// User record returned by the admin user endpoints. Timestamps stay as raw strings and are not
    /// parsed.
    /// </summary>
    public sealed class UserDto
    {
        [JsonProperty("is_disabled")]
        public bool IsDisabled { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; } = "";

        [JsonProperty("role")]
        public string Role { get; set; } = "";

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; } = "";

        [JsonProperty("updated_at")]
        public string UpdatedAt { get; set; } = "";
    }

    /// <summary>
    /// Body for creating a user. The password travels in the JSON body as given.
    /// </summary>
    public sealed class UserCreateRequest
    {
        [JsonProperty("username")]
        public string Username { get; set; } = "";

        [JsonProperty("password")]
        public string Password { get; set; } = "";

        [JsonProperty("role")]
        public string Role { get; set; } = "";
    }

    /// <summary>
    /// Partial user update. A null Role or IsDisabled is still written to the JSON as null.
    /// </summary>
    public sealed class UserPatchRequest
    {
        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("is_disabled")]
        public bool? IsDisabled { get; set; }
    }

    public sealed class UserListResponse
    {
        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("items")]
        public System.Collections.Generic.List<UserDto> Items { get; set; } = new System.Collections.Generic.List<UserDto>();
    }

    /// <summary>
    /// Body for setting a user's password without supplying the old one.
    /// </summary>
    public sealed class ResetPasswordRequest
    {
        [JsonProperty("new_password")]
        public string NewPassword { get; set; } = "";
    }

    /// <summary>
    /// Body for changing a password, with both the old and the new value.
    /// </summary>
    public sealed class ChangePasswordRequest
    {
        [JsonProperty("old_password")]
        public string OldPassword { get; set; } = "";

        [JsonProperty("new_password")]
        public string NewPassword { get; set; } = "";
    }

    /// <summary>
    /// Credentials body for logging in.
    /// </summary>
    public sealed class LoginRequest
    {
        [JsonProperty("username")]
        public string Username { get; set; } = "";

        [JsonProperty("password")]
        public string Password { get; set; } = "";
    }

    /// <summary>
    /// One check-in record. Every field is a string, including the id and the timestamp.
    /// </summary>
    public sealed class CheckinDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; } = "";

        [JsonProperty("cdk")]
        public string Cdk { get; set; } = "";

        [JsonProperty("plugin_version")]
        public string PluginVersion { get; set; } = "";

        [JsonProperty("rhino_version")]
        public string RhinoVersion { get; set; } = "";

        [JsonProperty("os_version")]
        public string OsVersion { get; set; } = "";
    }

    /// <summary>
    /// List envelope for check-ins, with the total count next to the returned items.
    /// </summary>
    public sealed class CheckinListResponse
    {
        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("items")]
        public System.Collections.Generic.List<CheckinDto> Items { get; set; } = new System.Collections.Generic.List<CheckinDto>();
    }

    /// <summary>
    /// Check-in envelope that carries only items, with no total field.
    /// </summary>
    public sealed class CheckinItemsResponse
    {
        [JsonProperty("items")]
        public System.Collections.Generic.List<CheckinDto> Items { get; set; } = new System.Collections.Generic.List<CheckinDto>();
    }

    /// <summary>
    /// A single usage event. Count defaults to 1, so an event built without setting it reports one
    /// use.
    /// </summary>
    public sealed class ClientFeatureUsageEvent
    {
        [JsonProperty("feature_key")]
        public string FeatureKey { get; set; } = "";

        [JsonProperty("action")]
        public string Action { get; set; } = "";

        [JsonProperty("count")]
        public int Count { get; set; } = 1;
    }

    /// <summary>
    /// Batch of usage events sent together with the key and plugin identity.
    /// </summary>
    public sealed class ClientFeatureUsageRequest
    {
        [JsonProperty("cdk")]
        public string Cdk { get; set; } = "";

        [JsonProperty("plugin_name")]
        public string PluginName { get; set; } = "";

        [JsonProperty("plugin_version")]
        public string PluginVersion { get; set; } = "";

        [JsonProperty("events")]
        public System.Collections.Generic.List<ClientFeatureUsageEvent> Events { get; set; } = new System.Collections.Generic.List<ClientFeatureUsageEvent>();
    }

    /// <summary>
    /// Reply to a usage upload, giving the number of events the server reports as inserted.
    /// </summary>
    public sealed class ClientFeatureUsageResponse
    {
        [JsonProperty("inserted")]
        public int Inserted { get; set; }
    }

    /// <summary>
    /// Body the client-check endpoint receives: key, plugin name, plugin version, host application
    /// version and OS version.
    /// </summary>
    public sealed class ClientCheckRequest
    {
        [JsonProperty("cdk")]
        public string Cdk { get; set; } = "";

        [JsonProperty("plugin_name")]
        public string PluginName { get; set; } = "";

        [JsonProperty("plugin_version")]
        public string PluginVersion { get; set; } = "";

        [JsonProperty("rhino_version")]
        public string RhinoVersion { get; set; } = "";

        [JsonProperty("os_version")]
        public string OsVersion { get; set; } = "";
    }

    /// <summary>
    /// Client-check reply, telling whether an update is forced and giving the latest version and
    /// its changelog.
    /// </summary>
    public sealed class ClientCheckResponse
    {
        [JsonProperty("force_update")]
        public bool ForceUpdate { get; set; }

        [JsonProperty("latest_version")]
        public string LatestVersion { get; set; } = "";

        [JsonProperty("changelog")]
        public string Changelog { get; set; } = "";
    }

    /// <summary>
    /// Body sent by TryRefreshAsync to exchange a refresh token.
    /// </summary>
    public sealed class RefreshRequest
    {
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; } = "";
    }

    /// <summary>
    /// Token reply from login or refresh. ExpiresIn is in seconds, and TryRefreshAsync turns it
    /// into an absolute UTC expiry.
    /// </summary>
    public sealed class LoginResponse
    {
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("access_token")]
        public string AccessToken { get; set; } = "";

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; } = "";
    }

    /// <summary>
    /// Identity of the current admin token, as returned by AdminMeAsync.
    /// </summary>
    public sealed class MeResponse
    {
        [JsonProperty("username")]
        public string Username { get; set; } = "";

        [JsonProperty("role")]
        public string Role { get; set; } = "";
    }

    /// <summary>
    /// Update policy for a plugin. RulesJson is typed as object, so Newtonsoft hands any JSON
    /// object or array back as a JToken, not as a typed class.
    /// </summary>
    public sealed class PolicyDto
    {
        [JsonProperty("force_update_enabled")]
        public bool ForceUpdateEnabled { get; set; }

        [JsonProperty("min_force_version")]
        public string MinForceVersion { get; set; }

        [JsonProperty("latest_version_override")]
        public string LatestVersionOverride { get; set; }

        [JsonProperty("rules_json")]
        public object RulesJson { get; set; }

        [JsonProperty("plugin_name")]
        public string PluginName { get; set; } = "";
    }

    /// <summary>
    /// Body for creating a release. IsActive is a plain bool and is always sent, as false unless it
    /// is set.
    /// </summary>
    public sealed class ReleaseCreateRequest
    {
        [JsonProperty("published_at")]
        public string PublishedAt { get; set; }

        [JsonProperty("is_active")]
        public bool IsActive { get; set; }

        [JsonProperty("plugin_name")]
        public string PluginName { get; set; } = "";

        [JsonProperty("version")]
        public string Version { get; set; } = "";

        [JsonProperty("changelog")]
        public string Changelog { get; set; } = "";
    }

    /// <summary>
    /// Partial release update. Nullable fields left unset are sent as JSON null.
    /// </summary>
    public sealed class ReleasePatchRequest
    {
        [JsonProperty("is_active")]
        public bool? IsActive { get; set; }

        [JsonProperty("changelog")]
        public string Changelog { get; set; }
    }

    /// <summary>
    /// Release record as the server returns it. PublishedAt has no initializer and may be null.
    /// </summary>
    public sealed class ReleaseDto
    {
        [JsonProperty("is_active")]
        public bool IsActive { get; set; }

        [JsonProperty("published_at")]
        public string PublishedAt { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("plugin_name")]
        public string PluginName { get; set; } = "";

        [JsonProperty("version")]
        public string Version { get; set; } = "";

        [JsonProperty("changelog")]
        public string Changelog { get; set; } = "";

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; } = "";
    }

    /// <summary>
    /// List envelope for releases.
    /// </summary>
    public sealed class ReleaseListResponse
    {
        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("items")]
        public System.Collections.Generic.List<ReleaseDto> Items { get; set; } = new System.Collections.Generic.List<ReleaseDto>();
    }

    /// <summary>
    /// Immutable description of one API route. A default(RenmetorVcApiEndpoint) skips the
    /// constructor, so its Method and Path are null and its auth flag is false.
    /// </summary>
    public readonly struct RenmetorVcApiEndpoint
    {
        public HttpMethod Method { get; }
        public string Path { get; }
        public bool RequiresBearerAuth { get; }

        public RenmetorVcApiEndpoint(HttpMethod method, string path, bool requiresBearerAuth = false)
        {
            // A null method falls back to GET, and a null path becomes "", which resolves to the
            // HttpClient base address.
            Method = method ?? HttpMethod.Get;
            Path = path ?? "";
            RequiresBearerAuth = requiresBearerAuth;
        }
    }

    /// <summary>
    /// Stateful client. The token fields are shared by every call on one instance. Only the refresh
    /// step is serialized by the semaphore; ordinary requests read the tokens without locking.
    /// </summary>
    public sealed class RenmetorVcApiClient : IDisposable
    {
        /// <summary>
        /// Every request goes through this HttpClient, so its BaseAddress must be set by the caller
        /// before any relative URL can resolve.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Decides whether Dispose also disposes the HttpClient.
        /// </summary>
        private readonly bool _ownsHttpClient;

        private string _accessToken = "";
        private string _refreshToken = "";
        /// <summary>
        /// DateTime.MinValue means the expiry is unknown, and IsAccessTokenExpiredOrMissing then
        /// treats the token as still valid.
        /// </summary>
        private DateTime _accessTokenExpiresAtUtc = DateTime.MinValue;
        /// <summary>
        /// Count of one, so at most one refresh request is in flight per client.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);

        public RenmetorVcApiClient(HttpClient httpClient, bool ownsHttpClient = false)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _ownsHttpClient = ownsHttpClient;
        }

        /// <summary>
        /// Seeds the token state, for example after a login call. Null tokens become "". Pass
        /// DateTime.MinValue when the expiry is unknown.
        /// </summary>
        public void SetTokens(string accessToken, string refreshToken, DateTime accessTokenExpiresAtUtc)
        {
            _accessToken = accessToken ?? "";
            _refreshToken = refreshToken ?? "";
            _accessTokenExpiresAtUtc = accessTokenExpiresAtUtc;
        }

        /// <summary>
        /// Uses the throwing SendAsync path with no query or route values. Failures surface as
        /// RenmetorVcApiException.
        /// </summary>
        public Task<ClientCheckResponse> ClientCheckAsync(ClientCheckRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync<ClientCheckResponse>(RenmetorVcApiEndpoints.ClientCheck, request, null, null, cancellationToken);
        }

        public Task<ClientFeatureUsageResponse> ClientFeatureUsageAsync(ClientFeatureUsageRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync<ClientFeatureUsageResponse>(RenmetorVcApiEndpoints.ClientFeatureUsage, request, null, null, cancellationToken);
        }

        /// <summary>
        /// Body-less call that leans on the bearer token set through SetTokens or refresh.
        /// </summary>
        public Task<MeResponse> AdminMeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync<MeResponse>(RenmetorVcApiEndpoints.AdminAuthMe, null, null, null, cancellationToken);
        }

        /// <summary>
        /// Returns the success body as text. Errors throw, after one refresh-and-retry on 401.
        /// </summary>
        public Task<string> SendRawAsync(RenmetorVcApiEndpoint endpoint, object body = null, System.Collections.Generic.IDictionary<string, string> query = null, System.Collections.Generic.IDictionary<string, string> routeValues = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendRawInternalAsync(endpoint, body, query, routeValues, cancellationToken);
        }

        /// <summary>
        /// Non-throwing variant. HTTP failures come back as a failed result with the real status.
        /// Transport errors and cancellation come back with status 0 and an empty body.
        /// </summary>
        public async Task<RenmetorVcApiRawResult> SendRawResultAsync(RenmetorVcApiEndpoint endpoint, object body = null, System.Collections.Generic.IDictionary<string, string> query = null, System.Collections.Generic.IDictionary<string, string> routeValues = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                // 首次尝试
                var first = await SendRawResultOnceAsync(endpoint, body, query, routeValues, cancellationToken).ConfigureAwait(false);
                // Any success status returns at once, without refresh logic.
                if (first.Ok) return first;

                // 401 且需要鉴权：尝试刷新后重试一次
                if (first.StatusCode == HttpStatusCode.Unauthorized && endpoint.RequiresBearerAuth)
                {
                    try
                    {
                        // Refresh is attempted only for a 401 on an endpoint flagged for bearer
                        // auth. Other failures, such as a 403, are returned untouched.
                        var refreshed = await TryRefreshAsync(cancellationToken).ConfigureAwait(false);
                        if (refreshed)
                        {
                            // The retry result is returned whatever it is, so a second 401 is not
                            // refreshed again.
                            return await SendRawResultOnceAsync(endpoint, body, query, routeValues, cancellationToken).ConfigureAwait(false);
                        }
                    }
                    catch
                    {
                        // 刷新失败则保留原始 401 结果
                    }
                }

                // Reached when the first attempt failed and either no refresh was possible or the
                // refresh reported false.
                return first;
            }
            catch (OperationCanceledException oce)
            {
                // These outer handlers catch exceptions thrown before the inner try, such as an
                // invalid relative URI from BuildRelativeUrl or the HttpRequestMessage
                // constructor.
                return RenmetorVcApiRawResult.Fail((HttpStatusCode)0, "", "请求超时或被取消：" + oce.Message);
            }
            catch (Exception ex)
            {
                return RenmetorVcApiRawResult.Fail((HttpStatusCode)0, "", "请求异常：" + ex.Message);
            }
        }

        /// <summary>
        /// Exception-style variant: non-success statuses throw RenmetorVcApiException, and a blank
        /// body also throws, even on a 2xx response such as 204.
        /// </summary>
        public async Task<T> SendAsync<T>(RenmetorVcApiEndpoint endpoint, object body = null, System.Collections.Generic.IDictionary<string, string> query = null, System.Collections.Generic.IDictionary<string, string> routeValues = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Non-success statuses and the 401 retry are handled inside SendRawInternalAsync, so
            // only success bodies reach this point.
            var raw = await SendRawInternalAsync(endpoint, body, query, routeValues, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(raw))
                throw new RenmetorVcApiException("响应为空，无法解析。", (HttpStatusCode)0, "");

            try
            {
                // Newtonsoft errors, and a literal JSON null turned into an exception by
                // DeserializeJson, are wrapped here with status 0 and the raw text kept for
                // diagnosis.
                return DeserializeJson<T>(raw);
            }
            catch (Exception ex)
            {
                throw new RenmetorVcApiException("响应解析失败：" + ex.Message, (HttpStatusCode)0, raw);
            }
        }

        /// <summary>
        /// Shared by SendRawAsync and SendAsync. The exception filter lets through only a 401 on a
        /// bearer endpoint; every other exception propagates unchanged.
        /// </summary>
        private async Task<string> SendRawInternalAsync(RenmetorVcApiEndpoint endpoint, object body, System.Collections.Generic.IDictionary<string, string> query, System.Collections.Generic.IDictionary<string, string> routeValues, CancellationToken cancellationToken)
        {
            // 首次尝试
            try
            {
                return await SendRawOnceAsync(endpoint, body, query, routeValues, cancellationToken).ConfigureAwait(false);
            }
            catch (RenmetorVcApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized && endpoint.RequiresBearerAuth)
            {
                // access token 过期 -> refresh -> 重试一次
                var ok = await TryRefreshAsync(cancellationToken).ConfigureAwait(false);
                // A bare throw rethrows the original 401 exception with its stack intact when no
                // refresh happened.
                if (!ok) throw;
                // The retry reads _accessToken again, so it carries the token the refresh just
                // stored.
                return await SendRawOnceAsync(endpoint, body, query, routeValues, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<string> SendRawOnceAsync(RenmetorVcApiEndpoint endpoint, object body, System.Collections.Generic.IDictionary<string, string> query, System.Collections.Generic.IDictionary<string, string> routeValues, CancellationToken cancellationToken)
        {
            // The URL is rebuilt for each attempt, so a retry sends the same path and query.
            var relative = BuildRelativeUrl(endpoint.Path, query, routeValues);
            using (var request = new HttpRequestMessage(endpoint.Method, relative))
            {
                // With a blank token the request goes out without an Authorization header; it is
                // not blocked on the client side.
                if (endpoint.RequiresBearerAuth && !string.IsNullOrWhiteSpace(_accessToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                }

                if (body != null)
                {
                    // Any non-null body is sent as UTF-8 JSON, even on GET. A null body means no
                    // content at all.
                    var json = JsonConvert.SerializeObject(body);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // The body is read before the status check so the error text can go into the
                    // exception message.
                    var responseText = await SafeReadAsStringAsync(response).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new RenmetorVcApiException(BuildErrorMessage(response.StatusCode, responseText), response.StatusCode, responseText);
                    }
                    // On success the text is returned as is. It may be "", which SendAsync then
                    // rejects.
                    return responseText ?? "";
                }
            }
        }

        /// <summary>
        /// Mirrors SendRawOnceAsync, but reports the outcome as a RenmetorVcApiRawResult and never
        /// throws from the send itself.
        /// </summary>
        private async Task<RenmetorVcApiRawResult> SendRawResultOnceAsync(RenmetorVcApiEndpoint endpoint, object body, System.Collections.Generic.IDictionary<string, string> query, System.Collections.Generic.IDictionary<string, string> routeValues, CancellationToken cancellationToken)
        {
            var relative = BuildRelativeUrl(endpoint.Path, query, routeValues);
            using (var request = new HttpRequestMessage(endpoint.Method, relative))
            {
                try
                {
                    if (endpoint.RequiresBearerAuth && !string.IsNullOrWhiteSpace(_accessToken))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    }

                    if (body != null)
                    {
                        var json = JsonConvert.SerializeObject(body);
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    }

                    using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        var responseText = await SafeReadAsStringAsync(response).ConfigureAwait(false);
                        // Any 2xx status, including 204 with an empty body, counts as success
                        // here.
                        if (response.IsSuccessStatusCode)
                        {
                            return RenmetorVcApiRawResult.Success(response.StatusCode, responseText ?? "");
                        }

                        // The failure message is built from the status code and at most 2000
                        // characters of the trimmed body.
                        var msg = BuildErrorMessage(response.StatusCode, responseText ?? "");
                        return RenmetorVcApiRawResult.Fail(response.StatusCode, responseText ?? "", msg);
                    }
                }
                catch (OperationCanceledException oce)
                {
                    // Status 0 marks a result that has no HTTP response behind it.
                    return RenmetorVcApiRawResult.Fail((HttpStatusCode)0, "", "请求超时或被取消：" + oce.Message);
                }
                catch (Exception ex)
                {
                    return RenmetorVcApiRawResult.Fail((HttpStatusCode)0, "", "请求异常：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns true when a usable access token is in place after the call. Every failure inside
        /// the lock, including a failed refresh request, yields false and is never thrown.
        /// </summary>
        private async Task<bool> TryRefreshAsync(CancellationToken cancellationToken)
        {
            // Without a refresh token, callers keep their original 401.
            if (string.IsNullOrWhiteSpace(_refreshToken))
                return false;
            // The token is captured before waiting, so a change made by a concurrent refresh can
            // be detected once the lock is held.
            var tokenBeforeWait = _accessToken;

            await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // 双检：可能已被其他调用刷新
                if (!string.Equals(_accessToken, tokenBeforeWait, StringComparison.Ordinal) && !IsAccessTokenExpiredOrMissing())
                    return true;

                var req = new RefreshRequest { RefreshToken = _refreshToken };
                // Goes through SendAsync, so a failed or unparsable refresh throws and lands in
                // the catch below, which returns false.
                var res = await SendAsync<LoginResponse>(RenmetorVcApiEndpoints.AdminAuthRefresh, req, null, null, cancellationToken).ConfigureAwait(false);
                _accessToken = res.AccessToken ?? "";
                // If the server sends no new refresh token, the current one is kept for later
                // refreshes.
                _refreshToken = string.IsNullOrWhiteSpace(res.RefreshToken) ? _refreshToken : res.RefreshToken;
                // expires_in 是秒
                try
                {
                    // For example, ExpiresIn = 3600 gives an expiry one hour from now. Zero or a
                    // negative value gives an expiry of now, which IsAccessTokenExpiredOrMissing
                    // reports as already expired.
                    _accessTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(res.ExpiresIn > 0 ? res.ExpiresIn : 0);
                }
                catch
                {
                    // If AddSeconds overflows, MinValue is stored, which reads as an unknown
                    // expiry.
                    _accessTokenExpiresAtUtc = DateTime.MinValue;
                }
                // A refresh reply with an empty access token counts as a failure.
                return !string.IsNullOrWhiteSpace(_accessToken);
            }
            catch
            {
                return false;
            }
            finally
            {
                // Released in finally, so an exception or an early return cannot leave the lock
                // held.
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Used only by the double check in TryRefreshAsync. An empty token always counts as
        /// expired.
        /// </summary>
        private bool IsAccessTokenExpiredOrMissing()
        {
            if (string.IsNullOrWhiteSpace(_accessToken))
                return true;
            if (_accessTokenExpiresAtUtc == DateTime.MinValue)
                return false; // 不知道过期时间：保守处理（避免每次请求都刷新）

            // 提前 20 秒视为过期，避免边界时间
            try
            {
                // Applies a 20-second margin. With an expiry of 12:00:30 and now at 12:00:15, now
                // + 20 s = 12:00:35 is at or past 12:00:30, so the token counts as expired.
                return DateTime.UtcNow.AddSeconds(20) >= _accessTokenExpiresAtUtc;
            }
            catch
            {
                // Used if adding 20 seconds overflows DateTime near MaxValue; it then compares
                // without a margin.
                return DateTime.UtcNow >= _accessTokenExpiresAtUtc;
            }
        }

        /// <summary>
        /// A failure while reading the content becomes "", so status handling still happens in the
        /// caller.
        /// </summary>
        private static async Task<string> SafeReadAsStringAsync(HttpResponseMessage response)
        {
            try
            {
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// For example, 404 with body "  not found " gives a message ending in "(HTTP 404)：not
        /// found". A blank body gives just the code.
        /// </summary>
        private static string BuildErrorMessage(HttpStatusCode statusCode, string text)
        {
            var code = (int)statusCode;
            if (!string.IsNullOrWhiteSpace(text))
            {
                var t = text.Trim();
                // Bodies are capped at 2000 characters so large error pages do not bloat the
                // message.
                if (t.Length > 2000) t = t.Substring(0, 2000);
                return "请求失败 (HTTP " + code + ")：" + t;
            }
            return "请求失败 (HTTP " + code + ")。";
        }

        /// <summary>
        /// For example, path "/admin/users/{username}" with routeValues {username: "a b"} and query
        /// {page: "2", q: " "} yields "admin/users/a%20b?page=2".
        /// </summary>
        private static string BuildRelativeUrl(string path, System.Collections.Generic.IDictionary<string, string> query, System.Collections.Generic.IDictionary<string, string> routeValues)
        {
            // Leading slashes are stripped so the path resolves under BaseAddress. With a base
            // ending in "/api/", "admin" resolves to ".../api/admin", while "/admin" would replace
            // the "/api/" segment.
            var rel = NormalizeRelativePath(path);

            // 路由占位符替换：例如 "/admin/users/{username}" -> "/admin/users/alice"
            if (routeValues != null)
            {
                foreach (var kv in routeValues)
                {
                    var k = kv.Key ?? "";
                    // Empty keys are skipped, since "{}" would otherwise be replaced.
                    if (k.Length == 0) continue;
                    var token = "{" + k + "}";
                    // Values are escaped with EscapeDataString, so a "/" inside a value becomes
                    // %2F and stays inside one path segment.
                    var val = Uri.EscapeDataString(kv.Value ?? "");
                    // Replace substitutes every occurrence of the placeholder. Placeholders with
                    // no matching key stay in the path literally.
                    rel = rel.Replace(token, val);
                }
            }

            if (query == null || query.Count == 0)
                return rel;

            // HttpClient.BaseAddress 由调用方设置；这里只拼相对路径 + query
            var sb = new StringBuilder();
            sb.Append(rel);
            sb.Append("?");
            bool first = true;
            foreach (var kv in query)
            {
                var k = kv.Key;
                var v = kv.Value;
                // Pairs whose key or value is null, empty or whitespace are dropped, so optional
                // filters can be passed as "".
                if (string.IsNullOrWhiteSpace(k)) continue;
                if (v == null) continue;
                if (string.IsNullOrWhiteSpace(v)) continue;
                if (!first) sb.Append("&");
                first = false;
                // Keys and values are trimmed before escaping, so " 2 " is sent as "2".
                sb.Append(Uri.EscapeDataString(k.Trim()));
                sb.Append("=");
                sb.Append(Uri.EscapeDataString(v.Trim()));
            }
            return sb.ToString();
        }

        private static string NormalizeRelativePath(string path)
        {
            // A blank path gives "", which addresses the base address itself.
            if (string.IsNullOrWhiteSpace(path)) return "";
            var p = path.Trim();
            while (p.StartsWith("/", StringComparison.Ordinal)) p = p.Substring(1);
            return p;
        }

        private static T DeserializeJson<T>(string jsonText)
        {
            // The JSON text "null" deserializes to null for reference types. The exception raised
            // for it is wrapped by SendAsync.
            var obj = JsonConvert.DeserializeObject<T>(jsonText);
            if (ReferenceEquals(obj, null))
                throw new Exception("Deserialize returned null.");
            return obj;
        }

        /// <summary>
        /// The HttpClient is disposed only when this instance owns it. The semaphore is always
        /// disposed, so no refresh may run after Dispose.
        /// </summary>
        public void Dispose()
        {
            if (_ownsHttpClient)
            {
                try { _httpClient.Dispose(); } catch { }
            }
            try { _refreshLock.Dispose(); } catch { }
        }
    }
}
