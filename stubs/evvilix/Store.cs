// Stand-in for the EvviLix server and the `evvilix` executable, written from the client's calls:
// the server's state (R/evvilix.db, one JSON file of the client's own records), its content store
// (R/blobs, each content once by SHA-256), passwords and tickets.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvviLix.Client;

namespace EvviLix.Stub;

/// <summary>A failure that goes out as the client's ErrorBody {"kind","message"}.</summary>
sealed class Fail(string kind, string message, int status = 0) : Exception(message)
{
    public string Kind => kind;
    public int Status => status != 0 ? status : kind switch
    {
        "not_found" => 404, "conflict" => 409, "invalid" => 400, "unauthorized" => 401, "denied" => 403, _ => 500,
    };
}

/// <summary>Every JSON request body, of the server and of ws-call (the client sends anonymous objects).</summary>
sealed record Req(string? User = null, string? Password = null, string? Name = null, string? Description = null,
    string? Repo = null, string? Branch = null, string? Btype = null, string? Parent = null, ulong? At = null,
    string? Old = null, string? New = null, bool Admin = false, bool Restart = false, string? Root = null,
    string? Server = null, string? Host = null, string? Path = null, List<string>? Paths = null,
    List<SubmitFileRec>? Files = null, bool Forget = false, string? Mode = null, List<string>? MergedFrom = null,
    List<WsMapping>? Mappings = null, WsMapping? Mapping = null, bool Link = false, string? Folder = null, bool KeepFiles = false,
    bool? Lockstep = null, ulong? Pin = null, bool Unpin = false, string? Dest = null, string? Source = null, List<string>? Folders = null);

sealed record User(long Id, string Name, bool IsAdmin, string Hash);
sealed record Session(long User, long ExpiresNs);

sealed partial class State
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public long NextId { get; set; } = 1;
    public List<User> Users { get; set; } = [];
    /// <summary>Live tickets by the SHA-256 of the ticket, so the file holds no usable ticket.</summary>
    public Dictionary<string, Session> Tickets { get; set; } = [];
    public List<DepotRec> Depots { get; set; } = [];
    public List<RepoRec> Repos { get; set; } = [];
    /// <summary>HeadChange and ChangeCount are left unset here and derived on the way out.</summary>
    public List<BranchRec> Branches { get; set; } = [];
    public List<ChangeDetail> Changes { get; set; } = [];
    public List<WorkspaceRec> Workspaces { get; set; } = [];
    public List<LinkedBranchInfo> Linked { get; set; } = [];
    public DiscoveryConfig Discovery { get; set; } = new();

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000;

    public LoginResp Issue(User u)
    {
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var expires = Now() + (long)TimeSpan.FromHours(24).TotalMilliseconds * 1_000_000;
        foreach (var old in Tickets.Where(t => t.Value.ExpiresNs < Now()).ToList()) Tickets.Remove(old.Key);
        Tickets[Store.Sha(Encoding.UTF8.GetBytes(ticket))] = new Session(u.Id, expires);
        return new LoginResp(ticket, Rec(u), expires);
    }

    public User? ByTicket(string ticket) =>
        Tickets.TryGetValue(Store.Sha(Encoding.UTF8.GetBytes(ticket)), out var s) && s.ExpiresNs > Now()
            ? Users.FirstOrDefault(u => u.Id == s.User) : null;

    public static UserRec Rec(User u) => new(u.Id, u.Name, u.IsAdmin);

    public RepoRec Repo(string? path) => Repos.FirstOrDefault(r => r.Path == path) ?? throw new Fail("not_found", $"No repository {path}");

    public BranchRec Branch(string? repo, string? name)
    {
        var r = Repo(repo);
        return Branches.FirstOrDefault(b => b.RepoId == r.Id && b.Name == name) ?? throw new Fail("not_found", $"No branch {name} in {repo}");
    }

    public ChangeDetail Change(ulong n) => Changes.FirstOrDefault(c => c.Change.Number == n) ?? throw new Fail("not_found", $"No change {n}");

    /// <summary>The changes a branch sees up to a change: its parent's up to its base, then its own.</summary>
    public IEnumerable<ChangeDetail> Lineage(BranchRec b, ulong at)
    {
        var repo = Repos.First(r => r.Id == b.RepoId).Path;
        var up = b.ParentId is { } p ? Lineage(Branches.First(x => x.Id == p), Math.Min(b.BaseChange ?? 0, at)) : [];
        return up.Concat(Changes.Where(c => c.Change.Repo == repo && c.Change.Branch == b.Name && c.Change.Number <= at));
    }

    /// <summary>The files of a branch as of a change.</summary>
    public SortedDictionary<string, FileRev> Files(BranchRec b, ulong at = ulong.MaxValue)
    {
        var files = new SortedDictionary<string, FileRev>(StringComparer.Ordinal);
        foreach (var f in Lineage(b, at).SelectMany(c => c.Files))
            if (f.Action == "delete") files.Remove(f.Path); else files[f.Path] = f;
        return files;
    }

    /// <summary>One folder of a branch: its subfolders (size and change summed up) and its files.</summary>
    public List<TreeEntry> Tree(BranchRec b, string? dir)
    {
        var prefix = (dir ?? "").Trim('/') is { Length: > 0 } d ? d + "/" : "";
        return Files(b).Values.Where(f => f.Path.StartsWith(prefix, StringComparison.Ordinal))
            .GroupBy(f => f.Path[prefix.Length..].Split('/')[0])
            .Select(g => g.Any(f => f.Path.Length > prefix.Length + g.Key.Length)
                ? new TreeEntry(g.Key, prefix + g.Key, true, (ulong)g.Sum(f => (long)f.Size), g.Max(f => f.Change), "")
                : new TreeEntry(g.Key, prefix + g.Key, false, g.First().Size, g.First().Change, g.First().Blob))
            .OrderBy(e => !e.IsDir).ThenBy(e => e.Name, StringComparer.Ordinal).ToList();
    }

    public ulong? Head(BranchRec b) => Lineage(b, ulong.MaxValue).LastOrDefault()?.Change.Number;

    public BranchRec Out(BranchRec b) => b with
    {
        HeadChange = Head(b),
        ChangeCount = (ulong)Lineage(b, ulong.MaxValue).Count(c => c.Change.Branch == b.Name),
    };
}

