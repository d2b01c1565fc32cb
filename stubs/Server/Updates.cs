// Stand-in for the update endpoint: describes the release in data/release.json and serves its
// installer file, measuring that file's size and SHA-256 itself.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIn;

public static class Updates
{
    static JsonNode Release => JsonNode.Parse(File.ReadAllText(Server.Data("release.json")))!;

    public static void Map(WebApplication app)
    {
        app.MapGet("/v1/update", (HttpRequest req, string version) =>
        {
            var release = Release;
            var latest = (string)release["version"]!;
            var name = (string)release["file"]!;
            var bytes = File.ReadAllBytes(Server.Data(name));
            return Results.Json(new
            {
                latest_version = latest,
                update_available = !Version.TryParse(version, out var current) || Version.Parse(latest) > current,
                mandatory = (bool?)release["mandatory"] ?? false,
                notes = release["notes"],
                url = $"{req.Scheme}://{req.Host}/downloads/{name}",
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                size = bytes.LongLength,
            });
        });

        app.MapGet("/downloads/{name}", (string name) =>
            name == (string)Release["file"]! ? Results.File(Server.Data(name), "application/octet-stream", name) : Results.NotFound());
    }
}
