using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace EvviLix.UI.Controls;

/// <summary>
/// Header clicks sort the grid with natural ordering: digit runs compare as numbers,
/// text compares case-insensitively, and blank cells sort after everything else.
///
/// Every sortable column gets a custom comparer, which replaces Avalonia's ordering
/// entirely. The accessors are cached per row type and property path, so sorting large
/// grids does not reflect over property names per comparison.
/// </summary>
public static class GridSort
{
    /// <summary>
    /// Identifier-aware text ordering: runs of digits compare as integers and
    /// case is ignored, so <c>File_2</c> sorts before <c>File_10</c>. A null
    /// string is treated as empty.
    /// </summary>
    public static readonly System.Collections.Generic.IComparer<string> Text =
        System.Collections.Generic.Comparer<string>.Create((a, b) => Natural(a ?? "", b ?? ""));

    /// <summary>The default click-sort comparer for one bound column.</summary>
    public sealed class RowComparer(string path) : IComparer
    {
        public string Path { get; } = path;

        public int Compare(object? x, object? y) => CompareValues(Read(x), Read(y));

        private object? Read(object? row)
        {
            if (row is null)
            {
                return null;
            }
            var (order, value) = Accessors(row.GetType(), Path);
            var getter = order ?? value;
            return getter is null ? null : getter(row);
        }
    }

    private static readonly ConcurrentDictionary<(Type, string), (Func<object, object?>? Order, Func<object, object?>? Value)>
        accessors = new();

    /// <summary>
    /// Attaches <see cref="Attach"/> to every data grid when its template is applied
    /// and when it is loaded.
    /// </summary>
    public static void Install()
    {
        TemplatedControl.TemplateAppliedEvent.AddClassHandler<DataGrid>(
            (grid, _) => Attach(grid), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Control.LoadedEvent.AddClassHandler<DataGrid>(
            (grid, _) => Attach(grid), RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Enable sorting with full ordering semantics on every column that already
    /// declares a bound property. Idempotent; called for styled and loaded grids.
    /// A column that already carries a comparer — explicit or installed by an
    /// earlier attach — is left alone, so re-attaching is harmless.
    /// </summary>
    public static void Attach(DataGrid grid)
    {
        foreach (var column in grid.Columns)
        {
            if (column.CustomSortComparer is null && PathOf(column) is { Length: > 0 } path)
            {
                column.CustomSortComparer = new RowComparer(path);
            }
        }
    }

    /// <summary>
    /// The property a column is bound to — the explicit <c>SortMemberPath</c>, else
    /// the path out of its binding. <c>null</c> for an unbound column. Binding's
    /// path is read by reflection.
    /// </summary>
    public static string? PathOf(DataGridColumn column)
    {
        if (!string.IsNullOrEmpty(column.SortMemberPath))
        {
            return column.SortMemberPath;
        }
        if (column is not DataGridBoundColumn { Binding: { } binding })
        {
            return null;
        }
        var path = binding.GetType().GetProperty("Path")?.GetValue(binding)?.ToString();
        return path?.Trim().TrimStart('.', '!', '$').Trim();
    }

    /// <summary>
    /// The sort key behind <paramref name="path"/>, with the ordinal property the
    /// grids use for a label folded in: <c>Name</c> sorts on <c>NameOrder</c> and
    /// <c>Parent.Name</c> on <c>Parent.NameOrder</c> where such a property exists.
    /// The getters are built once per type and path.
    /// </summary>
    private static (Func<object, object?>? Order, Func<object, object?>? Value) Accessors(Type type, string path) =>
        accessors.GetOrAdd((type, path), key =>
        {
            var dot = key.Item2.LastIndexOf('.');
            var segment = dot < 0 ? key.Item2 : key.Item2[(dot + 1)..];
            var parent = dot < 0 ? "" : key.Item2[..dot];
            var order = Getter(key.Item1, parent.Length == 0 ? segment + "Order" : parent + "." + segment + "Order");
            return (order, Getter(key.Item1, key.Item2));
        });

    private static Func<object, object?>? Getter(Type type, string path)
    {
        var chain = new System.Collections.Generic.List<PropertyInfo>();
        foreach (var segment in path.Split('.'))
        {
            var property = type.GetProperty(segment, BindingFlags.Instance | BindingFlags.Public);
            if (property is null)
            {
                return null;
            }
            chain.Add(property);
            type = property.PropertyType;
        }
        return row =>
        {
            object? current = row;
            foreach (var property in chain)
            {
                if (current is null)
                {
                    return null;
                }
                current = property.GetValue(current);
            }
            return current;
        };
    }

    /// <summary>
    /// Compare two cell values with grid semantics: null and empty strings sort after
    /// everything (ascending), strings compare naturally and remaining comparable values
    /// of the same type through their own <see cref="System.IComparable"/>.
    /// </summary>
    public static int CompareValues(object? a, object? b)
    {
        bool blankA = a is null or "", blankB = b is null or "";
        if (blankA || blankB)
        {
            return blankA == blankB ? 0 : blankA ? 1 : -1;
        }
        if (a is string sa && b is string sb)
        {
            return Natural(sa, sb);
        }
        if (a is System.IComparable comparable && a.GetType() == b!.GetType())
        {
            return comparable.CompareTo(b);
        }
        return Natural(a!.ToString() ?? "", b!.ToString() ?? "");
    }

    /// <summary>Identifier-aware ordering: digit runs as numbers, case-insensitive rest.</summary>
    public static int Natural(string a, string b)
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                var (na, ia) = Number(a, i);
                var (nb, jb) = Number(b, j);
                var c = na.CompareTo(nb);
                if (c != 0)
                {
                    return c;
                }
                i = ia;
                j = jb;
                continue;
            }
            var ca = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
            if (ca != 0)
            {
                return ca;
            }
            i++;
            j++;
        }
        return (a.Length - i).CompareTo(b.Length - j) is var rest && rest != 0 ? rest : string.CompareOrdinal(a, b);
    }

    private static (decimal Value, int Next) Number(string s, int i)
    {
        decimal v = 0;
        while (i < s.Length)
        {
            var c = s[i];
            if (char.IsDigit(c))
            {
                if (v < 100_000_000_000_000_000_000m)
                {
                    v = v * 10 + (c - '0');
                }
                i++;
                continue;
            }
            if (c == ',' && i + 1 < s.Length && char.IsDigit(s[i + 1]))
            {
                // Grouping as in "1,234,567" — skipped so groups sort as numbers too.
                i++;
                continue;
            }
            break;
        }
        return (v, i);
    }
}
