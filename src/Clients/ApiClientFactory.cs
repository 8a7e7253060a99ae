/*
 * Creates Refit clients for an interface and base URL and caches them, so each interface/URL pair
 * is built once and reused. Every client shares one HttpClientHandler, which decompresses gzip and
 * deflate. They also share System.Text.Json settings that use web defaults and read and write
 * enums as strings.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Refit;
namespace LanriLor.Clients;
public class ApiClientFactory
{
    /*************************************************/
    // Constants
    /*************************************************/

    private static readonly RefitSettings DefaultRefitSettings = new RefitSettings
    {
        ContentSerializer = new SystemTextJsonContentSerializer(new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() }
        })
    };

    /// <summary>
    /// One handler instance is handed to every HttpClient created below.
    /// </summary>
    private static readonly HttpClientHandler Handler = new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
    };

    /// <summary>
    /// Keyed by "interface full name|base URL"; values are the Refit proxies, cast back to T on
    /// return.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> CachedClients = new ConcurrentDictionary<string, object>();

    /*************************************************/
    // Functions
    /*************************************************/
    public static T GetRefitClient<T>(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Base URL is required.", nameof(baseUrl));

        // Trailing slashes are trimmed, so a base URL written with or without them maps to one
        // cached client.
        baseUrl = baseUrl.TrimEnd('/');

        // The factory runs only when the key is missing. A relative URL makes the Uri constructor
        // throw at that point. Each new client times out after 15 seconds.
        return (T)CachedClients.GetOrAdd(
            $"{typeof(T).FullName}|{baseUrl}",
            _ => RestService.For<T>(
                new HttpClient(Handler, disposeHandler: true)
                {
                    BaseAddress = new Uri(baseUrl, UriKind.Absolute),
                    Timeout     = TimeSpan.FromSeconds(15)
                },
                DefaultRefitSettings));
    }
}
