using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Oblezo.App.Services;

/// <summary>Result of a sign-in: <see cref="Message"/> is shown to the user as it is.</summary>
public sealed record LoginResult(bool Ok, string Message);

/// <summary>
/// The user's account. Premium comes only from the maker's account server's answer in this session
/// (sign-in or refresh); nothing stored on this PC, and no server named by OBLEZO_SERVER, grants it.
/// The session token is kept so the account server can be asked again at the next start.
/// </summary>
public sealed class LicenseManager
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);

    private readonly string _sessionFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oblezo", "account.json");
    private string? _token;
    private Timer? _refreshTimer;

    public static LicenseManager Current { get; } = new();

    private LicenseManager()
    {
        try
        {
            if (File.Exists(_sessionFile)
                && JsonSerializer.Deserialize<Session>(File.ReadAllText(_sessionFile)) is { Token.Length: > 0 } saved)
            {
                _token = saved.Token;
                Email = saved.Email;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable session file just means signed out.
        }
    }

    /// <summary>Raised when the sign-in state or Premium changes.</summary>
    public event EventHandler? PremiumChanged;

    public bool IsSignedIn => _token != null;

    public string? Email { get; private set; }

    public bool IsPremium { get; private set; }

    public string AccountButtonText => IsSignedIn ? "Mon compte" : "Compte Cyrilio";

    public async Task<LoginResult> LoginAsync(string email, string password)
    {
        HttpResponseMessage response;
        try
        {
            response = await ServerAddresses.Http.PostAsJsonAsync(
                new Uri(ServerAddresses.Account, "api/login"), new LoginRequest(email, password));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new LoginResult(false, "Impossible de joindre le serveur des comptes. Vérifie ta connexion internet, puis réessaie.");
        }

        using (response)
        {
            var answer = await ReadAnswer(response);
            if (!response.IsSuccessStatusCode || answer?.Token is not { Length: > 0 } token)
            {
                return new LoginResult(false, answer?.Message
                    ?? $"Connexion refusée par le serveur (erreur {(int)response.StatusCode}).");
            }

            _token = token;
            Email = answer.Email ?? email;
            IsPremium = answer.Premium && ServerAddresses.AccountGrantsPremium;
            SaveSession();
            PremiumChanged?.Invoke(this, EventArgs.Empty);
            return new LoginResult(true, answer.Message ?? (IsPremium ? "Connecté. Merci pour ton soutien !" : "Connecté."));
        }
    }

    public Task LogoutAsync()
    {
        SignOut();
        return Task.CompletedTask;
    }

    /// <summary>Asks the account server now, then every 30 minutes, what the saved session is worth. Call it on the UI thread.</summary>
    public void StartAutoRefresh()
    {
        if (_refreshTimer != null) return;
        // The answers change properties that windows read, so they are applied on the caller's thread.
        var context = SynchronizationContext.Current;
        _refreshTimer = new Timer(_ =>
        {
            if (context != null) context.Post(_ => _ = RefreshAsync(), null);
            else _ = RefreshAsync();
        }, null, TimeSpan.Zero, RefreshInterval);
    }

    private async Task RefreshAsync()
    {
        if (_token is not { } token) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(ServerAddresses.Account, "api/account"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await ServerAddresses.Http.SendAsync(request);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                SignOut();
                return;
            }
            if (!response.IsSuccessStatusCode || _token != token) return;

            var answer = await ReadAnswer(response);
            bool premium = answer?.Premium == true && ServerAddresses.AccountGrantsPremium;
            if (premium == IsPremium) return;
            IsPremium = premium;
            PremiumChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Server out of reach: asked again at the next tick.
        }
    }

    private void SignOut()
    {
        bool changed = IsSignedIn || IsPremium;
        _token = null;
        Email = null;
        IsPremium = false;
        try { File.Delete(_sessionFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        if (changed) PremiumChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SaveSession()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_sessionFile)!);
            File.WriteAllText(_sessionFile, JsonSerializer.Serialize(new Session(Email, _token)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not kept: the user signs in again at the next start.
        }
    }

    private static async Task<AccountAnswer?> ReadAnswer(HttpResponseMessage response)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<AccountAnswer>();
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private sealed record LoginRequest(string Email, string Password);

    private sealed record AccountAnswer(string? Token, string? Email, bool Premium, string? Message);

    private sealed record Session(string? Email, string? Token);
}
