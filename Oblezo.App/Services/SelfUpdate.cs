using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Oblezo.App.Services;

/// <summary>A newer version whose installer is downloaded, checked and waiting to run.</summary>
public sealed record UpdateRelease(Version Version, string InstallerPath);

/// <summary>
/// Updates Oblezo from the update server. Its feed (GET api/update) describes the newest
/// installer: { "version": "1.2.0", "url": "...", "sha256": "..." }, or answers 204 when it has none.
/// A newer installer is downloaded to the temp folder and run at start-up or when Oblezo closes.
/// </summary>
public static class SelfUpdate
{
    private static readonly string DownloadFolder = Path.Combine(Path.GetTempPath(), "Oblezo-mise-a-jour");
    private static readonly SemaphoreSlim Busy = new(1, 1);

    public static Version CurrentVersion { get; } = ReadCurrentVersion();

    /// <summary>The downloaded update, or null while there is none.</summary>
    public static UpdateRelease? Ready { get; private set; }

    /// <summary>Checks in the background; a found update is installed when Oblezo closes.</summary>
    public static void Start() => _ = CheckAsync();

    /// <summary>Looks for a newer version and downloads it; null when Oblezo is up to date or the server is out of reach.</summary>
    public static async Task<UpdateRelease?> CheckAsync()
    {
        try
        {
            return await FindAndDownloadAsync(null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException or InvalidDataException)
        {
            Debug.WriteLine("Update check failed: " + ex.Message);
            return Ready;
        }
    }

    /// <summary>
    /// The start-up check: reports its progress, and when a newer version exists downloads it and
    /// starts its installer. Returns true when the installer runs, so Oblezo must not start.
    /// </summary>
    public static async Task<bool> UpdateAtStartupAsync(Action<string, double?> report)
    {
        report("Recherche de mises à jour…", null);
        // The start-up waits on this, so a silent server must not hold Oblezo for long; the
        // download itself, with its progress shown, is not cut short.
        using var feedTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        UpdateRelease? release;
        try
        {
            release = await FindAndDownloadAsync(report, feedTimeout);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException or InvalidDataException)
        {
            Debug.WriteLine("Start-up update failed: " + ex.Message);
            return false;
        }
        if (release == null) return false;

        report($"Installation de la version {release.Version}…", null);
        Launch(release, relaunch: true);
        return true;
    }

    /// <summary>Runs the ready installer, if any, as Oblezo closes; with relaunch, Oblezo starts again once it has finished.</summary>
    public static void Install(bool relaunch)
    {
        if (Ready is { } release && File.Exists(release.InstallerPath))
        {
            Launch(release, relaunch);
        }
    }

    private static void Launch(UpdateRelease release, bool relaunch)
    {
        Ready = null;
        if (!relaunch || Environment.ProcessPath is not { } app)
        {
            Process.Start(new ProcessStartInfo(release.InstallerPath) { UseShellExecute = true });
            return;
        }
        // cmd waits for the installer, then starts Oblezo again.
        Process.Start(new ProcessStartInfo("cmd.exe",
            $"/c start \"\" /wait \"{release.InstallerPath}\" & start \"\" \"{app}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    private static async Task<UpdateRelease?> FindAndDownloadAsync(Action<string, double?>? report, CancellationTokenSource? feedTimeout)
    {
        var cancel = feedTimeout?.Token ?? CancellationToken.None;
        await Busy.WaitAsync(cancel);
        try
        {
            var feedUri = new Uri(ServerAddresses.Updates, "api/update");
            using var response = await ServerAddresses.Http.GetAsync(feedUri, cancel);
            response.EnsureSuccessStatusCode();
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return null;

            var feed = await response.Content.ReadFromJsonAsync<Feed>(cancel)
                       ?? throw new InvalidDataException("Flux de mise à jour vide.");
            if (!Version.TryParse(feed.Version, out var version) || version <= CurrentVersion) return null;
            if (Ready is { } ready && ready.Version == version) return ready;

            feedTimeout?.CancelAfter(Timeout.InfiniteTimeSpan);
            Directory.CreateDirectory(DownloadFolder);
            var path = Path.Combine(DownloadFolder, $"Oblezo-Setup-{version}.exe");
            await DownloadAsync(new Uri(feedUri, feed.Url), path,
                report == null ? null : p => report($"Téléchargement de la version {version}…", p), cancel);

            using (var file = File.OpenRead(path))
            {
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancel));
                if (!string.Equals(hash, feed.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    file.Close();
                    File.Delete(path);
                    throw new InvalidDataException("L'installateur téléchargé est incomplet ou altéré.");
                }
            }

            Ready = new UpdateRelease(version, path);
            return Ready;
        }
        finally
        {
            Busy.Release();
        }
    }

    private static async Task DownloadAsync(Uri url, string path, Action<double?>? report, CancellationToken cancel)
    {
        report?.Invoke(0);
        using var response = await ServerAddresses.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancel);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancel)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancel);
            done += read;
            report?.Invoke(total > 0 ? (double)done / total.Value : null);
        }
    }

    private static Version ReadCurrentVersion()
    {
        var v = typeof(SelfUpdate).Assembly.GetName().Version ?? new Version(1, 0, 0);
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
    }

    private sealed record Feed(string Version, string Url, string Sha256);
}
