// Stand-in for the EvviLix server's document libraries, written from the client's calls (ServerClient.Libraries,
// CreateLibrary, DocList, Checkout, Release, DocUpload, DocPublish, SetProps, DocDelete, Deleted, DocRestore,
// DocVersions, DocCompare, SetRule, AllLocks): library rules on folders (a library is a folder under rules),
// check-out locks, published versions (major.minor: publishing makes the current revision the next major),
// document IDs, markings and properties, publishing only once a reviewer approves where the rule asks for it,
// deleted documents, and a word-level redline of two text versions.
using System.Text;
using System.Text.RegularExpressions;
using EvviLix.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace EvviLix.Stub;

/// <summary>A revision made a published (major) version, by whom and why.</summary>
sealed record DocPublish(string Repo, string Branch, string Path, ulong Change, string Author, long TimeNs, string Comment);

/// <summary>What belongs to a document rather than to a version: its ID, marking and properties.</summary>
sealed record DocMeta(string Repo, string Path, string? DocId, string Marking, Dictionary<string, string> Props);

sealed record PropsReq(string? Repo, string? Path, Dictionary<string, string>? Props);
sealed record LibraryReq(string? Parent, string? Name);

sealed partial class State
{
    /// <summary>Rules by repository folder; every folder with rules is a library.</summary>
    public List<LibraryRule> Rules { get; set; } = [];
    public List<DocLock> Locks { get; set; } = [];
    public List<DocPublish> Publishes { get; set; } = [];
    public List<DocMeta> DocMeta { get; set; } = [];
}

static partial class Server
{
    /// <summary>The markings, lowest first (Native.Marking colours all but the first).</summary>
    static readonly List<string> Markings = ["UNMARKED", "PROPRIETARY", "CUI", "CUI//SP-EXPT"];

    static string ParentDir(string path) => path.Contains('/') ? path[..path.LastIndexOf('/')] : "";

    /// <summary>The rule on a folder, or on its nearest folder above that has one.</summary>
    static LibraryRule? RuleFor(State s, string repo, string dir) => s.Rules
        .Where(r => r.Repo == repo && (r.Dir.Length == 0 || dir == r.Dir || dir.StartsWith(r.Dir + "/", StringComparison.Ordinal)))
        .MaxBy(r => r.Dir.Length);

    static DocMeta MetaOf(State s, string repo, string path) =>
        s.DocMeta.FirstOrDefault(m => m.Repo == repo && m.Path == path) ?? new DocMeta(repo, path, null, "UNMARKED", []);

    static void SetMeta(State s, DocMeta m)
    {
        s.DocMeta.RemoveAll(x => x.Repo == m.Repo && x.Path == m.Path);
        s.DocMeta.Add(m);
    }

    /// <summary>Every revision of a document on a branch, oldest first, numbered major.minor: a published
    /// revision is the next major version (N.0), every other one the next minor of the last major.</summary>
    static List<DocVersion> Versions(State s, string repo, string branch, string path)
    {
        var (major, minor) = (0, 0);
        var list = new List<DocVersion>();
        foreach (var c in s.Lineage(s.Branch(repo, branch), ulong.MaxValue))
            foreach (var f in c.Files.Where(f => f.Path == path))
            {
                var pub = s.Publishes.FirstOrDefault(p => p.Repo == repo && p.Path == path && p.Change == f.Change);
                (major, minor) = pub is null ? (major, minor + 1) : (major + 1, 0);
                var del = f.Action == "delete";
                list.Add(new DocVersion($"{major}.{minor}", pub is not null, f.Change, c.Change.Branch, c.Change.Author, c.Change.TimeNs,
                    pub is { Comment.Length: > 0 } ? pub.Comment : c.Change.Description, f.Size, del ? null! : f.Blob, f.Action));
            }
        return list;
    }

    /// <summary>A change of one document, made on the server.</summary>
    static ChangeRec CommitDoc(State s, string user, string repo, string branch, string comment, FileRev rev)
    {
        var b = s.Branch(repo, branch);
        var n = (s.Changes.LastOrDefault()?.Change.Number ?? 0) + 1;
        var parent = s.Lineage(b, ulong.MaxValue).LastOrDefault()?.Change.ChangeId ?? "";
        rev = rev with { Change = n };
        var id = "ch:" + Store.Sha(Encoding.UTF8.GetBytes(string.Join("\n", [$"{n}", repo, branch, parent, user, comment, rev.Path + " " + rev.Blob])))[..40];
        var rec = new ChangeRec(n, id, repo, branch, parent, user, State.Now(), comment, 1, []);
        s.Changes.Add(new ChangeDetail(rec, [rev], []));
        return rec;
    }

