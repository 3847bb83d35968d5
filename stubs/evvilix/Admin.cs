// Stand-in for the EvviLix server's administration, written from the client's calls (AdminViewModel through
// ServerClient: ServerStatus, AdminUsers, UserUpdate, RepoRename, DeleteTarget, AllLocks, Audit,
// DiscoveryStatus/DiscoverySave, BackupStatus/BackupConfigSave/BackupRun/BackupVerify) and `ws-call
// repo-renamed`: the accounts' names, e-mail and disabled state, the audit record of every change the
// server made, and backups (complete copies of the state and the blobs, kept to the configured number,
// unchanged files hard-linked to the previous copy) and a mirror, each verified by re-hashing with SHA-256.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using EvviLix.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace EvviLix.Stub;

/// <summary>What an account holds beyond its name, role and password.</summary>
sealed record Account(string FullName = "", string Email = "", bool Disabled = false, long? LastLoginNs = null);
sealed record RenameReq(string? From, string? To);
sealed record BackupReq(string? Kind, string? Name);

sealed partial class State
{
    /// <summary>By user id.</summary>
    public Dictionary<long, Account> Accounts { get; set; } = [];
    public List<AuditEntry> Audit { get; set; } = [];
    public BackupConfig Backup { get; set; } = new();
    public List<BackupRun> BackupRuns { get; set; } = [];
    /// <summary>When the schedule next runs a backup (set when the settings are saved and after each scheduled run).</summary>
    public long? BackupDueNs { get; set; }
    /// <summary>The last change the mirror holds.</summary>
    public ulong MirrorChange { get; set; }

    public Account Account(long user) => Accounts.GetValueOrDefault(user) ?? new();
    public ulong LastChange => Changes.LastOrDefault()?.Change.Number ?? 0;
}

static partial class Server
{
    const string Sums = "SHA256SUMS", SetFile = "backup.json";
    static readonly long StartedNs = new DateTimeOffset(Process.GetCurrentProcess().StartTime).ToUnixTimeMilliseconds() * 1_000_000;
    /// <summary>The job under way: "backup", "mirror" or "".</summary>
    static string running = "";
    static readonly object gate = new();
    /// <summary>Discovery queries answered and refused since the start (counted by the responder).</summary>
    static long answered, refused;

    /// <summary>The server root, as `serve --root R` was given it.</summary>
    static string Root => Environment.GetCommandLineArgs() is var a && Array.IndexOf(a, "--root") is var i and >= 0 && i + 1 < a.Length
        ? Path.GetFullPath(a[i + 1]) : throw new Fail("internal", "The server was started without --root");

    [DllImport("libc", SetLastError = true)] static extern int link(string existing, string created);

    static UserInfo Info(State s, User u)
    {
        var a = s.Account(u.Id);
        return new(u.Name, a.FullName, a.Email, u.IsAdmin, a.Disabled, s.Tickets.Values.Count(t => t.User == u.Id && t.ExpiresNs > State.Now()), s.Locks.Count(l => l.User == u.Name), a.LastLoginNs);
    }

