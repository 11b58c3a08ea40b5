// Stand-in for the ERP vendor's patch server and symbols server, as PatchTool (002_PatchTool)
// calls them from PatchService, PdbService, ValrirexBase (check), ValrirexPatch,
// ValrirexPatchDownload and ValrirexPatchDatabase. It serves the patches found in a folder and
// signs each package with a stand-in RSA key; it listens on 127.0.0.1 only.
//
//   dotnet run --project stubs/PatchServer -- --port N [--pdb-port M] --patches DIR --key FILE
//              [--public-key-out FILE]
//
//   --port N             patch API (BaseUrl = http://127.0.0.1:N)
//   --pdb-port M         symbols (BasePdbUrl = http://127.0.0.1:M); defaults to N (same listener)
//   --patches DIR        one sub-folder per patch (created if missing; read on every request):
//                          DIR/<any>/patch.json   PatchInformation (Newtonsoft-style JSON)
//                          DIR/<any>/files/...    the inner archive's content, paths kept
//                          DIR/<any>/symbols/...  optional: the symbols zip's content
//   --key FILE           stand-in private key: RSA CSP blob, or RSA XML (<RSAKeyValue>);
//                        a 2048-bit CSP blob is created if the file is missing
//   --public-key-out F   writes the public key as an RSA CSP blob (ExportCspBlob(false)), which
//                        is what Bin/PX.Data.dll embeds as PX.Data.Resources.public.pem; without
//                        --port the program exits after writing it
//
// Endpoints (JSON strings are JSON-quoted, as ReadAsAsync<string> needs):
//   GET  /api/patch/check?version=V[&currentDisplayVersion=D]
//        200 "DisplayVersion" of the newest patch whose DisplayVersion contains V and whose number
//        is above D's, header X-Patch-Checksum = its CheckSum; 404 "Already installed latest
//        patch ..." when none is newer; 404 "No patch ..." when no patch is for V; 400 without V
//   GET  /api/patch/patchedFiles?version=V   200 [{Name,RelativePath,HasChangedSinceLastPatch}]
//        of the newest patch for V; 404 with an empty body when none
//   POST /api/patch/{V}/download  body: JSON array of SHA-512 hex digests of the site's copies
//        200 outer zip (Content-Disposition: attachment; filename="{DisplayVersion}.zip");
//        204 when no patch is for V; 409 when a digest matches neither a file of V's patches nor
//        an OldChecksum/SourceChecksum they declare (checked only if some patch declares one)
//   GET  /api/patch/{V}/downloadPathArchive[?exactPatchVersion=D]
//        200 outer zip of the newest patch for V (or of the one whose DisplayVersion is D); 204
//   GET  /builds/zip/symbols/{first 4 chars}/{DisplayVersion}.zip   200 zip of symbols/; 404
//
// Outer zip: patch.json (CheckSum, ArchiveName and Files filled in when absent) + ArchiveName
// (the inner zip of files/, default "files.zip") + ArchiveName with extension ".sig" = RSA
// PKCS#1 v1.5 signature over SHA-256 of the inner zip bytes. A missing CheckSum becomes the
// upper-case SHA-512 hex of the inner zip; missing Files become every file outside sql/,
// BaseFiles/, cs/ and xml/ (those are read by the SQL and source patchers) with
// HasChangedSinceLastPatch = true.

using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var opts = new Dictionary<string, string>(StringComparer.Ordinal);
for (var i = 0; i < args.Length; i++)
{
    if (!args[i].StartsWith("--") || i + 1 >= args.Length)
        return Usage($"unexpected argument: {args[i]}");
    opts[args[i][2..]] = args[++i];
}

if (!opts.TryGetValue("key", out var keyPath))
    return Usage("--key is required");
RSACryptoServiceProvider key;
try
{
    key = Signing.LoadOrCreate(keyPath);
}
catch (Exception e) when (e is CryptographicException or InvalidOperationException or IOException or UnauthorizedAccessException)
{
    return Usage($"cannot use the key {keyPath}: {e.Message}");
}

if (opts.TryGetValue("public-key-out", out var pubOut))
{
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pubOut))!);
    File.WriteAllBytes(pubOut, key.ExportCspBlob(false));
    Console.WriteLine($"PatchServer: public key (RSA CSP blob) written to {pubOut}");
}

if (!opts.TryGetValue("port", out var portText))
    return opts.ContainsKey("public-key-out") ? 0 : Usage("--port is required");
if (!int.TryParse(portText, out var port) || port <= 0 || port > 65535)
    return Usage($"bad --port: {portText}");
