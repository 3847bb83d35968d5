// Stand-in for the EvviLix server's compositions and strata, written from the client's calls
// (ServerClient.Compositions, CompositionSave, LinkedBranch, LinkedStatus, LinkedMerge, Strata):
// compositions name repositories developed together (linked, pinned at a change, or following a
// branch); a linked branch is made in every linked member at once and listed with the lockstep
// branches; its status says how far each member is ahead of and behind its parent; a linked merge
// lands the branch in its parent in every member, clean merges only, as one linked change. The strata
// of a repository are its branches as bands, their changes as ticks, merges as seams, baselines as marks.
using EvviLix.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace EvviLix.Stub;

/// <summary>POST linked/branches and linked/merge.</summary>
sealed record LinkedReq(string? Composition, string? Name, string? Btype, string? From, string? Source, string? Target, string? Description);

sealed partial class State
{
    public List<Composition> Compositions { get; set; } = [];
    public List<LinkedChange> LinkedChanges { get; set; } = [];
}

static partial class Server
{
    static Composition CompOf(State s, string? name) =>
        s.Compositions.FirstOrDefault(c => c.Name == name) ?? throw new Fail("not_found", $"No composition {name}");

    static BranchRec? BranchOf(State s, string repo, string name) =>
        s.Branches.FirstOrDefault(b => b.RepoId == s.Repo(repo).Id && b.Name == name);

    /// <summary>The changes of a repository that one branch holds and another does not (merges of the first
    /// into the second do not count: they bring nothing the first lacks).</summary>
    static ulong Beyond(State s, string repo, string branch, string other)
    {
        var (a, b) = (BranchOf(s, repo, branch)!, BranchOf(s, repo, other)!);
        var (ha, hb) = (Holds(s, s.Repo(repo), a.Name, s.Head(a) ?? 0), Holds(s, s.Repo(repo), b.Name, s.Head(b) ?? 0));
        static bool In(Dictionary<string, ulong> h, ChangeRec c) => h.TryGetValue(c.Branch, out var at) && c.Number <= at;
        return (ulong)s.Changes.Select(c => c.Change)
            .Count(c => c.Repo == repo && In(ha, c) && !In(hb, c) && !c.MergedFrom.Contains(other));
    }

    static LinkedStatus LinkStatus(State s, Composition c, string branch) => new(c.Name, branch, [.. c.Members.Select(m =>
    {
        if (m.Mode == "pinned") return new LinkedMemberState(m, s.Change(m.Pin ?? 0).Change.Branch, m.Pin, 0, 0, 0);
        var name = m.Mode == "follow" ? m.Follow ?? "main" : branch;
        if (BranchOf(s, m.Repo, name) is not { } b) return new LinkedMemberState(m, name, null, 0, 0, 0);
        var own = (ulong)s.Changes.Count(x => x.Change.Repo == m.Repo && x.Change.Branch == b.Name);
        return m.Mode == "linked" && b.ParentName is { } parent
            ? new LinkedMemberState(m, b.Name, s.Head(b), own, Beyond(s, m.Repo, parent, b.Name), Beyond(s, m.Repo, b.Name, parent))
            : new LinkedMemberState(m, b.Name, s.Head(b), own, 0, 0);
    })], [.. s.LinkedChanges.Where(l => l.Composition == c.Name && (l.Branch == branch || l.MergeFrom == branch))]);

    /// <summary>Merging src into dst of a repository three ways against the latest point both hold: what it
    /// writes, and the paths changed on both sides that do not merge.</summary>
    static (List<(string Path, string? Blob, ulong Size)> Writes, List<string> Conflicts) MergePlan(State s, Store db, string repo, string src, string dst)
    {
        var r = s.Repo(repo);
        var (bs, bd) = (s.Branch(repo, src), s.Branch(repo, dst));
        var (hs, hd) = (Holds(s, r, src, s.Head(bs) ?? 0), Holds(s, r, dst, s.Head(bd) ?? 0));
        var common = hs.Keys.Intersect(hd.Keys).Select(b => (B: b, At: Math.Min(hs[b], hd[b]))).MaxBy(x => x.At);
        return Merge3(db, s.Files(s.Branch(repo, common.B ?? dst), common.At), s.Files(bd), s.Files(bs));
    }