    static void MapAdmin(RouteGroupBuilder v, Store db)
    {
        // Every endpoint: a disabled account is refused, a sign-in is recorded, and every change is audited.
        v.AddEndpointFilter(async (f, next) =>
        {
            var c = f.HttpContext;
            var path = c.Request.Path.Value![(c.Request.Path.Value!.IndexOf("/api/v1/") + 8)..];
            var body = f.Arguments.FirstOrDefault(a => a is not (null or HttpContext or string or ValueType));
            if (c.Items["user"] is User me && db.Read(s => s.Account(me.Id).Disabled)) throw new Fail("denied", $"The account {me.Name} is disabled");
            if (path == "login" && body is Req { User: var name } && db.Read(s => s.Users.FirstOrDefault(u => u.Name == name) is { } u && s.Account(u.Id).Disabled))
                throw new Fail("denied", $"The account {name} is disabled: ask an administrator", 401);
            var result = await next(f);
            if (result is LoginResp login)
                db.Write(s => s.Accounts[login.User.Id] = s.Account(login.User.Id) with { LastLoginNs = State.Now() });
            else if (c.Request.Method == "POST" && path is not ("ticket/renew" or "blob") && c.Items["user"] is User who)
                db.Write(s => Audited(s, who.Name, path, body, c.Request.RouteValues, c.Request.Query));
            return result;
        });

        v.MapGet("admin/status", (HttpContext c) =>
        {
            Admin(c);
            var root = Root;
            var blobs = Directory.Exists(Path.Combine(root, "blobs"))
                ? new DirectoryInfo(Path.Combine(root, "blobs")).EnumerateFiles("*", SearchOption.AllDirectories).ToDictionary(f => f.Directory!.Name + f.Name, f => f.Length)
                : [];
            long? available = File.Exists("/proc/meminfo") && File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemAvailable:")) is { } m
                ? long.Parse(m.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024 : null;
            return db.Read(s =>
            {
                var revs = s.Changes.SelectMany(x => x.Files).Where(x => x.Action != "delete").ToList();
                List<JsonElement> counts = [.. new (string, long)[]
                {
                    ("users", s.Users.Count), ("depots", s.Depots.Count), ("repos", s.Repos.Count), ("branches", s.Branches.Count),
                    ("changes", s.Changes.Count), ("revisions", s.Changes.Sum(x => x.Files.Count)), ("blobs", blobs.Count),
                    ("workspaces", s.Workspaces.Count), ("blob_bytes", revs.Sum(x => (long)x.Size)), ("blob_stored_bytes", blobs.Values.Sum()),
                }.Select(x => JsonSerializer.SerializeToElement(new object[] { x.Item1, x.Item2 }))];
                var usage = s.Repos.Select(r =>
                {
                    var files = s.Changes.Where(x => x.Change.Repo == r.Path).SelectMany(x => x.Files).Where(x => x.Action != "delete").ToList();
                    return new RepoUsage(r.Path, (ulong)s.Branches.Count(b => b.RepoId == r.Id), (ulong)s.Changes.Count(x => x.Change.Repo == r.Path),
                        files.Sum(x => (long)x.Size), files.Select(x => x.Blob).Distinct().Sum(b => blobs.GetValueOrDefault(b)));
                }).ToList();
                return new ServerStatus(s.Discovery.Name is { Length: > 0 } n ? n : Environment.MachineName, Version, root,
                    $"{c.Connection.LocalIpAddress}:{c.Connection.LocalPort}", (uint)Environment.ProcessId, StartedNs, State.Now(),
                    (ulong)new FileInfo(Path.Combine(root, Store.DbFile)).Length, counts,
                    (ulong)s.Tickets.Values.Where(t => t.ExpiresNs > State.Now()).Select(t => t.User).Distinct().Count(),
                    (ulong)s.Locks.Count, (ulong)s.Reviews.Count(r => r.State is not ("closed" or "merged")),
                    RuntimeInformation.OSDescription, Environment.WorkingSet, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, available,
                    new DriveInfo(root).AvailableFreeSpace, usage);
            });
        });
        v.MapGet("admin/audit", (HttpContext c, int? limit) =>
        {
            Admin(c);
            return db.Read(s => s.Audit.AsEnumerable().Reverse().Take(limit ?? 500).ToList());
        });

        v.MapGet("admin/users", (HttpContext c) =>
        {
            Admin(c);
            return db.Read(s => s.Users.Select(u => Info(s, u)).ToList());
        });
        v.MapPost("admin/users/{name}", (HttpContext c, string name, UserUpdate b) =>
        {
            Admin(c);
            return db.Write(s =>
            {
                var i = s.Users.FindIndex(u => u.Name == name);
                if (i < 0) throw new Fail("not_found", $"No user {name}");
                var u = s.Users[i];
                var a = s.Account(u.Id);
                if (u.Id == Me(c).Id && (b.Disabled == true || b.IsAdmin == false)) throw new Fail("invalid", "You cannot disable yourself or take away your own administrator role");
                if (b.Password is { } pw && pw.Length < 8) throw new Fail("invalid", "A password needs at least 8 characters");
                s.Users[i] = u = u with { IsAdmin = b.IsAdmin ?? u.IsAdmin, Hash = b.Password is { } p ? Store.Hash(p) : u.Hash };
                s.Accounts[u.Id] = a with { FullName = b.FullName ?? a.FullName, Email = b.Email ?? a.Email, Disabled = b.Disabled ?? a.Disabled };
                // A new password, a disabled account or an explicit request signs the user out everywhere.
                if (b.RevokeSessions || b.Password is not null || b.Disabled == true)
                    foreach (var t in s.Tickets.Where(t => t.Value.User == u.Id).ToList()) s.Tickets.Remove(t.Key);
                return Info(s, u);
            });
        });

        v.MapPost("repos/rename", (HttpContext c, RenameReq b) =>
        {
            Admin(c);
            return db.Write(s =>
            {
                var repo = s.Repo(b.From);
                var name = Name((b.To ?? "").Split('/')[^1]);
                if (s.Repos.Any(r => r.Depot == repo.Depot && r.Name == name)) throw new Fail("conflict", $"//{repo.Depot}/{name} exists");
                var renamed = repo with { Name = name };
                string from = repo.Path, to = renamed.Path;
                s.Repos[s.Repos.IndexOf(repo)] = renamed;
                for (var i = 0; i < s.Changes.Count; i++)
                    if (s.Changes[i].Change.Repo == from) s.Changes[i] = s.Changes[i] with { Change = s.Changes[i].Change with { Repo = to } };
                for (var i = 0; i < s.Workspaces.Count; i++)
                    if (s.Workspaces[i].Repo == from) s.Workspaces[i] = s.Workspaces[i] with { Repo = to };
                for (var i = 0; i < s.Linked.Count; i++)
                    s.Linked[i] = s.Linked[i] with { Members = [.. s.Linked[i].Members.Select(m => m.Repo == from ? m with { Repo = to } : m)] };
                for (var i = 0; i < s.Locks.Count; i++)
                    if (s.Locks[i].Repo == from) s.Locks[i] = s.Locks[i] with { Repo = to };
                for (var i = 0; i < s.Wiki.Count; i++)
                    if (s.Wiki[i].Scope == from) s.Wiki[i] = s.Wiki[i] with { Scope = to };
                return renamed;
            });
        });
        v.MapPost("admin/delete-target", (HttpContext c, Req b) =>
        {
            Admin(c);
            return db.Write(s =>
            {
                if ((b.Repo ?? "").Split('/') is ["", "", var depot])
                {
                    if (!s.Depots.Any(d => d.Name == depot)) throw new Fail("not_found", $"No depot //{depot}");
                    if (s.Repos.Any(r => r.Depot == depot)) throw new Fail("invalid", $"//{depot} still holds repositories: delete them first");
                    s.Depots.RemoveAll(d => d.Name == depot);
                }
                else
                {
                    var repo = s.Repo(b.Repo);
                    s.Repos.Remove(repo);
                    s.Branches.RemoveAll(x => x.RepoId == repo.Id);
                    s.Changes.RemoveAll(x => x.Change.Repo == repo.Path);
                    s.Workspaces.RemoveAll(x => x.Repo == repo.Path);
                    s.Locks.RemoveAll(x => x.Repo == repo.Path);
                    s.Linked.RemoveAll(l => l.Members.Any(m => m.Repo == repo.Path));
                }
                s.Wiki.RemoveAll(p => p.Scope == b.Repo);
                return true;
            });
        });

        v.MapGet("admin/discovery", (HttpContext c) =>
        {
            Admin(c);
            var cfg = db.Read(s => s.Discovery);
            var at = $"{c.Connection.LocalIpAddress}:{c.Connection.LocalPort}";
            var (state, detail) = !cfg.Enabled ? ("off", "Discovery queries are not answered.")
                : cfg.AnySender ? ("answering", $"Answers STRATUM-DISCOVER on UDP {at} from any sender.")
                : ("loopback", $"Answers STRATUM-DISCOVER on UDP {at} from this computer only.");
            return new DiscoveryStatus(cfg, state, detail, "udp " + at, $"https://{at}", (ulong)Interlocked.Read(ref answered), (ulong)Interlocked.Read(ref refused));
        });
        v.MapPost("admin/discovery", (HttpContext c, DiscoveryConfig b) =>
        {
            Admin(c);
            return db.Write(s => s.Discovery = b);
        });

        v.MapGet("admin/backup", (HttpContext c) =>
        {
            Admin(c);
            return db.Read(s =>
            {
                var cfg = s.Backup;
                var sets = Sets(cfg.Target);
                return new BackupStatus(cfg, running, cfg.Enabled ? s.BackupDueNs : null, s.BackupRuns.LastOrDefault(r => r.Kind == "backup")!,
                    s.BackupRuns.LastOrDefault(r => r.Kind == "mirror")!, s.MirrorChange, s.LastChange, sets,
                    [.. s.BackupRuns.AsEnumerable().Reverse().Take(50)], TargetError(cfg));
            });
        });
        v.MapPost("admin/backup", (HttpContext c, BackupConfig b) =>
        {
            Admin(c);
            if (TargetError(b) is { Length: > 0 } e) throw new Fail("invalid", e);
            if (b.Keep < 1) throw new Fail("invalid", "At least one copy must be kept");
            if (b.Schedule.Mode == "daily" && b.Schedule.Times.Count == 0 || b.Schedule.Mode == "interval" && b.Schedule.EveryMinutes == 0)
                throw new Fail("invalid", "The schedule needs a time of day or an interval");
            return db.Write(s =>
            {
                s.Backup = b;
                s.BackupDueNs = Due(b.Schedule, State.Now());
                return b;
            });
        });
        v.MapPost("admin/backup/run", (HttpContext c, BackupReq b) =>
        {
            Admin(c);
            if (b.Kind is not ("backup" or "mirror")) throw new Fail("invalid", "kind is backup or mirror");
            var cfg = db.Read(s => s.Backup);
            if ((b.Kind == "backup" ? cfg.Target : cfg.MirrorTarget).Length == 0) throw new Fail("invalid", $"No {b.Kind} folder is set");
            if (!Start(db, b.Kind, "manual")) throw new Fail("conflict", $"A {running} is already running");
            return new { started = b.Kind };
        });
        v.MapPost("admin/backup/verify", (HttpContext c, BackupReq b) =>
        {
            Admin(c);
            var cfg = db.Read(s => s.Backup);
            var dir = b.Name == "mirror" ? cfg.MirrorTarget
                : Sets(cfg.Target).FirstOrDefault(x => x.Name == b.Name)?.Path ?? throw new Fail("not_found", $"No backup copy {b.Name}");
            return Verify(dir);
        });

        // The schedule and the mirror, looked at every few seconds.
        _ = Task.Run(async () =>
        {
            using var tick = new PeriodicTimer(TimeSpan.FromSeconds(5));
            while (await tick.WaitForNextTickAsync())
            {
                var (cfg, due, mirrored, last) = db.Read(s => (s.Backup, s.BackupDueNs, s.MirrorChange, s.LastChange));
                if (cfg.Enabled && due <= State.Now() && cfg.Target.Length > 0) Start(db, "backup", "schedule");
                else if (cfg.MirrorEnabled && cfg.MirrorTarget.Length > 0 && mirrored < last) Start(db, "mirror", "change");
            }
        });
    }

    static AuditEntry Audited(State s, string user, string path, object? body, RouteValueDictionary route, IQueryCollection query)
    {
        var fields = body is null ? [] : JsonSerializer.SerializeToElement(body, body.GetType(), Json.Options) is { ValueKind: JsonValueKind.Object } o
            ? o.EnumerateObject().Where(p => p.Name is not ("password" or "old" or "new" or "token" or "text") && p.Value.ValueKind is not (JsonValueKind.Null or JsonValueKind.False))
                .ToDictionary(p => p.Name, p => p.Value) : [];
        foreach (var (k, v) in query) fields.TryAdd(k, JsonSerializer.SerializeToElement(v.ToString()));
        var target = route.GetValueOrDefault("name") as string
            ?? new[] { "repo", "from", "slug", "name", "path", "kind", "title" }.Select(k => fields.GetValueOrDefault(k)).Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).FirstOrDefault(x => x is { Length: > 0 }) ?? "";
        var detail = JsonSerializer.Serialize(fields, Json.Options);
        var entry = new AuditEntry((ulong)s.Audit.Count + 1, State.Now(), user, path, target, detail.Length > 300 ? detail[..300] + "…" : detail);
        s.Audit.Add(entry);
        return entry;
    }

