// Stand-in for the maker's servers that Oblezo talks to, which can't be had here: the Cyrilio
// account server (sign-in: this one refuses every sign-in, so it never grants Premium), the update
// server (feed and installers, served from a folder) and the report server (each bug report or
// idea is stored as a JSON file in a folder). Point the app at it with the environment variable
// OBLEZO_SERVER=http://127.0.0.1:<port>.
//
//   dotnet run --project stubs/OblezoServer --urls http://127.0.0.1:5080 [--data <folder>]
//
// <folder> (default: oblezo-server in the temp folder) holds mises-a-jour/ with installers named
// Oblezo-Setup-<version>.exe, and rapports/ where the reports are written.

using System.Security.Cryptography;
using System.Text.Json;
using OblezoServer;

var data = new ConfigurationBuilder().AddCommandLine(args).Build()["data"]
           ?? Path.Combine(Path.GetTempPath(), "oblezo-server");
var app = StubServer.Create(data, args);
app.Logger.LogInformation("Installateurs : {Updates}  Rapports : {Reports}",
    StubServer.UpdatesFolder(data), StubServer.ReportsFolder(data));
app.Run();

namespace OblezoServer
{
    public static class StubServer
    {
        private const string InstallerPrefix = "Oblezo-Setup-";

        public static string UpdatesFolder(string data) => Path.Combine(data, "mises-a-jour");

        public static string ReportsFolder(string data) => Path.Combine(data, "rapports");

        /// <summary>Builds the server on <paramref name="data"/>; <paramref name="args"/> are the usual ASP.NET ones (--urls...).</summary>
        public static WebApplication Create(string data, string[] args)
        {
            var updates = Directory.CreateDirectory(UpdatesFolder(data)).FullName;
            var reports = Directory.CreateDirectory(ReportsFolder(data)).FullName;

            var builder = WebApplication.CreateSlimBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();

            // Account: no account exists here, so every sign-in and every saved session is refused.
            app.MapPost("/api/login", () => Results.Json(
                new { message = "Connexion refusée : ce serveur n'a aucun compte." }, statusCode: 401));
            app.MapGet("/api/account", () => Results.Json(
                new { message = "Session inconnue : reconnecte-toi." }, statusCode: 401));

            // Update feed: the highest version among the installers of the folder.
            app.MapGet("/api/update", (HttpRequest request) =>
            {
                var newest = Directory.EnumerateFiles(updates, InstallerPrefix + "*.exe")
                    .Select(path => (Path: path, Version: Version.TryParse(
                        Path.GetFileNameWithoutExtension(path)[InstallerPrefix.Length..], out var v) ? v : null))
                    .Where(f => f.Version != null)
                    .MaxBy(f => f.Version);
                if (newest.Path == null) return Results.NoContent();

                using var file = File.OpenRead(newest.Path);
                var name = Path.GetFileName(newest.Path);
                return Results.Json(new
                {
                    version = newest.Version!.ToString(),
                    url = $"{request.Scheme}://{request.Host}{request.PathBase}/downloads/{Uri.EscapeDataString(name)}",
                    sha256 = Convert.ToHexString(SHA256.HashData(file))
                });
            });

            app.MapGet("/downloads/{name}", (string name) =>
            {
                var path = Path.Combine(updates, name);
                return Path.GetFileName(name) == name && File.Exists(path)
                    ? Results.File(path, "application/octet-stream", name)
                    : Results.NotFound();
            });

            // Reports: each one becomes its own file.
            app.MapPost("/api/reports", async (HttpRequest request) =>
            {
                JsonElement report;
                try
                {
                    report = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
                }
                catch (JsonException)
                {
                    return Results.BadRequest(new { message = "Rapport illisible." });
                }
                if (report.ValueKind != JsonValueKind.Object
                    || !report.TryGetProperty("message", out var message)
                    || message.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(message.GetString()))
                {
                    return Results.BadRequest(new { message = "Le message est vide." });
                }

                var id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24];
                await File.WriteAllTextAsync(Path.Combine(reports, id + ".json"),
                    JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
                return Results.Json(new { id }, statusCode: 201);
            });

            return app;
        }
    }
}