sealed class Store(string root)
{
    public const string DbFile = "evvilix.db", CertFile = "evvilix.pfx";
    State state = new();

    string DbPath => Path.Combine(root, DbFile);

    public static Store Open(string root) =>
        new(root) { state = JsonSerializer.Deserialize<State>(File.ReadAllText(Path.Combine(root, DbFile)), Json.Options)! };

    public T Read<T>(Func<State, T> f) { lock (this) return f(state); }

    /// <summary>Runs a change of the state and saves it. Handlers check everything before they change anything.</summary>
    public T Write<T>(Func<State, T> f)
    {
        lock (this)
        {
            var result = f(state);
            File.WriteAllText(DbPath + ".tmp", JsonSerializer.Serialize(state, Json.Options));
            File.Move(DbPath + ".tmp", DbPath, true);
            return result;
        }
    }

    public static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public string BlobPath(string id) => id.Length == 64 && id.All(char.IsAsciiHexDigitLower)
        ? Path.Combine(root, "blobs", id[..2], id[2..]) : throw new Fail("not_found", $"No content {id}");

    public string Put(byte[] data)
    {
        var id = Sha(data);
        var path = BlobPath(id);
        if (File.Exists(path)) return id;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path + ".tmp", data);
        File.Move(path + ".tmp", path, true);
        return id;
    }

    public byte[] Get(string? id) => id is null or "" ? [] :
        File.Exists(BlobPath(id)) ? File.ReadAllBytes(BlobPath(id)) : throw new Fail("not_found", $"No content {id}");

    const int Rounds = 210_000;

    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Rounds, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2-sha256${Rounds}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string stored)
    {
        var p = stored.Split('$');
        var hash = Convert.FromBase64String(p[3]);
        return CryptographicOperations.FixedTimeEquals(hash,
            Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(p[2]), int.Parse(p[1]), HashAlgorithmName.SHA256, hash.Length));
    }

    /// <summary>A repository path: relative, '/'-separated, with no empty, "." or ".." part.</summary>
    public static string CleanPath(string? path) =>
        path is { Length: > 0 } && !path.Contains('\\') && path.Split('/').All(x => x is not ("" or "." or ".."))
            ? path : throw new Fail("invalid", $"Bad path '{path}'");
}
