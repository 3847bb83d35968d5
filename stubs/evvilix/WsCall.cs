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
    public string Repo { get; set; } = "";
    public string Branch { get; set; } = "";
    public string Name { get; set; } = "";
    public ulong? Synced { get; set; }
    public SortedDictionary<string, FileRev> Base { get; set; } = new(StringComparer.Ordinal);
    public List<string> Added { get; set; } = [];
    public List<ConflictInfo> Conflicts { get; set; } = [];
}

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
        var handler = new TicketHandler(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        }) { Ticket = ticket };
        return new Api(new HttpClient(handler) { BaseAddress = new Uri(server.TrimEnd('/') + "/") }, new ServerClient(server, handler));
    }

    public Task<T> Send<T>(string path, object body) => Post<T>(path, body);

    public async Task<string> Upload(byte[] data) => await Read<string>(await Http.PostAsync("api/v1/blob", new ByteArrayContent(data)));
}

static class WsCall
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
                ("GET", "workspaces") => Registry().Where(w => File.Exists(DbPath(w.Root)))
                    .Select(w => q["detail"] is "1" ? Headline(w) : w).ToList(),
                ("POST", "workspace-create") => await Create(b),
                ("POST", "workspace-forget") => await Forget(Root(b.Root)),
                ("GET", "status") => Status(Root(q["root"])),
                ("GET", "diff") => await LocalDiff(Root(q["root"]), Store.CleanPath(q["path"])),
                ("POST", "add") => Add(Root(b.Root), b.Paths ?? []),
                ("POST", "revert") => await Revert(Root(b.Root), b.Paths),
                ("POST", "submit") => await Submit(Root(b.Root), b.Description ?? "", b.Paths),
                ("POST", "sync") => await Sync(Root(b.Root)),
                ("POST", "resolve") => await Resolve(Root(b.Root), Store.CleanPath(b.Path), b.Mode),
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

    static string RegistryPath => Path.Combine(Brand.UserHome, "workspaces.json");
    static List<AgentWorkspace> Registry() =>
        File.Exists(RegistryPath) ? JsonSerializer.Deserialize<List<AgentWorkspace>>(File.ReadAllText(RegistryPath), Json.Options)! : [];

    static void SaveRegistry(List<AgentWorkspace> list)
    {
        Directory.CreateDirectory(Brand.UserHome);
        File.WriteAllText(RegistryPath + ".tmp", JsonSerializer.Serialize(list, Json.Options));
        File.Move(RegistryPath + ".tmp", RegistryPath, true);
    }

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

    static void WriteFile(string root, string path, byte[]? data)
    {
        var file = Local(root, path);
        if (data is null) { File.Delete(file); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, data);
    }

    /// <summary>Tells the server's workspace list where this workspace stands.</summary>
    static Task Register(Api api, string root, Ws ws, bool forget = false) =>
        api.Send<bool>("api/v1/workspaces", new Req(Root: root, Name: ws.Name, Repo: ws.Repo, Branch: ws.Branch, At: ws.Synced,
            Host: Environment.MachineName, Forget: forget));

    static async Task<AgentWorkspace> Create(Req b)
    {
        var root = Root(b.Root);
        if (File.Exists(DbPath(root))) throw new Fail("conflict", $"{root} is already a workspace");
        var api = Api.Connect(b.Server);
        var manifest = await api.Client.Manifest(b.Repo ?? "", b.Branch ?? "");
        foreach (var f in manifest.Files)
            if (Hash(Local(root, f.Path)) is { } h && h != f.Blob) throw new Fail("conflict", $"{f.Path} is already in {root} with other content");
        foreach (var f in manifest.Files) WriteFile(root, f.Path, await api.Client.Blob(f.Blob));
        var ws = new Ws
        {
            Server = b.Server is { Length: > 0 } s ? s : Environment.GetEnvironmentVariable("EVVILIX_SESSION_SERVER") ?? "", Repo = manifest.Repo, Branch = manifest.Branch, Name = b.Name is { Length: > 0 } n ? n : Path.GetFileName(root),
            Synced = manifest.At, Base = new(manifest.Files.ToDictionary(f => f.Path), StringComparer.Ordinal),
        };
        Save(root, ws);
        var made = new AgentWorkspace(root, ws.Name, ws.Repo, ws.Branch, ws.Server);
        SaveRegistry([.. Registry().Where(w => w.Root != root), made]);
        await Register(api, root, ws);
        return made;
    }

    static async Task<bool> Forget(string root)
    {
        var list = Registry();
        var known = list.RemoveAll(w => w.Root == root) > 0;
        SaveRegistry(list);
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
        var disk = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/'))
            .Where(p => !p.StartsWith(Brand.StateDirName + "/", StringComparison.Ordinal)).ToHashSet();
        string State(string p) =>
            ws.Conflicts.Any(c => c.Path == p) ? "conflict"
            : !ws.Base.TryGetValue(p, out var f) ? (ws.Added.Contains(p) ? "added" : "untracked")
            : !disk.Contains(p) ? "deleted"
            : Hash(Local(root, p)) != f.Blob ? "modified" : "";
        return disk.Union(ws.Base.Keys).Order(StringComparer.Ordinal)
            .Select(p => new StatusEntry(p, State(p), ws.Base.GetValueOrDefault(p)?.Change))
            .Where(e => e.State != "").ToList();
    }

    static WsStatus Status(string root)
    {
        var ws = Load(root);
        return new WsStatus(ws.Server, ws.Repo, ws.Branch, ws.Synced, Scan(root, ws), ws.Conflicts);
    }

    static AgentWorkspace Headline(AgentWorkspace w)
    {
        var ws = Load(w.Root);
        return w with { Opened = Scan(w.Root, ws).Count(e => e.State != "untracked"), Conflicts = ws.Conflicts.Count, Synced = ws.Synced };
    }

    static async Task<LocalDiff> LocalDiff(string root, string path)
    {
        var ws = Load(root);
        var old = ws.Base.TryGetValue(path, out var f) ? await Api.Connect(ws.Server).Client.Blob(f.Blob) : [];
        var file = Local(root, path);
        return Diff.Local(old, File.Exists(file) ? File.ReadAllBytes(file) : []);
    }

    static List<string> Add(string root, List<string> paths)
    {
        var ws = Load(root);
        var added = new List<string>();
        foreach (var p in paths.Select(Store.CleanPath))
        {
            if (!File.Exists(Local(root, p))) throw new Fail("not_found", $"{p} is not in {root}");
            if (ws.Base.ContainsKey(p) || ws.Added.Contains(p)) continue;
            ws.Added.Add(p);
            added.Add(p);
        }
        Save(root, ws);
        return added;
    }

    /// <summary>Puts files back as they were synced (null = every pending file); an added file stays on disk, untracked.</summary>
    static async Task<List<string>> Revert(string root, List<string>? paths)
    {
        var ws = Load(root);
        var pending = Scan(root, ws).Where(e => e.State != "untracked" && (paths is null || paths.Contains(e.Path))).ToList();
        var api = pending.Any(e => ws.Base.ContainsKey(e.Path)) ? Api.Connect(ws.Server) : null;
        foreach (var e in pending)
        {
            if (ws.Base.TryGetValue(e.Path, out var f)) WriteFile(root, e.Path, await api!.Client.Blob(f.Blob));
            ws.Added.Remove(e.Path);
            ws.Conflicts.RemoveAll(c => c.Path == e.Path);
        }
        Save(root, ws);
        return [.. pending.Select(e => e.Path)];
    }

    /// <summary>Uploads the pending files (or the given ones), makes a change on the server and moves the base to it.</summary>
    static async Task<ChangeRec> Submit(string root, string description, List<string>? paths)
    {
        var ws = Load(root);
        var pending = Scan(root, ws).Where(e => e.State != "untracked" && (paths is null || paths.Contains(e.Path))).ToList();
        if (pending.FirstOrDefault(e => e.State == "conflict") is { } c) throw new Fail("conflict", $"Resolve {c.Path} first");
        if (pending.Count == 0) throw new Fail("invalid", "Nothing to submit");
        if (description.Trim().Length == 0) throw new Fail("invalid", "A description is needed");
        var api = Api.Connect(ws.Server);
        var files = new List<SubmitFileRec>();
        foreach (var e in pending)
        {
            var data = e.State == "deleted" ? null : File.ReadAllBytes(Local(root, e.Path));
            files.Add(new SubmitFileRec(e.Path, e.State switch { "deleted" => "delete", "added" => "add", _ => "edit" },
                data is null ? "" : await api.Upload(data), (ulong)(data?.Length ?? 0), e.Rev));
        }
        var change = await api.Send<ChangeRec>("api/v1/submit", new Req(Repo: ws.Repo, Branch: ws.Branch, Description: description, Files: files));
        foreach (var f in files)
        {
            if (f.Action == "delete") ws.Base.Remove(f.Path);
            else ws.Base[f.Path] = new FileRev(f.Path, change.Number, f.Action, f.Blob, f.Size);
            ws.Added.Remove(f.Path);
        }
        // Nothing else landed in between: the workspace is now at the new change.
        if (ws.Synced is null ? change.ParentId == "" : (await api.Client.Change(ws.Synced.Value)).Change.ChangeId == change.ParentId)
            ws.Synced = change.Number;
        Save(root, ws);
        await Register(api, root, ws);
        return change;
    }

    /// <summary>Brings the branch head in: files not edited here are replaced, edited text files are
    /// merged three ways, and what cannot be merged is left with markers as a conflict.</summary>
    static async Task<SyncReport> Sync(string root)
    {
        var ws = Load(root);
        var api = Api.Connect(ws.Server);
        var head = await api.Client.Manifest(ws.Repo, ws.Branch);
        var remote = head.Files.ToDictionary(f => f.Path);
        var report = new SyncReport(head.At, [], [], [], []);
        var source = $"{ws.Branch}@{head.At}";
        foreach (var p in ws.Base.Keys.Union(remote.Keys).ToList())
        {
            var (was, now) = (ws.Base.GetValueOrDefault(p), remote.GetValueOrDefault(p));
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
            var keep = Path.Combine(root, ".evvilix", "ours", Store.Sha(Encoding.UTF8.GetBytes(p)));
            Directory.CreateDirectory(Path.GetDirectoryName(keep)!);
            if (ours is null) File.Delete(keep); else File.WriteAllBytes(keep, ours);
            ws.Conflicts.RemoveAll(c => c.Path == p);
            ws.Conflicts.Add(new ConflictInfo(p, ours is null || theirs is null ? "delete" : "content", source));
            report.Conflicts.Add(p);
        }
        ws.Base = new(remote, StringComparer.Ordinal);
        ws.Synced = head.At;
        Save(root, ws);
        await Register(api, root, ws);
        return report;
    }

    /// <summary>Ends a conflict: "merged" keeps the file as it is on disk, "theirs" takes the synced
    /// revision, "ours" puts back the file as it was before the sync.</summary>
    static async Task<object> Resolve(string root, string path, string? mode)
    {
        var ws = Load(root);
        if (ws.Conflicts.RemoveAll(c => c.Path == path) == 0) throw new Fail("not_found", $"{path} is not in conflict");
        var keep = Path.Combine(root, ".evvilix", "ours", Store.Sha(Encoding.UTF8.GetBytes(path)));
        if (mode == "theirs")
            WriteFile(root, path, ws.Base.TryGetValue(path, out var f) ? await Api.Connect(ws.Server).Client.Blob(f.Blob) : null);
        else if (mode == "ours")
            WriteFile(root, path, File.Exists(keep) ? File.ReadAllBytes(keep) : null);
        else if (mode != "merged") throw new Fail("invalid", "mode is ours, theirs or merged");
        File.Delete(keep);
        Save(root, ws);
        return new { path, mode };
    }
}
