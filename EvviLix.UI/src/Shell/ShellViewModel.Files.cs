using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using EvviLix.Client;
using EvviLix.UI.Controls;
using EvviLix.UI.ViewModels;

namespace EvviLix.UI.Shell;

/// <summary>The window's view model. Main state is edition (repo+branch) and folder scope, both
/// left-pane picker driven. Every tree mirrors the same two (Project/list: vault repos +
/// libraries; Source library: branch versions; History and Queries filter to the scope).
/// The right dock holds Details and the ledger's Activity.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
  private async Task LoadFiles()
  {
    if (Repo == null || Branch == null)
      return;
    // What loads is what's showing: kick off the fetch, set the scope atomically, refresh the
    // header, then apply the result only if the scope didn't move while awaiting.
    ScopeText = Repo.Path + " ▸ " + Branch.Name + (Dir.Length > 0 ? " ▸ " + Dir : "");
    OnPropertyChanged(nameof(Title));
    OnPropertyChanged(nameof(EditionLabel));
    CentreHeader = ScopeText;
    var scope = (Repo, Branch, Dir, Lens, SelectedLeftTab);   // what's loading now
    var listing = await Server.DocList(Repo.Path, Branch.Name, Dir);
    // Lens and the left tab are part of the scope, so switching either while the fetch runs also
    // drops this result, not only a repo, branch or folder change.
    if (scope != (Repo, Branch, Dir, Lens, SelectedLeftTab))  // superseded by a newer navigation
      return;
    this.listing = listing;
    Rule = listing.Rule;
    // In the source view the ".libraries" entry is hidden once this repo has a library with a
    // non-empty folder.
    var rows = listing.Entries
      .Where(e => !IsSource || e.Path != ".libraries" || !libraries.Any(l => l.Repo == Repo.Path && l.Dir.Length > 0))
      .OrderBy(e => e.IsDir ? 0 : 1).ThenBy(e => e.Name, GridSort.Text)
      .Select(e => new FileRowVm
      {
        Entry = new TreeEntry(e.Name, e.Path, e.IsDir, e.Size, e.Change, e.Blob),
        Doc = e,
      })
      .ToList();
    foreach (var f in rows.Where(r => !r.IsDir))
    {
      var e = f.Doc;    // the document rows carry version, status and author from the server
      if (changeIndex.TryGetValue(f.Entry.Change, out var ch))
      {
        f.Author = ch.Author;
        f.Modified = Time.Relative(ch.TimeNs);
        f.ModifiedOrder = ch.TimeNs;
        f.LastChange = $"@{ch.Number}  {ch.Title}";
      }
      else
        f.LastChange = $"@{f.Entry.Change}";
      f.Version = e.Version;
      // Precedence is checkout, then published-equals-current, then older published version, then
      // unpublished version. Example: Version "3", Published "2" gives "Draft (2 published)". With
      // no version and nothing published, Status keeps its default.
      if (e.Lock is { } l)
      {
        f.Status = l.User == User.Name ? "Checked out to you" : "Checked out: " + l.User;
        f.StatusBrush = l.User == User.Name ? Native.Accent : Native.Signal;
      }
      else if (e.Version.Length > 0 && e.Published == e.Version)
      {
        f.Status = "Published";
        f.StatusBrush = Native.Ok;
      }
      else if (e.Published is not null)
      {
        f.Status = "Draft (" + e.Published + " published)";
        f.StatusBrush = Native.Ink;
      }
      else if (e.Version.Length > 0)
      {
        f.Status = "Draft";
        f.StatusBrush = Native.Ink;
      }
      // Runs after the change-index values, so the document's own author and time win over the
      // change's when the server sent them.
      if (e.Author.Length > 0)
      {
        f.Author = e.Author;
        f.Modified = Time.Relative(e.TimeNs);
        f.ModifiedOrder = e.TimeNs;
      }
    }
    // Local files are merged only when the workspace maps this repo to the branch on show.
    if (IsSource && IsWorkspaceTab && Workspace is { } workspace)
    {
      var mapping = workspace.MappingFor(Repo.Path);
      if (mapping is not null && mapping.Branch == Branch.Name)
      {
        // Empty parts are skipped. Example: Folder "docs" and Dir "a/b" give "docs/a/b"; Folder ""
        // and Dir "a/b" give "a/b".
        var folder = string.Join("/", new[] { mapping.Folder, Dir }.Where(p => p.Length > 0));
        var localFiles = await Agent.LocalArtifactFiles(workspace.Root, folder);
        if (scope != (Repo, Branch, Dir, Lens, SelectedLeftTab) || Workspace?.Root != workspace.Root)
          return;    // the tree and workspace root must move together
        // Server rows win: a local file whose name matches a listed row is not added again.
        var present = rows.Select(r => r.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var local in localFiles.Where(e => !present.Contains(e.Name)))
        {
          // The path stays relative to the repo folder on show, not to the mapping folder.
          var localPath = Dir.Length == 0 ? local.Name : $"{Dir}/{local.Name}";
          rows.Add(new FileRowVm { Entry = local with { Path = localPath }, LastChange = "Local workspace" });
        }
        // Re-sorted so local rows fall into the same folders-first, name order as the server rows.
        rows = rows.OrderByDescending(r => r.IsDir).ThenBy(r => r.Name, GridSort.Text).ToList();
      }
    }
    allFiles = rows;
    ApplyWorkspaceState();
    // Counts checked-out rows once and appends them only when there is at least one.
    StatusCount = $"{rows.Count(r => !r.IsDir)} files, {rows.Count(r => r.IsDir)} folders"
      + (rows.Count(r => r.LockedBy.Length > 0) is var locks and > 0 ? $", {locks} checked out" : "");
    ColumnsChanged?.Invoke(Rule?.Columns ?? []);
    if (SelectedNode is not null)    // refresh whatever is showing too
      ShowSection(SelectedNode);
  }

  /// <summary>Raised after each listing load with the library's columns.</summary>
  public event Action<List<LibColumn>>? ColumnsChanged;

  private void ApplyFilter()
  {
    Files.Clear();
    var f = Filter.Trim();
    // An empty or whitespace filter shows every row. Otherwise the match is a case-insensitive
    // substring of the name.
    foreach (var row in allFiles.Where(r => f.Length == 0 || r.Name.Contains(f, StringComparison.OrdinalIgnoreCase)))
      Files.Add(row);
  }

  /// <summary>Double-click: a folder navigates.</summary>
  public void OpenRow(FileRowVm row)
  {
    if (row.IsDir)
    {
      // Dir is set before LoadFiles runs so its scope snapshot sees the new folder.
      Dir = row.Path;
      _ = Guard(LoadFiles);
    }
  }

  /// <summary>Goes up to the parent folder in the current edition.</summary>
  [RelayCommand] private Task Up() => Guard(async () =>
  {
    if (Dir.Length == 0)
      return;
    // Example: "a/b/c" becomes "a/b", and "a" becomes the root "".
    Dir = Dir.Contains('/') ? Dir[..Dir.LastIndexOf('/')] : "";
    await LoadFiles();
  });

  /// <summary>Shows the file's details and linked work items, then its versions (libraries)
  /// or its revision history and diff (source).</summary>
  private async Task ShowFile(FileRowVm f)
  {
    Details.Clear();
    DetailsTitle = f.Name;
    Details.Add(new KeyValue("Depot path", Repo!.Path + "/" + f.Path, null));
    Details.Add(new KeyValue(IsLibrary ? "Edition" : "Branch", Branch!.Name, null));
    Details.Add(new KeyValue("Last change", f.LastChange, null));
    if (f.Author.Length > 0)
      Details.Add(new KeyValue("By", f.Author, null));
    Details.Add(new KeyValue("Size", f.Size, null));
    // Shows at most the first 19 characters of the blob.
    Details.Add(new KeyValue("Content", f.Entry.Blob is { } b ? b[..Math.Min(b.Length, 19)] + "…" : "—", null));
    if (f.DocId.Length > 0)
      Details.Insert(0, new("Document ID", f.DocId, Native.Accent));   // the stable id automations quote
    if (f.Doc?.Lock is { } lk)
      Details.Add(new KeyValue("Checked out", $"{lk.User} since {Time.Utc(lk.TimeNs)}" + (lk.Comment.Length > 0 ? " (" + lk.Comment + ")" : ""), Native.Signal));
    foreach (var (key, value) in f.Props)
      Details.Add(new KeyValue(key, value, null));
    var linked = await ItemsBinding(Repo.Path + "/" + f.Path);    // open work items bound to the file
    // A selection change or a tab change stops the work here.
    if (SelectedFile != f || CentreTab != FilesTab)
      return;    // selection moved on while awaiting
    if (linked.Count > 0)
      Details.Add(new KeyValue("Work items", string.Join("\n", linked.Select(i => $"#{i.Number} {i.Title} ({i.State})")), Native.Accent));
    SelectedMarking = f.Doc?.Marking ?? "";
    if (IsLibrary)
    {
      await LoadVersions(f);
      if (Versions.Count > 0)
        Details.Insert(1, new KeyValue("Version", Versions[0].Version + (Versions[0].Published ? " (published)" : ""), null));
    }
    else
    {
      // Source: the file's revisions are the history (standard revision control model).
      var log = await Server.FileLog(Repo.Path, Branch.Name, f.Path);
      if (SelectedFile != f || CentreTab != FilesTab)
        return;    // selection moved on while awaiting
      FileHistory.Clear();
      foreach (var e in log)
        FileHistory.Add(new FileLogRowVm(e));
      // The freshest relevant diff: if the file has a pending local change, diff against it
      // (have → workspace) — that one is on screen; otherwise the change that last touched it.
      var pending = PendingFile(f);
      if (pending is not null && Workspace is not null)
        await ShowLocalDiff(pending.Path);
      else
        await ShowRevisionDiff(f);
    }
    ShowBound();
  }

  /// <summary>Selecting a revision row in the file history shows that revision's own diff.</summary>
  public void OpenFileHistoryDiff(FileLogRowVm row)
  {
    if (SelectedFile is not { } file)
      return;
    BottomTab = HistoryTab;
    _ = Guard(() => ShowRevisionDiff(file, row.E.Rev.Change));
  }

  private async Task ShowRevisionDiff(FileRowVm f, ulong? revision = null)
  {
    var change = revision ?? f.Entry.Change;
    // diffRequest is shared with ShowLocalDiff, so any newer diff request of either kind makes
    // this one drop its result when it finishes late.
    var request = ++diffRequest;
    var diff = (await Server.ChangeDiff(change)).FirstOrDefault(x => x.Path == f.Path);
    if (SelectedFile != f || request != diffRequest) return;
    ClearDiff();
    DiffTitle = f.Path + $"   change @{change}";
    if (diff is null) return;
    DiffSummary = diff.Summary?.Trim() ?? "";
    // Set before the binary check, so the external diff is still offered for binary files.
    SetExternalRevision(diff, f.Path + $"  before @{change}", f.Path + $"  @{change}");
    if (diff.Binary)
    {
      DiffTitle += $"   (binary, {diff.OldSize:N0} → {diff.NewSize:N0} bytes)";
      return;
    }
    foreach (var line in DiffLineVm.From(diff.Hunks, 4000)) Diff.Add(line);
  }

  private PendingRowVm? PendingFile(FileRowVm file)
  {
    if (ShownMapping() is not (var prefix, _)) return null;
    // Pending paths carry the mapping prefix, while file paths are repo-relative.
    return Pending.FirstOrDefault(p => p.Path == prefix + file.Path);
  }

  private async Task ShowLocalDiff(string path)
  {
    var request = ++diffRequest;
    var diff = await Agent.Diff(Workspace!.Root, path);
    if (request != diffRequest || Workspace is null) return;  // selection moved on while awaiting
    ClearDiff();
    // Set before the binary check, so binary files can still open externally.
    SetExternalLocal(Workspace.Root, path);
    DiffTitle = path + "   have → workspace";
    if (diff.Binary) { DiffTitle += "   (binary)"; return; }
    foreach (var line in DiffLineVm.From(diff.Hunks, 4000)) Diff.Add(line);
  }

  private async Task LoadVersions(FileRowVm f)
  {
    var all = await Server.DocVersions(Repo!.Path, Branch!.Name, f.Path);
    if (SelectedFile?.Path != f.Path)
      return;    // another document was selected while awaiting: its own versions fill the list
    Versions.Clear();
    foreach (var v in all)
      Versions.Add(new VersionRowVm(v));
    SelectedVersion = Versions.FirstOrDefault();
  }

  private int compareRequest;

  /// <summary>Compares <paramref name="v"/> against the version before it and fills the
  /// redline with the compared blocks.</summary>
  private async Task CompareVersion(VersionRowVm v)
  {
    var request = ++compareRequest;
    var index = Versions.IndexOf(v);
    // Versions runs newest first, so the version before this one is the next index. The oldest has
    // none and is compared against a null blob.
    var prev = index + 1 < Versions.Count ? Versions[index + 1] : null;
    Redline.Clear();
    // A version without a blob is a deletion, so there is nothing to compare.
    if (v.V.Blob is null)
    {
      CompareTitle = v.Version + " deletes the document";
      CompareStats = "";
      return;
    }
    var file = SelectedFile?.Path;
    if (file is null)
      return;
    var cmp = await Server.DocCompare(file, prev?.V.Blob, v.V.Blob);
    if (request != compareRequest)
      return;    // another version was selected while awaiting: its compare fills the redline
    CompareTitle = prev is null
      ? "Version " + v.Version + " (first version)"
      : "Version " + prev.Version + " → " + v.Version;
    CompareStats = cmp.Format + ": " + cmp.Changed + " changed, " + cmp.Added + " inserted, " + cmp.Removed + " deleted";
    foreach (var b in cmp.Blocks)
      Redline.Add(b);
  }

  /// <summary>Publishes the selected document as a new version.</summary>
  [RelayCommand] private Task Publish() => Guard(async () =>
  {
    if (SelectedFile is null || SelectedFile.IsDir)
    {
      Say("Select a document first", true);
      return;
    }
    var change = await Server.DocPublish(new DocAction(Repo!.Path, Branch!.Name, SelectedFile.Path, null, VersionComment));
    Say("Published " + SelectedFile.Name + " as version " + change.Version, false);
    VersionComment = "";
    await ReloadKeepingSelection();
  });

  /// <summary>Republishes an old version's content as a new version; nothing is rewound.</summary>
  [RelayCommand] private Task Restore() => Guard(async () =>
  {
    if (SelectedFile is null || SelectedVersion is null)
    {
      Say("Select a version to restore", true);
      return;
    }
    var c = await Server.DocRestore(new DocAction(Repo!.Path, Branch!.Name, SelectedFile.Path, SelectedVersion.V.Change, VersionComment));
    Say($"Restored version {SelectedVersion.Version} as a new version (change @{c.Number})", false);
    VersionComment = "";
    await ReloadKeepingSelection();
  });

  /// <summary>Checks a picked local file in as a change: over the target, over the selected file
  /// of the same name, or as a new file in the current folder.</summary>
  [RelayCommand] private Task Upload(FileRowVm? target = null) => Guard(async () =>
  {
    if (Repo is null || Branch is null)
      return;
    var local = await PickFile.Invoke();
    if (local is null)
      return;
    var (name, content) = local.Value;
    // Precedence: an explicit target, then the selected file of the same name, then a new file.
    // Example: Dir "specs" and name "a.docx" give "specs/a.docx".
    var path = target?.Path
      ?? (SelectedFile is { IsDir: false } cur && Path.GetFileName(cur.Path) == name
        ? cur.Path
        : (Dir.Length > 0 ? Dir + "/" : "") + name);
    var c = await Server.DocUpload(Repo.Path, Branch.Name, path, VersionComment.Length > 0 ? VersionComment : "Upload " + name, content);
    Say($"Uploaded {name} as change @{c.Number}", false);
    VersionComment = "";
    await ReloadKeepingSelection(path);
  });

  /// <summary>Reloads the ledger and the listing, then reselects the file by path.</summary>
  private async Task ReloadKeepingSelection(string? path = null)
  {
    // Captured before reloading because LoadFiles builds new row objects, so the selection can
    // only be matched again by path.
    path ??= SelectedFile?.Path;
    await LoadLedgerIndex();
    await LoadFiles();
    await LoadLedger();
    SelectedFile = Files.FirstOrDefault(x => x.Path == path);
  }

  private void ApplyWorkspaceState()
  {
    // Placeholder rows from an earlier call are recognised by this LastChange text and removed
    // first, so repeated calls never list a local-only file twice.
    allFiles.RemoveAll(f => f.LastChange == "not on server yet");   // superseded by the workspace diff
    if (ShownMapping() is not (var prefix, var baseChange))
    {
      foreach (var f in allFiles)
        f.Have = f.Pending = "";
      ApplyFilter();
      return;
    }
    // Keeps only entries under the mapping prefix and strips it, so paths match the repo-relative
    // FileRowVm paths. An empty prefix means the mapping is at the repo root.
    var files = WsStatus.Files
      .Where(f => prefix.Length == 0 || f.Path.StartsWith(prefix))
      .Select(f => f with { Path = f.Path[prefix.Length..] })
      .ToList();
    // Status paths must be unique here; ToDictionary throws on a duplicate key.
    var byPath = files.ToDictionary(f => f.Path, f => f.State);
    foreach (var f in allFiles.Where(f => !f.IsDir))
    {
      if (byPath.TryGetValue(f.Path, out var modification))
      {
        var model = new PendingRowVm(f.Path, modification);
        f.Pending = model.StateText;
        f.PendingBrush = model.StateBrush;
      }
      else
        f.Pending = "";
      if (f.Entry.Change == 0)
        f.Have = "";    // a file with no published version is not behind anything
      else
      {
        // A missing base change counts as stale. Example: base @120 with file change @125 shows
        // "out of date"; file change @118 shows "✓".
        var stale = baseChange is not { } b || f.Entry.Change > b;
        f.Have = stale ? "out of date" : "✓";
        f.HaveBrush = stale ? Native.Signal : Native.Ok;
      }
    }
    // Only added or untracked files sitting directly in the current folder and not already listed
    // get a row. Their change is 0, so Have stays blank.
    foreach (var e in files.Where(e =>
      (e.State is "added" or "untracked") && ParentOf(e.Path) == Dir && allFiles.All(f => f.Path != e.Path)))
    {
      var name = Path.GetFileName(e.Path);
      var pending = new PendingRowVm(e.Path, e.State);
      allFiles.Add(new FileRowVm
      {
        Entry = new TreeEntry(name, e.Path, false, 0, 0, null),
        Pending = pending.StateText, PendingBrush = pending.StateBrush,
        LastChange = "not on server yet",
      });
    }
    ApplyFilter();
  }

  private static string ParentOf(string p)
    => p.Contains('/') ? p[..p.LastIndexOf('/')] : "";

  private async Task PreviewPendingFile(string root, string path, long request)
  {
    try
    {
      var diff = await Agent.Diff(root, path);
      // Both the request number and the workspace root must still match, or a late result would
      // land on a newer preview.
      if (request != pendingDiffRequest || Workspace?.Root != root) return;
      PendingDiffLines = DiffLineVm.From(diff.Hunks, 4000).ToArray();
      var suffix = diff.Binary ? "   (binary)" : PendingDiffLines.Count == 0 ? "   (no text changes)" : "";
      PendingDiffTitle = path + "   have → workspace" + suffix;
    }
    catch (Exception ex)
    {
      // Errors are shown only for the preview still on screen.
      if (request == pendingDiffRequest && Workspace?.Root == root)
        PendingDiffTitle = path + "   " + ex.Message;
    }
  }

  [RelayCommand] private Task OpenPendingExternalDiff() => Guard(async () =>
  {
    if (Workspace is { } workspace && SelectedPending is { } pending)
      await ExternalTools.DiffLocal(workspace.Root, pending.Path);
  });

  private bool NeedWorkspace()
  {
    if (Workspace is not null)
      return true;
    // The message depends on whether the agent is online, then on whether this is the browser
    // build.
    Say(AgentOnline
      ? "No workspace: pick one (Ctrl+Shift+W) or create one (Workspace ▸ New workspace…)"
      : OperatingSystem.IsBrowser()
        ? "Workspaces need the desktop app (the browser cannot reach your computer)"
        : "Workspaces are unavailable: the evvilix executable was not found beside the desktop app", true);
    return false;
  }

  /// <summary>Syncs the workspace to the latest server state.</summary>
  [RelayCommand] private Task GetLatest() => Guard(async () =>
  {
    if (!NeedWorkspace())
      return;
    var report = await Agent.Sync(Workspace!.Root);
    Say($"Synced to @{report.At}: {report.Updated.Count} updated, {report.Removed.Count} removed, {report.Merged.Count} merged" +
      (report.Conflicts.Count > 0 ? $", {report.Conflicts.Count} conflicts" : ""), false);
    await LoadWorkspace();
  });

  /// <summary>Checks the described pending changes in as one new change that moves the base.</summary>
  [RelayCommand] private Task Submit() => Guard(async () =>
  {
    if (!NeedWorkspace())
      return;
    if (SubmitDescription.Trim().Length == 0)
    {
      CentreTab = PendingTab;
      Say("Enter a description for the change", true);
      return;
    }
    // Untracked files are added first so the submit includes them.
    var untracked = Pending.Where(p => p.State == "untracked").Select(p => p.Path).ToList();
    if (untracked.Count > 0)
      await Agent.Add(Workspace!.Root, untracked);
    var c = await Agent.Submit(Workspace!.Root, SubmitDescription.Trim());
    SubmitDescription = "";
    // More than one part means the change spanned several repos.
    Say(c.Changes is { Count: > 1 } parts
      ? $"Submitted change @{c.Number} across {parts.Count} repos: {string.Join(", ", parts.Select(p => $"{p.Repo} ({p.FileCount})"))}"
      : $"Submitted change @{c.Number} ({c.FileCount} files)", false);
    await Refresh();
  });
}
