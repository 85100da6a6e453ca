// Stand-in for the Longer portal (https://portal.example and https://us.portal.example), which can't be had here.
// Serves the notices API from data/notices.json, and under /patch/ a game folder (--game, by default the game
// stand-in's build) published as manifest.json + files/<sha256>.gz, with data/status.json and data/banner.png.
// It serves no sig/ file: the manifest is signed with the portal's private key, which nobody here holds.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var data = Path.Combine(builder.Environment.ContentRootPath, "data");
var game = Path.GetFullPath(builder.Configuration["game"] ?? Path.Combine(builder.Environment.ContentRootPath, "../Game/bin/Debug/net48"));
var app = builder.Build();

var gz = new Dictionary<string, byte[]>();
var files = new List<object>();
foreach (var f in Directory.GetFiles(game, "*", SearchOption.AllDirectories).Order())
{
    var bytes = File.ReadAllBytes(f);
    var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
    var ms = new MemoryStream();
    using (var z = new GZipStream(ms, CompressionLevel.Optimal, true)) z.Write(bytes);
    gz[sha + ".gz"] = ms.ToArray();
    files.Add(new { path = Path.GetRelativePath(game, f).Replace('/', '\\'), size = bytes.LongLength, sha256 = sha, gz = ms.Length });
}
var manifest = JsonSerializer.SerializeToUtf8Bytes(new { version = app.Configuration["version"] ?? "1.0.0", exe = "Longer.exe", files, banner = "banner.png" });
Console.WriteLine($"published {files.Count} files from {game}");

app.MapGet("/patch/manifest.json", () => Results.Bytes(manifest, "application/json"));
app.MapGet("/patch/files/{name}", (string name) => gz.TryGetValue(name, out var b) ? Results.Bytes(b, "application/gzip") : Results.NotFound());
app.MapGet("/patch/status.json", () => Results.File(Path.Combine(data, "status.json"), "application/json"));
app.MapGet("/patch/banner.png", () => Results.File(Path.Combine(data, "banner.png"), "image/png"));
app.MapGet("/api/notices", (int limit, string region) =>
{
    var all = JsonSerializer.Deserialize<Dictionary<string, Notice[]>>(File.ReadAllBytes(Path.Combine(data, "notices.json")))!;
    return all.GetValueOrDefault(region, []).OrderByDescending(n => n.isPinned).ThenByDescending(n => n.createdAt).Take(limit);
});
app.Run();

record Notice(int id, string title, bool isPinned, string createdAt);
