// Replacement of the version-control API server (which can't be had here): a small loopback HTTP server for 002's client and the plug-in's reporters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using RenmeTor.VersionControlApi;

namespace RenmeTor.VcApiServer
{
    /// <summary>The server's own data: users, releases, update policies and the access token lifetime.</summary>
    public sealed class ServerData
    {
        [JsonProperty("token_lifetime_seconds")]
        public int TokenLifetimeSeconds { get; set; } = 900;

        [JsonProperty("users")]
        public List<UserCreateRequest> Users { get; set; } = new List<UserCreateRequest>();

        [JsonProperty("releases")]
        public List<ReleaseDto> Releases { get; set; } = new List<ReleaseDto>();

        [JsonProperty("policies")]
        public List<PolicyDto> Policies { get; set; } = new List<PolicyDto>();
    }

    public sealed class VersionControlServer
    {
        private const string Base = "/api/v1/";

        private sealed class AccessToken { public string User; public string Refresh; public DateTime ExpiresUtc; }
        private sealed class UsageRecord { public string Cdk; public string Day; public ClientFeatureUsageEvent Event; }

        private readonly ServerData _data;
        private readonly TextWriter _log;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, AccessToken> _access = new Dictionary<string, AccessToken>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _refresh = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<UsageRecord> _usage = new List<UsageRecord>();

        public VersionControlServer(ServerData data, TextWriter log)
        {
            _data = data ?? new ServerData();
            _log = log ?? TextWriter.Null;
        }

