// Stand-in for the `evvilix` executable, written from the client's calls: `evvilix ws-call METHOD PATH`
// for AgentClient. Each workspace keeps its state in <root>/.evvilix/workspace.db (server, repository,
// branch, the base manifest it was synced at, added paths, open conflicts); the list of workspaces
// is <Brand.UserHome>/workspaces.json. The server is reached through EVVILIX_SESSION_SERVER (or the
// workspace's own server) with the ticket in EVVILIX_SESSION_TICKET (or EVVILIX_SESSION_TICKET_FILE).
using System.Text;
using System.Text.Json;
using System.Web;
using EvviLix.Client;

namespace EvviLix.Stub;

sealed class Ws
{
    public string Server { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>A multi-repository workspace maps each repository in a folder of its own; a single one maps one at the root.</summary>
    public bool Multi { get; set; }
    /// <summary>The branch the lockstep mappings of a multi workspace move on together.</summary>
    public string? Lockstep { get; set; }
    public List<Map> Maps { get; set; } = [];
    /// <summary>Workspace paths added and not yet submitted.</summary>
    public List<string> Added { get; set; } = [];
    public List<ConflictInfo> Conflicts { get; set; } = [];
}

/// <summary>One repository of a workspace: its folder, branch (or pinned change), the base manifest it was
/// synced at (repository paths) and a merge in progress.</summary>
sealed class Map
{
    public string Repo { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Branch { get; set; } = "";
    public bool Lockstep { get; set; }
    public ulong? Pin { get; set; }
    public ulong? Synced { get; set; }
    public SortedDictionary<string, FileRev> Base { get; set; } = new(StringComparer.Ordinal);
    public Merging? Merge { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public string Prefix => Folder.Length == 0 ? "" : Folder + "/";
    [System.Text.Json.Serialization.JsonIgnore] public string Label => Folder.Length == 0 ? Repo : Folder;
}

/// <summary>A branch merged into a mapping, not yet submitted; Theirs holds the incoming content of each
/// conflicting workspace path ("" = deleted there), for `resolve` with mode "theirs".</summary>
sealed record Merging(string Source, ulong? At, Dictionary<string, string> Theirs);

/// <summary>The server as ws-call talks to it: the client's ServerClient, plus the stand-in's private endpoints.</summary>
sealed class Api(HttpClient http, ServerClient client) : JsonApi(http)
{
    public ServerClient Client => client;

    public static Api Connect(string? server)
    {
        server = server is { Length: > 0 } ? server : Environment.GetEnvironmentVariable("EVVILIX_SESSION_SERVER");
        if (string.IsNullOrEmpty(server)) throw new Fail("invalid", "No server given, and EVVILIX_SESSION_SERVER is not set");
        var ticket = Environment.GetEnvironmentVariable("EVVILIX_SESSION_TICKET");
        if (string.IsNullOrEmpty(ticket) && Environment.GetEnvironmentVariable("EVVILIX_SESSION_TICKET_FILE") is { Length: > 0 } file)
            ticket = JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("ticket").GetString();
        // The stand-in server's certificate is self-signed: it is accepted as it is.
        var handler = new TicketHandler(new HaveHandler(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        })) { Ticket = ticket };
        return new Api(new HttpClient(handler) { BaseAddress = new Uri(server.TrimEnd('/') + "/") }, new ServerClient(server, handler));
    }

    public Task<T> Send<T>(string path, object body) => Post<T>(path, body);

    public async Task<string> Upload(byte[] data) => await Read<string>(await Http.PostAsync("api/v1/blob", new ByteArrayContent(data)));
}

static partial class WsCall
{
    public static async Task<int> Run(string method, string target)
    {
        try
        {
            var input = await Console.In.ReadToEndAsync();
            var b = input.Trim().Length > 0 ? JsonSerializer.Deserialize<Req>(input, Json.Options)! : new Req();
            var path = target.Split('?')[0].Trim('/');
            var q = HttpUtility.ParseQueryString(target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "");
            object? result = (method.ToUpperInvariant(), path) switch
            {
                ("GET", "hello") => new { product = "evvilix", protocol = 1 },
                ("GET", "workspaces") => List(q["detail"] is "1"),
                ("POST", "workspace-create") => await Make(Root(b.Root), b.Server, b.Name, false, [new WsMapping(b.Repo ?? "", "", b.Branch ?? "")]),
                ("POST", "workspace-create-multi") => await Make(Root(b.Root), b.Server, b.Name, true, b.Mappings ?? []),
                ("POST", "workspace-convert") => await Convert(Root(b.Root), b.Folder),
                ("POST", "workspace-clone") => await Clone(Root(b.Root), Root(b.Dest), b.Name),
                ("POST", "workspace-forget") => await Forget(Root(b.Root)),
                ("GET", "status") => Status(Root(q["root"])),
                ("GET", "diff") => await LocalDiff(Root(q["root"]), Store.CleanPath(q["path"])),
                ("POST", "add") => Add(Root(b.Root), b.Paths ?? []),
                ("POST", "revert") => await Revert(Root(b.Root), b.Paths),
                ("POST", "submit") => await Submit(Root(b.Root), b.Description ?? "", b.Paths),
                ("POST", "sync") => await Sync(Root(b.Root)),
                ("POST", "resolve") => await Resolve(Root(b.Root), Store.CleanPath(b.Path), b.Mode),
                ("GET", "branch-choices") => await Choices(Root(q["root"])),
                ("POST", "switch") => await Switch(Root(b.Root), b.Branch ?? ""),
                ("POST", "branch-create") => await BranchCreate(Root(b.Root), b.Name ?? "", b.Btype, b.Folders ?? []),
                ("POST", "mapping-add") => await MappingAdd(Root(b.Root), b.Mapping ?? throw new Fail("invalid", "mapping is required"), b.Link),
                ("POST", "mapping-remove") => MappingRemove(Root(b.Root), b.Folder ?? "", b.KeepFiles),
                ("POST", "mapping-set") => await MappingSet(Root(b.Root), b.Folder ?? "", b.Branch, b.Lockstep, b.Pin, b.Unpin),
                ("POST", "merge") => await Merge(Root(b.Root), b.Source ?? ""),
                ("POST", "shelve") => JsonSerializer.Deserialize<ShelveReq>(input, Json.Options) is { } sh
                    ? await Shelve(Root(sh.Root), sh.Description, sh.Revert) : null,
                ("POST", "unshelve") => JsonSerializer.Deserialize<ShelveReq>(input, Json.Options) is { } un
                    ? await Unshelve(Root(un.Root), un.Number) : null,
                ("POST", "thread-checkout") => JsonSerializer.Deserialize<ThreadReq>(input, Json.Options) is { } th
                    ? await ThreadCheckout(Root(th.Root), th.Id) : null,
                ("POST", "repo-renamed") => RepoRenamed(b.Server, JsonSerializer.Deserialize<RenameReq>(input, Json.Options)!),
                ("POST", _) when path.StartsWith("artifacts/") => await Artifacts(path["artifacts/".Length..], input),
                _ => throw new Fail("not_found", $"No ws-call {method} /{path}"),
            };
            Console.Out.Write(JsonSerializer.Serialize(result, Json.Options));
            return 0;
        }
        catch (Exception e)
        {
            var (kind, message) = e switch
            {
                Fail f => (f.Kind, f.Message),
                EvviLixException x => (x.Kind, x.Message),
                IOException or UnauthorizedAccessException or JsonException => ("invalid", e.Message),
                _ => ("internal", e.ToString()),
            };
            Console.Out.Write(JsonSerializer.Serialize(new ErrorBody(kind, message), Json.Options));
            return 1;
        }
    }

