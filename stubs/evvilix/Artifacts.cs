// Stand-in for the EvviLix server's artifact store and the `evvilix ws-call artifacts/*` paths, written from the
// client's calls (ServerClient.ArtifactCollections, CreateArtifactCollection, ArtifactHistory, CopyArtifact;
// AgentClient.ScanArtifacts, ListenerMatches, PreviewListener, SaveListener, RemoveListener, LastArtifact,
// PublishArtifact, LocalArtifactFiles): collections per depot, streams of published versions with receipts
// (idempotent on the request id, and on the content: the same file published again lands on its receipt),
// and listeners kept per workspace in <root>/.evvilix/artifacts.json that match folder globs.
using System.Text.Json;
using System.Text.RegularExpressions;
using EvviLix.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace EvviLix.Stub;

sealed record ArtifactCollection(string Depot, string Name, string CreatedBy, long CreatedNs);
/// <summary>A receipt with the request that made it and the content it holds.</summary>
sealed record ArtifactStored(string RequestId, string Blob, ArtifactReceipt Receipt);

sealed partial class State
{
    public List<ArtifactCollection> ArtifactCollections { get; set; } = [];
    public List<ArtifactStored> Artifacts { get; set; } = [];
}

static partial class Server
{
    static void MapArtifacts(RouteGroupBuilder v, Store db)
    {
        v.MapGet("artifacts/collections", (string depot) => db.Read(s =>
        {
            if (!s.Depots.Any(d => d.Name == depot)) throw new Fail("not_found", $"No depot {depot}");
            return s.ArtifactCollections.Where(a => a.Depot == depot).Select(a => a.Name).Order(StringComparer.Ordinal).ToList();
        }));
        v.MapPost("artifacts/collections", (HttpContext c, string depot, string collection) =>
        {
            Admin(c);
            return db.Write(s =>
            {
                if (!s.Depots.Any(d => d.Name == depot)) throw new Fail("not_found", $"No depot {depot}");
                if (s.ArtifactCollections.Any(a => a.Depot == depot && a.Name == collection)) throw new Fail("conflict", $"//{depot}/{collection} exists");
                s.ArtifactCollections.Add(new ArtifactCollection(depot, Name(collection), Me(c).Name, State.Now()));
                return true;
            });
        });
        v.MapGet("artifacts/history", (string depot, string collection) => db.Read(s =>
            s.Artifacts.Select(a => a.Receipt).Where(r => r.Depot == depot && r.Collection == collection).OrderByDescending(r => r.TimeNs).ToList()));
        // The content comes from a repository (source = {repo, branch, path, change}) or, for the stand-in's own
        // ws-call, from a blob uploaded first (blob = its id).
        v.MapPost("artifacts/publish", (HttpContext c, string depot, string collection, string stream, string filename, string request_id,
            string? source, string? version, string? blob) => db.Write(s =>
        {
            if (s.Artifacts.FirstOrDefault(a => a.RequestId == request_id) is { } again) return again.Receipt;
            if (!s.ArtifactCollections.Any(a => a.Depot == depot && a.Name == collection)) throw new Fail("not_found", $"No artifact collection //{depot}/{collection}");
            ArtifactSource? from = null;
            if (blob is null)
            {
                var src = JsonSerializer.Deserialize<JsonElement>(source ?? throw new Fail("invalid", "Nothing to publish: no source"));
                string Str(string name) => src.GetProperty(name).GetString() ?? "";
                from = new ArtifactSource(Str("repo"), Str("branch"), Str("path"));
                blob = s.Files(s.Branch(from.Repo, from.Branch), src.TryGetProperty("change", out var n) && n.ValueKind == JsonValueKind.Number ? n.GetUInt64() : ulong.MaxValue)
                    .GetValueOrDefault(from.Path)?.Blob ?? throw new Fail("not_found", $"No file {from.Path} on {from.Branch}");
            }
            var data = db.Get(blob);
            var digest = "sha256:" + blob;
            var inStream = s.Artifacts.Select(a => a.Receipt).Where(r => r.Depot == depot && r.Collection == collection && r.Stream == Name(stream)).ToList();
            if (inStream.FirstOrDefault(r => r.Version == version || (version is null && r.Digest == digest)) is { } same)
                return same.Digest == digest ? same : throw new Fail("conflict", $"{version}: version already published in //{depot}/{collection}/{stream}");
            version ??= ArtifactVersion(inStream);
            var receipt = new ArtifactReceipt(depot, collection, stream, version, filename, digest, Me(c).Name, State.Now(), from);
            s.Artifacts.Add(new ArtifactStored(request_id, blob, receipt));
            return receipt;
        }));
    }