        /// <summary>Listens on loopback only and serves requests one at a time on a background thread.</summary>
        public void Start(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Prefixes.Add("http://localhost:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Close();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                (int status, object body) answer;
                try { answer = Handle(ctx.Request); }
                catch (JsonException ex) { answer = Error(400, "INVALID_ARGUMENT", "malformed JSON body: " + ex.Message); }
                _log.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " -> " + answer.status);
                try
                {
                    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer.body));
                    ctx.Response.StatusCode = answer.status;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                catch (Exception ex) { _log.WriteLine("response not sent: " + ex.Message); }
            }
        }

        private (int, object) Handle(HttpListenerRequest req)
        {
            var path = req.Url.AbsolutePath;
            if (!path.StartsWith(Base, StringComparison.Ordinal))
                return Error(404, "NOT_FOUND", "no route " + path);
            string text;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            switch (req.HttpMethod + " " + path.Substring(Base.Length).TrimEnd('/'))
            {
                case "POST client/check": return Check(Read<ClientCheckRequest>(text));
                case "POST client/feature-usage": return Usage(Read<ClientFeatureUsageRequest>(text));
                case "POST admin/auth/login": return Login(Read<LoginRequest>(text));
                case "POST admin/auth/refresh": return Refresh(Read<RefreshRequest>(text));
                case "POST admin/auth/logout": return Logout(Read<RefreshRequest>(text));
                case "GET admin/auth/me": return Me(Authorize(req));
                case "GET admin/stats/feature-usage/top": return UsageTop(Authorize(req), req.QueryString);
                default: return Error(404, "NOT_FOUND", "no route " + req.HttpMethod + " " + path);
            }
        }

        private (int, object) Check(ClientCheckRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.Cdk) || string.IsNullOrWhiteSpace(req.PluginName))
                return Error(400, "INVALID_ARGUMENT", "cdk and plugin_name are required");
            var latest = _data.Releases.Where(r => r.IsActive && SameName(r.PluginName, req.PluginName))
                .OrderByDescending(r => Ver(r.Version)).FirstOrDefault();
            var policy = _data.Policies.FirstOrDefault(p => SameName(p.PluginName, req.PluginName));
            var sent = Ver(req.PluginVersion);
            // Forced only for a version older than the latest and, when the policy names one, older than its minimum.
            var forced = latest != null && sent < Ver(latest.Version) && policy != null && policy.ForceUpdateEnabled
                         && (string.IsNullOrWhiteSpace(policy.MinForceVersion) || sent < Ver(policy.MinForceVersion));
            _log.WriteLine("check-in cdk=" + req.Cdk + " " + req.PluginName + " " + req.PluginVersion + " rhino=" + req.RhinoVersion
                           + " os=" + req.OsVersion + ": latest=" + latest?.Version + " force_update=" + forced);
            return (200, new ClientCheckResponse { LatestVersion = latest?.Version ?? "", Changelog = latest?.Changelog ?? "", ForceUpdate = forced });
        }

        private (int, object) Usage(ClientFeatureUsageRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.Cdk) || string.IsNullOrWhiteSpace(req.PluginName) || req.Events == null || req.Events.Count == 0
                || req.Events.Any(e => e == null || string.IsNullOrWhiteSpace(e.FeatureKey) || string.IsNullOrWhiteSpace(e.Action) || e.Count < 1))
                return Error(400, "INVALID_ARGUMENT", "cdk, plugin_name and events (each with feature_key, action and a count of at least 1) are required");
            var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
            foreach (var e in req.Events)
            {
                _usage.Add(new UsageRecord { Cdk = req.Cdk, Day = day, Event = e });
                _log.WriteLine("usage cdk=" + req.Cdk + " " + req.PluginName + " " + req.PluginVersion + ": " + e.FeatureKey + " " + e.Action + " x" + e.Count);
            }
            return (200, new ClientFeatureUsageResponse { Inserted = req.Events.Count });
        }

        private (int, object) Login(LoginRequest req)
        {
            var user = _data.Users.FirstOrDefault(u => u.Username == req.Username && u.Password == req.Password);
            return user == null ? Error(401, "UNAUTHENTICATED", "wrong username or password") : Issue(user.Username, NewToken());
        }

        private (int, object) Refresh(RefreshRequest req) =>
            _refresh.TryGetValue(req.RefreshToken ?? "", out var user) ? Issue(user, req.RefreshToken) : Error(401, "UNAUTHENTICATED", "unknown refresh token");

        private (int, object) Logout(RefreshRequest req)
        {
            var token = req.RefreshToken ?? "";
            var revoked = _refresh.Remove(token);
            foreach (var key in _access.Where(kv => kv.Value.Refresh == token).Select(kv => kv.Key).ToList()) _access.Remove(key);
            return (200, new { ok = revoked });
        }

        private (int, object) Me(AccessToken token)
        {
            if (token == null) return Unauthenticated();
            var user = _data.Users.First(u => u.Username == token.User);
            return (200, new MeResponse { Username = user.Username, Role = user.Role });
        }

        /// <summary>What the server recorded: per feature key, the summed count and the number of distinct CDKs.</summary>
        private (int, object) UsageTop(AccessToken token, System.Collections.Specialized.NameValueCollection q)
        {
            if (token == null) return Unauthenticated();
            string action = q["action"] ?? "", from = Day(q["from"]), to = Day(q["to"]);
            var limit = int.TryParse(q["limit"], out var n) && n > 0 ? n : 20;
            var items = _usage.Where(u => (action == "" || u.Event.Action == action) && (from == "" || string.CompareOrdinal(u.Day, from) >= 0)
                                          && (to == "" || string.CompareOrdinal(u.Day, to) <= 0))
                .GroupBy(u => u.Event.FeatureKey)
                .Select(g => new FeatureUsageTopItem { FeatureKey = g.Key, TotalCount = g.Sum(u => u.Event.Count), UniqueCdks = g.Select(u => u.Cdk).Distinct().Count() })
                .OrderByDescending(i => i.TotalCount).ThenBy(i => i.FeatureKey, StringComparer.Ordinal).Take(limit).ToList();
            return (200, new FeatureUsageTopResponse { From = from, To = to, Action = action, Items = items });
        }

        private (int, object) Issue(string user, string refresh)
        {
            var access = NewToken();
            _access[access] = new AccessToken { User = user, Refresh = refresh, ExpiresUtc = DateTime.UtcNow.AddSeconds(_data.TokenLifetimeSeconds) };
            _refresh[refresh] = user;
            return (200, new LoginResponse { AccessToken = access, RefreshToken = refresh, ExpiresIn = _data.TokenLifetimeSeconds });
        }

        private AccessToken Authorize(HttpListenerRequest req)
        {
            var header = req.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            return _access.TryGetValue(header.Substring(7).Trim(), out var token) && token.ExpiresUtc > DateTime.UtcNow ? token : null;
        }

        private static (int, object) Unauthenticated() => Error(401, "UNAUTHENTICATED", "missing, unknown or expired access token");

        private static (int, object) Error(int status, string code, string message) => (status, new { error = new { code, message } });

        private static T Read<T>(string text) where T : class =>
            JsonConvert.DeserializeObject<T>(text) ?? throw new JsonSerializationException("empty body");

        private static string NewToken() => Guid.NewGuid().ToString("N");

        private static bool SameName(string a, string b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        private static string Day(string s) => (s ?? "").Length > 10 ? s.Substring(0, 10) : s ?? "";

        /// <summary>The leading numeric part of a version ("1.2", "1.2.0-beta", "v1.2.0+abc" all give 1.2.0.0); 0.0.0.0 when there is none.</summary>
        private static Version Ver(string s)
        {
            var m = Regex.Match(s ?? "", @"\d+(\.\d+){0,3}");
            if (!m.Success) return new Version(0, 0, 0, 0);
            var p = m.Value.Split('.').Select(int.Parse).Concat(new[] { 0, 0, 0 }).ToArray();
            return new Version(p[0], p[1], p[2], p[3]);
        }
    }

    public static class Program
    {
        /// <summary>VcApiServer.exe [--port 8080] [--data vcapi-data.json] [--token-lifetime seconds]</summary>
        public static void Main(string[] args)
        {
            var port = 8080;
            var dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vcapi-data.json");
            int? lifetime = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--data") dataPath = args[i + 1];
                else if (args[i] == "--token-lifetime") lifetime = int.Parse(args[i + 1]);
            }
            var data = JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(dataPath));
            if (lifetime.HasValue) data.TokenLifetimeSeconds = lifetime.Value;
            new VersionControlServer(data, Console.Out).Start(port);
            Console.WriteLine("VcApiServer (replacement) on http://127.0.0.1:" + port + "/api/v1/ with " + dataPath);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