    static FileRev Current(State s, DocAction a) =>
        s.Files(s.Branch(a.Repo, a.Branch)).GetValueOrDefault(a.Path) ?? throw new Fail("not_found", $"No document {a.Path} on {a.Branch}");

    static DocLock? LockOf(State s, string repo, string branch, string path) =>
        s.Locks.FirstOrDefault(l => l.Repo == repo && l.Branch == branch && l.Path == path);

    /// <summary>Refuses a change of a document checked out to someone else.</summary>
    static void NotLockedByOther(State s, string user, string repo, string branch, string path)
    {
        if (LockOf(s, repo, branch, path) is { } l && l.User != user) throw new Fail("conflict", $"{path} is checked out by {l.User}");
    }

    static void MapDocs(RouteGroupBuilder v, Store db)
    {
        v.MapGet("libraries", () => db.Read(s => s.Rules.Select(r =>
            new DocumentLibrary((r.Dir.Length > 0 ? r.Dir : r.Repo).Split('/')[^1], r.Repo, r.Dir)).ToList()));
        // In a depot ("//depot"): a new repository that is a library as a whole; in a repository: a library
        // folder under .libraries/. Either starts controlled, with check-out required.
        v.MapPost("libraries", (HttpContext c, LibraryReq b) =>
        {
            Admin(c);
            return db.Write(s =>
            {
                var name = Name(b.Name?.Trim());
                var parts = (b.Parent ?? "").Split('/');
                string repo, dir = "";
                if (parts is ["", "", var depot])
                {
                    if (!s.Depots.Any(d => d.Name == depot)) throw new Fail("not_found", $"No depot {depot}");
                    repo = $"//{depot}/{name}";
                    if (s.Repos.Any(r => r.Path == repo)) throw new Fail("conflict", $"{repo} exists");
                    var rec = new RepoRec(s.NextId++, depot, name, State.Now());
                    s.Repos.Add(rec);
                    s.Branches.Add(new BranchRec(s.NextId++, rec.Id, "main", "main", null, null, null, rec.CreatedNs, null, 0));
                }
                else (repo, dir) = (s.Repo(b.Parent).Path, ".libraries/" + name);
                if (s.Rules.Any(r => r.Repo == repo && r.Dir == dir)) throw new Fail("conflict", $"{repo} already has a library {name}");
                s.Rules.Add(new LibraryRule(repo, dir, "controlled", true, "", [], "UNMARKED", Me(c).Name, State.Now()));
                return new DocumentLibrary(name, repo, dir);
            });
        });
        v.MapPost("library/rule", (HttpContext c, LibraryRule r) =>
        {
            Admin(c);
            return db.Write(s =>
            {
                s.Repo(r.Repo);
                var dir = r.Dir.Trim('/');
                s.Rules.RemoveAll(x => x.Repo == r.Repo && x.Dir == dir);
                if (r.Mode.Length == 0) return Results.Json<LibraryRule?>(null, Json.Options);
                if (r.Mode is not ("controlled" or "collaborative")) throw new Fail("invalid", $"Mode is controlled or collaborative, not '{r.Mode}'");
                if (!Markings.Contains(r.MinMarking)) throw new Fail("invalid", $"No marking {r.MinMarking}");
                if (r.Columns.FirstOrDefault(col => col.Name.Length == 0 || col.Kind is not ("text" or "choice" or "date" or "user")) is { } bad)
                    throw new Fail("invalid", $"Column '{bad.Name}': a name and a kind text, choice, date or user");
                var rule = r with { Dir = dir, SetBy = Me(c).Name, SetNs = State.Now() };
                s.Rules.Add(rule);
                return Results.Json(rule, Json.Options);
            });
        });

        // The Files tab: one folder with each document's lock, version, published version, ID, marking and props.
        v.MapGet("docs/list", (string repo, string branch, string? dir) => db.Read(s =>
        {
            var d = (dir ?? "").Trim('/');
            return new DocListing(repo, branch, d, RuleFor(s, repo, d)!, [.. s.Tree(s.Branch(repo, branch), d).Select(e =>
            {
                if (e.IsDir) return new DocEntry(e.Name, e.Path, true, e.Size, e.Change, e.Blob, "", null!, "", 0, null, "", "", null);
                var versions = Versions(s, repo, branch, e.Path);
                var last = s.Change(e.Change).Change;
                var meta = MetaOf(s, repo, e.Path);
                return new DocEntry(e.Name, e.Path, false, e.Size, e.Change, e.Blob, versions[^1].Version,
                    versions.LastOrDefault(x => x.Published)?.Version!, last.Author, last.TimeNs, LockOf(s, repo, branch, e.Path),
                    meta.DocId ?? "", meta.Marking, meta.Props);
            })], Markings);
        }));
        v.MapGet("docs/versions", (string repo, string branch, string path) => db.Read(s =>
        {
            var list = Versions(s, repo, branch, path);
            list.Reverse();
            return list;
        }));
        v.MapGet("docs/compare", (string path, string @new, string? old) => Redline(path, old is null ? [] : db.Get(old), db.Get(@new)));

        // A new version: a new document, or over one that is checked out to the uploader (or that
        // needs no check-out); with checkin=1 the check-out ends with it.
        v.MapPost("docs/upload", async (HttpContext c, string repo, string branch, string path, string? comment, int? checkin) =>
        {
            using var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            var blob = db.Put(body.ToArray());
            return db.Write(s =>
            {
                var user = Me(c).Name;
                path = Store.CleanPath(path);
                var current = s.Files(s.Branch(repo, branch)).GetValueOrDefault(path);
                var rule = RuleFor(s, repo, ParentDir(path));
                var held = LockOf(s, repo, branch, path);
                NotLockedByOther(s, user, repo, branch, path);
                if (checkin == 1 && held is null) throw new Fail("conflict", $"{path} is not checked out to you");
                if (current is not null && held is null && rule is { RequireCheckout: true })
                    throw new Fail("conflict", $"Check out {Path.GetFileName(path)} before you upload a new version");
                if (current?.Blob == blob) throw new Fail("invalid", $"This is the content of {Path.GetFileName(path)} already");
                var change = CommitDoc(s, user, repo, branch, comment is { Length: > 0 } ? comment : "Upload " + Path.GetFileName(path),
                    new FileRev(path, 0, current is null ? "add" : "edit", blob, (ulong)body.Length));
                if (checkin == 1) s.Locks.Remove(held!);
                var meta = MetaOf(s, repo, path);
                if (meta.DocId is null && rule is { IdPrefix.Length: > 0 })
                    meta = meta with { DocId = $"{rule.IdPrefix}-{s.DocMeta.Count(m => m.DocId?.StartsWith(rule.IdPrefix + "-") == true) + 1:D4}" };
                if (current is null && rule is not null && Markings.IndexOf(meta.Marking) < Markings.IndexOf(rule.MinMarking))
                    meta = meta with { Marking = rule.MinMarking };
                SetMeta(s, meta);
                return change;
            });
        });
        v.MapPost("docs/checkout", (HttpContext c, DocAction a) => db.Write(s =>
        {
            Current(s, a);
            NotLockedByOther(s, Me(c).Name, a.Repo, a.Branch, a.Path);
            if (LockOf(s, a.Repo, a.Branch, a.Path) is { } mine) return mine;
            var l = new DocLock(a.Repo, a.Branch, a.Path, Me(c).Name, State.Now(), a.Comment ?? "");
            s.Locks.Add(l);
            return l;
        }));
        // Ends a check-out without a new version: the holder's own, or anyone's for an administrator.
        v.MapPost("docs/release", (HttpContext c, DocAction a) => db.Write(s =>
        {
            var l = LockOf(s, a.Repo, a.Branch, a.Path) ?? throw new Fail("not_found", $"{a.Path} is not checked out");
            if (l.User != Me(c).Name && !Me(c).IsAdmin) throw new Fail("denied", $"{a.Path} is checked out by {l.User}; only they or an administrator can release it");
            s.Locks.Remove(l);
            return new { released = a.Path, user = l.User };
        }));
        v.MapPost("docs/publish", (HttpContext c, DocAction a) => db.Write(s =>
        {
            var f = Current(s, a);
            if (LockOf(s, a.Repo, a.Branch, a.Path) is { } l) throw new Fail("conflict", $"{a.Path} is checked out by {l.User}: check it in first");
            if (s.Publishes.Any(p => p.Repo == a.Repo && p.Path == a.Path && p.Change == f.Change))
                throw new Fail("conflict", $"Version @{f.Change} of {a.Path} is already published");
            if (RuleFor(s, a.Repo, ParentDir(a.Path)) is { RequireApproval: true } && !s.Reviews.Any(r => r.State == "approved"
                && r.Target is { Kind: "document" } t && t.Repo == a.Repo && t.Path == a.Path && t.Blob == f.Blob))
                throw new Fail("denied", $"This library publishes a version once a reviewer approves it: request a review of {Path.GetFileName(a.Path)}");
            s.Publishes.Add(new DocPublish(a.Repo, a.Branch, a.Path, f.Change, Me(c).Name, State.Now(), a.Comment ?? ""));
            return Versions(s, a.Repo, a.Branch, a.Path)[^1];
        }));
        v.MapPost("docs/props", (PropsReq b) => db.Write(s =>
        {
            var repo = s.Repo(b.Repo).Path;
            var path = Store.CleanPath(b.Path);
            var rule = RuleFor(s, repo, ParentDir(path));
            var props = new Dictionary<string, string>(b.Props ?? []);
            var meta = MetaOf(s, repo, path);
            if (props.Remove("Marking", out var marking))
            {
                if (!Markings.Contains(marking)) throw new Fail("invalid", $"No marking {marking}");
                if (rule is not null && Markings.IndexOf(marking) < Markings.IndexOf(rule.MinMarking))
                    throw new Fail("invalid", $"This library is marked at least {rule.MinMarking}");
                meta = meta with { Marking = marking };
            }
            foreach (var col in rule?.Columns ?? [])
            {
                var value = props.GetValueOrDefault(col.Name, "");
                if (col.Required && value.Length == 0) throw new Fail("invalid", $"{col.Name} is required");
                if (value.Length > 0 && col.Kind == "choice" && col.Choices.Count > 0 && !col.Choices.Contains(value))
                    throw new Fail("invalid", $"{col.Name} is one of {string.Join(", ", col.Choices)}");
                if (value.Length > 0 && col.Kind == "date" && !DateOnly.TryParseExact(value, "yyyy-MM-dd", out _))
                    throw new Fail("invalid", $"{col.Name} is a date YYYY-MM-DD");
                if (value.Length > 0 && col.Kind == "user" && !s.Users.Any(u => u.Name == value))
                    throw new Fail("invalid", $"{col.Name}: no user {value}");
            }
            SetMeta(s, meta with { Props = props.Where(p => p.Value.Length > 0).ToDictionary() });
            return new Dictionary<string, string>(props) { ["Marking"] = meta.Marking };
        }));
        v.MapPost("docs/delete", (HttpContext c, DocAction a) => db.Write(s =>
        {
            var f = Current(s, a);
            NotLockedByOther(s, Me(c).Name, a.Repo, a.Branch, a.Path);
            s.Locks.RemoveAll(l => l.Repo == a.Repo && l.Branch == a.Branch && l.Path == a.Path);
            return CommitDoc(s, Me(c).Name, a.Repo, a.Branch, a.Comment is { Length: > 0 } ? a.Comment : "Delete " + Path.GetFileName(a.Path),
                new FileRev(f.Path, 0, "delete", "", 0));
        }));
        // The documents under a folder whose last revision is a delete, with the change that last had content.
        v.MapGet("docs/deleted", (string repo, string branch, string? dir) => db.Read(s =>
        {
            var prefix = (dir ?? "").Trim('/') is { Length: > 0 } d ? d + "/" : "";
            var history = s.Lineage(s.Branch(repo, branch), ulong.MaxValue).ToList();
            return history.SelectMany(c => c.Files.Select(f => (c.Change, f))).Where(x => x.f.Path.StartsWith(prefix, StringComparison.Ordinal))
                .GroupBy(x => x.f.Path).Where(g => g.Last().f.Action == "delete")
                .Select(g => new DeletedDoc(g.Key, g.Last().Change.Number, g.Last().Change.Author, g.Last().Change.TimeNs,
                    g.LastOrDefault(x => x.f.Action != "delete").f?.Change ?? 0, MetaOf(s, repo, g.Key).DocId))
                .OrderByDescending(x => x.DeletedChange).ToList();
        }));
        // The content a document had at a change, as a new revision: an old version back, or a deleted document.
        v.MapPost("docs/restore", (HttpContext c, DocAction a) => db.Write(s =>
        {
            var b = s.Branch(a.Repo, a.Branch);
            var then = s.Files(b, a.Change ?? throw new Fail("invalid", "Which change to restore from?")).GetValueOrDefault(a.Path)
                ?? throw new Fail("not_found", $"{a.Path} had no content at @{a.Change}");
            var now = s.Files(b).GetValueOrDefault(a.Path);
            if (now?.Blob == then.Blob) throw new Fail("invalid", $"{a.Path} already has the content of @{a.Change}");
            NotLockedByOther(s, Me(c).Name, a.Repo, a.Branch, a.Path);
            return CommitDoc(s, Me(c).Name, a.Repo, a.Branch, a.Comment is { Length: > 0 } ? a.Comment : $"Restore {Path.GetFileName(a.Path)} from @{a.Change}",
                new FileRev(a.Path, 0, now is null ? "add" : "edit", then.Blob, then.Size));
        }));
        v.MapGet("admin/locks", (HttpContext c) =>
        {
            Admin(c);
            return db.Read(s => s.Locks.ToList());
        });
    }