    static StrataBand Band(State s, string repo, BranchRec b)
    {
        var ticks = s.Changes.Where(c => c.Change.Repo == repo && c.Change.Branch == b.Name).Select(c =>
        {
            var docs = c.Files.Where(f => RuleFor(s, repo, ParentDir(f.Path)) is not null).Select(f => f.Path).ToList();
            var from = c.Change.MergedFrom.FirstOrDefault();
            var upto = from is not null && BranchOf(s, repo, from) is { } src
                ? s.Lineage(src, c.Change.Number - 1).LastOrDefault(x => x.Change.Branch == from)?.Change.Number : null;
            var kind = from is not null ? "merge" : docs.Count == 0 ? "code" : docs.Count == c.Files.Count ? "doc" : "mixed";
            return new StrataTick(c.Change.Number, c.Change.TimeNs, c.Change.Author, c.Change.Description.Split('\n')[0], kind, from!, upto, docs, c.Change.FileCount);
        }).ToList();
        var linked = s.Compositions.FirstOrDefault(c => c.Members.Any(m => m.Repo == repo && m.Mode == "linked") && (c.LinkedBranches ?? []).Contains(b.Name))?.Name
            ?? (s.Linked.Any(l => l.Name == b.Name && l.Members.Any(m => m.Repo == repo)) ? "lockstep" : null);
        var marks = s.Baselines.Where(x => x.Repo == repo && x.Branch == b.Name).Select(x => new StrataMark(x.Name, x.Kind, x.Change, x.CreatedNs)).ToList();
        // Every branch here is made through the server (none is adopted from elsewhere), so each is managed.
        return new StrataBand(b.Name, b.Btype, b.ParentName!, b.BaseChange, b.CreatedNs, s.Head(b), true, linked!, ticks, marks);
    }