    /// <summary>The next scheduled backup after a moment: times are minutes past midnight, and days 0 = Mon … 6 = Sun,
    /// both in the UTC offset the schedule was saved with.</summary>
    static long? Due(BackupSchedule s, long afterNs)
    {
        var after = DateTimeOffset.FromUnixTimeMilliseconds(afterNs / 1_000_000);
        if (s.Mode == "interval") return afterNs + s.EveryMinutes * 60_000_000_000L;
        if (s.Mode != "daily") return null;
        var offset = TimeSpan.FromMinutes(s.UtcOffsetMinutes);
        var local = after.ToOffset(offset);
        for (var d = 0; d < 8; d++)
        {
            var day = local.Date.AddDays(d);
            if (s.Days.Count > 0 && !s.Days.Contains((byte)(((int)day.DayOfWeek + 6) % 7))) continue;
            foreach (var t in s.Times.Order())
                if (new DateTimeOffset(day.AddMinutes(t), offset) is var at && at > after) return at.ToUnixTimeMilliseconds() * 1_000_000;
        }
        return null;
    }

    static string TargetError(BackupConfig c) =>
        c.Target.Length > 0 && !Path.IsPathFullyQualified(c.Target) ? $"The backup folder must be a full path, not '{c.Target}'"
        : c.MirrorTarget.Length > 0 && !Path.IsPathFullyQualified(c.MirrorTarget) ? $"The mirror folder must be a full path, not '{c.MirrorTarget}'"
        : c.Target.Length > 0 && Path.GetFullPath(c.Target) == (c.MirrorTarget.Length > 0 ? Path.GetFullPath(c.MirrorTarget) : null) ? "The mirror folder must differ from the backup folder"
        : "";

