/*
 * Declares the fixed set of HTTP verb and relative path pairs for the service's client and admin
 * calls, plus the types that describe a call's outcome. A failed call can be described by a
 * RenmetorVcApiException or by a RenmetorVcApiRawResult with Ok false, and both keep the status
 * code and the response body text. The remaining classes are Newtonsoft.Json shapes for the
 * statistics responses. They map snake_case keys to properties whose defaults keep strings and
 * lists non-null when a key is absent.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace RenmeTor.VersionControlApi;

/// <summary>
/// Each field pairs a verb with a path that has no leading slash, so each path is relative. The
/// client endpoints and the admin login, refresh and logout entries omit the third constructor
/// argument, and every other admin entry passes true.
/// </summary>
public static class RenmetorVcApiEndpoints
{
    public static readonly RenmetorVcApiEndpoint ClientCheck = new(HttpMethod.Post, "client/check");
    public static readonly RenmetorVcApiEndpoint ClientFeatureUsage = new(HttpMethod.Post, "client/feature-usage");

    public static readonly RenmetorVcApiEndpoint AdminAuthLogin = new(HttpMethod.Post, "admin/auth/login");
    public static readonly RenmetorVcApiEndpoint AdminAuthRefresh = new(HttpMethod.Post, "admin/auth/refresh");
    public static readonly RenmetorVcApiEndpoint AdminAuthLogout = new(HttpMethod.Post, "admin/auth/logout");
    public static readonly RenmetorVcApiEndpoint AdminAuthMe = new(HttpMethod.Get, "admin/auth/me", true);
    /// <summary>
    /// This entry is a GET, while AdminPluginsCreate is the POST on the same path, so the two
    /// differ only by verb.
    /// </summary>
    public static readonly RenmetorVcApiEndpoint AdminPluginsListOrCreate = new(HttpMethod.Get, "admin/plugins", true);
    public static readonly RenmetorVcApiEndpoint AdminPluginsCreate = new(HttpMethod.Post, "admin/plugins", true);
    /// <summary>
    /// Segments in braces such as {name} are placeholders, so this path is a template until that
    /// segment is filled in.
    /// </summary>
    public static readonly RenmetorVcApiEndpoint AdminPluginGet = new(HttpMethod.Get, "admin/plugins/{name}", true);
    /// <summary>
    /// PATCH is built from its method string, and HttpMethod equality compares that string, so this
    /// instance equals any other PATCH method.
    /// </summary>
    public static readonly RenmetorVcApiEndpoint AdminPluginPatch = new(new HttpMethod("PATCH"), "admin/plugins/{name}", true);
    public static readonly RenmetorVcApiEndpoint AdminUsersList = new(HttpMethod.Get, "admin/users", true);
    public static readonly RenmetorVcApiEndpoint AdminUsersCreate = new(HttpMethod.Post, "admin/users", true);
    public static readonly RenmetorVcApiEndpoint AdminUserPatch = new(new HttpMethod("PATCH"), "admin/users/{username}", true);
    public static readonly RenmetorVcApiEndpoint AdminUserResetPassword = new(HttpMethod.Post, "admin/users/{username}/reset-password", true);
    /// <summary>
    /// Here me is a literal segment, not a placeholder, and the verb is PUT rather than the PATCH
    /// used for other user edits.
    /// </summary>
    public static readonly RenmetorVcApiEndpoint AdminUserChangeOwnPassword = new(HttpMethod.Put, "admin/users/me/password", true);
    public static readonly RenmetorVcApiEndpoint AdminReleasesList = new(HttpMethod.Get, "admin/releases", true);
    public static readonly RenmetorVcApiEndpoint AdminReleasesCreate = new(HttpMethod.Post, "admin/releases", true);
    public static readonly RenmetorVcApiEndpoint AdminReleasePatch = new(new HttpMethod("PATCH"), "admin/releases/{id}", true);
    public static readonly RenmetorVcApiEndpoint AdminCheckinsList = new(HttpMethod.Get, "admin/checkins", true);
    /// <summary>
    /// Each export entry repeats the path of its list or stats counterpart with an /export suffix
    /// and keeps the same GET verb.
    /// </summary>
    public static readonly RenmetorVcApiEndpoint AdminCheckinsExport = new(HttpMethod.Get, "admin/checkins/export", true);
    public static readonly RenmetorVcApiEndpoint AdminCheckinsLatestByCdk = new(HttpMethod.Get, "admin/checkins/latest-by-cdk", true);
    public static readonly RenmetorVcApiEndpoint AdminCheckinsLatestByCdkExport = new(HttpMethod.Get, "admin/checkins/latest-by-cdk/export", true);
    public static readonly RenmetorVcApiEndpoint AdminCheckinsRecent = new(HttpMethod.Get, "admin/checkins/recent", true);
    public static readonly RenmetorVcApiEndpoint AdminPolicyGet = new(HttpMethod.Get, "admin/policy", true);
    public static readonly RenmetorVcApiEndpoint AdminPolicyPut = new(HttpMethod.Put, "admin/policy", true);
    public static readonly RenmetorVcApiEndpoint AdminStatsVersionDistribution = new(HttpMethod.Get, "admin/stats/version-distribution", true);
    public static readonly RenmetorVcApiEndpoint AdminStatsVersionDistributionExport = new(HttpMethod.Get, "admin/stats/version-distribution/export", true);
    public static readonly RenmetorVcApiEndpoint AdminStatsCheckinsTrend = new(HttpMethod.Get, "admin/stats/checkins-trend", true);
    public static readonly RenmetorVcApiEndpoint AdminStatsCheckinsTrendExport = new(HttpMethod.Get, "admin/stats/checkins-trend/export", true);
    public static readonly RenmetorVcApiEndpoint AdminStatsFeatureUsageTop = new(HttpMethod.Get, "admin/stats/feature-usage/top", true);
    public static readonly RenmetorVcApiEndpoint AdminStatsFeatureUsageTopExport = new(HttpMethod.Get, "admin/stats/feature-usage/top/export", true);
    public static readonly RenmetorVcApiEndpoint AdminStatsFeatureUsageTrend = new(HttpMethod.Get, "admin/stats/feature-usage/trend", true);
    public static readonly RenmetorVcApiEndpoint AdminStatsFeatureUsageTrendExport = new(HttpMethod.Get, "admin/stats/feature-usage/trend/export", true);
}

/// <summary>
/// Keeps the HTTP status and the raw response body alongside the message, and ResponseText is
/// normalized to empty so handlers can read it without a null check.
/// </summary>
public sealed class RenmetorVcApiException : Exception
{
    public HttpStatusCode StatusCode { get; }
    public string ResponseText { get; }

    public RenmetorVcApiException(string message, HttpStatusCode statusCode, string responseText) : base(message)
    {
        StatusCode = statusCode;
        ResponseText = responseText ?? "";
    }
}

/// <summary>
/// Ok is stored apart from StatusCode, so success is not derived from the status. For example,
/// Fail(HttpStatusCode.OK, body, "bad json") is a valid failure that still carries a 200.
/// </summary>
public readonly struct RenmetorVcApiRawResult
{
    public bool Ok { get; }
    public HttpStatusCode StatusCode { get; }
    public string BodyText { get; }
    public string ErrorMessage { get; }

    public RenmetorVcApiRawResult(bool ok, HttpStatusCode statusCode, string bodyText, string errorMessage)
    {
        Ok = ok;
        StatusCode = statusCode;
        // BodyText and ErrorMessage are never null after this constructor, though a
        // default(RenmetorVcApiRawResult) still leaves both null.
        BodyText = bodyText ?? "";
        ErrorMessage = errorMessage ?? "";
    }

    /// <summary>
    /// Success always stores an empty ErrorMessage, so a non-empty message appears only on results
    /// built through Fail or the constructor.
    /// </summary>
    public static RenmetorVcApiRawResult Success(HttpStatusCode statusCode, string bodyText) =>
        new(true, statusCode, bodyText, "");

    public static RenmetorVcApiRawResult Fail(HttpStatusCode statusCode, string bodyText, string errorMessage) =>
        new(false, statusCode, bodyText, errorMessage);
}

/// <summary>
/// A generic bucket that the version distribution lists use, one label and its tally per entry.
/// </summary>
public sealed class KeyCount
{
    [JsonProperty("key")]
    public string Key { get; set; } = "";

    [JsonProperty("count")]
    public int Count { get; set; }
}

/// <summary>
/// From and To stay strings, and nothing here parses them into dates. A missing key keeps the
/// initializer, but an explicit JSON null replaces it with null under Newtonsoft's default null
/// handling.
/// </summary>
public sealed class VersionDistributionResponse
{
    [JsonProperty("from")]
    public string From { get; set; } = "";

    [JsonProperty("to")]
    public string To { get; set; } = "";

    /// <summary>
    /// Newtonsoft throws when the JSON number is outside the Int32 range, so an oversized total
    /// fails the whole deserialization.
    /// </summary>
    [JsonProperty("total_checkins")]
    public int TotalCheckins { get; set; }

    [JsonProperty("by_plugin_version")]
    public List<KeyCount> ByPluginVersion { get; set; } = new();

    [JsonProperty("by_rhino_version")]
    public List<KeyCount> ByRhinoVersion { get; set; } = new();

    [JsonProperty("by_os_version")]
    public List<KeyCount> ByOsVersion { get; set; } = new();
}

/// <summary>
/// Date is kept as the raw string the server sends, and points stay in the order they arrive.
/// </summary>
public sealed class CheckinsTrendPoint
{
    [JsonProperty("date")]
    public string Date { get; set; } = "";

    [JsonProperty("count")]
    public int Count { get; set; }
}

public sealed class CheckinsTrendResponse
{
    [JsonProperty("from")]
    public string From { get; set; } = "";

    [JsonProperty("to")]
    public string To { get; set; } = "";

    [JsonProperty("points")]
    public List<CheckinsTrendPoint> Points { get; set; } = new();
}

/// <summary>
/// TotalCount and UniqueCdks are separate integers taken as sent, and neither is computed from the
/// other here.
/// </summary>
public sealed class FeatureUsageTopItem
{
    [JsonProperty("feature_key")]
    public string FeatureKey { get; set; } = "";

    [JsonProperty("total_count")]
    public int TotalCount { get; set; }

    [JsonProperty("unique_cdks")]
    public int UniqueCdks { get; set; }
}

public sealed class FeatureUsageTopResponse
{
    [JsonProperty("from")]
    public string From { get; set; } = "";

    [JsonProperty("to")]
    public string To { get; set; } = "";

    /// <summary>
    /// Action is echoed from the response as a plain string and is not checked against any fixed
    /// set of values.
    /// </summary>
    [JsonProperty("action")]
    public string Action { get; set; } = "";

    [JsonProperty("items")]
    public List<FeatureUsageTopItem> Items { get; set; } = new();
}

public sealed class FeatureUsageTrendPoint
{
    [JsonProperty("date")]
    public string Date { get; set; } = "";

    [JsonProperty("total_count")]
    public int TotalCount { get; set; }

    [JsonProperty("unique_cdks")]
    public int UniqueCdks { get; set; }
}

public sealed class FeatureUsageTrendResponse
{
    /// <summary>
    /// Unlike the other strings, FeatureKey has no initializer and is nullable, so an absent
    /// feature_key leaves it null rather than empty.
    /// </summary>
    [JsonProperty("feature_key")]
    public string? FeatureKey { get; set; }

    [JsonProperty("from")]
    public string From { get; set; } = "";

    [JsonProperty("to")]
    public string To { get; set; } = "";

    [JsonProperty("action")]
    public string Action { get; set; } = "";

    [JsonProperty("points")]
    public List<FeatureUsageTrendPoint> Points { get; set; } = new();
}