    /// <summary>The next patch after the highest numbered version of a stream (1.0.0 for a new stream).</summary>
    internal static string ArtifactVersion(IEnumerable<ArtifactReceipt> stream)
    {
        var top = stream.Select(r => r.Version.Split('.')).Where(p => p.Length == 3 && p.All(x => ulong.TryParse(x, out _)))
            .Select(p => p.Select(ulong.Parse).ToArray()).OrderByDescending(p => p[0]).ThenByDescending(p => p[1]).ThenByDescending(p => p[2]).FirstOrDefault();
        return top is null ? "1.0.0" : $"{top[0]}.{top[1]}.{top[2] + 1}";
    }
}

/// <summary>ws-call artifacts/*: {root, path, listener, destination, version, request}.</summary>
sealed record ArtifactReq(string? Root, string? Path, ArtifactListener? Listener, ArtifactDestination? Destination, string? Version, string? Request);

/// <summary>A workspace's listeners, and the last receipt of each path published from it.</summary>
sealed class ArtifactState
{
    public List<ArtifactListener> Listeners { get; set; } = [];
    public Dictionary<string, ArtifactReceipt> Last { get; set; } = [];
}

static partial class WsCall
{
    static async Task<object?> Artifacts(string op, string input)
    {
        var b = JsonSerializer.Deserialize<ArtifactReq>(input, Json.Options) ?? throw new Fail("invalid", "No request");
        var root = Root(b.Root);
        var state = LoadArtifacts(root);
        ArtifactListener Listener() => b.Listener ?? throw new Fail("invalid", "listener is required");
        switch (op)
        {
            case "listing":
                var dir = Path.Combine(root, (b.Path ?? "").Trim('/'));
                if (!Directory.Exists(dir)) return new List<TreeEntry>();
                return Directory.EnumerateFileSystemEntries(dir).Where(e => !Brand.IsStateDirName(Path.GetFileName(e)))
                    .Select(e => new TreeEntry(Path.GetFileName(e), Path.GetRelativePath(root, e).Replace('\\', '/'), Directory.Exists(e),
                        Directory.Exists(e) ? 0 : (ulong)new FileInfo(e).Length, 0, ""))
                    .OrderBy(e => !e.IsDir).ThenBy(e => e.Name, StringComparer.Ordinal).ToList();
            case "preview":
                return Matching(root, Listener());
            case "save":
                var l = Listener();
                if (l.Name.Trim().Length == 0 || l.Pattern.Trim().Length == 0) throw new Fail("invalid", "A listener needs a name and a pattern");
                if (!(await Api.Connect(Load(root).Server).Client.ArtifactCollections(l.Destination.Depot)).Contains(l.Destination.Collection))
                    throw new Fail("not_found", $"No artifact collection //{l.Destination.Depot}/{l.Destination.Collection}");
                Store.CleanPath(l.Destination.Stream);
                state.Listeners.RemoveAll(x => x.Id == l.Id);
                state.Listeners.Add(l);
                SaveArtifacts(root, state);
                return Matching(root, l);
            case "remove":
                var removed = state.Listeners.RemoveAll(x => x.Id == Listener().Id) > 0;
                SaveArtifacts(root, state);
                return removed;
            case "last":
                return state.Last.GetValueOrDefault(Store.CleanPath(b.Path));
            case "matches":
                return await Files(root, Listener());
            case "scan":
                var counts = state.Listeners.ToDictionary(x => x.Id, x => Matching(root, x).Count);
                var matches = new List<ArtifactMatch>();
                foreach (var x in state.Listeners.Where(x => counts[x.Id] > 0))
                    matches.AddRange((await Files(root, x)).Where(f => f.Receipt is not null).Select(f => new ArtifactMatch(f.Path, x.Destination, f.Receipt!)));
                return new ArtifactScan(state.Listeners, matches, counts);
            case "publish":
                var path = Store.CleanPath(b.Path);
                var d = b.Destination ?? throw new Fail("invalid", "destination is required");
                var file = Local(root, path);
                if (!File.Exists(file)) throw new Fail("not_found", $"{path} is not in {root}");
                var api = Api.Connect(Load(root).Server);
                var blob = await api.Upload(await File.ReadAllBytesAsync(file));
                string E(string? x) => Uri.EscapeDataString(x ?? "");
                var receipt = await api.Send<ArtifactReceipt>($"api/v1/artifacts/publish?depot={E(d.Depot)}&collection={E(d.Collection)}&stream={E(d.Stream)}"
                    + $"&filename={E(Path.GetFileName(path))}&request_id={E(b.Request ?? Guid.NewGuid().ToString("N"))}&blob={blob}"
                    + (b.Version is { Length: > 0 } v ? "&version=" + E(v) : ""), new { });
                state.Last[path] = receipt;
                SaveArtifacts(root, state);
                return receipt;
            default:
                throw new Fail("not_found", $"No ws-call artifacts/{op}");
        }
    }