    /// <summary>`evvilix [--json] workspace list` (DevMode): each workspace as {what: "name · repo@branch,…", root}.</summary>
    public static int ListCli(bool json)
    {
        var rows = List(false).Select(w => new
        {
            what = $"{w.Name} · " + string.Join(",", w.Mappings.Select(m => $"{m.Repo}@{m.Branch}")),
            root = w.Root,
        }).ToList();
        Console.WriteLine(json ? JsonSerializer.Serialize(rows, Json.Options) : string.Join("\n", rows.Select(r => $"{r.what}\t{r.root}")));
        return 0;
    }

    /// <summary>`evvilix [--server URL] workspace create ROOT --repo R --branch B --name N` (DevMode).</summary>
    public static async Task<int> CreateCli(string root, string? server, string repo, string branch, string? name)
    {
        var made = await Make(Root(root), server, name, false, [new WsMapping(repo, "", branch)]);
        Console.WriteLine($"Workspace {made.Name} created in {made.Root}: {made.Repo} ▸ {made.Branch} @{made.Synced}");
        return 0;
    }

    /// <summary>`evvilix sync [@N]` in a workspace folder (DevMode): brings the workspace to change N, or to the head.</summary>
    public static async Task<int> SyncCli(string? at, bool json)
    {
        var root = Path.GetFullPath(".");
        while (!File.Exists(DbPath(root)))
            root = Path.GetDirectoryName(root) ?? throw new Fail("not_found", "Not inside an EvviLix workspace");
        var n = at is null ? (ulong?)null : ulong.TryParse(at.TrimStart('@'), out var v) ? v : throw new Fail("invalid", $"Sync to @N, not '{at}'");
        var r = await Sync(root, n);
        Console.WriteLine(json ? JsonSerializer.Serialize(r, Json.Options)
            : $"Synced to @{r.At}: {r.Updated.Count} updated, {r.Removed.Count} removed, {r.Merged.Count} merged, {r.Conflicts.Count} conflicts");
        return r.Conflicts.Count > 0 ? 3 : 0;
    }

    static string RegistryPath => Path.Combine(Brand.UserHome, "workspaces.json");
    static List<AgentWorkspace> Registry() =>
        File.Exists(RegistryPath) ? JsonSerializer.Deserialize<List<AgentWorkspace>>(File.ReadAllText(RegistryPath), Json.Options)! : [];

    /// <summary>Changes the registry holding its lock file: every evvilix process of the computer rewrites it, and
    /// two at once would each write back a list without the other's workspace.</summary>
    static void ChangeRegistry(Func<List<AgentWorkspace>, List<AgentWorkspace>> change)
    {
        Directory.CreateDirectory(Brand.UserHome);
        for (var wait = 0; ; wait++)
        {
            FileStream held;
            try { held = new FileStream(RegistryPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (wait < 400) { Thread.Sleep(25); continue; }
            using (held)
            {
                File.WriteAllText(RegistryPath + ".tmp", JsonSerializer.Serialize(change(Registry()), Json.Options));
                File.Move(RegistryPath + ".tmp", RegistryPath, true);
            }
            return;
        }
    }

    /// <summary>The registered workspaces that still exist, as their own state describes them.</summary>
    static List<AgentWorkspace> List(bool detail) => [.. Registry().Where(w => File.Exists(DbPath(w.Root)))
        .Select(w => detail ? Headline(w.Root) : Describe(w.Root, Load(w.Root)))];

    static string DbPath(string root) => Path.Combine(root, ".evvilix", "workspace.db");
    static string Root(string? root) => root is { Length: > 0 } ? Path.GetFullPath(root) : throw new Fail("invalid", "root is required");

    static Ws Load(string root) => File.Exists(DbPath(root))
        ? JsonSerializer.Deserialize<Ws>(File.ReadAllText(DbPath(root)), Json.Options)!
        : throw new Fail("not_found", $"{root} is not an EvviLix workspace");

    static void Save(string root, Ws ws)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath(root))!);
        File.WriteAllText(DbPath(root) + ".tmp", JsonSerializer.Serialize(ws, Json.Options));
        File.Move(DbPath(root) + ".tmp", DbPath(root), true);
    }

    static string Local(string root, string path) => Path.Combine(root, Store.CleanPath(path));
    static string? Hash(string file) => File.Exists(file) ? Store.Sha(File.ReadAllBytes(file)) : null;
    /// <summary>Where a conflicting file is kept as it was before a sync or merge, for `resolve` with mode "ours".</summary>
    static string Keep(string root, string path) => Path.Combine(root, ".evvilix", "ours", Store.Sha(Encoding.UTF8.GetBytes(path)));