    static void MapCompositions(RouteGroupBuilder v, Store db)
    {
        v.MapGet("compositions", () => db.Read(s => s.Compositions.ToList()));
        v.MapPost("compositions", (HttpContext c, Composition b) => db.Write(s =>
        {
            var name = Name(b.Name);
            if (b.Members is not { Count: > 0 }) throw new Fail("invalid", "A composition needs at least one member");
            var members = new List<CompMember>();
            foreach (var m in b.Members)
            {
                var mount = Store.CleanPath(m.Mount?.Trim('/'));
                s.Repo(m.Repo);
                if (members.FirstOrDefault(x => x.Repo == m.Repo || x.Mount == mount || x.Mount.StartsWith(mount + "/") || mount.StartsWith(x.Mount + "/")) is { } clash)
                    throw new Fail("conflict", $"{m.Repo} at {mount} clashes with {clash.Repo} at {clash.Mount}");
                if (m.Mode == "pinned" && (m.Pin is not { } pin || s.Changes.All(x => x.Change.Number != pin || x.Change.Repo != m.Repo)))
                    throw new Fail("invalid", $"{m.Repo}: pinned needs a change of that repository (pinned@N)");
                if (m.Mode == "follow") s.Branch(m.Repo, m.Follow ?? "main");
                if (m.Mode is not ("linked" or "pinned" or "follow")) throw new Fail("invalid", $"{m.Repo}: the mode is linked, pinned@N or follow, not '{m.Mode}'");
                members.Add(m with { Mount = mount, Follow = m.Mode == "follow" ? m.Follow ?? "main" : null!, Pin = m.Mode == "pinned" ? m.Pin : null });
            }
            var old = s.Compositions.FirstOrDefault(x => x.Name == name);
            var saved = new Composition(name, b.Description ?? "", members, old?.LinkedBranches ?? [], (old?.Revision ?? 0) + 1, Me(c).Name, State.Now());
            s.Compositions.RemoveAll(x => x.Name == name);
            s.Compositions.Add(saved);
            return saved;
        }));
        v.MapGet("linked/status", (string composition, string branch) => db.Read(s => LinkStatus(s, CompOf(s, composition), branch)));
        v.MapPost("linked/branches", (HttpContext c, LinkedReq b) => db.Write(s =>
        {
            var comp = CompOf(s, b.Composition);
            var name = string.Join('/', (b.Name ?? "").Split('/').Select(Name));
            var from = b.From is { Length: > 0 } f ? f : "main";
            var linked = comp.Members.Where(m => m.Mode == "linked").ToList();
            if (linked.Count == 0) throw new Fail("invalid", $"{comp.Name} has no linked member to branch");
            foreach (var m in linked)
            {
                s.Branch(m.Repo, from);
                if (BranchOf(s, m.Repo, name) is not null) throw new Fail("conflict", $"{m.Repo} already has a branch {name}");
            }
            foreach (var m in linked)
            {
                var parent = s.Branch(m.Repo, from);
                s.Branches.Add(new BranchRec(s.NextId++, s.Repo(m.Repo).Id, name, b.Btype ?? "dev", parent.Id, parent.Name, s.Head(parent), State.Now(), null, 0));
            }
            var i = s.Compositions.IndexOf(comp);
            s.Compositions[i] = comp = comp with { LinkedBranches = [.. comp.LinkedBranches ?? [], name] };
            // Listed with the lockstep branches too, so a workspace of these repositories offers it first.
            s.Linked.Add(new LinkedBranchInfo(name, [.. linked.Select(m => new LockstepMember(m.Repo, from))], Me(c).Name, State.Now()));
            return LinkStatus(s, comp, name);
        }));
        v.MapPost("linked/merge", (HttpContext c, LinkedReq b) => db.Write(s =>
        {
            var comp = CompOf(s, b.Composition);
            var source = b.Source ?? throw new Fail("invalid", "source is required");
            var plans = new List<(string Repo, string Target, List<(string, string?, ulong)> Writes)>();
            foreach (var m in comp.Members.Where(m => m.Mode == "linked"))
            {
                if (BranchOf(s, m.Repo, source) is not { } src) continue;
                var target = b.Target is { Length: > 0 } t ? t : src.ParentName ?? throw new Fail("invalid", $"{source} has no parent in {m.Repo}");
                var (writes, conflicts) = MergePlan(s, db, m.Repo, source, target);
                if (conflicts.Count > 0)
                    throw new Fail("conflict", $"{m.Repo}: {target} changed the same lines in {string.Join(", ", conflicts)}: merge it into {source} in a workspace first");
                if (writes.Count > 0) plans.Add((m.Repo, target, writes));
            }
            if (plans.Count == 0) throw new Fail("invalid", $"Nothing of {source} is left to merge in {comp.Name}");
            var description = b.Description is { Length: > 0 } d ? d : $"Merge {source}";
            var changes = plans.Select(p => s.CommitFiles(p.Repo, p.Target, Me(c).Name, description, p.Writes, [source])).ToList();
            var rec = new LinkedChange((ulong)s.LinkedChanges.Count + 1, comp.Name, plans[0].Target, description, Me(c).Name, State.Now(), changes, source);
            s.LinkedChanges.Add(rec);
            return rec;
        }));

        v.MapGet("strata", (string repo) => db.Read(s =>
        {
            var r = s.Repo(repo);
            var bands = s.Branches.Where(b => b.RepoId == r.Id).OrderBy(b => b.CreatedNs).Select(b => Band(s, repo, b)).ToList();
            var times = bands.SelectMany(b => b.Ticks.Select(t => t.TimeNs)).Append(r.CreatedNs).ToList();
            return new Strata(repo, times.Min(), Math.Max(times.Max(), State.Now()), bands);
        }));
    }
}
