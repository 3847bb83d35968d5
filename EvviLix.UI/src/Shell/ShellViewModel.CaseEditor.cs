using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;
using EvviLix.UI.Controls;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
	/// <summary>Reload the open workspace's branches and its agent threads. Thread branches are kept out of
	/// the branch list and shown apart; archived ones live under their own group.</summary>
	private async Task LoadWorkspaceBranches()
	{
		var ws = Workspace;
		// With no workspace, every list is emptied and the thread bindings told, so nothing stale
		// stays on screen.
		if (ws is null) { WorkspaceBranches.Clear(); WorkspaceThreads.Clear(); WorkspaceArchivedThreads.Clear(); NotifyThreads(); return; }
		List<(string Name, string BottomText)> recs;
		string? current;
		try
		{
			if (ws.IsMulti)
			{
				// A lockstep workspace offers every branch the agent lists for its repos.
				var choices = await Agent.BranchChoices(ws.Root);
				recs = choices.Branches.Select(b => (b, "")).ToList();
				current = ws.Lockstep;
				// The lockstep label may be named by no repo yet; it still must be on offer.
				if (current is not null && !recs.Any(r => r.Name == current)) recs.Insert(0, (current, ""));
			}
			else
			{
				var bs = await Server.Branches(ws.Repo!);
				await NoteMergedThreads(ws.Repo!, bs);   // note merged threads before grouping
				// A branch without a head change is shown as "empty".
				recs = bs.Select(b => (b.Name, b.HeadChange is { } h ? $"@{h}" : "empty")).ToList();
				current = ws.Branch;
			}
		}
		catch (EvviLixException ex) { Say(ex.Message, error: true); return; }
		// Everything below is built from data fetched for ws; applying it after the open workspace
		// changed would show another workspace's branches under this one.
		if (Workspace?.Root != ws.Root) return;       // the workspace was changed meanwhile
		// Trunk sorts first because false orders before true; the rest follow by name.
		Reconcile(WorkspaceBranches, recs.Where(b => !IsThreadBranch(b.Name))
			.OrderBy(b => b.Name != "main").ThenBy(b => b.Name, GridSort.Text)
			.Select(b => new WsBranchVm(b.Name, b.BottomText, b.Name == current, false)).ToList());
		var known = WorkspaceThreads.Concat(WorkspaceArchivedThreads).ToList();
		// A thread counts as archived as the binder's Threads group counts it (IsThreadArchived):
		// every chat on it here archived, or, with no chat here, filed away or merged.
		var live = recs.Where(b => IsThreadBranch(b.Name)).OrderBy(b => ThreadLabel(b.Name), GridSort.Text)
			.Select(t => (Vm: new WsBranchVm(t.Name, t.BottomText, t.Name == current, true), Archived: IsThreadArchived(ws.Repo ?? "", t.Name))).ToList();
		Reconcile(WorkspaceThreads, live.Where(t => !t.Archived).Select(t => t.Vm).ToList());
		Reconcile(WorkspaceArchivedThreads, live.Where(t => t.Archived).Select(t => t.Vm).ToList());
		// A lockstep workspace may have no lockstep branch yet, hence "none".
		WorkspaceBranchesHeader = ws.IsMulti
			? $"Lockstep branches · {ws.Name} is on {current ?? "none"}"
			: $"Branches · {ws.Name} is on {current}";
		NotifyThreads();
		// The thread timer is only started once the workspace has threads.
		if (live.Count > 0) { EnsureThreadTimer(); RefreshThreadLights(); }
	}

	/// <summary>Threads section visibility/counts have changed: tell the presenting bindings.</summary>
	private void NotifyThreads()
	{
		OnPropertyChanged(nameof(WorkspaceThreadsHeader));
		OnPropertyChanged(nameof(HasWorkspaceThreads));
		OnPropertyChanged(nameof(WorkspaceArchivedHeader));
		OnPropertyChanged(nameof(HasWorkspaceArchivedThreads));
		OnPropertyChanged(nameof(ShowWsArchivedThreads));
	}

	/// <summary>Switch the workspace to the chosen branch after asking. Lockstep workspaces move every repo
	/// that has the branch.</summary>
	[RelayCommand]
	private Task SwitchToBranch(WsBranchVm b) => Guard(async () =>
	{
		if (b is null || !NeedWorkspace()) return;
		var ws = Workspace!;
		if (b.IsThread)
		{
			Say($"{ThreadLabel(b.Name)} is an agent thread: its chats own it, so the workspace does not switch to it. Click its status icon to open the chats.", error: true);
			return;
		}
		if (b.IsCurrent) { Say($"{ws.Name} is already on {b.Name}", error: false); return; }
		var from = ws.IsMulti ? ws.Lockstep ?? "no lockstep branch" : ws.Branch!;
		var answers = await Ask(new FormSpec($"Switch to {b.Name}",
			ws.IsMulti ? $"Moves every lockstep repo of {ws.Name} from {from} to {b.Name}; repos without that branch stay where they are. Needs no pending files."
			: $"Moves {ws.Name} from {from} to {b.Name}. Needs no pending files.", "Switch", []));
		if (answers is null) return;
		await SwitchWorkspace(ws, b.Name);
	});

	/// <summary>The Branches column offers switching only when the picked row is an ordinary branch of the
	/// open workspace's repo and not the one already in use; lockstep workspaces are never offered it.</summary>
	public bool CanSwitchWorkspaceTo(BinderNodeVm node)
	{
		var ws = Workspace;
		return ws is not null && !ws.IsMulti && node.Branch is { } b && !IsThreadBranch(b)
			&& node.Repo == ws.Repo && b != ws.Branch;
	}

	[RelayCommand]
	private Task SwitchWorkspaceToNode(BinderNodeVm node) => Guard(async () =>
	{
		if (node?.Branch is null || !CanSwitchWorkspaceTo(node)) return;
		// The branch check already ran in CanSwitchWorkspaceTo, so the row can be built as not
		// current.
		await SwitchToBranch(new WsBranchVm(node.Branch, "", false, false));
	});

	/// <summary>Move the workspace to the branch, then reopen it from the refreshed workspace list and
	/// reload.</summary>
	private async Task SwitchWorkspace(AgentWorkspace ws, string branch)
	{
		// This is refused here too, so no caller can move a workspace onto a thread branch.
		if (IsThreadBranch(branch)) throw new InvalidOperationException("Agent thread branches belong to their chats; switch the workspace to another branch.");
		await Agent.Switch(ws.Root, branch);
		Say($"Workspace {ws.Name} switched to {branch}", error: false);
		// The old record is stale after a switch. Clearing it stops anything from using it while
		// the list refreshes.
		Workspace = null;                            // reopen below from the re-read record
		await RefreshWorkspaces(false);
		if (SelectedLeftTab?.Root != ws.Root) return;   // the control room was closed meanwhile
		Workspace = Workspaces.FirstOrDefault(w => w.Root == ws.Root);
		await ReloadBranchesAndWorkspace();
	}

	// ---------------------------------------------------------------- case editor
	public string[] CaseKinds => ItemKinds;
	public string[] CaseStates => ItemStates;
	public string[] CaseSeverities { get; } = ItemSeverities;

	/// <summary>
	/// The body is read-only while an old version is shown or an enhancement is running.
	/// </summary>
	public bool CaseBodyReadOnly => ViewingVersion || CaseEnhancing;

	public string EnhanceDescriptionText => CaseEnhancing ? "Enhancing…" : "Enhance with Agent";

	public bool CaseHasUnsavedEdits
	{
		get
		{
			// While a save is in flight the ticket counts as unsaved until the server has
			// answered.
			if (CaseSaving) return true;
			if (CurrentCase is not { } ccSav) return false;
			// When viewing a version the editors show that version, so the remembered live values
			// are compared instead. No remembered values means nothing is pending.
			return ViewingVersion
				? liveFields is not null && Differs(liveFields, Of(ccSav.Item))
				: Differs(Snapshot(), Of(ccSav.Item));
		}
	}

	private static FieldSet Of(WorkItem it) => new(
		it.Title,
		it.Body,
		it.Kind,
		it.State,
		it.Severity,
		it.Assignee,
		it.FoundIn,
		string.Join(", ", it.Labels));

	private FieldSet Snapshot() => new(
		EdTitle ?? "",
		EdBody ?? "",
		EdKind ?? "",
		EdState ?? "",
		EdSeverity ?? "",
		EdAssignee ?? "",
		EdFoundIn ?? "",
		EdLabels ?? "");

	private static List<string> SplitLabels(string s)
		=> [.. s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

	/// <summary>
	/// Labels are compared as trimmed lists, so "a,b" and " a , b ," are equal; order still
	/// matters. The title ignores surrounding spaces.
	/// </summary>
	private static bool Differs(FieldSet a, FieldSet b)
		=> a.Title.Trim() != b.Title.Trim()
			|| a.Body != b.Body
			|| a.Kind != b.Kind
			|| a.State != b.State
			|| a.Severity != b.Severity
			|| a.Assignee != b.Assignee
			|| a.FoundIn != b.FoundIn
			|| !SplitLabels(a.Labels).SequenceEqual(SplitLabels(b.Labels));

	private void ApplyFields(FieldSet f)
	{
		// Assignments below raise field edits; the flag keeps them from being counted or
		// committed. The finally clears it even if a setter throws.
		loadingFields = true;
		try
		{
			EdTitle = f.Title;
			EdBody = f.Body;
			EdKind = f.Kind;
			EdState = f.State;
			EdSeverity = f.Severity;
			EdAssignee = f.Assignee;
			EdFoundIn = f.FoundIn;
			EdLabels = f.Labels;
		}
		finally
		{
			loadingFields = false;
		}
		OnPropertyChanged(nameof(CaseHasUnsavedEdits));
		UpdateSaveState();
	}

	/// <summary>A field of the open ticket changed: refresh the unsaved marker and the save indicator, and
	/// commit at once when asked to.</summary>
	private void FieldEdited(bool commit)
	{
		OnPropertyChanged(nameof(CaseHasUnsavedEdits));
		// The marker above is refreshed even while fields load, but only real edits on the live
		// ticket touch the save state.
		if (loadingFields || ViewingVersion || CurrentCase is null) return;
		UpdateSaveState();
		if (commit) CommitCaseFields();
	}

	/// <summary>The Kind/State/Severity combos. A null value is a binding's write, never a choice: put the
	/// shown value back instead of counting it as an edit.</summary>
	private void ComboEdited(string? value, Action<WorkItem> restore)
	{
		if (value is null)
		{
			if (!loadingFields)
				// Put the shown value back once the binding's write has passed.
				Dispatcher.UIThread.Post(() =>
				{
					var v = ViewingVersion ? SelectedTicketVersion?.Item : CurrentCase?.Item;
					if (v is null) return;
					loadingFields = true;
					try { restore(v); } finally { loadingFields = false; }
					OnPropertyChanged(nameof(CaseHasUnsavedEdits));
					UpdateSaveState();
				});
			return;
		}
		FieldEdited(commit: true);
	}

	/// <summary>
	/// Saving takes precedence over the unsaved marker, and nothing is shown while viewing a
	/// version.
	/// </summary>
	private void UpdateSaveState()
		=> CaseSaveState = CurrentCase is null || ViewingVersion ? ""
			: CaseSaving ? "Saving…"
			: CaseHasUnsavedEdits ? "● Unsaved"
			: "✓ Saved";

	/// <summary>Write the open ticket's changed field values back. Only fields that differ from the ticket
	/// are sent; a save asked for while one is in flight runs once more after it, and the ticket is then
	/// re-shown keeping what was being typed.</summary>
	public async Task CommitCaseFields()
	{
		if (ViewingVersion || CurrentCase is not { } cur) return;
		var it = cur.Item;
		// The flag makes one more pass run after the current save, whatever number of edits
		// arrived meanwhile.
		if (CaseSaving) { saveAgain = true; return; }   // rare: user typed while it flew; coalesce one pass

		// Snapshot turns an empty combo or assignee into "", which would read as clearing the
		// field. Falling back to the ticket's own value keeps those out of the edit.
		var ed = Snapshot() with
		{
			Kind = EdKind ?? it.Kind,
			State = EdState ?? it.State,
			Severity = EdSeverity ?? it.Severity,
			Assignee = EdAssignee ?? it.Assignee,
		};
		if (ed.Title.Trim().Length == 0)
		{
			Say("A ticket needs a title", error: true);
			return;
		}
		var labels = SplitLabels(ed.Labels);
		// A null member means "leave as is", so only changed fields are sent. The title is trimmed
		// before comparing.
		var changedEdits = new ItemEdit
		{
			Title = ed.Title.Trim() == it.Title ? null : ed.Title.Trim(),
			Body = ed.Body == it.Body ? null : ed.Body,
			Kind = ed.Kind == it.Kind ? null : ed.Kind,
			State = ed.State == it.State ? null : ed.State,
			Severity = ed.Severity == it.Severity ? null : ed.Severity,
			Assignee = ed.Assignee == it.Assignee ? null : ed.Assignee,
			FoundIn = ed.FoundIn == it.FoundIn ? null : ed.FoundIn,
			Labels = labels.SequenceEqual(it.Labels) ? null : labels,
		};
		// Nothing differs, so no request is sent; only the indicator is refreshed.
		if (changedEdits.Title is null
			&& changedEdits.Body is null
			&& changedEdits.Kind is null
			&& changedEdits.State is null
			&& changedEdits.Severity is null
			&& changedEdits.Assignee is null
			&& changedEdits.FoundIn is null
			&& changedEdits.Labels is null)
		{
			UpdateSaveState();
			return;
		}
		CaseSaving = true;
		try
		{
			await Server.ItemUpdate(it.Number, changedEdits);
			await ReloadCaseKeeping(it.Number, ed);
			Say($"#{it.Number}: saved", error: false);
		}
		catch (EvviLixException ex)
		{
			Say(ex.Kind == "unreachable" ? $"Cannot reach the server: {ex.Message}" : $"Not saved: {ex.Message}", error: true);
		}
		catch (Exception ex)
		{
			Say($"Not saved: {ex.Message}", error: true);
		}
		finally
		{
			CaseSaving = false;
		}
		// This runs after the finally so CaseSaving is false again and the rerun is not coalesced
		// into itself. It also runs when the save failed, and it reads the editors as they are
		// now.
		if (saveAgain) { saveAgain = false; await CommitCaseFields(); }
	}

	[RelayCommand]
	private Task SaveCase() => CommitCaseFields();

	/// <summary>Re-show the ticket after a save, keeping what the person was typing: a field still holding
	/// exactly the value just saved takes the fresh reading, any other keeps the draft.</summary>
	private async Task ReloadCaseKeeping(ulong n, FieldSet saved)
	{
		// If a version came into view during the save, the editors hold that version, so the draft
		// is the remembered live values.
		var mine = ViewingVersion ? liveFields ?? saved : Snapshot();
		await ShowCase(n, null);
		var fresh = Snapshot();
		// Worked case: saved Title "Crash", and the editor now holds "Crash on load". That title
		// differs from what was saved, so the draft is kept. A field still equal to the saved
		// value takes the server's reading.
		ApplyFields(new FieldSet(
			mine.Title != saved.Title ? mine.Title : fresh.Title,
			mine.Body != saved.Body ? mine.Body : fresh.Body,
			mine.Kind != saved.Kind ? mine.Kind : fresh.Kind,
			mine.State != saved.State ? mine.State : fresh.State,
			mine.Severity != saved.Severity ? mine.Severity : fresh.Severity,
			mine.Assignee != saved.Assignee ? mine.Assignee : fresh.Assignee,
			mine.FoundIn != saved.FoundIn ? mine.FoundIn : fresh.FoundIn,
			mine.Labels != saved.Labels ? mine.Labels : fresh.Labels));
	}

	/// <summary>Build the version list for a freshly shown ticket and put the view on its current version.</summary>
	private void LoadCaseVersions(CaseFile cf)
	{
		liveFields = null;
		ViewingVersion = false;
		var all = (cf.Versions ?? []).Append(cf.Item).ToList();   // oldest first; the last is the live ticket
		var list = new List<TicketVersion>();
		for (var i = 0; i < all.Count; i++)
		{
			// Passing null for version 1 makes it a creation with no changes listed.
			var (said, fields) = Compare(i > 0 ? all[i - 1] : null, all[i]);
			// Who made the change: the comment written with that version; version 1 falls back to the
			// ticket's author.
			var who = all[i].Comments.Where(c => c.TimeNs == all[i].UpdatedNs).Select(c => c.User).FirstOrDefault()
				?? (i == 0 ? all[i].CreatedBy : "");
			list.Add(new TicketVersion(all[i], i + 1, all.Count, said, fields, who));
		}
		// The list always holds at least the live ticket, so list[0] exists.
		list.Reverse();                            // newest first for the list
		ApplyFields(Of(cf.Item));
		OnPropertyChanged(nameof(CaseHasUnsavedEdits));
		TicketVersions = list;
		// Assigning the same instance raises no change, so the view is refreshed directly.
		if (ReferenceEquals(SelectedTicketVersion, list[0])) ShowTicketVersion(list[0]);
		else SelectedTicketVersion = list[0];
	}

	/// <summary>What one version changed over the one before it, in plain words, plus which field families
	/// differ for edit tinting. Version 1 is the creation (no changes).</summary>
	private static (List<string> Said, HashSet<string> Fields) Compare(WorkItem? a, WorkItem b)
	{
		var said = new List<string>();
		var fields = new HashSet<string>();
		if (a is null) return (said, fields);   // creation
		void eq(string family, string label, string x, string y)
		{
			if (x == y) return;
			fields.Add(family);
			said.Add(line(label, x, y));
		}
		eq("title", "Title", a.Title, b.Title);
		if (a.Body != b.Body) { said.Add("Description edited"); fields.Add("body"); }
		eq("kind", "Kind", a.Kind, b.Kind);
		eq("state", "State", a.State, b.State);
		eq("severity", "Severity", a.Severity, b.Severity);
		eq("assignee", "Assignee", a.Assignee, b.Assignee);
		eq("foundin", "Found in", a.FoundIn, b.FoundIn);
		eq("labels", "Labels", string.Join(", ", a.Labels), string.Join(", ", b.Labels));
		// Except reports only additions; removed links, documents, attachments and comments
		// produce no line.
		foreach (var ch in b.Changes.Except(a.Changes)) said.Add($"Linked change @{ch}");
		foreach (var doc in b.Docs.Except(a.Docs)) said.Add("Bound " + Path.GetFileName(doc));
		foreach (var at in (b.Attachments ?? []).Where(at => (a.Attachments ?? []).All(x => x.Id != at.Id)))
			said.Add($"Attached {at.Name}");
		foreach (var c in b.Comments.Where(c => a.Comments.All(x => x.Id != c.Id)))
			said.Add("Comment: " + Shorten(c.Text.Split('\n')[0]));
		return (said, fields);

		string line(string label, string from, string to)
			=> string.IsNullOrEmpty(from) ? $"{label} set to {to}"
				: string.IsNullOrEmpty(to) ? $"{label} cleared (was {from})"
				: $"{label} {from} → {to}";
	}

	/// <summary>Swap the body/title/fields to a version, or back to the live ticket.</summary>
	private void ShowTicketVersion(TicketVersion? v)
	{
		if (v is null) return;
		var current = v.IsCurrent;
		// Live values are captured only when leaving the live ticket. Stepping between old
		// versions keeps the first capture.
		if (!ViewingVersion && CurrentCase is not null) liveFields = Snapshot();   // remember the live values
		ViewingVersion = !current;
		// Coming back to the current version puts back what was typed before viewing started.
		ApplyFields(current ? liveFields ?? Of(v.Item) : Of(v.Item));
		if (current) liveFields = null;
		var it = v.Item;
		// A version not in the list gives -1, which disables both stepping buttons.
		var position = TicketVersions.IndexOf(v);   // list is newest-first
		CanNewerVersion = position > 0;
		CanOlderVersion = position >= 0 && position < TicketVersions.Count - 1;
		VersionBanner = ViewingVersion
			? $"Viewing version {v.Number} of {v.Total} (read-only) · {Time.Utc(it.UpdatedNs)}"
				+ (v.Who.Length > 0 ? " · " + v.Who : "")
			: "";
		// Version 1 is not "no changes": it is how the ticket began.
		VersionChanges = v.Number == 1 ? "This is the ticket as it was created."
			: v.Changes.Count == 0 ? "No field changes in this version."
			: "Changed in this version: " + string.Join(" · ", v.Changes);
		// Field families the selected version differs in, shown as a highlight marker above each field.
		ChTitle = ViewingVersion && v.Fields.Contains("title");
		ChBody = ViewingVersion && v.Fields.Contains("body");
		ChKind = ViewingVersion && v.Fields.Contains("kind");
		ChState = ViewingVersion && v.Fields.Contains("state");
		ChSeverity = ViewingVersion && v.Fields.Contains("severity");
		ChAssignee = ViewingVersion && v.Fields.Contains("assignee");
		ChFoundIn = ViewingVersion && v.Fields.Contains("foundin");
		ChLabels = ViewingVersion && v.Fields.Contains("labels");
		CaseTitle = $"#{it.Number}  {it.Title}";
		CaseBody = it.Body;
		CaseSubtitle = $"#{it.Number} · {it.Kind} · {it.State} · opened by {it.CreatedBy} · {v.Total} version{(v.Total == 1 ? "" : "s")}";
		CaseFields.Clear();
		CaseFields.Add(new("Scope", it.Scope.Length > 0 ? it.Scope : "server"));
		if (it.Parent is { } p) CaseFields.Add(new("Parent", $"#{p}"));
		CaseFields.Add(new("Updated", Time.Utc(it.UpdatedNs)));
		if (ViewingVersion)   // while viewing a version, show what that version linked
		{
			if (it.Changes.Count > 0) CaseFields.Add(new("Changes", string.Join(", ", it.Changes.Select(c => $"@{c}"))));
			if (it.Docs.Count > 0) CaseFields.Add(new("Documents", string.Join("\n", it.Docs)));
		}
		caseAgentRows.Clear();
		RefreshCaseAgent(null);
		CaseHistory.Clear();
		// While viewing a version, comments are limited to what existed at that version.
		IEnumerable<ReviewComment> history = ViewingVersion && CurrentCase is not null
			? CurrentCase.Item.Comments.Where(c => c.TimeNs <= it.UpdatedNs)
			: it.Comments;
		foreach (var c in history.Reverse()) CaseHistory.Add(new(c));
	}

	/// <summary>Step to an older version.</summary>
	[RelayCommand]
	private void OlderVersion()
	{
		var i = SelectedTicketVersion is null ? -1 : TicketVersions.IndexOf(SelectedTicketVersion);
		if (i >= 0 && i < TicketVersions.Count - 1) SelectedTicketVersion = TicketVersions[i + 1];
	}

	/// <summary>Step to the next newer version.</summary>
	[RelayCommand]
	private void NewerVersion()
	{
		var i = SelectedTicketVersion is null ? -1 : TicketVersions.IndexOf(SelectedTicketVersion);
		if (i > 0) SelectedTicketVersion = TicketVersions[i - 1];
	}

	/// <summary>One click back to the live ticket from anywhere in its history.</summary>
	[RelayCommand]
	private void BackToCurrentVersion()
	{
		if (TicketVersions.Count > 0) SelectedTicketVersion = TicketVersions[0];   // newest first
	}

	/// <summary>Make the version on screen the current one again as a new save, with a
	/// "Restored version N" comment.</summary>
	[RelayCommand]
	private Task RestoreTicketVersion() => Guard(async () =>
	{
		// Only an older version can be restored, and only with a ticket open.
		if (SelectedTicketVersion is not { IsCurrent: false } v || CurrentCase is not { } cur) return;
		var it = v.Item;
		// Every field is sent, not just the differing ones, so the new save matches the version
		// exactly.
		await Server.ItemUpdate(cur.Item.Number, new ItemEdit
		{
			Title = it.Title,
			Body = it.Body,
			Kind = it.Kind,
			State = it.State,
			Severity = it.Severity,
			Assignee = it.Assignee,
			FoundIn = it.FoundIn,
			Labels = [.. it.Labels],
			Comment = $"Restored version {v.Number} of {v.Total}",
		});
		await ShowCase(cur.Item.Number, null);
		Say($"#{cur.Item.Number}: restored version {v.Number} as a new version", error: false);
	});

	public ObservableCollection<TicketAttachmentVm> CaseAttachments { get; } = [];
}
