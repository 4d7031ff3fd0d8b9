using System.Net;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure;

// The clients' only way onto the network: a door between the application and the server. Every
// URL handed to it — the one that was asked for and each redirect it gets sent to, since a
// redirect is someone else choosing a destination — is checked against NetworkDoor before the
// connection is made, and a refused address is never connected to.
//
// Redirects are chased here rather than left to the client, because the client's own following
// checks nothing and never tells the door about the hop it made — and a redirect from an allowed
// address to a blocked one is exactly the guard that leaks.
public sealed class NetworkDoorHandler : DelegatingHandler
{
    private const int MaxRedirects = 5;

    private readonly bool _followRedirects;

    internal NetworkDoorHandler(HttpMessageHandler inner, bool followRedirects) : base(inner)
    {
        _followRedirects = followRedirects;
    }

    internal static HttpClient CreateClient(HttpMessageHandler inner, TimeSpan timeout, bool followRedirects)
    {
        var client = new HttpClient(new NetworkDoorHandler(inner, followRedirects)) { Timeout = timeout };
        UpdateService.AddUserAgent(client.DefaultRequestHeaders);
        return client;
    }

    // The handler the door puts in front: always behind it, so its own redirect following has
    // to be off — a redirect taken there would be followed where the door cannot see it.
    internal static SocketsHttpHandler CreateSystemHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(20),
        AutomaticDecompression = DecompressionMethods.All
    };

    // There is no synchronous door on purpose: a synchronous request has to wait on the network,
    // and a socket that goes the wrong way must not be able to freeze the thread that asked.
    protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
        => throw new NotSupportedException("The app's network calls are asynchronous.");

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Check(request.RequestUri);
        var response = await base.SendAsync(request, cancellationToken);
        var hops = 0;
        // Only GET is followed: any other method returns its redirect response to the caller
        // untouched.
        while (_followRedirects && IsRedirect(response.StatusCode) && request.Method == HttpMethod.Get)
        {
            var location = response.Headers.Location;
            // A redirect without a Location header is returned as it is, for the caller to deal
            // with.
            if (location is null) { return response; }
            // The original request plus five hops are allowed; a sixth redirect throws with
            // LoopDetected instead of following.
            if (hops == MaxRedirects)
            {
                response.Dispose();
                throw new HttpRequestException($"{request.RequestUri?.Host} redirected too many times.", null, HttpStatusCode.LoopDetected);
            }
            // Relative reads against the address the request went to, the way HttpClient's own
            // handler resolves one.
            var next = location.IsAbsoluteUri ? location : new Uri(request.RequestUri!, location);
            response.Dispose(); // the redirect's own body, which is nobody's to read

            // A redirect is someone else choosing the destination, so it is checked exactly like the
            // first address.
            Check(next);
            // And it may not change hosts: a following client is for getting around variants of the
            // address it was asked, not for leaving the host.
            if (!string.Equals(next.IdnHost, request.RequestUri!.IdnHost, StringComparison.OrdinalIgnoreCase))
                throw Refused(next);

            // Only headers are copied, never a body or content headers, which GET does not carry
            // here.
            var following = new HttpRequestMessage(HttpMethod.Get, next) { Version = request.Version, VersionPolicy = request.VersionPolicy };
            foreach (var header in request.Headers) following.Headers.TryAddWithoutValidation(header.Key, header.Value);
            // Each following request is created here and disposed here; the first one is never
            // disposed by this handler.
            if (hops > 0) request.Dispose(); // the one the caller made is theirs to dispose
            request = following;
            // Every response has been checked against the door before its connection was made,
            // including this one, checked above.
            response = await base.SendAsync(request, cancellationToken);
            hops++;
        }
        return response;
    }

    // A refusal carries the destination rather than a generic message, so the caller — and a reader
    // of their log — can see what was not allowed.
    private static void Check(Uri? address)
    {
        if (address is null || !NetworkDoor.MayConnect(address)) throw Refused(address);
    }

    // Each refusal is noted in network-door.log, beside the error log, where the refusal's message
    // points. Scheme, host and port only: a refused address may carry a credential.
    private static NetworkDoorRefusedException Refused(Uri? address)
    {
        new ErrorLog(Path.Combine(Path.GetDirectoryName(ErrorLog.DefaultFilePath)!, "network-door.log")).Write(
            $"{DateTimeOffset.Now:u} refused {(address is { IsAbsoluteUri: true } ? $"{address.Scheme}://{address.IdnHost}:{address.Port}" : "an address that isn't absolute")}");
        return new NetworkDoorRefusedException(address);
    }

    private static bool IsRedirect(HttpStatusCode status)
        => status is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod
            or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;
}

/// <summary>
/// A request the network door refused — carried as the <see cref="HttpRequestException"/> the caller already
/// expects from an unreachable host, so it goes through the same error paths, with the destination on it.
/// </summary>
public sealed class NetworkDoorRefusedException(Uri? address)
    : HttpRequestException($"{address?.Host ?? "That address"} is not one the app may reach — see network-door.log.")
{
    public Uri? Address { get; } = address;
}
