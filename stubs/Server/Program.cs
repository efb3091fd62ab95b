// Stand-in of the catalogue, account and update services: answers the app's requests from the data
// files in data/. Comments added through it are kept in memory. It also answers absolute-form
// (proxy) requests, so the app reaches http://updates.example/ through HTTP_PROXY set to it.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

// Loads the catalogue and the service data once at start-up and maps each route to a handler that
// reads them, with most routes answering with JSON text. Download links are rewritten per request
// to the scheme and host the request came in on, so relative catalogue paths point back at this
// server. Both get-info routes answer 403 on a wrong api key before any login or token result.
// Comment posting checks only the token, non-blank text and a star count from 1 to 5. New comments
// go into the shared comments array under commentsLock, with ids taken from its count plus one.
var app = WebApplication.Create(args);
string dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "catalog.json")))!.AsArray();
var service = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "service.json")))!;
var users = service["users"]!.AsArray();
var comments = service["comments"]!.AsArray();
var commentsLock = new object();

string Link(HttpRequest request, JsonNode entry) => $"{request.Scheme}://{request.Host}{entry["download_link"]}";

JsonNode WithLink(HttpRequest request, JsonNode entry)
{
    var copy = entry.DeepClone();
    copy["download_link"] = Link(request, entry);
    return copy;
}

// Маркер входа выводится из логина и пароля, поэтому переживает перезапуск
string TokenOf(JsonNode user) =>
    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{user["username"]}:{user["password"]}"))).ToLowerInvariant();

JsonNode? UserByToken(string? token) => users.FirstOrDefault(u => TokenOf(u!) == token);

app.MapGet("/api/programs/filter", (HttpRequest request) => Results.Text(new JsonObject
{
    ["status"] = "success",
    ["data"] = new JsonArray(catalog.Select(e => WithLink(request, e!)).ToArray()),
    ["metadata"] = new JsonObject { ["total"] = catalog.Count, ["type"] = "all", ["timestamp"] = DateTime.UtcNow.ToString("o") }
}.ToJsonString(), "application/json"));

app.MapGet("/search.php", (HttpRequest request, string query, string? section) => Results.Text(new JsonArray(catalog
    .Where(e => ((string?)e!["title"] ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) && (section == null || (string?)e!["type"] == section))
    .Select(e => WithLink(request, e!)).ToArray()).ToJsonString(), "application/json"));

app.MapPost("/get-info/token.php", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string? login = form["login"], password = form["password"], pass = form["pass"];
    var user = users.FirstOrDefault(u => (string?)u!["username"] == login && (string?)u!["password"] == password);
    if (pass != (string?)service["api_key"])
    {
        return Results.Text(new JsonObject { ["error"] = "invalid api key" }.ToJsonString(), "application/json", statusCode: 403);
    }
    return Results.Text((user == null
        ? new JsonObject { ["error"] = "invalid login or password" }
        : new JsonObject { ["confirmation_token"] = TokenOf(user), ["userid"] = user["id"]!.ToString() }).ToJsonString(), "application/json");
});

app.MapPost("/get-info/user.php", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string? token = form["token"], pass = form["pass"];
    if (pass != (string?)service["api_key"])
    {
        return Results.Text(new JsonObject { ["error"] = "invalid api key" }.ToJsonString(), "application/json", statusCode: 403);
    }
    var user = UserByToken(token)?.DeepClone().AsObject();
    user?.Remove("password");
    return Results.Text((user ?? new JsonObject { ["error"] = "invalid token" }).ToJsonString(), "application/json");
});

app.MapGet("/get_app_info.php", (HttpRequest request) => Results.Text(new JsonObject
{
    ["version"] = (string?)service["latest_version"],
    ["download_link"] = $"{request.Scheme}://{request.Host}/packages/WinArchive_{service["latest_version"]}.appx"
}.ToJsonString(), "application/json"));

app.MapGet("/api/comments", (string programmid) =>
{
    lock (commentsLock)
    {
        var found = comments.Where(c => (string?)c!["programmid"] == programmid).Select(c => c!.DeepClone()).ToArray();
        return Results.Text(new JsonObject
        {
            ["status"] = "success",
            ["data"] = new JsonArray(found),
            ["metadata"] = new JsonObject { ["total"] = found.Length, ["programmid"] = programmid, ["timestamp"] = DateTime.UtcNow.ToString("o") }
        }.ToJsonString(), "application/json");
    }
});

app.MapPost("/api/comments/add", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var user = UserByToken(form["token"]);
    string text = form["text"].ToString();
    if (user == null || string.IsNullOrWhiteSpace(text) || !int.TryParse(form["stars_count"], out int stars) || stars < 1 || stars > 5)
    {
        return Results.Text(new JsonObject { ["status"] = "error" }.ToJsonString(), "application/json");
    }
    lock (commentsLock)
    {
        var comment = new JsonObject
        {
            ["id"] = (comments.Count + 1).ToString(),
            ["programmid"] = form["programmid"].ToString(),
            ["userid"] = user["id"]!.ToString(),
            ["username"] = (string?)user["username"],
            ["usericon"] = (string?)user["icon"],
            ["text"] = text,
            ["stars_count"] = stars,
            ["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
        };
        comments.Add(comment);
        return Results.Text(new JsonObject { ["status"] = "success", ["data"] = comment.DeepClone() }.ToJsonString(), "application/json");
    }
});

// Пакет собирается из записи каталога, чья ссылка ведёт на этот файл
app.MapGet("/packages/{file}", (string file) =>
{
    var entry = catalog.FirstOrDefault(e => (string?)e!["download_link"] == "/packages/" + file);
    int separator = file.LastIndexOf('_');
    if (entry == null || separator < 0)
    {
        return Results.NotFound();
    }
    XNamespace ns = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
    var manifest = new XDocument(new XElement(ns + "Package",
        new XElement(ns + "Identity",
            new XAttribute("Name", file.Substring(0, separator)),
            new XAttribute("Version", Path.GetFileNameWithoutExtension(file.Substring(separator + 1))),
            new XAttribute("Publisher", "CN=" + entry["publisher"])),
        new XElement(ns + "Properties",
            new XElement(ns + "DisplayName", (string?)entry["title"]),
            new XElement(ns + "PublisherDisplayName", (string?)entry["publisher"]))));
    var package = new MemoryStream();
    using (var archive = new ZipArchive(package, ZipArchiveMode.Create, true))
    {
        using var writer = new StreamWriter(archive.CreateEntry("AppxManifest.xml").Open());
        manifest.Save(writer);
    }
    return Results.File(package.ToArray(), "application/octet-stream", file);
});

app.Run();