    static string ArtifactsFile(string root) => Path.Combine(root, ".evvilix", "artifacts.json");

    static ArtifactState LoadArtifacts(string root)
    {
        if (!File.Exists(DbPath(root))) throw new Fail("not_found", $"{root} is not an EvviLix workspace");
        return File.Exists(ArtifactsFile(root)) ? JsonSerializer.Deserialize<ArtifactState>(File.ReadAllText(ArtifactsFile(root)), Json.Options)! : new();
    }

    static void SaveArtifacts(string root, ArtifactState state)
    {
        File.WriteAllText(ArtifactsFile(root) + ".tmp", JsonSerializer.Serialize(state, Json.Options));
        File.Move(ArtifactsFile(root) + ".tmp", ArtifactsFile(root), true);
    }

    /// <summary>A glob as a regular expression over '/'-separated paths: * and ? stay within a folder, ** crosses folders.</summary>
    internal static Regex Glob(string pattern) => new("^" + Regex.Escape(pattern.Trim().Trim('/'))
        .Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$");

    /// <summary>The workspace paths a listener matches: files under its folder whose path there matches its pattern.</summary>
    static List<string> Matching(string root, ArtifactListener l)
    {
        var folder = Path.Combine(root, l.Folder.Trim('/'));
        if (!Directory.Exists(folder)) return [];
        var glob = Glob(l.Pattern);
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => (Rel: Path.GetRelativePath(folder, f).Replace('\\', '/'), Path: Path.GetRelativePath(root, f).Replace('\\', '/')))
            .Where(x => !Brand.IsStateDirName(x.Path.Split('/')[0]) && glob.IsMatch(x.Rel))
            .Select(x => x.Path).Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>Each matching file with its digest, its receipt in the listener's stream (the same content
    /// published there) or else the newest receipt of that stream.</summary>
    static async Task<List<ArtifactFile>> Files(string root, ArtifactListener l)
    {
        var d = l.Destination;
        var stream = (await Api.Connect(Load(root).Server).Client.ArtifactHistory(d.Depot, d.Collection)).Where(r => r.Stream == d.Stream).ToList();
        return [.. Matching(root, l).Select(p =>
        {
            var file = Local(root, p);
            var digest = "sha256:" + Store.Sha(File.ReadAllBytes(file));
            var receipt = stream.FirstOrDefault(r => r.Digest == digest);
            return new ArtifactFile(p, new FileInfo(file).Length, digest, receipt, receipt is null ? stream.FirstOrDefault() : null);
        })];
    }
}