    /// <summary>The complete copies in a backup folder, newest first.</summary>
    static List<BackupSet> Sets(string target) => target.Length == 0 || !Directory.Exists(target) ? [] :
        [.. Directory.EnumerateDirectories(target).Select(d => Path.Combine(d, SetFile)).Where(File.Exists)
            .Select(f => JsonSerializer.Deserialize<BackupSet>(File.ReadAllText(f), Json.Options)! with { Path = Path.GetDirectoryName(f)! })
            .OrderByDescending(x => x.TimeNs)];

    /// <summary>Starts a backup or mirror in the background unless one is running.</summary>
    static bool Start(Store db, string kind, string trigger)
    {
        lock (gate)
        {
            if (running.Length > 0) return false;
            running = kind;
        }
        _ = Task.Run(() =>
        {
            var started = State.Now();
            string message;
            var ok = true;
            try { message = kind == "backup" ? Backup(db, started) : Mirror(db); }
            catch (Exception e) { (ok, message) = (false, e.Message); }
            db.Write(s =>
            {
                s.BackupRuns.Add(new BackupRun((ulong)s.BackupRuns.Count + 1, kind, trigger, started, State.Now(), ok, message));
                if (kind == "backup" && trigger == "schedule") s.BackupDueNs = Due(s.Backup.Schedule, State.Now());
                return 0;
            });
            running = "";
        });
        return true;
    }

