using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure;

/// <summary>
/// Reads the release the update server announces: a plain GET of version.json through the network
/// door, with no id, query or cookie. The file holds UpdateInfo's fields in camelCase, for example
/// <c>{"version":"1.3.0","releaseNotes":"https://fileapp.example/releases/1.3.0","download":"https://fileapp.example/download"}</c>,
/// with <c>"minimumVersion"</c> and <c>"requiredBy"</c> (a yyyy-MM-dd date) when the running version must update.
/// </summary>
/// <remarks>
/// The release is returned whether or not it is newer: UpdateState compares it with the running version, and the
/// callers remember what they found even when there is nothing to do. Every way the check can fail — no network, a
/// refused address, a timeout, an error status, an unreadable file — arrives as the IOException they catch.
/// </remarks>
public sealed class UpdateService : IUpdateService
{
    private static readonly Uri VersionFile = new("https://fileapp.example/version.json");

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    private readonly HttpClient _http;

    public UpdateService() : this(NetworkDoorHandler.CreateSystemHandler()) { }

    internal UpdateService(HttpMessageHandler inner)
    {
        _http = NetworkDoorHandler.CreateClient(inner, TimeSpan.FromSeconds(30), followRedirects: true);
    }

    /// <summary>The app's name and version, and nothing that tells one user from another.</summary>
    public static void AddUserAgent(HttpRequestHeaders headers)
    {
        var version = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);
        headers.UserAgent.Add(new ProductInfoHeaderValue("TorleVan", version.ToString(3)));
    }

    public async Task<UpdateInfo?> GetLatestAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _http.GetFromJsonAsync<UpdateInfo>(VersionFile, Options, cancellationToken)
                ?? throw new JsonException("version.json holds no release.");
        }
        // Only the caller's own cancellation stays a cancellation; the client's timeout is a failed check.
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new IOException($"{VersionFile.Host} did not answer in time.", exception);
        }
        catch (HttpRequestException exception)
        {
            throw new IOException(exception.Message, exception);
        }
        catch (JsonException exception)
        {
            throw new IOException($"{VersionFile.Host} sent a version.json that can't be read: {exception.Message}", exception);
        }
    }
}
