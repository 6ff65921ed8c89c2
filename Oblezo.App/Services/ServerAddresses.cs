using System.Net.Http;

namespace Oblezo.App.Services;

/// <summary>
/// Where the account, update and report services live. The environment variable OBLEZO_SERVER
/// (for example http://127.0.0.1:5080) sends all three to one other server, such as the local
/// stand-in in stubs/OblezoServer; without it they use the maker's addresses. Premium comes from the
/// maker's account server alone: while the variable is set, no answer grants it.
/// </summary>
internal static class ServerAddresses
{
    public const string Variable = "OBLEZO_SERVER";

    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private const string MakersAccount = "https://cyrilio.example/";

    public static Uri Account => Resolve(MakersAccount);

    /// <summary>True only when the account service is the maker's: no other server grants Premium.</summary>
    public static bool AccountGrantsPremium => Account == new Uri(MakersAccount);

    public static Uri Updates => Resolve("https://cyrilio.example/oblezo/");

    public static Uri Reports => Resolve("https://rapports.example/");

    private static Uri Resolve(string official)
    {
        var custom = Environment.GetEnvironmentVariable(Variable);
        return new Uri(string.IsNullOrWhiteSpace(custom) ? official : custom.TrimEnd('/') + "/");
    }
}