    /// <summary>One complete copy: the state and every blob, with a SHA-256 of each file; then the oldest copies
    /// beyond the number kept are deleted.</summary>
    static string Backup(Store db, long started)
    {
        var (cfg, state, change) = db.Read(s => (s.Backup, JsonSerializer.Serialize(s, Json.Options), s.LastChange));
        var previous = Sets(cfg.Target).FirstOrDefault();
        var name = "evvilix-" + DateTimeOffset.FromUnixTimeMilliseconds(started / 1_000_000).ToString("yyyyMMdd-HHmmss-fff");
        var dir = Path.Combine(cfg.Target, name);
        var (files, bytes, fresh) = Copy(state, dir, cfg.Link ? previous?.Path : null);
        File.WriteAllText(Path.Combine(dir, SetFile), JsonSerializer.Serialize(new BackupSet(name, dir, started, change, files, bytes, fresh), Json.Options));
        foreach (var old in Sets(cfg.Target).Skip((int)cfg.Keep)) Directory.Delete(old.Path, true);
        return $"Backup {name}: {files} files, change @{change}";
    }

    /// <summary>The mirror: the same tree, brought up to date in place (only new blobs are written).</summary>
    static string Mirror(Store db)
    {
        var (cfg, state, change) = db.Read(s => (s.Backup, JsonSerializer.Serialize(s, Json.Options), s.LastChange));
        var (files, _, fresh) = Copy(state, cfg.MirrorTarget, cfg.MirrorTarget);
        db.Write(s => s.MirrorChange = change);
        return $"Mirror at change @{change}: {files} files, {fresh} bytes written";
    }

