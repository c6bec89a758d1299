using System.Net.Http.Json;
using System.Text.Json;
using NeonTrail.Licensing;

namespace NeonTrail.Updates;

/// <summary>
/// Asks the service for the newest Windows version and compares it with the running one.
/// </summary>
public sealed class UpdateChecker(HttpClient http, ServiceConfig config) : Observable
{
    private UpdateStatus _status;
    private string? _availableVersion;
    private Uri? _downloadUrl;

    public UpdateStatus Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>The newer version, once a check has found one.</summary>
    public string? AvailableVersion { get => _availableVersion; private set => Set(ref _availableVersion, value); }

    /// <summary>The download page of <see cref="AvailableVersion"/>.</summary>
    public Uri? DownloadUrl { get => _downloadUrl; private set => Set(ref _downloadUrl, value); }

    public async Task CheckAsync()
    {
        // A check while one runs does nothing; without a service there is nothing to ask.
        if (Status == UpdateStatus.Checking || config.ApiBaseUrl is null)
        {
            return;
        }

        Status = UpdateStatus.Checking;
        try
        {
            var latest = await http.GetFromJsonAsync<LatestRelease>(new Uri(config.ApiBaseUrl, "api/updates/latest?platform=windows"));
            if (latest is null || !Version.TryParse(latest.Version, out var newest) || !Version.TryParse(config.AppVersion, out var running))
            {
                throw new InvalidDataException();
            }

            if (newest > running)
            {
                // Version and page are set before the status, so whoever reacts to it reads both.
                AvailableVersion = latest.Version;
                DownloadUrl = latest.Url;
                Status = UpdateStatus.Available;
            }
            else
            {
                Status = UpdateStatus.Current;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                              or InvalidDataException or JsonException or NotSupportedException)
        {
            Status = UpdateStatus.Idle;
        }
    }

    private sealed record LatestRelease(string? Version, Uri? Url);
}
