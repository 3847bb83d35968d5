// Stand-in for the EvviLix server and the `evvilix` executable, written from the client's calls:
// the line diff (Myers) behind FileDiff/LocalDiff hunks, and the three-way merge behind sync.
using System.Text;
using EvviLix.Client;

namespace EvviLix.Stub;

static class Diff
{
    /// <summary>One step of an edit script: ' ' keeps a[A] = b[B], '-' drops a[A], '+' inserts b[B]
    /// (A and B are always the positions in both sides).</summary>
    internal record struct Op(char K, int A, int B);

    /// <summary>Lines with their line ends, so joining them gives the text back.</summary>
    public static string[] Lines(string s)
    {
        var lines = new List<string>();
        for (int at = 0; at < s.Length;)
        {
            var nl = s.IndexOf('\n', at);
            var end = nl < 0 ? s.Length : nl + 1;
            lines.Add(s[at..end]);
            at = end;
        }
        return [.. lines];
    }

    public static bool Binary(byte[] b) => b.AsSpan(0, Math.Min(b.Length, 8000)).Contains((byte)0);

    internal static List<Op> Ops(string[] a, string[] b)
    {
        int n = a.Length, m = b.Length, off = n + m + 1;
        var v = new int[2 * off + 1];
        var trace = new List<int[]>();
        for (int d = 0; d <= n + m; d++)
        {
            // A very long edit script is written as "all removed, all added" rather than traced.
            if ((long)d * v.Length > 20_000_000)
                return [.. a.Select((_, i) => new Op('-', i, 0)), .. b.Select((_, j) => new Op('+', n, j))];
            trace.Add((int[])v.Clone());
            for (int k = -d; k <= d; k += 2)
            {
                int x = k == -d || (k != d && v[off + k - 1] < v[off + k + 1]) ? v[off + k + 1] : v[off + k - 1] + 1, y = x - k;
                while (x < n && y < m && a[x] == b[y]) { x++; y++; }
                v[off + k] = x;
                if (x >= n && y >= m) return Back(trace, n, m, off);
            }
        }
        return [];
    }

    static List<Op> Back(List<int[]> trace, int x, int y, int off)
    {
        var ops = new List<Op>();
        for (int d = trace.Count - 1; d >= 0; d--)
        {
            var v = trace[d];
            int k = x - y, pk = k == -d || (k != d && v[off + k - 1] < v[off + k + 1]) ? k + 1 : k - 1;
            int px = v[off + pk], py = px - pk;
            while (x > px && y > py) ops.Add(new(' ', --x, --y));
            if (d > 0) ops.Add(x == px ? new('+', px, py) : new('-', px, py));
            (x, y) = (px, py);
        }
        ops.Reverse();
        return ops;
    }

    /// <summary>Hunks with three lines of context, as the client's FileDiff and LocalDiff carry them.</summary>
    public static List<Hunk> Hunks(string[] a, string[] b)
    {
        var ops = Ops(a, b);
        var hunks = new List<Hunk>();
        for (int i = 0; i < ops.Count; i++)
        {
            if (ops[i].K == ' ') continue;
            int start = Math.Max(0, i - 3), end = i;
            while (end < ops.Count)
            {
                if (ops[end].K != ' ') { end++; continue; }
                int run = 0;
                while (end + run < ops.Count && ops[end + run].K == ' ') run++;
                if (end + run == ops.Count || run > 6) { end = Math.Min(ops.Count, end + 3); break; }
                end += run;
            }
            var lines = ops[start..end].Select(o => o.K switch
            {
                '+' => new DiffLine('+', b[o.B].TrimEnd('\n', '\r'), null, (uint)o.B + 1),
                '-' => new DiffLine('-', a[o.A].TrimEnd('\n', '\r'), (uint)o.A + 1, null),
                _ => new DiffLine(' ', a[o.A].TrimEnd('\n', '\r'), (uint)o.A + 1, (uint)o.B + 1),
            }).ToList();
            hunks.Add(new Hunk((uint)ops[start].A + 1, (uint)lines.Count(l => l.Kind != '+'),
                (uint)ops[start].B + 1, (uint)lines.Count(l => l.Kind != '-'), lines));
            i = end - 1;
        }
        return hunks;
    }