    /// <summary>A redline of two texts: paragraphs (non-empty lines) are matched with the line diff; a removed
    /// paragraph followed by an inserted one is a changed paragraph, compared word by word.</summary>
    internal static DocCompare Redline(string path, byte[] old, byte[] now)
    {
        if (Diff.Binary(old) || Diff.Binary(now)) throw new Fail("invalid", $"{Path.GetFileName(path)} is not a text document; only text is compared");
        static string[] Paras(byte[] b) => [.. Encoding.UTF8.GetString(b).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0)];
        static string Style(string p) => p.StartsWith('#') ? "Heading" + p.TakeWhile(ch => ch == '#').Count() : "Normal";
        var (a, b) = (Paras(old), Paras(now));
        var ops = Diff.Ops(a, b);
        var blocks = new List<DocBlock>();
        uint added = 0, removed = 0, changed = 0;
        for (int i = 0; i < ops.Count;)
        {
            if (ops[i].K == ' ') { blocks.Add(new("same", Style(a[ops[i].A]), [new('=', a[ops[i].A])])); i++; continue; }
            var (gone, come) = (new List<string>(), new List<string>());
            for (; i < ops.Count && ops[i].K != ' '; i++)
                if (ops[i].K == '-') gone.Add(a[ops[i].A]); else come.Add(b[ops[i].B]);
            for (int k = 0; k < Math.Max(gone.Count, come.Count); k++)
                if (k < gone.Count && k < come.Count) { changed++; blocks.Add(new("changed", Style(come[k]), Words(gone[k], come[k]))); }
                else if (k < gone.Count) { removed++; blocks.Add(new("removed", Style(gone[k]), [new('-', gone[k])])); }
                else { added++; blocks.Add(new("added", Style(come[k]), [new('+', come[k])])); }
        }
        return new DocCompare("text", added, removed, changed, blocks);
    }

    /// <summary>Kept ('='), deleted ('-') and inserted ('+') runs of words, spaces and punctuation.</summary>
    static List<Segment> Words(string old, string now)
    {
        static string[] Tokens(string t) => [.. Regex.Matches(t, @"\w+|\s+|[^\w\s]").Select(m => m.Value)];
        var (a, b) = (Tokens(old), Tokens(now));
        var segments = new List<Segment>();
        foreach (var op in Diff.Ops(a, b))
        {
            var (kind, text) = op.K == '+' ? ('+', b[op.B]) : (op.K == '-' ? '-' : '=', a[op.A]);
            if (segments.Count > 0 && segments[^1].Kind == kind) segments[^1] = segments[^1] with { Text = segments[^1].Text + text };
            else segments.Add(new(kind, text));
        }
        return segments;
    }
}