var pdbPort = port;
if (opts.TryGetValue("pdb-port", out var pdbText) && (!int.TryParse(pdbText, out pdbPort) || pdbPort <= 0 || pdbPort > 65535))
    return Usage($"bad --pdb-port: {pdbText}");
if (!opts.TryGetValue("patches", out var patchesDir))
    return Usage("--patches is required");
Directory.CreateDirectory(patchesDir);
var store = new PatchStore(Path.GetFullPath(patchesDir), key);

var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, port);
    if (pdbPort != port)
        k.Listen(IPAddress.Loopback, pdbPort);
});
var app = builder.Build();

app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"PatchServer: {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});

var api = app.MapGroup("/api/patch");
var symbols = app.MapGroup("/builds/zip/symbols");
if (pdbPort != port)
{
    api.RequireHost($"*:{port}");
    symbols.RequireHost($"*:{pdbPort}");
}

api.MapGet("/check", (string version, string currentDisplayVersion) =>
{
    if (string.IsNullOrEmpty(version))
        return Http.JsonString("The version parameter is required.", 400);
    var latest = store.Latest(version);
    if (latest == null)
        return Http.JsonString($"No patch found for version {version}.", 404);
    var current = Patch.NumberOf(currentDisplayVersion);
    if (current != null && currentDisplayVersion.Contains(version, StringComparison.Ordinal) && latest.Number <= current)
        return Http.JsonString($"Already installed latest patch {currentDisplayVersion}.", 404);
    var package = store.Describe(latest);
    return Http.JsonString(latest.DisplayVersion, 200, ("X-Patch-Checksum", package.CheckSum));
});

api.MapGet("/patchedFiles", (string version) =>
{
    // An empty 404: the client reads the body as List<PatchFileBase>, and an empty body gives null
    // (an empty list), where a JSON string would not convert.
    var latest = string.IsNullOrEmpty(version) ? null : store.Latest(version);
    if (latest == null)
        return Results.NotFound();
    var list = new JsonArray();
    foreach (var f in store.Describe(latest).Files)
        list.Add(new JsonObject
        {
            ["Name"] = f["Name"]?.DeepClone(),
            ["RelativePath"] = f["RelativePath"]?.DeepClone(),
            ["HasChangedSinceLastPatch"] = f["HasChangedSinceLastPatch"]?.DeepClone() ?? true,
        });
    return Results.Content(list.ToJsonString(), "application/json; charset=utf-8", Encoding.UTF8, 200);
});

api.MapPost("/{version}/download", async (string version, HttpRequest request) =>
{
    string[] sent;
    try
    {
        sent = await JsonSerializer.DeserializeAsync<string[]>(request.Body) ?? Array.Empty<string>();
    }
    catch (JsonException e)
    {
        return Http.JsonString($"The body must be a JSON array of checksums: {e.Message}", 400);
    }
    var latest = store.Latest(version);
    if (latest == null)
        return Results.NoContent();
    var unknown = store.UnknownChecksums(version, sent);
    if (unknown.Count > 0)
        return Http.JsonString($"Checksum mismatch: {unknown.Count} site file(s) match no known version of the patched files: {string.Join(", ", unknown)}", 409);
    return Http.Zip(store.Package(latest), latest.DisplayVersion + ".zip");
});

api.MapGet("/{version}/downloadPathArchive", (string version, string exactPatchVersion) =>
{
    var patch = string.IsNullOrEmpty(exactPatchVersion)
        ? store.Latest(version)
        : store.All().FirstOrDefault(p => p.DisplayVersion == exactPatchVersion && p.DisplayVersion.Contains(version, StringComparison.Ordinal));
    if (patch == null)
        return Results.NoContent();
    return Http.Zip(store.Package(patch), patch.DisplayVersion + ".zip");
});

