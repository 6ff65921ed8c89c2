using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace Oblezo.App.Services;

/// <summary>
/// Installs VB-CABLE, the free virtual audio cable that carries Oblezo's sounds to games and chats:
/// downloads the driver pack from VB-Audio, unpacks it and starts its setup as administrator.
/// </summary>
public static class VirtualCableInstaller
{
    private const string DriverPackUrl = "https://download.vb-audio.com/Download_CABLE/VBCABLE_Driver_Pack43.zip";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Returns once the setup has started; the user finishes it in its own window. A refused
    /// administrator prompt throws Win32Exception 1223.
    /// </summary>
    public static async Task DownloadAndLaunchInstallerAsync()
    {
        // A folder of its own each time: the setup of an earlier attempt may still hold its files.
        var folder = Path.Combine(Path.GetTempPath(), "Oblezo-VBCABLE-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);

        var zip = Path.Combine(folder, "VBCABLE_Driver_Pack.zip");
        // Resumed off the caller's context: the --install-vbcable mode waits for this task on the
        // UI thread, which could then never run the rest.
        await using (var download = await Http.GetStreamAsync(DriverPackUrl).ConfigureAwait(false))
        await using (var file = File.Create(zip))
        {
            await download.CopyToAsync(file).ConfigureAwait(false);
        }
        var extracted = Path.Combine(folder, "pack");
        ZipFile.ExtractToDirectory(zip, extracted);

        var setupName = Environment.Is64BitOperatingSystem ? "VBCABLE_Setup_x64.exe" : "VBCABLE_Setup.exe";
        var setup = Directory.EnumerateFiles(extracted, setupName, SearchOption.AllDirectories).FirstOrDefault()
                    ?? throw new FileNotFoundException("Le paquet VB-CABLE ne contient pas " + setupName + ".");

        Process.Start(new ProcessStartInfo(setup)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(setup)!
        });
    }
}
