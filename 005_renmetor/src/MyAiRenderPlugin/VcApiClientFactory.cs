/*
 * Builds an API client on a new HttpClient with a 20-second timeout, taking the base address from
 * the RENMETOR_VCAPI_BASE environment variable or a built-in default. A malformed variable value
 * makes the Uri constructor throw.
 */
using System;
using System.Net.Http;

namespace MyAiRenderPlugin
{
    internal static class VcApiClientFactory
    {
        internal static RenmeTor.VersionControlApi.RenmetorVcApiClient CreateDevClient()
        {
            var http = new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("RENMETOR_VCAPI_BASE") ?? "http://api.render-service.example:8080/api/v1/"),
                Timeout = TimeSpan.FromSeconds(20)
            };
            // Every call creates a fresh HttpClient and passes it with ownsHttpClient set to true.
            return new RenmeTor.VersionControlApi.RenmetorVcApiClient(http, ownsHttpClient: true);
        }
    }
}