symbols.MapGet("/{release}/{file}", (string release, string file) =>
{
    if (!file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        return Results.NotFound();
    var displayVersion = file[..^4];
    var patch = store.All().FirstOrDefault(p => p.DisplayVersion == displayVersion
        && p.DisplayVersion.StartsWith(release, StringComparison.Ordinal)
        && Directory.Exists(Path.Combine(p.Folder, "symbols")));
    if (patch == null)
        return Results.NotFound();
    return Results.File(Zips.OfFolder(Path.Combine(patch.Folder, "symbols"), CompressionLevel.Optimal), "application/zip");
});

await app.StartAsync();
Console.WriteLine($"PatchServer: patch API on http://127.0.0.1:{port}, symbols on http://127.0.0.1:{pdbPort}, patches in {store.Root}");
await app.WaitForShutdownAsync();
return 0;

static int Usage(string error)
{
    Console.Error.WriteLine($"PatchServer: {error}");
    Console.Error.WriteLine("usage: PatchServer --key FILE [--public-key-out FILE] [--port N [--pdb-port M] --patches DIR]");
    return 2;
}

/// <summary>One patch folder: DIR/&lt;name&gt;/patch.json (+ files/, symbols/).</summary>
sealed record Patch(string Folder, JsonObject Meta, string DisplayVersion, int Number)
{
    /// <summary>The patch number as PatchTool reads it: after "-", or after " P".</summary>
    public static int? NumberOf(string displayVersion)
    {
        if (string.IsNullOrEmpty(displayVersion))
            return null;
        var part = displayVersion.Contains('-')
            ? displayVersion.Split('-')[1]
            : displayVersion.Split(' ').ElementAtOrDefault(1)?.Replace("P", "");
        return int.TryParse(part?.Trim(), out var n) ? n : null;
    }
}

/// <summary>What the served patch.json says once CheckSum, ArchiveName and Files are filled in.</summary>
sealed record Described(JsonObject Meta, byte[] Inner, string ArchiveName, string CheckSum, JsonArray Files);

sealed class PatchStore(string root, RSACryptoServiceProvider key)
{
    static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };
    static readonly JsonDocumentOptions DocOptions = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    public string Root => root;

    /// <summary>Reads the folder on each call, so patches can be added while the server runs.</summary>
    public List<Patch> All()
    {
        var result = new List<Patch>();
        foreach (var folder in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
        {
            var metaPath = Path.Combine(folder, "patch.json");
            if (!File.Exists(metaPath))
                continue;
            try
            {
                var meta = JsonNode.Parse(File.ReadAllText(metaPath), NodeOptions, DocOptions) as JsonObject;
                var displayVersion = meta?["DisplayVersion"]?.GetValue<string>();
                var number = Patch.NumberOf(displayVersion);
                if (number == null)
                {
                    Console.Error.WriteLine($"PatchServer: skipped {metaPath}: DisplayVersion '{displayVersion}' has no patch number");
                    continue;
                }
                result.Add(new Patch(folder, meta, displayVersion, number.Value));
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
                Console.Error.WriteLine($"PatchServer: skipped {metaPath}: {e.Message}");
            }
        }
        return result;
    }

    public IEnumerable<Patch> ForVersion(string version) =>
        All().Where(p => p.DisplayVersion.Contains(version, StringComparison.Ordinal));

    public Patch Latest(string version) =>
        ForVersion(version).OrderByDescending(p => p.Number).FirstOrDefault();

    public Described Describe(Patch patch)
    {
        var filesDir = Path.Combine(patch.Folder, "files");
        var inner = Zips.OfFolder(filesDir, CompressionLevel.Optimal);
        var meta = (JsonObject)patch.Meta.DeepClone();

        var archiveName = meta["ArchiveName"]?.GetValue<string>();
        if (string.IsNullOrEmpty(archiveName))
            meta["ArchiveName"] = archiveName = "files.zip";
        var checkSum = meta["CheckSum"]?.GetValue<string>();
        if (string.IsNullOrEmpty(checkSum))
            meta["CheckSum"] = checkSum = Convert.ToHexString(SHA512.HashData(inner));
        if (meta["Files"] is not JsonArray files || files.Count == 0)
        {
            files = new JsonArray();
            foreach (var rel in Zips.RelativeFiles(filesDir))
                if (!new[] { "sql/", "BaseFiles/", "cs/", "xml/" }.Any(p => rel.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    files.Add(new JsonObject { ["Name"] = Path.GetFileName(rel), ["RelativePath"] = rel, ["HasChangedSinceLastPatch"] = true });
            meta["Files"] = files;
        }
        return new Described(meta, inner, archiveName, checkSum, files);
    }

    /// <summary>The outer zip: patch.json, the inner zip and its signature.</summary>
    public byte[] Package(Patch patch)
    {
        var d = Describe(patch);
        var signature = key.SignData(d.Inner, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var entries = new (string, byte[])[]
        {
            ("patch.json", Encoding.UTF8.GetBytes(d.Meta.ToJsonString(new JsonSerializerOptions { WriteIndented = true }))),
            (d.ArchiveName, d.Inner),
            (Path.ChangeExtension(d.ArchiveName, "sig"), signature),
        };
        return Zips.Of(entries, File.GetLastWriteTime(Path.Combine(patch.Folder, "patch.json")));
    }

    /// <summary>
    /// The digests the site sent that match neither a file of any patch for the version nor an
    /// OldChecksum/SourceChecksum those patches declare. Nothing is checked when no patch for the
    /// version declares such a checksum (there is nothing to compare the site's files with).
    /// </summary>
    public List<string> UnknownChecksums(string version, IEnumerable<string> sent)
    {
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var declared = false;
        foreach (var patch in ForVersion(version))
        {
            var filesDir = Path.Combine(patch.Folder, "files");
            foreach (var rel in Zips.RelativeFiles(filesDir))
                using (var s = File.OpenRead(Path.Combine(filesDir, rel)))
                    known.Add(Convert.ToHexString(SHA512.HashData(s)));
            if (patch.Meta["Files"] is JsonArray files)
                foreach (var f in files.OfType<JsonObject>())
                    foreach (var name in new[] { "OldChecksum", "SourceChecksum" })
                        if (f[name]?.GetValue<string>() is { Length: > 0 } c)
                        {
                            known.Add(c);
                            declared = true;
                        }
        }
        return declared ? sent.Where(c => !known.Contains(c ?? "")).Distinct().ToList() : new List<string>();
    }
}

static class Zips
{
    public static IEnumerable<string> RelativeFiles(string dir) =>
        Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/'))
                .OrderBy(r => r, StringComparer.Ordinal)
            : Enumerable.Empty<string>();

    /// <summary>Entries in ordinal order with the files' times, so the same folder gives the same bytes.</summary>
    public static byte[] OfFolder(string dir, CompressionLevel level)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var rel in RelativeFiles(dir))
            {
                var path = Path.Combine(dir, rel);
                var entry = zip.CreateEntry(rel, level);
                entry.LastWriteTime = ZipTime(File.GetLastWriteTime(path));
                using var target = entry.Open();
                using var source = File.OpenRead(path);
                source.CopyTo(target);
            }
        return ms.ToArray();
    }

    public static byte[] Of(IEnumerable<(string Name, byte[] Bytes)> entries, DateTime time)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, bytes) in entries)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = ZipTime(time);
                using var target = entry.Open();
                target.Write(bytes);
            }
        return ms.ToArray();
    }

    static DateTime ZipTime(DateTime t) => t.Year < 1980 ? new DateTime(1980, 1, 1) : t;
}