    /// <summary>Writes the state and the blobs into a folder, linking (or, for the mirror, keeping) what an
    /// earlier copy already holds, and the SHA256SUMS of it all.</summary>
    static (ulong Files, ulong Bytes, ulong Fresh) Copy(string state, string dir, string? reuse)
    {
        Directory.CreateDirectory(Path.Combine(dir, "blobs"));
        File.WriteAllText(Path.Combine(dir, Store.DbFile), state);
        var blobs = Path.Combine(Root, "blobs");
        var sums = new StringBuilder($"{Store.Sha(File.ReadAllBytes(Path.Combine(dir, Store.DbFile)))}  {Store.DbFile}\n");
        ulong files = 1, bytes = (ulong)new FileInfo(Path.Combine(dir, Store.DbFile)).Length, fresh = bytes;
        foreach (var f in Directory.Exists(blobs) ? Directory.EnumerateFiles(blobs, "*", SearchOption.AllDirectories) : [])
        {
            var rel = Path.GetRelativePath(Path.GetDirectoryName(blobs)!, f).Replace('\\', '/');
            var to = Path.Combine(dir, rel);
            var earlier = reuse is null ? null : Path.Combine(reuse, rel);
            var size = (ulong)new FileInfo(f).Length;
            // A blob's name is the SHA-256 of its content: an earlier copy is only reused while it still matches.
            var id = Path.GetFileName(Path.GetDirectoryName(f)) + Path.GetFileName(f);
            var reusable = earlier is not null && File.Exists(earlier) && Store.Sha(File.ReadAllBytes(earlier)) == id;
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            if (reusable && earlier == to) { }
            else if (reusable && !OperatingSystem.IsWindows() && link(earlier!, to) == 0) { }
            else { File.Copy(f, to, true); fresh += size; }
            sums.Append($"{id}  {rel}\n");
            files++;
            bytes += size;
        }
        File.WriteAllText(Path.Combine(dir, Sums), sums.ToString());
        return (files, bytes, fresh);
    }

    /// <summary>Re-hashes every file a copy lists and reports what is missing or differs, and what it holds unlisted.</summary>
    static BackupVerify Verify(string dir)
    {
        if (!File.Exists(Path.Combine(dir, Sums))) throw new Fail("not_found", $"{dir} holds no {Sums}: not a complete copy");
        var listed = File.ReadAllLines(Path.Combine(dir, Sums)).Where(l => l.Length > 66).ToDictionary(l => l[66..], l => l[..64]);
        var problems = new List<string>();
        ulong files = 0, bytes = 0;
        foreach (var (rel, sha) in listed)
        {
            var f = Path.Combine(dir, rel);
            if (!File.Exists(f)) { problems.Add("missing: " + rel); continue; }
            var data = File.ReadAllBytes(f);
            files++;
            bytes += (ulong)data.Length;
            if (Store.Sha(data) != sha) problems.Add("changed: " + rel);
        }
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/')))
            if (f is not (Sums or SetFile) && !listed.ContainsKey(f)) problems.Add("not listed: " + f);
        return new BackupVerify(files, bytes, problems);
    }
}

static partial class WsCall
{
    /// <summary>`ws-call POST /repo-renamed {server,from,to}`: this computer's workspaces of that server follow the new name.</summary>
    static List<string> RepoRenamed(string? server, RenameReq b)
    {
        var (from, to) = (b.From, b.To);
        var touched = new List<string>();
        foreach (var w in Registry().Where(w => File.Exists(DbPath(w.Root))))
        {
            var ws = Load(w.Root);
            if (ws.Server.TrimEnd('/') != server?.TrimEnd('/') || !ws.Maps.Any(m => m.Repo == from)) continue;
            foreach (var m in ws.Maps.Where(m => m.Repo == from)) m.Repo = to ?? "";
            Save(w.Root, ws);
            touched.Add(w.Root);
        }
        return touched;
    }
}
