// Stand-in for the EvviLix server's wiki, written from the client's calls (ServerClient.WikiList,
// WikiPage, WikiSave, WikiDiff): pages per scope ("" the server, "//depot", "//depot/repo") with every
// revision kept, a save checked against the revision it started from, and a line diff between revisions.
using System.Text;
using EvviLix.Client;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Builder;

namespace EvviLix.Stub;

/// <summary>POST wiki: an empty slug makes a new page from the title; delete keeps the history.</summary>
sealed record WikiSaveReq(string? Scope, string? Slug, string? Title, string? Text, string? Comment, uint? BaseRev, bool Delete);

sealed partial class State
{
    /// <summary>Each page at its head, with its whole history (revision N is History[N-1]).</summary>
    public List<WikiPage> Wiki { get; set; } = [];

    public WikiPage WikiHead(string? scope, string? slug) =>
        Wiki.FirstOrDefault(p => p.Scope == (scope ?? "") && p.Slug == slug) ?? throw new Fail("not_found", $"No wiki page {slug}");
}

static partial class Server
{
    /// <summary>The address of a page from its title, as the app makes it (ShellViewModel.Slugify).</summary>
    static string Slugify(string title)
    {
        var sb = new StringBuilder();
        foreach (var c in title.Trim().ToLowerInvariant())
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        return sb.ToString().TrimEnd('-');
    }

    /// <summary>A page as it read at one revision, with its whole history.</summary>
    static WikiPage AtRev(WikiPage p, uint rev)
    {
        if (rev < 1 || rev > p.History.Count) throw new Fail("not_found", $"{p.Title} has no revision {rev}");
        var r = p.History[(int)rev - 1];
        return p with { Title = r.Title, Text = r.Text, Rev = r.Rev, Author = r.Author, UpdatedNs = r.TimeNs, Deleted = r.Deleted };
    }

    static void MapWiki(RouteGroupBuilder v, Store db)
    {
        v.MapGet("wiki", (string? scope) => db.Read(s => s.Wiki.Where(p => p.Scope == (scope ?? "") && !p.Deleted)
            .OrderBy(p => p.Title, StringComparer.OrdinalIgnoreCase)
            .Select(p => new WikiInfo(p.Scope, p.Slug, p.Title, p.Rev, p.Author, p.UpdatedNs)).ToList()));
        v.MapGet("wiki/page", (string? scope, string slug, uint? rev) => db.Read(s =>
        {
            var p = s.WikiHead(scope, slug);
            return rev is { } r ? AtRev(p, r) : p;
        }));
        v.MapPost("wiki", (HttpContext c, WikiSaveReq b) => db.Write(s =>
        {
            var scope = b.Scope ?? "";
            var title = (b.Title ?? "").Trim();
            if (!b.Delete && title.Length == 0) throw new Fail("invalid", "A page needs a title");
            var slug = b.Slug is { Length: > 0 } given ? given : Slugify(title);
            if (slug.Length == 0) throw new Fail("invalid", $"'{title}' has no letters or digits to name the page by");
            var old = s.Wiki.FirstOrDefault(p => p.Scope == scope && p.Slug == slug);
            // A new page may take the place of a deleted one; anything else must start from the head.
            if (old is not null && !(old.Deleted && b.Slug is not { Length: > 0 }) && b.BaseRev != old.Rev)
                throw new Fail("conflict", b.BaseRev is null
                    ? $"A page '{old.Title}' already exists"
                    : $"{old.Author} saved revision {old.Rev} of {old.Title} after revision {b.BaseRev}");
            if (b.Delete && old is not { Deleted: false }) throw new Fail("not_found", $"No wiki page {slug} to delete");
            var rev = new WikiRev((uint)(old?.History.Count ?? 0) + 1, Me(c).Name, State.Now(), (b.Comment ?? "").Trim(),
                b.Delete ? old!.Title : title, b.Delete ? "" : b.Text ?? "", b.Delete);
            var page = new WikiPage(scope, slug, rev.Title, rev.Text, rev.Rev, rev.Author, rev.TimeNs, rev.Deleted, [.. old?.History ?? [], rev]);
            if (old is null) s.Wiki.Add(page); else s.Wiki[s.Wiki.IndexOf(old)] = page;
            return page;
        }));
        v.MapGet("wiki/diff", (string? scope, string slug, uint from, uint to) => db.Read(s =>
        {
            var p = s.WikiHead(scope, slug);
            // Revision 0 is the empty page before the first save.
            var old = from == 0 ? "" : AtRev(p, from).Text;
            var now = AtRev(p, to);
            return Diff.File(now.Title, "edit", null, Encoding.UTF8.GetBytes(old), null, Encoding.UTF8.GetBytes(now.Text));
        }));
    }
}