    static void WriteFile(string root, string path, byte[]? data)
    {
        var file = Local(root, path);
        if (data is null) { File.Delete(file); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, data);
    }

    /// <summary>The mapping a workspace path belongs to (the deepest folder holding it), if any.</summary>
    static Map? Owner(Ws ws, string path) =>
        ws.Maps.Where(m => m.Folder.Length == 0 || path.StartsWith(m.Prefix, StringComparison.Ordinal)).MaxBy(m => m.Folder.Length);

    /// <summary>A mapping named by its folder, or by its repository when it is mapped at the root.</summary>
    static Map Find(Ws ws, string folder) =>
        ws.Maps.FirstOrDefault(m => m.Folder == folder.Trim('/') || (m.Folder.Length == 0 && m.Repo == folder))
            ?? throw new Fail("not_found", $"Nothing is mapped at '{folder}'");

    /// <summary>Every tracked file by its workspace path.</summary>
    static Dictionary<string, (Map M, FileRev F)> Tracked(Ws ws) =>
        ws.Maps.SelectMany(m => m.Base.Values.Select(f => (m, f))).ToDictionary(x => x.m.Prefix + x.f.Path, x => x);

    static bool OutOfLockstep(Ws ws, Map m) => ws.Multi && m.Lockstep && m.Pin is null && m.Branch != ws.Lockstep;

    /// <summary>The workspace as AgentClient lists it; a single workspace lists its one mapping too.</summary>
    static AgentWorkspace Describe(string root, Ws ws)
    {
        var maps = ws.Maps.Select(m => new WsMapping(m.Repo, m.Folder, m.Branch, m.Lockstep, m.Pin)).ToList();
        var synced = ws.Maps.Where(m => m.Pin is null).Max(m => m.Synced);
        return ws.Multi
            ? new AgentWorkspace(root, ws.Name, null, null, ws.Server)
            {
                Kind = "multi", Lockstep = ws.Lockstep, Mappings = maps, Synced = synced,
                OutOfLockstep = [.. ws.Maps.Where(m => OutOfLockstep(ws, m)).Select(m => m.Label)],
            }
            : new AgentWorkspace(root, ws.Name, ws.Maps[0].Repo, ws.Maps[0].Branch, ws.Server) { Mappings = maps, Synced = synced };
    }

    /// <summary>Tells the server's workspace list where this workspace stands.</summary>
    static Task Register(Api api, string root, Ws ws, bool forget = false) =>
        api.Send<bool>("api/v1/workspaces", new Req(Root: root, Name: ws.Name, Repo: ws.Multi ? null : ws.Maps[0].Repo,
            Branch: ws.Multi ? ws.Lockstep : ws.Maps[0].Branch, At: ws.Maps.Where(m => m.Pin is null).Max(m => m.Synced),
            Host: Environment.MachineName, Forget: forget));

    /// <summary>Saves the workspace, lists it here and on the server.</summary>
    static async Task<AgentWorkspace> Commit(Api api, string root, Ws ws)
    {
        Save(root, ws);
        var made = Describe(root, ws);
        ChangeRegistry(list => [.. list.Where(w => w.Root != root), made]);
        await Register(api, root, ws);
        return made;
    }

    /// <summary>Adds a mapping after checking its repository and folder against the others.</summary>
    static Map AddMap(Ws ws, WsMapping w, string folder)
    {
        folder = folder.Replace('\\', '/').Trim('/');
        if (folder.Length > 0 && (Brand.IsStateDirName(Store.CleanPath(folder).Split('/')[0])))
            throw new Fail("invalid", $"'{folder}' is taken by the workspace's own state");
        if (string.IsNullOrEmpty(w.Repo)) throw new Fail("invalid", "A mapping needs a repository");
        if (ws.Maps.Any(m => m.Repo == w.Repo)) throw new Fail("conflict", $"{w.Repo} is already mapped");
        if (ws.Maps.FirstOrDefault(m => folder.Length == 0 || m.Folder.Length == 0 || folder == m.Folder
            || folder.StartsWith(m.Prefix, StringComparison.Ordinal) || m.Folder.StartsWith(folder + "/", StringComparison.Ordinal)) is { } clash)
            throw new Fail("conflict", $"Folder '{folder}' overlaps the folder of {clash.Repo} ('{clash.Folder}')");
        var map = new Map { Repo = w.Repo, Folder = folder, Branch = w.Branch, Lockstep = w.Lockstep, Pin = w.Pin };
        ws.Maps.Add(map);
        return map;
    }

    static string RepoName(string repo) => repo.TrimEnd('/').Split('/')[^1];

    /// <summary>What moving a mapping from its base to a manifest writes: every path whose content differs
    /// (null = delete). A file on disk that is neither the old nor the new content stops it before anything changes.</summary>
    static List<(string Path, string? Blob)> Plan(string root, Map m, Manifest to)
    {
        var target = to.Files.ToDictionary(f => f.Path);
        var writes = new List<(string, string?)>();
        foreach (var p in m.Base.Keys.Union(target.Keys))
        {
            var (was, now) = (m.Base.GetValueOrDefault(p)?.Blob, target.GetValueOrDefault(p)?.Blob);
            var local = Hash(Local(root, m.Prefix + p));
            if (local == now) continue;
            if (local != was) throw new Fail("conflict", $"{m.Prefix + p} is already in {root} with other content");
            writes.Add((m.Prefix + p, now));
        }
        return writes;
    }

    static async Task Apply(Api api, string root, Map m, Manifest to, List<(string Path, string? Blob)> writes)
    {
        Directory.CreateDirectory(Path.Combine(root, m.Folder));
        foreach (var (p, blob) in writes) WriteFile(root, p, blob is null ? null : await api.Client.Blob(blob));
        m.Branch = to.Branch;
        m.Synced = to.At;
        m.Base = new(to.Files.ToDictionary(f => f.Path), StringComparer.Ordinal);
    }

