/*
 * Drives the document, history and library panes of the shell: it loads change diffs and the
 * ledger, fills the section and bound-document panels, and runs the document-library commands.
 * Most commands run inside Guard and check their preconditions through NeedDocument or
 * NeedWorkspace. They then call Server or Agent, report with Say and reload the file list so the
 * view shows the server's new state. The counters diffRequest and boundRequest are bumped by each
 * new request, so replies to older awaits are dropped instead of landing on a newer selection.
 * CentreTab and BottomTab choose which panes are visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;
using EvviLix.UI.Binder;
using EvviLix.UI.Controls;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
  /// <summary>
  /// Fetches the diff of a ledger change and shows it only if that change is still selected when
  /// the reply arrives. open switches the bottom pane to history, and details fills the details
  /// list. The work runs fire-and-forget through Guard, so the call returns before the diff
  /// arrives.
  /// </summary>
  public void LoadChangeDiff(LedgerRowVm value, bool open, bool details = true)
  {
    // Taking a fresh number lets a later call supersede this one. For example, clicking change A
    // and then B gives requests 1 and 2, so A's late reply sees diffRequest 2 and is dropped.
    var request = ++diffRequest;
    _ = Guard(async () =>
    {
      var files = await Server.ChangeDiff(value.C.Number);
      // The reply is discarded before any UI change if the selection changed, a newer request
      // exists or the ledger is no longer shown.
      if (!ReferenceEquals(SelectedChange, value) || request != diffRequest || !ShowLedger) return;
      ShowDiffFiles($"Change @{value.C.Number} · {value.C.Author} · {value.C.When} · {value.C.Title}", files);
      if (open) BottomTab = HistoryTab;
      // With details false only the diff is shown, and the existing details rows stay as they
      // were.
      if (!details) return;
      Details.Clear();
      DetailsTitle = $"Change @{value.C.Number}";
      Details.Add(new("Description", value.C.Description));
      Details.Add(new("Author", value.C.Author));
      Details.Add(new("Submitted", value.C.When));
      Details.Add(new("Branch", value.C.Branch));
      Details.Add(new("Files", value.C.FileCount.ToString()));
      if (value.C.IsMerge)
        Details.Add(new("Merged from", string.Join(", ", value.C.MergedFrom)));
      Details.Add(new("Change ID", value.C.ChangeId));
    });
  }

  [RelayCommand]
  void ShowHistory()
  {
    // Outside the ledger view the centre pane is switched to files before the bottom pane shows
    // history.
    if (!ShowLedger) CentreTab = FilesTab;
    BottomTab = HistoryTab;
  }

  [RelayCommand] void ShowFiles() => CentreTab = FilesTab;

  [RelayCommand]
  void Compare()
  {
    // The centre pane is kept only if it already shows files or pending changes.
    if (CentreTab is not (FilesTab or PendingTab)) CentreTab = FilesTab;
    // In the library lens, comparison goes to the bottom compare tab without looking for a pending
    // change.
    if (IsLibrary)
    {
      BottomTab = CompareTab;
      return;
    }
    // A selected file that has a pending workspace change jumps to that pending entry; every other
    // case falls through to history.
    if (SelectedFile is { } selected && PendingFile(selected) is { } pending)
    {
      SelectedPending = pending;
      CentreTab = PendingTab;
      return;
    }
    BottomTab = HistoryTab;
  }

  [RelayCommand]
  void SetLens(string lens)
  {
    // Lens changes are ignored unless a server tab is active.
    if (IsServerTab) Lens = lens;
  }

  /// <summary>
  /// Goes through SetLens, so the server-tab check still applies to the toggle.
  /// </summary>
  [RelayCommand] void ToggleLens() => SetLens(IsLibrary ? "source" : "library");

  [RelayCommand] Task RevertAll() => Guard(async () =>
  {
    if (!NeedWorkspace()) return;
    // The count reported is the size of the collection the agent returns, and the workspace is
    // reloaded afterwards so the pending list is refreshed.
    var reverted = await Agent.Revert(Workspace!.Root, null);
    Say($"Reverted {reverted.Count} files");
    await LoadWorkspace();
  });

  [RelayCommand]
  Task Resolve(string mode) => Guard(async () =>
  {
    // A missing workspace and a missing or non-conflicted selection both end in this branch with
    // the same message.
    if (!NeedWorkspace() || SelectedPending is not { State: "conflict" } p)
    { Say("Select a conflicted file", true); return; }
    await Agent.Resolve(Workspace!.Root, p.Path, mode);
    Say($"Resolved {p.Path} ({mode})");
    await LoadWorkspace();
  });

  async Task LoadLedger()
  {
    // Both a repository and a branch are needed; otherwise the ledger keeps its old rows.
    if (Repo is null || Branch is null) return;
    var changes = await Server.Changes(Repo.Path, Branch.Name, 300);
    // The list is cleared only after the await, so the old rows stay visible while the server
    // answers.
    Ledger.Clear();
    foreach (var change in changes) Ledger.Add(new(change));
  }

  /// <summary>
  /// Rebuilds the section panel from the node's section, its definition and the current library
  /// rule, in that order, and always ends with the Binder row.
  /// </summary>
  void ShowSection(BinderNodeVm node)
  {
    SectionInfo.Clear();
    var section = node.Section;
    // Title precedence is the section, then a program node, then the fallback text.
    SectionTitle = section is not null ? "Section: " + section.Title
      : node.Kind == NodeKind.Program ? "Program: " + node.Title : "Not in a binder section";
    if (section is not null)
    {
      // Empty owner and edit lists are shown as words rather than blank values.
      SectionInfo.Add(new("Owners", section.Owners.Count > 0 ? string.Join(", ", section.Owners) : "not set"));
      SectionInfo.Add(new("Edit", section.Edit.Count > 0 ? string.Join(", ", section.Edit) : "anyone with access"));
      SectionInfo.Add(new("Nodes", string.Join(", ", section.Nodes.Select(n => n.Title))));
    }
    if (node.Def is { } def)
    {
      SectionInfo.Add(new("Node", def.Title));
      SectionInfo.Add(new("Depot path", def.Path));
      SectionInfo.Add(new("Default lens", def.Lens == "library" ? "Library" : "Source"));
      if (def.Lens == "library")
      {
        SectionInfo.Add(new("Library mode", def.Mode == "collaborative" ? "Collaborative" : "Controlled"));
        SectionInfo.Add(new("Versions", "major.minor; Publish makes a major version"));
      }
    }
    // Rule rows are added only when the node lies in the selected repository.
    if (Rule is { } r && Repo is not null && node.Repo == Repo.Path)
    {
      // An empty Dir means the rule covers the whole repository. For example, Repo "//d/r" with
      // Dir "" shows "//d/r (whole repository)", and with Dir "specs" shows "//d/r/specs".
      SectionInfo.Add(new("Library rules", r.Dir.Length == 0 ? r.Repo + " (whole repository)"
        : r.Repo + "/" + r.Dir));
      SectionInfo.Add(new("Mode", r.Mode == "controlled" ? "Controlled" : "Collaborative"));
      SectionInfo.Add(new("Check-out", r.RequireCheckout ? "Required to edit" : "Optional"));
      // The prefix "KES" is shown as "KES-NNNN".
      if (r.IdPrefix.Length > 0) SectionInfo.Add(new("Document IDs", r.IdPrefix + "-NNNN"));
      if (r.Columns.Count > 0) SectionInfo.Add(new("Columns", string.Join(", ", r.Columns.Select(c => c.Name))));
      // The third value is the brush matching that marking.
      SectionInfo.Add(new("Minimum marking", r.MinMarking, Native.Marking(r.MinMarking)));
    }
    SectionInfo.Add(new("Binder", BinderSource));
  }

  private int boundRequest;

  /// <summary>
  /// Fills the Bound list. In the source lens it shows the documents this repository implements,
  /// with their version status. In the library lens it shows, for a selected file, each branch of
  /// every repository whose node implements that file.
  /// </summary>
  void ShowBound()
  {
    // Each call bumps boundRequest, so a load still awaiting the server for an earlier selection
    // drops its rows instead of adding them to the list cleared here.
    var request = ++boundRequest;
    Bound.Clear();
    BoundTitle = "";
    if (Repo is null) { OnPropertyChanged(nameof(HasBound)); return; }
    // The current repository's node is the first binder node whose path resolves to this
    // repository.
    var self = binderDef.Sections.SelectMany(s => s.Nodes)
      .FirstOrDefault(n => RepoOf(n.Path) == Repo.Path);
    // When self is null the lifted comparison is false, so this branch is skipped.
    if (IsSource && self?.Implements.Count > 0)
    {
      BoundTitle = "Built against (documents " + Repo.Name + " implements)";
      _ = Guard(async () =>
      {
        foreach (var full in self.Implements)
        {
          var lib = RepoOf(full); var path = SubOf(full);
          // A document that fails with EvviLixException gets a "Not found" row, and the loop goes
          // on with the rest.
          try
          {
            var versions = await Server.DocVersions(lib, "main", path);
            // Checked after each await, so a newer ShowBound call stops this loop before it adds
            // rows.
            if (request != boundRequest) return;
            // The first entry is treated as the working version, and the first published entry as
            // the issued version. For example, with [2.1, 2.0 published] the row reads "Working
            // 2.1, issued 2.0" with Signal. If the first entry is itself published, the row reads
            // "Current" with Ok.
            var working = versions.FirstOrDefault();
            var issued = versions.FirstOrDefault(v => v.Published);
            Bound.Add(new(System.IO.Path.GetFileName(path), Glyph.ForFile(path), working?.Version ?? "—",
              issued is null ? "No issued version"
                : working == issued ? "Current (" + issued.Version + " issued)"
                : "Working " + working!.Version + ", issued " + issued.Version,
              issued is null || working != issued ? Native.Signal : Native.Ok));
          }
          catch (EvviLixException) { if (request != boundRequest) return; Bound.Add(new(System.IO.Path.GetFileName(path), "word", "—", "Not found", Native.Error)); }
        }
        // Raised again because the synchronous raise at the end ran while the list was still
        // empty.
        OnPropertyChanged(nameof(HasBound));
      });
    }
    else if (IsLibrary && SelectedFile is { IsDir: false } doc)
    {
      // What code is built against this document, named so a change can be
      // reviewed for who it breaks.
      var full = Repo.Path + "/" + doc.Path;
      // Matching is by exact string, so Implements entries must use the same "repo/path" form
      // built above.
      var users = binderDef.Sections.SelectMany(s => s.Nodes)
        .Where(n => n.Implements.Contains(full)).ToList();
      if (users.Count > 0)
      {
        BoundTitle = "Code built against " + doc.Name;
        _ = Guard(async () =>
        {
          foreach (var user in users)
          {
            // Adds one row per branch. Release branches read "Frozen at release" with Signal, and
            // all other branches read "Tracks latest" with Ok.
            var branches = await Server.Branches(RepoOf(user.Path));
            if (request != boundRequest) return;
            foreach (var branch in branches)
              Bound.Add(new(user.Title + " " + branch.Name, "repo",
                branch.HeadChange is { } b ? $"@{b}" : "—",
                branch.Btype == "release" ? "Frozen at release" : "Tracks latest",
                branch.Btype == "release" ? Native.Signal : Native.Ok));
          }
          OnPropertyChanged(nameof(HasBound));
        });
      }
    }
    // Reports the cleared or synchronous state; the async branches raise this again when they
    // finish.
    OnPropertyChanged(nameof(HasBound));
  }

  /// <summary>
  /// False both for an empty marking and for "UNMARKED".
  /// </summary>
  public bool HasMarking => SelectedMarking.Length > 0 && SelectedMarking != "UNMARKED";
  public IBrush SelectedMarkingBrush => Native.Marking(SelectedMarking);

  /// <summary>
  /// Assumes Repo and Branch are set, which NeedDocument checks first. The fourth slot is left null
  /// here, while restore fills it.
  /// </summary>
  DocAction ActionFor(FileRowVm file, string comment = "") =>
    new(Repo!.Path, Branch!.Name, file.Path, null, comment);

  bool NeedDocument()
  {
    // Directories and files whose LastChange reads "not on server yet" are rejected.
    if (Repo is not null && Branch is not null && SelectedFile is { IsDir: false } f && f.LastChange != "not on server yet")
      return true;
    Say("Select a file first", true);
    return false;
  }

  [RelayCommand]
  Task CheckOut() => Guard(async () =>
  {
    if (!NeedDocument()) return;
    var f = SelectedFile!;
    var doc = await Server.Checkout(ActionFor(f));
    // The library lens reports a check-out, and the source lens reports a lock.
    Say(IsLibrary ? "Checked out " + f.Name + ". Edit it, then Check in to save a new version."
                  : "Locked " + f.Path + ". Your next submit releases it.");
    await ReloadKeepingSelection();
  });

  [RelayCommand]
  Task CheckIn() => Guard(async () =>
  {
    // In the source lens, check-in is a submit.
    if (IsSource) { await Submit(); return; }
    if (!NeedDocument()) return;
    var f = SelectedFile!;
    // Only the user holding the check-out may check in.
    if (f.LockedBy != User.Name) { Say(f.Name + " is not checked out to you", true); return; }
    // A null pick ends the check-in with nothing uploaded.
    var picked = await PickFile!();
    if (picked is null) return;
    // Uses the typed version comment, or "Check in <name>" when it is empty. The comment is
    // cleared only after the upload returns, so a failed upload keeps it.
    var change = await Server.DocUpload(Repo!.Path, Branch!.Name, f.Path,
      VersionComment.Length > 0 ? VersionComment : "Check in " + f.Name, picked.Value.Bytes, true);
    VersionComment = "";
    Say($"Checked in {f.Name} as change @{change.Number}");
    await ReloadKeepingSelection();
  });

  [RelayCommand]
  Task DiscardCheckOut() => Guard(async () =>
  {
    if (!NeedDocument()) return;
    var f = SelectedFile!;
    // An empty LockedBy means there is nothing to release.
    if (f.LockedBy.Length == 0) { Say(f.Name + " is not checked out", true); return; }
    await Server.Release(ActionFor(f));
    // The message distinguishes releasing your own check-out from releasing someone else's.
    Say(f.LockedBy == User.Name ? "Discarded your check-out of " + f.Name
      : $"Released {f.LockedBy}'s check-out of {f.Name} (administrator)");
    await ReloadKeepingSelection();
  });

  [RelayCommand]
  Task Properties() => Guard(async () =>
  {
    if (!NeedDocument()) return;
    var f = SelectedFile!;
    // Marking is field 0 and each column follows in order, so answers[i + 1] belongs to column i.
    var columns = Rule?.Columns ?? [];
    var fields = new List<FormField>
    {
      new("Marking", f.Doc?.Marking ?? "UNMARKED", listing?.Markings ?? ["UNMARKED"]),
    };
    foreach (var c in columns)
    {
      var value = f.Props.GetValueOrDefault(c.Name, "");
      // Choice columns get an empty first option, so a value can be cleared. Date and user columns
      // get entry hints.
      fields.Add(c.Kind == "choice"
        ? new(c.Name, value, ["", .. c.Choices])
        : new(c.Name, value, Hint: c.Kind == "date" ? "YYYY-MM-DD" : c.Kind == "user" ? "user name" : null));
    }
    var body = columns.Count == 0
      ? f.Name + ". This library has no metadata columns; an administrator adds them in Library settings."
      : f.Name + ". Properties belong to the document, not to a version.";
    var answers = await Ask!(new FormSpec("Document properties", body, "Save", fields));
    if (answers is null) return;
    var props = new Dictionary<string, string> { ["Marking"] = answers[0] };
    for (var i = 0; i < columns.Count; i++) props[columns[i].Name] = answers[i + 1];
    await Server.SetProps(Repo!.Path, f.Path, props);
    Say("Saved properties of " + f.Name);
    await ReloadKeepingSelection();
  });

  [RelayCommand]
  Task DeleteDocument() => Guard(async () =>
  {
    if (!NeedDocument()) return;
    var f = SelectedFile!;
    // The single Comment answer becomes the change comment of the deletion.
    var answer = await Ask!(new FormSpec("Delete document",
      $"Delete {f.Name} from {Branch!.Name}? This is a new change; the document and its history stay in Deleted items and can be restored.",
      "Delete", [new("Comment", Hint: "why (optional)")]));
    if (answer is null) return;
    var change = await Server.DocDelete(ActionFor(f, answer[0]));
    Say($"Deleted {f.Name} (change @{change.Number}). Restore it from Deleted items.");
    // The selection and its panes are cleared because the deleted document no longer exists on the
    // branch.
    SelectedFile = null;
    Details.Clear();
    DetailsTitle = "";
    Versions.Clear();
    Redline.Clear();
    SelectedMarking = "";
    await ReloadKeepingSelection();
  });

  public ObservableCollection<DeletedRowVm> DeletedItems { get; } = [];

  [RelayCommand]
  Task ShowDeleted() => Guard(async () =>
  {
    if (Repo is null || Branch is null) return;
    DeletedItems.Clear();
    // Lists the deleted items of the current folder Dir only.
    foreach (var d in await Server.Deleted(Repo.Path, Branch.Name, Dir)) DeletedItems.Add(new(d));
    CentreTab = DeletedTab;
    Say(DeletedItems.Count == 0 ? "No deleted items in this folder" : $"{DeletedItems.Count} deleted items in this folder");
  });

  [RelayCommand]
  Task RestoreDeleted() => Guard(async () =>
  {
    if (SelectedDeleted is not { } d) { Say("Select a deleted item", true); return; }
    // Unlike ActionFor, this passes the item's LastChange in the fourth slot.
    var change = await Server.DocRestore(new DocAction(Repo!.Path, Branch!.Name, d.Path, d.D.LastChange, ""));
    Say($"Restored {d.Name} as change @{change.Number}");
    // The row is removed locally, and the restored path is handed to ReloadKeepingSelection.
    DeletedItems.Remove(d);
    await ReloadKeepingSelection(d.Path);
  });


  [RelayCommand]
  Task LibrarySettings() => Guard(async () =>
  {
    if (Repo is null) return;
    var existing = Rule;
    // here is true only when the rule is set on this exact folder; otherwise it is inherited from
    // the folder named by existing.Dir.
    var here = existing is not null && existing.Dir == Dir;
    // Writes the columns in the grammar parsed back below. For example, a required choice column
    // Discipline with SE and SW becomes "Discipline:choice=SE|SW!", a date column becomes
    // "Due:date", and a text column is just its name.
    var currentCols = string.Join("; ", (existing?.Columns ?? []).Select(c => c.Kind switch
    {
      "choice" => c.Name + ":choice=" + string.Join("|", c.Choices),
      "text" => c.Name,
      _ => c.Name + ":" + c.Kind,
    } + (c.Required ? "!" : "")));
    var folder = Dir.Length == 0 ? Repo.Path : Repo.Path + "/" + Dir;
    var intro = existing is null ? folder + " has no library rules yet."
      : here ? $"Rules set on {folder} by {existing.SetBy}."
      : $"{folder} inherits the rules of {Repo.Path}/{existing.Dir}. Saving here sets rules on this folder.";
    // Answers come back in field order: 0 mode, 1 check-out, 2 prefix, 3 columns, 4 marking, 5
    // approval.
    var answers = await Ask!(new FormSpec("Library settings", intro + " Rules apply in every lens: desktop, web, CLI and workspace submits.", "Save",
    [
      new("Mode", existing?.Mode ?? "controlled", ["controlled", "collaborative", "(no rules)"]),
      new("Require check-out", existing?.RequireCheckout == false ? "No" : "Yes", ["Yes", "No"]),
      new("Document ID prefix", existing?.IdPrefix ?? "", Hint: "e.g. KES-SE (empty: no IDs)"),
      new("Columns", currentCols, Hint: "Owner:user; Discipline:choice=SE|SW|HW; Due:date; Notes"),
      new("Minimum marking", existing?.MinMarking ?? "UNMARKED", listing?.Markings ?? ["UNMARKED"]),
      new("Require approval to publish", existing?.RequireApproval == true ? "Yes" : "No", ["No", "Yes"]),
    ]));
    if (answers is null) return;
    var columns = new List<LibColumn>();
    // Parses each entry. For example, "Discipline:choice=SE|SW!" gives a required column named
    // Discipline of kind choice with choices [SE, SW], and "Notes" gives a text column. Empty
    // entries are skipped.
    foreach (var spec in answers[3].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
      var required = spec.EndsWith('!');
      var text = required ? spec[..^1] : spec;
      string name, kind;
      List<string> choices = [];
      if (!text.Contains(':')) { name = text.Trim(); kind = "text"; }
      else
      {
        name = text[..text.IndexOf(':')].Trim();
        kind = text[(text.IndexOf(':') + 1)..].Trim();
        // Any kind starting with "choice" is normalised to "choice"; without "=" it has no
        // choices.
        if (kind.StartsWith("choice"))
        {
          choices = kind.Contains('=') ? [.. kind[(kind.IndexOf('=') + 1)..].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)] : [];
          kind = "choice";
        }
      }
      columns.Add(new(name, kind, choices, required));
    }
    // "(no rules)" is sent as an empty mode, and a null reply from SetRule is reported as removal.
    // Check-out is required only for "Yes".
    var rule = new LibraryRule(Repo.Path, Dir,
      answers[0] == "(no rules)" ? "" : answers[0], answers[1] == "Yes", answers[2].Trim(), columns, answers[4]);
    // The length check keeps a shorter answer array from throwing, and treats it as no approval.
    rule = rule with { RequireApproval = answers.Length > 5 && answers[5] == "Yes" };
    var saved = await Server.SetRule(rule);
    Say(saved is null ? "Removed the library rules on " + folder : "Saved library rules on " + folder);
    await LoadFiles();
  });

  [RelayCommand]
  Task NewDepot() => Guard(async () =>
  {
    var a = await Ask!(new FormSpec("New depot", "A depot groups repositories, like a Perforce depot. Only administrators can create depots.", "Create",
      [new("Name", Hint: "e.g. kestrel"), new("Description", Hint: "e.g. Kestrel flight controller")]));
    if (a is null) return;
    // Trims the name and description, then reruns Start so the new depot appears.
    var depot = await Server.DepotCreate(a[0].Trim(), a[1].Trim());
    Say("Created depot //" + depot.Name);
    await Start();
  });

  [RelayCommand]
  Task NewDocumentLibrary(string? parent = null) => Guard(async () =>
  {
    // From a depot or repository node ("//depot", "//depot/repo"): a library repository, or a library in that repository.
    if (parent?.StartsWith("//") == true) { await new LibraryCreation { owner = this, parent = parent }.Create(); return; }
    var a = await Ask!(new FormSpec("New Document Library", "A library lives in one repository. Choose a folder to make it a sub-library.", "Create", [
      new("Parent folder", parent ?? Dir, Hint: "Folder path in the selected repository"),
      new("Name", Hint: "e.g. Requirements"),
      new("Document ID prefix", Hint: "e.g. KES-REQ (empty: no IDs)"),
      new("Mode", "controlled", ["controlled", "collaborative"]),
    ]));
    // Repo is checked only after the form closes, so without one the answers are dropped.
    if (a is null || Repo is null) return;
    // Joins parent and name, then trims slashes. For example, parent "" with name "Req" gives
    // "/Req" and then "Req", while "/docs/" with "Req" gives "docs/Req". The new rule has no
    // required check-out, no columns and the marking "UNMARKED".
    await Server.SetRule(new LibraryRule(Repo.Path, (a[0].Trim().Trim('/') + "/" + a[1].Trim()).Trim('/'), a[3], false, a[2].Trim(), [], "UNMARKED"));
    Say("Created document library " + a[1].Trim());
    await LoadFiles();
  });
}