static class Signing
{
    /// <summary>Reads an RSA CSP blob or an RSA XML key; creates a 2048-bit CSP blob if the file is missing.</summary>
    public static RSACryptoServiceProvider LoadOrCreate(string path)
    {
        if (!File.Exists(path))
        {
            var created = new RSACryptoServiceProvider(2048);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllBytes(path, created.ExportCspBlob(true));
            Console.WriteLine($"PatchServer: created the stand-in key {path}");
            return created;
        }
        var rsa = new RSACryptoServiceProvider();
        var bytes = File.ReadAllBytes(path);
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (text.StartsWith('<'))
            rsa.FromXmlString(text);
        else
            rsa.ImportCspBlob(bytes);
        if (!HasPrivate(rsa))
            throw new InvalidOperationException($"{path} holds only a public key; a private key is needed to sign.");
        return rsa;
    }

    // RSACryptoServiceProvider.PublicOnly stays false on Linux after importing a public key.
    static bool HasPrivate(RSA rsa)
    {
        try
        {
            return rsa.ExportParameters(true).D is { Length: > 0 };
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}

static class Http
{
    /// <summary>A JSON-quoted string, as the client's ReadAsAsync&lt;string&gt; reads it.</summary>
    public static IResult JsonString(string text, int status, params (string Name, string Value)[] headers) =>
        new WithHeaders(Results.Content(JsonSerializer.Serialize(text), "application/json; charset=utf-8", Encoding.UTF8, status), headers);

    public static IResult Zip(byte[] bytes, string fileName) =>
        new WithHeaders(Results.Bytes(bytes, "application/zip"),
            ("Content-Disposition", $"attachment; filename=\"{fileName}\"; filename*=UTF-8''{Uri.EscapeDataString(fileName)}"));

    sealed class WithHeaders(IResult inner, params (string Name, string Value)[] headers) : IResult
    {
        public Task ExecuteAsync(HttpContext context)
        {
            foreach (var (name, value) in headers)
                context.Response.Headers[name] = value;
            return inner.ExecuteAsync(context);
        }
    }
}