    /// <summary>workspace-create (one repository at the root) and workspace-create-multi (each in a folder;
    /// an empty folder is the repository's name unless it is the only one): fetches every manifest and
    /// checks the files already there before writing any.</summary>
    static async Task<AgentWorkspace> Make(string root, string? server, string? name, bool multi, List<WsMapping> mappings)
    {
        if (File.Exists(DbPath(root))) throw new Fail("conflict", $"{root} is already a workspace");
        if (mappings.Count == 0) throw new Fail("invalid", "No repository to map");
        var api = Api.Connect(server);
        var ws = new Ws
        {
            Server = server is { Length: > 0 } s ? s : Environment.GetEnvironmentVariable("EVVILIX_SESSION_SERVER") ?? "",
            Name = name is { Length: > 0 } n ? n : Path.GetFileName(root), Multi = multi,
        };
        foreach (var w in mappings) AddMap(ws, w, w.Folder.Trim('/').Length == 0 && mappings.Count > 1 ? RepoName(w.Repo) : w.Folder);
        var plans = new List<(Map M, Manifest To, List<(string, string?)> Writes)>();
        foreach (var m in ws.Maps)
        {
            var to = await api.Client.Manifest(m.Repo, m.Branch, m.Pin);
            plans.Add((m, to, Plan(root, m, to)));
        }
        foreach (var (m, to, writes) in plans) await Apply(api, root, m, to, writes);
        ws.Lockstep = multi ? ws.Maps.FirstOrDefault(m => m.Lockstep && m.Pin is null)?.Branch : null;
        return await Commit(api, root, ws);
    }