    static string Text(byte[] b) => Encoding.UTF8.GetString(b);

    public static FileDiff File(string path, string action, string? oldBlob, byte[] old, string? newBlob, byte[] now)
    {
        var binary = Binary(old) || Binary(now);
        var hunks = binary ? [] : Hunks(Lines(Text(old)), Lines(Text(now)));
        var lines = hunks.SelectMany(h => h.Lines).ToList();
        return new FileDiff(path, action, binary, oldBlob, newBlob, (ulong)old.Length, (ulong)now.Length, hunks,
            (uint)lines.Count(l => l.Kind == '+'), (uint)lines.Count(l => l.Kind == '-'));
    }

    public static LocalDiff Local(byte[] old, byte[] now) =>
        Binary(old) || Binary(now) ? new(true, []) : new(false, Hunks(Lines(Text(old)), Lines(Text(now))));

    /// <summary>One side's edit of the base: base lines [S, E) become Lines.</summary>
    record Edit(int S, int E, string[] Lines);

    static List<Edit> Edits(string[] o, string[] x)
    {
        var ops = Ops(o, x);
        var edits = new List<Edit>();
        for (int i = 0; i < ops.Count;)
        {
            if (ops[i].K == ' ') { i++; continue; }
            int s = ops[i].A, e = s;
            var lines = new List<string>();
            for (; i < ops.Count && ops[i].K != ' '; i++)
                if (ops[i].K == '-') e++; else lines.Add(x[ops[i].B]);
            edits.Add(new Edit(s, e, [.. lines]));
        }
        return edits;
    }

    /// <summary>Three-way merge of texts: changes on one side only are taken; overlapping or touching
    /// changes that differ become a conflict between markers.</summary>
    public static (string Text, bool Conflict) Merge(string baseText, string ours, string theirs, string theirsLabel)
    {
        var o = Lines(baseText);
        List<Edit> a = Edits(o, Lines(ours)), b = Edits(o, Lines(theirs));
        var output = new StringBuilder();
        bool conflict = false;
        int pos = 0, i = 0, j = 0;
        string Apply(List<Edit> es, int s, int e)
        {
            var sb = new StringBuilder();
            foreach (var x in es) { sb.AppendJoin("", o[s..x.S]).AppendJoin("", x.Lines); s = x.E; }
            return sb.AppendJoin("", o[s..e]).ToString();
        }
        static string Nl(string s) => s.Length == 0 || s.EndsWith('\n') ? s : s + "\n";
        while (i < a.Count || j < b.Count)
        {
            var first = j >= b.Count || (i < a.Count && a[i].S <= b[j].S) ? a[i] : b[j];
            int s = first.S, e = first.E;
            List<Edit> fromA = [], fromB = [];
            for (bool grew = true; grew;)
            {
                grew = false;
                if (i < a.Count && a[i].S <= e) { e = Math.Max(e, a[i].E); fromA.Add(a[i++]); grew = true; }
                if (j < b.Count && b[j].S <= e) { e = Math.Max(e, b[j].E); fromB.Add(b[j++]); grew = true; }
            }
            output.AppendJoin("", o[pos..s]);
            string ra = Apply(fromA, s, e), rb = Apply(fromB, s, e);
            if (fromA.Count == 0 || fromB.Count == 0 || ra == rb) output.Append(fromB.Count == 0 ? ra : rb);
            else
            {
                conflict = true;
                output.Append("<<<<<<< yours\n").Append(Nl(ra)).Append("=======\n").Append(Nl(rb)).Append($">>>>>>> {theirsLabel}\n");
            }
            pos = e;
        }
        return (output.AppendJoin("", o[pos..]).ToString(), conflict);
    }
}
