/*
 * Checks the account, bug report and update services against a local HTTP server that StubServer
 * builds over a temporary data folder. InitializeAsync starts that server on a free port and
 * points the OBLEZO_SERVER environment variable at it. DisposeAsync clears the variable, stops the
 * server and deletes the folder. One test swaps the variable to a second server of its own and
 * sets it back in a finally block.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Oblezo.App.Services;
using OblezoServer;

namespace Oblezo.Tests;

/// <summary>The account, report and update services, pointed through OBLEZO_SERVER at the local stand-in.</summary>
public sealed class ServicesTests : IAsyncLifetime
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "oblezo-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This is set in InitializeAsync, which runs before each test.
    /// </summary>
    private Microsoft.AspNetCore.Builder.WebApplication _server = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port, and the real address is read from Urls once
        // the server has started.
        _server = StubServer.Create(_data, ["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        // The variable is set for the whole process, so the services under test read this server's
        // address from it.
        Environment.SetEnvironmentVariable("OBLEZO_SERVER", _server.Urls.First());
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("OBLEZO_SERVER", null);
        await _server.DisposeAsync();
        if (Directory.Exists(_data)) Directory.Delete(_data, recursive: true);
    }

    [Fact]
    public async Task SignInIsRefusedWithTheServersMessageAndGivesNoPremium()
    {
        var account = LicenseManager.Current;
        var result = await account.LoginAsync("moi@exemple.fr", "mot de passe");

        Assert.False(result.Ok);
        // The refusal text is the server's message, passed through unchanged.
        Assert.Equal("Connexion refusée : ce serveur n'a aucun compte.", result.Message);
        Assert.False(account.IsSignedIn);
        Assert.False(account.IsPremium);
        // The account button keeps its signed-out label.
        Assert.Equal("Compte Cyrilio", account.AccountButtonText);
    }

    [Fact]
    public async Task AServerThatAnswersPremiumThroughTheSettingGivesNoPremium()
    {
        // A server of one's own that grants Premium to any sign-in.
        await using var granting = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // Any POST to /api/login answers with a token and premium set to true.
        granting.MapPost("/api/login", () => new { token = "x", premium = true });
        await granting.StartAsync();
        Environment.SetEnvironmentVariable("OBLEZO_SERVER", granting.Urls.First());
        var account = LicenseManager.Current;
        try
        {
            Assert.True((await account.LoginAsync("moi@exemple.fr", "mot de passe")).Ok);
            // The sign-in succeeds, yet the premium flag from this server does not make the
            // account premium.
            Assert.False(account.IsPremium);
        }
        finally
        {
            // Signing out and pointing the variable back at this instance's server keep this
            // test's state away from what follows.
            await account.LogoutAsync();
            Environment.SetEnvironmentVariable("OBLEZO_SERVER", _server.Urls.First());
        }
    }

    [Fact]
    public async Task ReportIsStoredAndAnEmptyOneIsRefused()
    {
        // Null means the report was sent, and a message of blank spaces gets a non-null answer.
        Assert.Null(await BugReport.SendAsync("Le son coupe en jeu.", "moi@exemple.fr", isIdea: false));
        Assert.NotNull(await BugReport.SendAsync("   ", "", isIdea: true));

        // There is exactly one stored file, so the blank report was not stored.
        var stored = Assert.Single(Directory.GetFiles(StubServer.ReportsFolder(_data)));
        var report = JsonDocument.Parse(File.ReadAllText(stored)).RootElement;
        // isIdea set to false is stored as kind bug.
        Assert.Equal("bug", report.GetProperty("kind").GetString());
        Assert.Equal("Le son coupe en jeu.", report.GetProperty("message").GetString());
        Assert.Equal("moi@exemple.fr", report.GetProperty("contact").GetString());
        Assert.Equal(BugReport.Version, report.GetProperty("version").GetString());
    }

    [Fact]
    public async Task NewerVersionIsFoundAndItsInstallerDownloaded()
    {
        var folder = StubServer.UpdatesFolder(_data);
        File.WriteAllText(Path.Combine(folder, "Oblezo-Setup-0.9.0.exe"), "ancienne");
        // Only an older installer is on offer, so no release is found and nothing is ready.
        Assert.Null(await SelfUpdate.CheckAsync());
        Assert.Null(SelfUpdate.Ready);

        byte[] installer = [0x4D, 0x5A, 1, 2, 3, 4];
        File.WriteAllBytes(Path.Combine(folder, "Oblezo-Setup-99.1.0.exe"), installer);
        // With a 99.1.0 installer present, the version is taken from its file name and the
        // installer is downloaded.
        var release = await SelfUpdate.CheckAsync();
        try
        {
            Assert.NotNull(release);
            Assert.Equal(new Version(99, 1, 0), release.Version);
            Assert.Same(release, SelfUpdate.Ready);
            // A few arbitrary bytes are enough to show that the download matches the file served.
            Assert.Equal(installer, File.ReadAllBytes(release.InstallerPath));
        }
        finally
        {
            // The downloaded installer is deleted even when an assert above fails.
            if (release != null) File.Delete(release.InstallerPath);
        }
    }
}
