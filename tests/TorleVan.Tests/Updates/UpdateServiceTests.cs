/*
 * Checks the update window's version check by running UpdateService over a message handler that
 * returns a recorded response instead of using the network. Each CheckAsync builds a new settings
 * file in the temporary folder and an UpdateViewModel for a running version of 1.2.0, then runs
 * the check. The tests read the window's result, its title and what was saved to settings.
 */
using System.Net;
using System.Text;
using TorleVan.Core.Models;
using TorleVan.Infrastructure;
using TorleVan.ViewModels;

namespace TorleVan.Tests.Updates;

// The update window's check, through UpdateService on a recorded version.json, with TorleVan 1.2.0 running.
public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torlevan-updates-").FullName;
    /// <summary>
    /// Request addresses pile up across every check in one test, so each count has to be taken
    /// before the next check runs.
    /// </summary>
    private readonly List<Uri?> _asked = [];

    public void Dispose() => Directory.Delete(_folder, true);

    // Hands the service a recorded response instead of going to the network, and keeps what was asked.
    private sealed class Recorded(List<Uri?> asked, Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The address is recorded before answering, so a request that is refused still counts.
            asked.Add(request.RequestUri);
            return Task.FromResult(answer());
        }
    }

    private async Task<(UpdateViewModel Window, JsonSettingsService Settings)> CheckAsync(Func<HttpResponseMessage> answer)
    {
        var settings = new JsonSettingsService(Path.Combine(_folder, "settings.json"));
        var window = new UpdateViewModel(new UpdateService(new Recorded(_asked, answer)), settings, null!,
            new UpdateState(new Version(1, 2, 0), TimeProvider.System));
        await window.CheckAsync();
        return (window, settings);
    }

    private static Func<HttpResponseMessage> Json(string body) =>
        () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task ANewerReleaseIsOfferedWithItsAddresses()
    {
        var (window, _) = await CheckAsync(Json("""
            {"version":"1.3.0","releaseNotes":"https://fileapp.example/releases/1.3.0","download":"https://fileapp.example/download"}
            """));

        // Exactly one request is made for the version file.
        Assert.Equal(new Uri("https://fileapp.example/version.json"), Assert.Single(_asked));
        Assert.Equal(new UpdateInfo(new Version(1, 3, 0), new Uri("https://fileapp.example/releases/1.3.0"),
            new Uri("https://fileapp.example/download")), window.Latest);
        Assert.True(window.CanSkip);
        Assert.Equal("A new version of TorleVan is available!", window.Title);
    }

    [Fact]
    public async Task TheRunningVersionIsUpToDateAndRemembered()
    {
        var (window, settings) = await CheckAsync(Json("""
            {"version":"1.2","releaseNotes":"https://fileapp.example/releases/1.2.0","download":"https://fileapp.example/download","minimumVersion":null}
            """));

        Assert.Equal("You're up to date!", window.Title);
        // "1.2" compares equal to the running 1.2.0, so the check reports up to date and still
        // remembers the version it saw.
        Assert.Equal("1.2", settings.Load().KnownUpdate?.Version);
    }

    [Fact]
    public async Task ARequiredReleaseCannotBeSkipped()
    {
        var (window, settings) = await CheckAsync(Json("""
            {"version":"1.3.0","releaseNotes":"https://fileapp.example/r","download":"https://fileapp.example/d","minimumVersion":"1.2.5","requiredBy":"2020-06-30"}
            """));

        // A minimum version of 1.2.5 is above the running 1.2.0, so this release is required and
        // cannot be skipped.
        Assert.Equal(new DateOnly(2020, 6, 30), window.Latest?.RequiredBy);
        Assert.False(window.CanSkip);
        Assert.Equal("TorleVan 1.2.0 is no longer supported", window.Title);
        window.SkipThisVersionCommand.Execute(null);
        // Trying to skip a required release stores nothing.
        Assert.Null(settings.Load().SkippedUpdateVersion);
    }

    [Fact]
    public async Task ARefusedAddressOrAnUnreadableFileIsAFailedCheck()
    {
        var (redirected, _) = await CheckAsync(() =>
            new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://elsewhere.example/version.json") } });
        // The handler is asked only once, so the redirect to another host is refused and not
        // followed.
        Assert.Single(_asked);
        Assert.Contains("elsewhere.example", redirected.ErrorDetails);
        Assert.Equal("Can't check for updates", redirected.Title);

        // The file lacks releaseNotes, so the check fails with an error naming that field, and no
        // release is offered.
        var (unreadable, _) = await CheckAsync(Json("""{"version":"1.3.0"}"""));
        Assert.Contains("releaseNotes", unreadable.ErrorDetails);
        Assert.Null(unreadable.Latest);
    }
}
