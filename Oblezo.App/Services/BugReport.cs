using System.Net.Http;
using System.Net.Http.Json;

namespace Oblezo.App.Services;

/// <summary>
/// Sends a bug report or an idea to the report server (POST api/reports): the message, the
/// optional contact, the version of Oblezo and that of Windows, nothing else.
/// </summary>
public static class BugReport
{
    public static string Version => SelfUpdate.CurrentVersion.ToString();

    /// <summary>Returns null once the server has the report, otherwise the error text to show.</summary>
    public static async Task<string?> SendAsync(string message, string? contact, bool isIdea)
    {
        var report = new Report(
            isIdea ? "idea" : "bug",
            message.Trim(),
            string.IsNullOrWhiteSpace(contact) ? null : contact.Trim(),
            Version,
            Environment.OSVersion.VersionString);
        try
        {
            using var response = await ServerAddresses.Http.PostAsJsonAsync(
                new Uri(ServerAddresses.Reports, "api/reports"), report);
            return response.IsSuccessStatusCode
                ? null
                : $"L'envoi a échoué (erreur {(int)response.StatusCode} du serveur). Réessaie un peu plus tard.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Impossible de joindre le serveur des rapports. Vérifie ta connexion internet, puis réessaie.";
        }
    }

    private sealed record Report(string Kind, string Message, string? Contact, string Version, string Windows);
}
