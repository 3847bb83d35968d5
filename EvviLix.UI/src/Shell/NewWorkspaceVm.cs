/*
 * View model for a "new workspace" dialog: it loads depots, repos, saved templates and linked
 * branches from the server, turns picked repos or a chosen template into arrangement rows, and
 * rebuilds preview, warnings and download size after every edit. Picked, ApplyTemplate and the
 * property-change hooks all funnel into Recompute, which is the single place that derives
 * CommonBranches, LockstepBranch, the default Name, Warnings, Preview and SizeText from Rows. The
 * applying flag is shared state that keeps programmatic updates from re-entering those hooks.
 * Create recomputes, refuses while any warning remains, optionally saves a template, then asks the
 * agent to create the workspace and raises Done.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// New workspace. Left: the whole server as depots → repos, filterable; click a repo to put it
/// in the workspace. Right: where it goes. The preview draws the tree that will be written to disk.
public sealed partial class NewWorkspaceVm : ObservableObject
{
    public const string NoTemplate = "(none)";
    /// <summary>
    /// These exact strings are compared literally throughout the class and mapped to the server's
    /// "linked", "pinned" and "follow" modes, so renaming one here breaks that mapping.
    /// </summary>
    public static readonly List<string> Modes = new() { "Lockstep", "Own branch", "Pinned" };

    // ---- left panel: the whole server ----
    public ObservableCollection<PickDepotVm> Depots { get; } = new();
    [ObservableProperty] private string filter = "";

    // ---- a template arrangement: where each repo goes, to what, under which mode ----
    public ObservableCollection<string> Templates { get; } = new() { NoTemplate };
    [ObservableProperty] private string template = NoTemplate;
    public ObservableCollection<ArrangeRowVm> Rows { get; } = new();
    /// <summary>
    /// Recompute sets this while applying is true, so OnLockstepBranchChanged only pushes the
    /// branch to rows when the user changes it.
    /// </summary>
    [ObservableProperty] private string? lockstepBranch;  // null = repos don't fit one branch
    public ObservableCollection<string> CommonBranches { get; } = new();

    // ---- name + preview + warnings ----
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string root;
    public ObservableCollection<PreviewLineVm> Preview { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();
    [ObservableProperty] private string sizeText = "";
    [ObservableProperty] private bool saveAsTemplate;
    [ObservableProperty] private string templateName = "";
    [ObservableProperty] private string message = "";
    [ObservableProperty] private bool busy;
    public bool HasWarnings => Warnings.Count > 0;
    public bool NoRows => Rows.Count == 0;

    private readonly ServerClient server;
    private readonly AgentClient agent;
    private readonly string user;
    private readonly string? startRepo, startBranch;
    private List<Composition> compositions = new();
    private List<LinkedBranchInfo> linked = new();
    /// <summary>
    /// Keyed by repo path and filled only by BranchesOf, so each repo's branch list is fetched once
    /// for the lifetime of this view model.
    /// </summary>
    private readonly Dictionary<string, List<BranchRec>> branchCache = new();
    /// <summary>
    /// Keys are "repo@branch" for followed rows and "repo#pin" (raw pin text) for pinned rows, so
    /// changing either one misses the cache and fetches a new manifest.
    /// </summary>
    private readonly Dictionary<string, ulong> sizeCache = new();
    private bool applying;   // a template is being loaded — don't fight it mid-way
    private bool nameEdited; // user typed their own name: stop overwriting it

    public NewWorkspaceVm(ServerClient server, AgentClient agent, string user,
                          string? repo, string? branch)
    {
        this.server = server; this.agent = agent; this.user = user;
        startRepo = repo; startBranch = branch;
        // In a browser there is no user profile, so the default root becomes the relative path
        // "evvilix/workspace".
        var home = OperatingSystem.IsBrowser() ? "" : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        root = Path.Combine(home, "evvilix", "workspace");
    }

    public AgentWorkspace? Created { get; private set; }
    /// Set when the user asked for the arrangement to be saved as a template too.
    public string? SavedTemplate { get; private set; }
    public event Action? Done;

    /// <summary>
    /// Repos are grouped under the depot whose name matches their Depot field, so a repo naming a
    /// depot the server did not list is never shown.
    /// </summary>
    public async Task Load()
    {
        var repos = await server.Repos();
        foreach (var d in await server.Depots())
        {
            var dv = new PickDepotVm(d.Name, d.Description);
            foreach (var r in repos.Where(r => r.Depot == d.Name))
                dv.Repos.Add(new PickRepoVm(this, r.Path, r.Name, d.Name));
            Depots.Add(dv);
        }
        // Templates and linked branches are optional: a server error leaves them empty rather than
        // failing the load.
        try { compositions = await server.Compositions(); } catch (EvviLixException) { compositions = new(); }
        foreach (var p in compositions) Templates.Add(p.Name);
        try { linked = await server.LinkedBranches(null); } catch (EvviLixException) { linked = new(); }
        if (startRepo != null)
        {
            // Only the starting repo is marked picked here; its starting branch is applied later,
            // when Picked builds the row.
            var start = Depots.SelectMany(d => d.Repos).FirstOrDefault(r => r.Path == startRepo);
            if (start != null) start.IsPicked = true;
        }
        await Recompute();
    }

    /// <summary>
    /// Returns null when the name cannot be a single folder name; Recompute turns that into a
    /// warning and Create stops without creating anything.
    /// </summary>
    private string? WorkspaceRoot
    {
        get
        {
            var name = Name.Trim();
            if (string.IsNullOrWhiteSpace(Root) || name.Length == 0 ||
                name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                name.Contains('/') || name.Contains('\\'))
                return null;
            // Windows reserves device names (CON/PRN/AUX/NUL/COM1-9/LPT1-9, with or without an
            // extension) and strips trailing dots from path components. Refuse them up front so the
            // path we report is exactly the path the agent creates.
            if (OperatingSystem.IsWindows() &&
                (name.EndsWith('.') ||
                 System.Text.RegularExpressions.Regex.IsMatch(name,
                    @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
                return null;
            return Path.Combine(Root.Trim(), name);
        }
    }

    /// <summary>
    /// Only EvviLixException is caught and shown in Message; any other exception propagates to the
    /// awaiting caller.
    /// </summary>
    private async Task Safe(Func<Task> f) { try { await f(); } catch (EvviLixException e) { Message = e.Message; } }

    private async Task<List<BranchRec>> BranchesOf(string repo)
    {
        if (!branchCache.TryGetValue(repo, out var b)) branchCache[repo] = b = await server.Branches(repo);
        return b;
    }

    // ---- repo picking ----
    internal void Picked(PickRepoVm r) => Safe(async () =>
    {
        if (applying) return;
        // The Rows.All check keeps a repo from getting a second row if it is picked again.
        if (r.IsPicked && Rows.All(x => x.Repo != r.Path))
        {
            var branches = await BranchesOf(r.Path);
            // Branch choice: the current lockstep branch, else the starting branch for the
            // starting repo, else "main"; a choice the repo lacks falls back to "main", and
            // Recompute warns if that is missing too.
            var def = LockstepBranch ?? (r.Path == startRepo ? startBranch : null) ?? "main";
            Rows.Add(new ArrangeRowVm(this, r.Path, r.Name, branches.Select(b => b.Name).ToList(),
                branches.Any(b => b.Name == def) ? def : "main"));
        }
        else if (!r.IsPicked)
        {
            var row = Rows.FirstOrDefault(x => x.Repo == r.Path);
            if (row != null) Rows.Remove(row);
        }
        // A lone repo named "app" whose folder is still "app" is mounted at the workspace root;
        // once a second repo is added, every empty folder gets its repo name so no two repos share
        // the root.
        if (Rows.Count == 1 && Rows[0].Folder == Rows[0].Name) Rows[0].Folder = "";
        else if (Rows.Count > 1) foreach (var x in Rows.Where(x => x.Folder.Length == 0)) x.Folder = x.Name;
        await Recompute();
    });

    // ---- templates ----
    private async Task ApplyTemplate()
    {
        // Choosing "(none)" or an unknown name leaves the current rows untouched.
        if (Template == NoTemplate || compositions.FirstOrDefault(p => p.Name == Template) is not { } c) return;
        applying = true;
        try
        {
            Rows.Clear();
            // IsPicked is set while applying is true, so these checkbox changes return early in
            // Picked instead of adding rows.
            foreach (var r in Depots.SelectMany(d => d.Repos))
                r.IsPicked = c.Members.Any(m => m.Repo == r.Path);
            foreach (var m in c.Members)
            {
                var branches = await BranchesOf(m.Repo);
                // The display name is the last path segment, so "tools/build" shows as "build"; a
                // member with no followed branch starts on "main".
                Rows.Add(new ArrangeRowVm(this, m.Repo, m.Repo.Split('/').Last(),
                    branches.Select(b => b.Name).ToList(), m.Follow ?? "main")
                {
                    Folder = m.Mount,
                    Mode = m.Mode switch { "linked" => "Lockstep", "pinned" => "Pinned", _ => "Own branch" },
                    Pin = m.Pin?.ToString() ?? "",
                });
            }
            // Setting Name here does not mark it user-edited, because OnNameChanged ignores
            // changes while applying is true.
            if (!nameEdited) Name = user + "-" + c.Name;
        }
        finally { applying = false; }
        await Recompute();
    }

    // ---- the ground truth: preview + warnings ----
    internal async Task Recompute()
    {
        if (applying) return;
        OnPropertyChanged(nameof(NoRows));
        var lsRows = Rows.Where(r => r.Mode == "Lockstep").ToList();
        // Common branches are the intersection of every lockstep row's branch list; with rows on
        // {main, dev} and {main, rel}, only main remains.
        var common = lsRows.Count == 0 ? new List<string>()
                   : lsRows.Select(r => r.Branches.AsEnumerable()).Aggregate((a, b) => a.Intersect(b)).ToList();
        // Branches the server links across repos come first, then the rest the lockstep repos share.
        var orderedCommon = linked.Where(l => common.Contains(l.Name)).Select(l => l.Name)
                            .Concat(common.Where(n => linked.All(l => l.Name != n))).ToList();
        // Raising applying keeps the LockstepBranch and Name assignments below from triggering
        // their change hooks and re-entering Recompute.
        applying = true;
        var keep = LockstepBranch; CommonBranches.Clear();
        foreach (var b in orderedCommon) CommonBranches.Add(b);
        // A previous lockstep branch survives if it is still shared; otherwise it becomes the
        // branch all lockstep rows already agree on, or null when they differ or there are none.
        LockstepBranch = keep != null && orderedCommon.Contains(keep) ? keep
                       : lsRows.Select(r => r.Branch).Distinct().Count() == 1 ? lsRows[0].Branch : null;
        // With several repos the default name uses the last folder of Root, so root
        // ".../workspace" and user "ana" give "ana-workspace".
        if (!nameEdited) Name = Rows.Count == 0 ? "" : user + "-" + (Rows.Count == 1 ? Rows[0].Name : Path.GetFileName(Root.TrimEnd('/', '\\')));
        applying = false;

        Warnings.Clear();
        // Folders are normalised to trimmed, forward-slash, no leading or trailing slash form
        // before any comparison.
        var effective = Rows.Select(r => r.Folder.Trim().Trim('/', '\\').Replace('\\', '/')).ToList();
        for (int i = 0; i < Rows.Count; i++)
        {
            var r = Rows[i];
            if (effective[i].Length == 0 && Rows.Count > 1) Warnings.Add(r.Repo + ": give it a folder");
            if (effective[i].Contains("..") || effective[i].Contains(':')) Warnings.Add(r.Repo + ": folder must be inside the workspace");
            for (int j = 0; j < i; j++)
            {
                // Appending "/" makes the prefix test match whole segments: "lib" and "lib/core"
                // overlap, "lib" and "libs" do not, and two empty folders overlap because both
                // become "/".
                if ((effective[j].ToLowerInvariant() + "/").StartsWith(effective[i].ToLowerInvariant() + "/") ||
                    (effective[i].ToLowerInvariant() + "/").StartsWith(effective[j].ToLowerInvariant() + "/"))
                    Warnings.Add($"Folders {effective[j]} and {effective[i]} overlap");
            }
            if (r.Mode == "Pinned" && !ulong.TryParse(r.Pin.TrimStart('@'), out _))
                Warnings.Add(r.Repo + ": enter the change to pin, e.g. @42");
            if (r.Mode != "Pinned" && !r.Branches.Contains(r.Branch))
                Warnings.Add(r.Repo + " has no branch " + r.Branch);
        }
        if (lsRows.Select(r => r.Branch).Distinct().Count() > 1)
            Warnings.Add("Lockstep repos are on different branches: pick one branch for all lockstep repos");
        if (Rows.Count == 0) Warnings.Add("Pick at least one repo");
        if (Root.Trim().Length == 0) Warnings.Add("Choose a parent folder");
        if (Name.Trim().Length == 0 && Rows.Count > 0) Warnings.Add("Give the workspace a name");
        else if (Name.Trim().Length > 0 && Root.Trim().Length > 0 && WorkspaceRoot is null)
            Warnings.Add("Use a workspace name that is valid as a single folder name.");
        OnPropertyChanged(nameof(HasWarnings));

        Preview.Clear();
        if (WorkspaceRoot is { } ws) Preview.Add(new PreviewLineVm(ws + Path.DirectorySeparatorChar, "", "", Native.Ink, true));
        // Sorting by folder case-insensitively puts siblings next to each other, so each shared
        // parent directory line appears once before its children.
        var ordered = Rows.Zip(effective).OrderBy(x => x.Second, StringComparer.OrdinalIgnoreCase).ToList();
        var openDirs = new HashSet<string>();
        foreach (var (r, f) in ordered)
        {
            // For "tools/build/x": "tools/" is drawn at indent 3, "build/" at 6, and the repo leaf
            // "x/" at 9; an empty folder draws "(workspace root)" at indent 3.
            var parts = f.Length == 0 ? Array.Empty<string>() : f.Split('/');
            for (int d = 0; d < parts.Length - 1; d++)
            {
                var dir = string.Join('/', parts[..(d + 1)]).ToLowerInvariant();
                // openDirs is compared in lower case, so "Tools" and "tools" produce a single
                // directory line.
                if (openDirs.Add(dir))
                    Preview.Add(new PreviewLineVm(new string(' ', 3 * (d + 1)) + "└ " + parts[d] + "/", "", "", Native.Dim, false));
            }
            var indent = new string(' ', 3 * Math.Max(1, parts.Length));
            var leaf = parts.Length == 0 ? "(workspace root)" : parts[^1] + "/";
            var src = r.Mode == "Pinned" ? r.Repo + " @" + r.Pin.TrimStart('@') : r.Repo + " ▸ " + r.Branch;
            var note = r.Mode == "Pinned" ? "pinned, read-only" : r.Mode == "Lockstep" ? "lockstep" : "own branch";
            Preview.Add(new PreviewLineVm(indent + "└ " + leaf, src, note, r.Mode == "Lockstep" ? Native.Accent : Native.Dim, false));
        }

        // Size: the manifest carries every size, so there is no per-file round trip.
        ulong total = 0; bool known = true;
        foreach (var r in Rows)
        {
            var key = r.Mode == "Pinned" ? r.Repo + "#" + r.Pin : r.Repo + "@" + r.Branch;
            // A failed manifest fetch is not cached, so the next Recompute tries again; meanwhile
            // the total omits that repo and the text says some are unknown.
            if (!sizeCache.TryGetValue(key, out var sz))
            {
                try
                {
                    var pin = r.Mode == "Pinned" && ulong.TryParse(r.Pin.TrimStart('@'), out var p) ? p : (ulong?)null;
                    // Pinned rows read the manifest of "main" at the pinned change; an unparsable
                    // pin passes null.
                    sz = (ulong)(await server.Manifest(r.Repo, r.Mode == "Pinned" ? "main" : r.Branch, pin))
                          .Files.Sum(f => (decimal)f.Size);
                    sizeCache[key] = sz;
                }
                catch (EvviLixException) { known = false; continue; }
            }
            total += sz;
        }
        SizeText = Rows.Count == 0 ? ""
            : "About " + Bytes(total) + " to download" + (known ? "" : " (some repos unknown)") +
              $" · {Rows.Count} repos";
    }

    private static string Bytes(ulong b)
        => b < 1024 ? $"{b} B" : b < 1048576 ? $"{b / 1024.0:0.#} KB" : b < 1073741824 ? $"{b / 1048576.0:0.#} MB" : $"{b / 1073741824.0:0.##} GB";

    /// <summary>
    /// Builds the mount list sent to the agent; a single row with a blank folder keeps an empty
    /// mount, meaning the workspace root.
    /// </summary>
    public List<WsMapping> Mappings() => Rows.Select(r =>
    {
        var folder = r.Repo;
        var mount = Rows.Count == 1 && r.Folder.Trim().Length == 0 ? "" : r.Folder.Trim().Trim('/', '\\').Replace('\\', '/');
        // A pinned mount has no branch of its own; it carries "main".
        var branch = r.Mode == "Pinned" ? "main" : r.Branch;
        var lockstep = r.Mode == "Lockstep";
        return new WsMapping(folder, mount, branch, lockstep,
            r.Mode == "Pinned" && ulong.TryParse(r.Pin.TrimStart('@'), out var p) ? p : null);
    }).ToList();

    [RelayCommand]
    public async Task Create()
    {
        // Recomputing first makes the check use the current rows and name; the first warning is
        // shown as the reason nothing happens.
        await Recompute();
        if (Warnings.Count > 0) { Message = Warnings[0]; return; }
        if (WorkspaceRoot is not { } root) return;
        var name = Name.Trim();
        Busy = true; Message = "Creating and syncing every repo…";
        try
        {
            if (SaveAsTemplate)
            {
                // The template is saved under TemplateName if given, otherwise under the workspace
                // name.
                var id = TemplateName.Trim().Length > 0 ? TemplateName.Trim() : Name.Trim();
                await server.CompositionSave(new Composition(id, "Workspace template saved by " + user,
                    Rows.Select(r =>
                    {
                        var folder = r.Repo;
                        var mount = r.Folder.Trim().Trim('/', '\\').Replace('\\', '/');
                        // Only "Own branch" members store a followed branch; lockstep and pinned
                        // members store none, so loading such a template starts them on "main".
                        var mode = r.Mode switch { "Lockstep" => "linked", "Pinned" => "pinned", _ => "follow" };
                        return new CompMember(folder, mount, mode,
                            r.Mode == "Pinned" && ulong.TryParse(r.Pin.TrimStart('@'), out var p) ? p : null,
                            r.Mode == "Own branch" ? r.Branch : null);
                    }).ToList(), new(), 0, "", 0));
                // The template is saved before the workspace is created, so it remains saved even
                // if creation then throws.
                SavedTemplate = id;
            }
            var maps = Mappings();
            // Exactly one repo mounted at the root with no pin uses the single-repo agent call;
            // every other arrangement goes through the multi-mapping call.
            Created = maps is [var one] && one.Folder == "" && one.Pin == null
                ? await agent.WorkspaceCreate(root, server.BaseUrl, one.Repo, one.Branch, name)
                : await agent.WorkspaceCreateMulti(root, server.BaseUrl, name, maps);
            // A workspace reported without mappings gets its single root mount filled in.
            if (Created.Mappings.Count == 0)
                Created = Created with { Mappings = new List<WsMapping> { new(Created.Repo, "", Created.Branch, false, null) } };

            Message = "";
            Done?.Invoke();
        }
        catch (EvviLixException e) { Message = e.Message; }
        finally { Busy = false; }
    }
    [RelayCommand]
    public void Cancel() { Created = null; Done?.Invoke(); }

    // ---- reactions to UI edits ----
    partial void OnFilterChanged(string value)
    {
        foreach (var d in Depots)
        {
            // An empty filter shows everything; otherwise repos match by case-insensitive
            // substring of their path, and a depot stays visible only while it has a visible repo.
            foreach (var r in d.Repos) r.IsVisible = value.Length == 0 || r.Path.Contains(value, StringComparison.OrdinalIgnoreCase);
            d.IsVisible = d.Repos.Any(r => r.IsVisible);
        }
    }
    partial void OnTemplateChanged(string value) => Safe(ApplyTemplate);
    /// <summary>
    /// Any name change not made by this class marks the name as user-chosen, so Recompute and
    /// ApplyTemplate stop overwriting it.
    /// </summary>
    partial void OnNameChanged(string value) { if (!applying) { nameEdited = true; Recompute(); } }
    partial void OnRootChanged(string value) => Recompute();
    partial void OnLockstepBranchChanged(string? value)
    {
        // Changes made during Recompute or a template load, and a cleared selection, are not
        // pushed down to the rows.
        if (applying || value == null) return;
        foreach (var r in Rows.Where(r => r.Mode == "Lockstep")) r.SetBranch(value);
        Recompute();
    }
}
