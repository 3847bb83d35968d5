/*
 * Parses a small TOML-like text into a BinderFile that holds a title, a subtitle and ordered
 * sections, each with its nodes. Join first merges physical lines until their square brackets
 * balance, so a multi-line array becomes one logical line. Parse then strips comments and buffers
 * every table header with its key-value pairs. Only after that does it map "binder", "section.X"
 * and "[[section.X.node]]" tables onto the model. A section is created the first time its key
 * appears, whether from its own table or from a node.
 */
using System.Text;

namespace EvviLix.UI.Binder;

/// <summary>a declared composition node</summary>
public sealed record BinderNodeDef(string Title, string Path, string Lens, string? Branch,
                                   List<string> Implements, string Mode);

public sealed record BinderSectionDef(string Key, string Title, List<string> Owners,
                                      List<string> Edit, List<BinderNodeDef> Nodes);

/// <summary>the parsed binder file</summary>
public sealed class BinderFile
{
    public string Title { get; set; } = "Program";
    public string Subtitle { get; set; } = "";
    public List<BinderSectionDef> Sections { get; } = new();
    public string Source { get; set; } = "generated";

    /// <summary>parse TOML-subset binder source without a TOML library;
    /// values are kept raw.</summary>
    public static BinderFile Parse(string text)
    {
        var b = new BinderFile();
        // Tables are buffered in source order, so a section table that appears after its nodes
        // still sets that section's title and its owners and edit lists.
        var tables = new List<(string name, bool array, Dictionary<string, object> v)>();
        Dictionary<string, object>? cur = null;
        foreach (var raw in Join(text))
        {
            var line = StripComment(raw).Trim();
            if (line.Length == 0) continue;
            // This check must come before the single '[' test, because both header kinds start
            // with '['.
            if (line.StartsWith("[["))
            {
                cur = new();
                tables.Add((line.Trim('[', ']', ' '), true, cur));
            }
            else if (line.StartsWith('['))
            {
                cur = new();
                tables.Add((line.Trim('[', ']', ' '), false, cur));
            }
            else if (cur != null)
            {
                var i = line.IndexOf('=');
                if (i > 0) cur[line[..i].Trim()] = Value(line[(i + 1)..].Trim());
            }
        }

        var sections = new Dictionary<string, BinderSectionDef>();
        BinderSectionDef Section(string key)
        {
            if (!sections.TryGetValue(key, out var bs))
            {
                bs = new(key, KeyTitle(key), new(), new(), new());
                sections[key] = bs;
                b.Sections.Add(bs);
            }
            return bs;
        }
        // A lone string becomes a one-item list. Any other non-list value, or a missing key,
        // yields an empty list.
        List<string> List(Dictionary<string, object> v, string s) =>
            v.TryGetValue(s, out var x)
                ? x as List<string> ?? (x is string s1 ? [s1] : new())
                : new();

        foreach (var (h, arr, kv) in tables)
        {
            var parts = h.Split('.');
            if (h == "binder")
            {
                b.Title = Get(kv, "title", b.Title);
                b.Subtitle = Get(kv, "subtitle");
            }
            else if (parts.Length == 2 && parts[0] == "section" && !arr)
            {
                var s = Section(parts[1]);
                // The record is immutable, so it is replaced in both the list and the dictionary.
                // It reuses s.Nodes, which keeps nodes that were added earlier.
                var updated = new BinderSectionDef(s.Key, Get(kv, "title", s.Title),
                    List(kv, "owners"), List(kv, "edit"), s.Nodes);
                b.Sections[b.Sections.IndexOf(s)] = updated;
                sections[s.Key] = updated;
            }
            else if (parts.Length == 3 && parts[0] == "section" && parts[2] == "node" && arr)
            {
                var path = Get(kv, "path");
                if (path.Length == 0) continue; // a node needs a path
                Section(parts[1]).Nodes.Add(new(
                    Get(kv, "title", path.Split('/').Last()), path, Get(kv, "lens", "source"),
                    kv.TryGetValue("branch", out var br) ? br as string : null,
                    List(kv, "implements"), Get(kv, "mode", "controlled")));
            }
        }
        return b;
    }

    /// <summary>
    /// The default is returned when the key is missing or its value is a list.
    /// </summary>
    internal static string Get(Dictionary<string, object> v, string k, string d = "") =>
        v.TryGetValue(k, out var x) && x is string s ? s : d;

    /// <summary>
    /// For example, "core-tools" becomes "Core tools".
    /// </summary>
    static string KeyTitle(string key) =>
        key.Length == 0 ? key : char.ToUpperInvariant(key[0]) + key[1..].Replace('-', ' ');

    // join lines whose '[' ']' are unbalanced
    static IEnumerable<string> Join(string text)
    {
        var sb = new StringBuilder();
        int depth = 0;
        // Trace: the lines `tags = [`, `"a",` and `]` bring depth to 1, 1, then 0, so one merged
        // line is yielded. Clamping a negative depth to 0 stops a stray ']' from holding back the
        // lines after it.
        foreach (var l in text.Replace("\r\n", "\n").Split('\n'))
        {
            var s = StripComment(l);
            var q = false; // ignore brackets inside "strings"
            foreach (var ch in s)
                if (ch == '"') q = !q;
                else if (!q && ch == '[') depth++;
                else if (!q && ch == ']') depth--;
            sb.Append(s).Append(' ');
            if (depth <= 0)
            {
                depth = 0;
                yield return sb.ToString();
                sb.Clear();
            }
        }
        // Text whose brackets are still open at the end of input is yielded as it stands.
        if (sb.Length > 0) yield return sb.ToString();
    }

    /// <summary>
    /// A '#' between quotes is kept, so a quoted value may contain it.
    /// </summary>
    static string StripComment(string l)
    {
        var q = false;
        for (int i = 0; i < l.Length; i++)
            if (l[i] == '"') q = !q;
            else if (l[i] == '#' && !q) return l[..i];
        return l;
    }

    static object Value(string v)
    {
        if (v.StartsWith('['))
        {
            var xs = new List<string>();
            var body = v.Trim().TrimStart('[').TrimEnd(']');
            // collect the quoted items
            var sb = new StringBuilder();
            var q = false;
            foreach (var ch in body)
            {
                // Only quoted text is collected, so `["a", b, "c"]` yields a and c.
                if (ch == '"') { q = !q; if (!q) { xs.Add(sb.ToString()); sb.Clear(); } continue; }
                if (q) sb.Append(ch);
            }
            return xs;
        }
        // An unquoted scalar stays raw, e.g. true is kept as the string "true".
        if (v.StartsWith('"')) return v.Trim().Trim('"');
        return v;
    }
}
