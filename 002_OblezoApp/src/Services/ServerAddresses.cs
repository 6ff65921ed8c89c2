using System.Net.Http;

namespace Oblezo.App.Services;

/// <summary>
/// Where the account, update and report services live. The environment variable OBLEZO_SERVER
/// (for example http://127.0.0.1:5080) sends all three to one other server, such as the local
/// stand-in in stubs/OblezoServer; without it they use the maker's addresses.
/// </summary>
internal static class ServerAddresses
{
    public const string Variable = "OBLEZO_SERVER";

    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static Uri Account => Resolve("https://cyrilio.example/");

    public static Uri Updates => Resolve("https://cyrilio.example/oblezo/");

    public static Uri Reports => Resolve("https://rapports.example/");

    private static Uri Resolve(string official)
    {
        var custom = Environment.GetEnvironmentVariable(Variable);
        return new Uri(string.IsNullOrWhiteSpace(custom) ? official : custom.TrimEnd('/') + "/");
    }
}