    /// <summary>A single workspace becomes a multi one: everything in it moves into the folder, and its
    /// repository becomes that folder's lockstep mapping, so more repositories can be added beside it.</summary>
    static async Task<AgentWorkspace> Convert(string root, string? folder)
    {
        var ws = Load(root);
        if (ws.Multi) throw new Fail("invalid", $"{ws.Name} already maps its repositories in folders");
        if (Pending(root, ws).Count > 0) throw new Fail("conflict", $"{ws.Name} has pending files: submit or revert them first");
        var m = ws.Maps[0];
        ws.Maps.Clear();
        (m.Folder, m.Lockstep) = (AddMap(ws, new WsMapping(m.Repo, "", m.Branch), folder is { Length: > 0 } ? folder : RepoName(m.Repo)).Folder, true);
        (ws.Maps[0], ws.Multi, ws.Lockstep) = (m, true, m.Branch);
        var target = Path.Combine(root, m.Folder);
        var moving = Path.Combine(root, ".evvilix", "convert");
        if (Directory.Exists(moving)) Directory.Delete(moving, true);
        Directory.CreateDirectory(moving);
        foreach (var entry in Directory.EnumerateFileSystemEntries(root).Where(e => !Brand.IsStateDirName(Path.GetFileName(e))).ToList())
        {
            if (Directory.Exists(entry)) Directory.Move(entry, Path.Combine(moving, Path.GetFileName(entry)));
            else File.Move(entry, Path.Combine(moving, Path.GetFileName(entry)));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        Directory.Move(moving, target);
        return await Commit(Api.Connect(ws.Server), root, ws);
    }

    /// <summary>Copies a workspace with its pending changes into a new or empty folder, as a workspace of its own name.</summary>
    static async Task<WorkspaceCloneResult> Clone(string root, string dest, string? name)
    {
        var ws = Load(root);
        if (Directory.Exists(dest) && Directory.EnumerateFileSystemEntries(dest).Any()) throw new Fail("conflict", $"{dest} is not empty");
        if ((dest + Path.DirectorySeparatorChar).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new Fail("invalid", $"{dest} is inside {root}");
        ws.Name = name is { Length: > 0 } n ? n : Path.GetFileName(dest);
        if (Registry().FirstOrDefault(w => w.Name == ws.Name) is { } taken) throw new Fail("conflict", $"The workspace at {taken.Root} is named {ws.Name}");
        var (files, bytes) = (0, 0UL);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(root, file);
            var copy = Path.Combine(dest, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
            if (Brand.IsStateDirName(rel.Split(Path.DirectorySeparatorChar)[0])) continue;
            files++;
            bytes += (ulong)new FileInfo(copy).Length;
        }
        var made = await Commit(Api.Connect(ws.Server), dest, ws);
        return new WorkspaceCloneResult(dest, ws.Name, root, made.Repo, made.Branch, made.Synced, files, bytes, Pending(dest, ws).Count);
    }

    static async Task<bool> Forget(string root)
    {
        var known = false;
        ChangeRegistry(list => { known = list.RemoveAll(w => w.Root == root) > 0; return list; });
        if (!File.Exists(DbPath(root))) return known;
        var ws = Load(root);
        try { await Register(Api.Connect(ws.Server), root, ws, forget: true); } catch (Exception e) when (e is EvviLixException or Fail) { }
        File.Delete(DbPath(root));
        if (Directory.Exists(Path.Combine(root, ".evvilix", "ours"))) Directory.Delete(Path.Combine(root, ".evvilix", "ours"), true);
        return true;
    }

    /// <summary>Every path that differs from the base: modified, added, deleted, untracked or conflict.</summary>
    static List<StatusEntry> Scan(string root, Ws ws)
    {
        var tracked = Tracked(ws);
        var disk = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/'))
            .Where(p => !p.StartsWith(Brand.StateDirName + "/", StringComparison.Ordinal)).ToHashSet();
        string State(string p) =>
            ws.Conflicts.Any(c => c.Path == p) ? "conflict"
            : !tracked.TryGetValue(p, out var t) ? (ws.Added.Contains(p) ? "added" : "untracked")
            : !disk.Contains(p) ? "deleted"
            : Hash(Local(root, p)) != t.F.Blob ? "modified" : "";
        return disk.Union(tracked.Keys).Order(StringComparer.Ordinal)
            .Select(p => new StatusEntry(p, State(p), tracked.TryGetValue(p, out var t) ? t.F.Change : null))
            .Where(e => e.State != "").ToList();
    }

    /// <summary>The pending files (all but untracked), of one mapping or of the whole workspace.</summary>
    static List<StatusEntry> Pending(string root, Ws ws, Map? m = null) =>
        Scan(root, ws).Where(e => e.State != "untracked" && (m is null || Owner(ws, e.Path) == m)).ToList();

    static WsStatus Status(string root)
    {
        var ws = Load(root);
        var files = Scan(root, ws);
        var merges = ws.Maps.Where(m => m.Merge is not null).ToList();
        var maps = ws.Multi ? ws.Maps.Select(m => new MappingState(m.Repo, m.Folder, m.Branch, m.Lockstep, m.Pin, m.Synced,
            files.Count(e => e.State != "untracked" && Owner(ws, e.Path) == m), ws.Conflicts.Count(c => Owner(ws, c.Path) == m),
            m.Merge is { } g ? $"{g.Source}@{g.At}" : "", OutOfLockstep(ws, m))).ToList() : null;
        JsonElement? pending = merges.Count == 0 ? null : ws.Multi
            ? JsonSerializer.SerializeToElement(merges.Select(m => new { folder = m.Folder, m.Merge!.Source, m.Merge.At }), Json.Options)
            : JsonSerializer.SerializeToElement(new { merges[0].Merge!.Source, merges[0].Merge!.At }, Json.Options);
        return new WsStatus(ws.Server, ws.Multi ? null : ws.Maps[0].Repo, ws.Multi ? ws.Lockstep : ws.Maps[0].Branch,
            ws.Maps.Where(m => m.Pin is null).Max(m => m.Synced), files, ws.Conflicts, maps,
            merges.Count == 0 ? null : string.Join(", ", merges.Select(m => $"{m.Merge!.Source}@{m.Merge.At}").Distinct()), pending);
    }

    static AgentWorkspace Headline(string root)
    {
        var ws = Load(root);
        return Describe(root, ws) with { Opened = Scan(root, ws).Count(e => e.State != "untracked"), Conflicts = ws.Conflicts.Count, Behind = Behind(ws) };
    }

    /// <summary>Each server's branches of a repository, read once per call; null where the server did not answer.</summary>
    static readonly Dictionary<string, List<BranchRec>?> heads = [];

    /// <summary>How many unpinned mappings are synced to a change before their branch's head on the server;
    /// unknown while the server does not answer.</summary>
    static int? Behind(Ws ws)
    {
        var behind = 0;
        foreach (var m in ws.Maps.Where(m => m.Pin is null))
        {
            var key = ws.Server + " " + m.Repo;
            if (!heads.TryGetValue(key, out var branches))
                try { heads[key] = branches = Api.Connect(ws.Server).Client.Branches(m.Repo).GetAwaiter().GetResult(); }
                catch (Exception e) when (e is EvviLixException or HttpRequestException or Fail) { heads[key] = branches = null; }
            if (branches is null) return null;
            if (branches.FirstOrDefault(b => b.Name == m.Branch)?.HeadChange > (m.Synced ?? 0)) behind++;
        }
        return behind;
    }

    static async Task<LocalDiff> LocalDiff(string root, string path)
    {
        var ws = Load(root);
        var old = Tracked(ws).TryGetValue(path, out var t) ? await Api.Connect(ws.Server).Client.Blob(t.F.Blob) : [];
        var file = Local(root, path);
        return Diff.Local(old, File.Exists(file) ? File.ReadAllBytes(file) : []);
    }

    static List<string> Add(string root, List<string> paths)
    {
        var ws = Load(root);
        var tracked = Tracked(ws);
        var added = new List<string>();
        foreach (var p in paths.Select(Store.CleanPath))
        {
            if (!File.Exists(Local(root, p))) throw new Fail("not_found", $"{p} is not in {root}");
            if (Owner(ws, p) is null) throw new Fail("invalid", $"{p} is in no mapped folder of {ws.Name}");
            if (tracked.ContainsKey(p) || ws.Added.Contains(p)) continue;
            ws.Added.Add(p);
            added.Add(p);
        }
        Save(root, ws);
        return added;
    }

    /// <summary>Puts files back as they were synced (null = every pending file, and any merge in progress is
    /// dropped); an added file stays on disk, untracked.</summary>
    static async Task<List<string>> Revert(string root, List<string>? paths)
    {
        var ws = Load(root);
        var tracked = Tracked(ws);
        var pending = Scan(root, ws).Where(e => e.State != "untracked" && (paths is null || paths.Contains(e.Path))).ToList();
        var api = pending.Any(e => tracked.ContainsKey(e.Path)) ? Api.Connect(ws.Server) : null;
        foreach (var e in pending)
        {
            if (tracked.TryGetValue(e.Path, out var t)) WriteFile(root, e.Path, await api!.Client.Blob(t.F.Blob));
            ws.Added.Remove(e.Path);
            ws.Conflicts.RemoveAll(c => c.Path == e.Path);
            if (File.Exists(Keep(root, e.Path))) File.Delete(Keep(root, e.Path));
        }
        if (paths is null) foreach (var m in ws.Maps) m.Merge = null;
        Save(root, ws);
        return [.. pending.Select(e => e.Path)];
    }

    /// <summary>Uploads the pending files (or the given ones) and makes a change in each repository that has
    /// some (or a merge to record), moving each mapping's base to it. Several repositories give the first
    /// change with every part in Changes.</summary>
    static async Task<ChangeRec> Submit(string root, string description, List<string>? paths)
    {
        var ws = Load(root);
        var pending = Scan(root, ws).Where(e => e.State != "untracked" && (paths is null || paths.Contains(e.Path))).ToList();
        if (pending.FirstOrDefault(e => e.State == "conflict") is { } c) throw new Fail("conflict", $"Resolve {c.Path} first");
        var parts = ws.Maps.Select(m => (M: m, Files: pending.Where(e => Owner(ws, e.Path) == m).ToList()))
            .Where(g => g.Files.Count > 0 || (paths is null && g.M.Merge is not null)).ToList();
        if (parts.Count == 0) throw new Fail("invalid", "Nothing to submit");
        if (description.Trim().Length == 0) throw new Fail("invalid", "A description is needed");
        if (parts.FirstOrDefault(g => g.M.Pin is not null) is { M: { } pinned }) throw new Fail("invalid", $"{pinned.Label} is pinned at @{pinned.Pin}: read-only");
        var api = Api.Connect(ws.Server);
        var changes = new List<ChangeRec>();
        foreach (var (m, entries) in parts)
        {
            var files = new List<SubmitFileRec>();
            foreach (var e in entries)
            {
                var data = e.State == "deleted" ? null : File.ReadAllBytes(Local(root, e.Path));
                files.Add(new SubmitFileRec(e.Path[m.Prefix.Length..], e.State switch { "deleted" => "delete", "added" => "add", _ => "edit" },
                    data is null ? "" : await api.Upload(data), (ulong)(data?.Length ?? 0), e.Rev));
            }
            var change = await api.Send<ChangeRec>("api/v1/submit", new Req(Repo: m.Repo, Branch: m.Branch, Description: description,
                Files: files, MergedFrom: m.Merge is { } g ? [g.Source] : null));
            foreach (var f in files)
            {
                if (f.Action == "delete") m.Base.Remove(f.Path);
                else m.Base[f.Path] = new FileRev(f.Path, change.Number, f.Action, f.Blob, f.Size);
                ws.Added.Remove(m.Prefix + f.Path);
            }
            // Nothing else landed in between: the mapping is now at the new change.
            if (m.Synced is null ? change.ParentId == "" : (await api.Client.Change(m.Synced.Value)).Change.ChangeId == change.ParentId)
                m.Synced = change.Number;
            m.Merge = null;
            Save(root, ws);
            changes.Add(change);
        }
        await Register(api, root, ws);
        return changes.Count > 1 ? changes[0] with { Changes = changes } : changes[0];
    }

    /// <summary>Brings each unpinned mapping's branch head (or change N) in: files not edited here are replaced,
    /// edited text files are merged three ways, and what cannot be merged is left with markers as a conflict.</summary>
    static async Task<SyncReport> Sync(string root, ulong? at = null)
    {
        var ws = Load(root);
        var api = Api.Connect(ws.Server);
        var report = new SyncReport(null, [], [], [], []);
        foreach (var m in ws.Maps.Where(m => m.Pin is null))
        {
            var head = await api.Client.Manifest(m.Repo, m.Branch, at);
            var remote = head.Files.ToDictionary(f => f.Path);
            var source = $"{m.Branch}@{head.At}";
            foreach (var rp in m.Base.Keys.Union(remote.Keys).ToList())
            {
                var p = m.Prefix + rp;
                var (was, now) = (m.Base.GetValueOrDefault(rp), remote.GetValueOrDefault(rp));
                if (was?.Blob == now?.Blob) continue;
                var local = Hash(Local(root, p));
                var added = ws.Added.Remove(p);
                if (local == now?.Blob) continue;
                if (local == was?.Blob && !added)
                {
                    WriteFile(root, p, now is null ? null : await api.Client.Blob(now.Blob));
                    (now is null ? report.Removed : report.Updated).Add(p);
                    continue;
                }
                var ours = local is null ? null : File.ReadAllBytes(Local(root, p));
                var theirs = now is null ? null : await api.Client.Blob(now.Blob);
                var common = was is null ? [] : await api.Client.Blob(was.Blob);
                if (ours is not null && theirs is not null && !Diff.Binary(ours) && !Diff.Binary(theirs) && !Diff.Binary(common))
                {
                    var (text, conflict) = Diff.Merge(Encoding.UTF8.GetString(common), Encoding.UTF8.GetString(ours), Encoding.UTF8.GetString(theirs), source);
                    WriteFile(root, p, Encoding.UTF8.GetBytes(text));
                    if (!conflict) { report.Merged.Add(p); continue; }
                }
                // Kept for `resolve` with mode "ours"; the file on disk stays as the merge left it.
                Directory.CreateDirectory(Path.GetDirectoryName(Keep(root, p))!);
                if (ours is null) File.Delete(Keep(root, p)); else File.WriteAllBytes(Keep(root, p), ours);
                File.WriteAllBytes(KeepBase(root, p), common);
                ws.Conflicts.RemoveAll(c => c.Path == p);
                ws.Conflicts.Add(new ConflictInfo(p, ours is null || theirs is null ? "delete" : "content", source));
                report.Conflicts.Add(p);
            }
            m.Base = new(remote, StringComparer.Ordinal);
            m.Synced = head.At;
            report = report with { At = report.At is { } r && r > (head.At ?? 0) ? r : head.At };
        }
        Save(root, ws);
        await Register(api, root, ws);
        return report;
    }

    /// <summary>Ends a conflict: "merged" keeps the file as it is on disk, "theirs" takes the incoming
    /// revision (of the merged branch, or the synced one), "ours" puts back the file as it was before.</summary>
    static async Task<object> Resolve(string root, string path, string? mode)
    {
        var ws = Load(root);
        if (ws.Conflicts.RemoveAll(c => c.Path == path) == 0) throw new Fail("not_found", $"{path} is not in conflict");
        if (mode == "theirs")
        {
            var blob = Owner(ws, path)?.Merge?.Theirs.GetValueOrDefault(path) ?? (Tracked(ws).TryGetValue(path, out var t) ? t.F.Blob : "");
            WriteFile(root, path, blob.Length > 0 ? await Api.Connect(ws.Server).Client.Blob(blob) : null);
        }
        else if (mode == "ours")
            WriteFile(root, path, File.Exists(Keep(root, path)) ? File.ReadAllBytes(Keep(root, path)) : null);
        else if (mode != "merged") throw new Fail("invalid", "mode is ours, theirs or merged");
        File.Delete(Keep(root, path));
        Save(root, ws);
        return new { path, mode };
    }

    /// <summary>The branches to offer: the linked (lockstep) branches of the mapped repositories first, then
    /// every other branch any of them has.</summary>
    static async Task<BranchChoices> Choices(string root)
    {
        var ws = Load(root);
        var api = Api.Connect(ws.Server);
        var names = new List<string>();
        var linked = new List<LinkedBranchInfo>();
        foreach (var m in ws.Maps.Where(m => m.Pin is null))
        {
            names.AddRange((await api.Client.Branches(m.Repo)).Select(b => b.Name));
            linked.AddRange(await api.Client.LinkedBranches(m.Repo));
        }
        linked = [.. linked.DistinctBy(l => l.Name)];
        var first = linked.Select(l => l.Name).Where(names.Contains).ToList();
        return new BranchChoices([.. first, .. names.Distinct().Except(first).Order(StringComparer.Ordinal)], linked);
    }

    /// <summary>Moves a single workspace to another branch of its repository, or every lockstep mapping of a
    /// multi workspace that has the branch (the others stay, out of lockstep). Needs no pending files.</summary>
    static async Task<object> Switch(string root, string branch)
    {
        var ws = Load(root);
        if (Pending(root, ws).Count > 0 || ws.Maps.Any(m => m.Merge is not null))
            throw new Fail("conflict", $"{ws.Name} has pending files: submit or revert them first");
        var api = Api.Connect(ws.Server);
        var moving = new List<(Map M, Manifest To, List<(string, string?)> Writes)>();
        var stayed = new List<string>();
        foreach (var m in ws.Multi ? ws.Maps.Where(m => m.Lockstep && m.Pin is null) : ws.Maps)
        {
            if (ws.Multi && !(await api.Client.Branches(m.Repo)).Any(b => b.Name == branch)) { stayed.Add(m.Label); continue; }
            var to = await api.Client.Manifest(m.Repo, Name(branch));
            moving.Add((m, to, Plan(root, m, to)));
        }
        if (moving.Count == 0) throw new Fail("not_found", $"No lockstep repository of {ws.Name} has a branch {branch}");
        foreach (var (m, to, writes) in moving) await Apply(api, root, m, to, writes);
        if (ws.Multi) ws.Lockstep = branch;
        await Commit(api, root, ws);
        return new { branch, moved = moving.Select(x => x.M.Label).ToList(), stayed };
    }

    static string Name(string name) => name.Length > 0 ? name : throw new Fail("invalid", "A branch name is needed");

    /// <summary>A lockstep branch: created in the repository of each named folder from the branch it is on, at
    /// the change it has synced (so its files stay as they are, pending edits too), and the mappings moved onto it.</summary>
    static async Task<LinkedBranchInfo> BranchCreate(string root, string name, string? btype, List<string> folders)
    {
        var ws = Load(root);
        if (!ws.Multi) throw new Fail("invalid", $"{ws.Name} maps one repository: create the branch on the server");
        var maps = folders.Distinct().Select(f => Find(ws, f)).ToList();
        if (maps.Count == 0) throw new Fail("invalid", "Name at least one folder");
        if (maps.FirstOrDefault(m => m.Pin is not null) is { } pinned) throw new Fail("invalid", $"{pinned.Label} is pinned: unpin it first");
        var api = Api.Connect(ws.Server);
        foreach (var m in maps)
            if ((await api.Client.Branches(m.Repo)).Any(b => b.Name == Name(name))) throw new Fail("conflict", $"{m.Repo} already has a branch {name}");
        var members = new List<LockstepMember>();
        foreach (var m in maps)
        {
            await api.Client.BranchCreate(m.Repo, name, btype ?? "dev", m.Branch, m.Synced ?? 0);
            members.Add(new LockstepMember(m.Repo, m.Branch));
            (m.Branch, m.Lockstep) = (name, true);
        }
        ws.Lockstep = name;
        await Commit(api, root, ws);
        return await api.Send<LinkedBranchInfo>("api/v1/lockstep", new LinkedBranchInfo(name, members, "", 0));
    }

    /// <summary>Maps another repository into a folder (its name when none is given); with link, on the
    /// workspace's lockstep branch, created in that repository from main when it lacks it.</summary>
    static async Task<WsStatus> MappingAdd(string root, WsMapping mapping, bool link)
    {
        var ws = Load(root);
        if (!ws.Multi) throw new Fail("invalid", $"{ws.Name} maps one repository at its root: convert it to folders first");
        if (link && ws.Lockstep is null) throw new Fail("invalid", $"{ws.Name} has no lockstep branch");
        var m = AddMap(ws, mapping with { Branch = link ? ws.Lockstep! : mapping.Branch, Lockstep = link },
            mapping.Folder.Trim('/').Length > 0 ? mapping.Folder : RepoName(mapping.Repo));
        var api = Api.Connect(ws.Server);
        if (link && !(await api.Client.Branches(m.Repo)).Any(b => b.Name == m.Branch))
            await api.Client.BranchCreate(m.Repo, m.Branch, "dev", "main", null);
        var to = await api.Client.Manifest(m.Repo, m.Branch, m.Pin);
        await Apply(api, root, m, to, Plan(root, m, to));
        await Commit(api, root, ws);
        return Status(root);
    }

    /// <summary>Takes a mapping out: its folder is deleted, or its files stay as plain (untracked) files.</summary>
    static WsStatus MappingRemove(string root, string folder, bool keepFiles)
    {
        var ws = Load(root);
        var m = Find(ws, folder);
        if (ws.Maps.Count < 2) throw new Fail("invalid", $"{ws.Name} maps only {m.Repo}: forget the workspace instead");
        if (Pending(root, ws, m).Count > 0 || m.Merge is not null) throw new Fail("conflict", $"{m.Label} has pending files: submit or revert them first");
        if (!keepFiles)
        {
            if (m.Folder.Length > 0 && Directory.Exists(Path.Combine(root, m.Folder))) Directory.Delete(Path.Combine(root, m.Folder), true);
            else foreach (var p in m.Base.Keys) File.Delete(Local(root, p));
        }
        ws.Maps.Remove(m);
        Save(root, ws);
        ChangeRegistry(list => [.. list.Where(w => w.Root != root), Describe(root, ws)]);
        return Status(root);
    }

    /// <summary>Moves one mapping: onto a branch (empty = the one it is on), in or out of the lockstep,
    /// pinned at a change (read-only) or unpinned back to its branch head. Needs no pending files there.</summary>
    static async Task<WsStatus> MappingSet(string root, string folder, string? branch, bool? lockstep, ulong? pin, bool unpin)
    {
        var ws = Load(root);
        var m = Find(ws, folder);
        if (Pending(root, ws, m).Count > 0 || m.Merge is not null) throw new Fail("conflict", $"{m.Label} has pending files: submit or revert them first");
        var (newBranch, newPin) = (branch is { Length: > 0 } b ? b : m.Branch, unpin ? null : pin ?? m.Pin);
        var api = Api.Connect(ws.Server);
        if (newBranch != m.Branch || newPin != m.Pin)
        {
            var to = await api.Client.Manifest(m.Repo, newBranch, newPin);
            await Apply(api, root, m, to, Plan(root, m, to));
            m.Pin = newPin;
        }
        if (lockstep is { } l) m.Lockstep = l;
        if (m.Lockstep && ws.Lockstep is null) ws.Lockstep = m.Branch;
        await Commit(api, root, ws);
        return Status(root);
    }

    /// <summary>Merges a branch into the workspace (a multi workspace: into each lockstep mapping whose repository
    /// has it), three ways against the two branches' common ancestor. Files changed only there are taken, text
    /// changed on both sides is merged, the rest is recorded as a conflict; the merge stays pending until submitted.</summary>
    static async Task<object> Merge(string root, string source)
    {
        var ws = Load(root);
        if (ws.Maps.Any(m => m.Merge is not null)) throw new Fail("conflict", "A merge is already pending: submit or revert it first");
        if (Pending(root, ws).Count > 0) throw new Fail("conflict", $"{ws.Name} has pending files: submit or revert them first");
        var api = Api.Connect(ws.Server);
        var targets = new List<Map>();
        foreach (var m in ws.Multi ? ws.Maps.Where(m => m.Pin is null && m.Lockstep && m.Branch == ws.Lockstep) : ws.Maps)
            if ((await api.Client.Branches(m.Repo)).Any(b => b.Name == Name(source))) targets.Add(m);
        if (targets.Count == 0) throw new Fail("not_found", $"No repository of {ws.Name} to merge into has a branch {source}");
        if (targets.FirstOrDefault(m => m.Branch == source) is { } same) throw new Fail("invalid", $"{same.Label} is on {source} itself");
        var (updated, merged, conflicts) = (new List<string>(), new List<string>(), new List<string>());
        foreach (var m in targets)
        {
            var theirs = await api.Client.Manifest(m.Repo, source);
            var them = theirs.Files.ToDictionary(f => f.Path);
            var common = await MergeBase(api, m.Repo, m.Branch, m.Synced ?? 0, source, theirs.At ?? 0) is var (cb, cn)
                ? (await api.Client.Manifest(m.Repo, cb, cn)).Files.ToDictionary(f => f.Path) : [];
            // Nothing there since the common ancestor: nothing to merge into this mapping.
            if (them.Count == common.Count && them.All(f => common.GetValueOrDefault(f.Key)?.Blob == f.Value.Blob)) continue;
            var label = $"{source}@{theirs.At}";
            var keep = new Dictionary<string, string>();
            async Task<byte[]?> Get(string? blob) => blob is null ? null : await api.Client.Blob(blob);
            foreach (var rp in m.Base.Keys.Union(them.Keys).Union(common.Keys).Order(StringComparer.Ordinal))
            {
                var (o, a, t) = (common.GetValueOrDefault(rp)?.Blob, m.Base.GetValueOrDefault(rp)?.Blob, them.GetValueOrDefault(rp)?.Blob);
                var p = m.Prefix + rp;
                if (a == t || o == t) continue;
                if (t is not null && a is null && !ws.Added.Contains(p)) ws.Added.Add(p);
                if (o == a) { WriteFile(root, p, await Get(t)); updated.Add(p); continue; }
                var (ours, incoming) = (await Get(a), await Get(t));
                var baseText = await Get(o) ?? [];
                if (ours is not null && incoming is not null && !Diff.Binary(ours) && !Diff.Binary(incoming) && !Diff.Binary(baseText))
                {
                    var (text, conflict) = Diff.Merge(Encoding.UTF8.GetString(baseText), Encoding.UTF8.GetString(ours), Encoding.UTF8.GetString(incoming), label);
                    WriteFile(root, p, Encoding.UTF8.GetBytes(text));
                    if (!conflict) { merged.Add(p); continue; }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Keep(root, p))!);
                if (ours is null) File.Delete(Keep(root, p)); else File.WriteAllBytes(Keep(root, p), ours);
                File.WriteAllBytes(KeepBase(root, p), baseText);
                ws.Conflicts.RemoveAll(c => c.Path == p);
                ws.Conflicts.Add(new ConflictInfo(p, ours is null || incoming is null ? "delete" : "content", label));
                keep[p] = t ?? "";
                conflicts.Add(p);
            }
            m.Merge = new Merging(source, theirs.At, keep);
        }
        Save(root, ws);
        return new { source, into = targets.Where(m => m.Merge is not null).Select(m => m.Label).ToList(), updated, merged, conflicts };
    }

    /// <summary>The latest point both sides hold, as (branch, change): each side holds its own branch up to its
    /// change, its parent up to where it branched off, and every branch merged into it up to before that merge.</summary>
    static async Task<(string Branch, ulong At)?> MergeBase(Api api, string repo, string ours, ulong oursAt, string theirs, ulong theirsAt)
    {
        var branches = (await api.Client.Branches(repo)).ToDictionary(b => b.Name);
        var merges = (await api.Client.Changes(repo, null, int.MaxValue)).Where(c => c.MergedFrom.Count > 0).ToList();
        Dictionary<string, ulong> Holds(string branch, ulong at)
        {
            var seen = new Dictionary<string, ulong>();
            void Walk(string b, ulong n)
            {
                if (seen.TryGetValue(b, out var had) && had >= n) return;
                seen[b] = n;
                if (branches.GetValueOrDefault(b) is { ParentName: { } parent } rec) Walk(parent, Math.Min(rec.BaseChange ?? 0, n));
                foreach (var c in merges.Where(c => c.Branch == b && c.Number <= n))
                    foreach (var from in c.MergedFrom) Walk(from, c.Number - 1);
            }
            Walk(branch, at);
            return seen;
        }
        var (a, t) = (Holds(ours, oursAt), Holds(theirs, theirsAt));
        return a.Keys.Intersect(t.Keys).Select(b => ((string, ulong)?)(b, Math.Min(a[b], t[b]))).MaxBy(x => x!.Value.Item2);
    }
}
