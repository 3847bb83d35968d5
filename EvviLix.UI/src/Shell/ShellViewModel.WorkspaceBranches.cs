using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>The desktop shell: user · server ⌄ · repository ⌄, the repository explorer and file list, the preview pane
/// with its detail, the source pane, and the agent drawer.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
	[RelayCommand]
	private Task PickWorkspace(WorkspaceRowVm row) => Guard(async () =>
	{
		SwitcherOpen = false;
		if (row == null)
		{
			return;
		}
		if (!row.OnThisServer)
		{
			Say(row.Name + " is on " + row.W.Server + ": connect to that server to use it (File ▸ Connect to server…)", true);
			return;
		}
		await OpenWorkspaceTab(row.W);
	});

	/// <summary>Opens a workspace as its own tab and makes it current, then shows the repository view of its first
	/// lockstep repo (or its first repo).</summary>
	public async Task ChooseWorkspaceAsync(AgentWorkspace ws)
	{
		var tab = AddWsTab(ws);
		// The flag is raised only around this assignment, so the selection made here can be told
		// apart from one the user makes.
		if (!ReferenceEquals(SelectedLeftTab, tab))
		{
			selectingTab = true;
			SelectedLeftTab = tab;
			selectingTab = false;
		}
		SelectedNode = null;
		Workspace = ws;
		SaveWorkspace(ws.Root);
		await LoadWorkspace();
		// A lockstep repo is preferred. With no mappings at all, first is null and the view falls
		// back to ws.Repo below.
		var first = ws.Mappings.FirstOrDefault(m => m.Lockstep) ?? ws.Mappings.FirstOrDefault();
		if (!ReferenceEquals(SelectedLeftTab, tab))
		{
			return; // the user switched away while the workspace loaded: the later switch won, keep its centre tab
		}
		DeskOpen = AdminOpen = CaseOpen = false;
		await Phase("repository view", () => GoToRepo(first?.Repo ?? ws.Repo));
		Say("Workspace " + ws.Name + (ws.IsMulti ? $": {ws.Mappings.Count} repos" + (ws.Lockstep is not null ? ", lockstep on " + ws.Lockstep : "") : ": " + ws.Repo + " ▸ " + ws.Branch), false);
	}

	/// <summary>Synchronous entry: opens the workspace through the guard.</summary>
	public void ChooseWorkspace(AgentWorkspace ws)
	{
		if (ws != null)
		{
			Guard(() => ChooseWorkspaceAsync(ws));
		}
	}

	/// <summary>Shows a workspace repo's repository view without changing its branch: expand to it and open it, carrying the
	/// workspace mapping of the repo or one on the workspace's branch.</summary>
	private async Task GoToRepo(string repo)
	{
		var ws = Workspace;
		if (ws == null)
		{
			return;
		}
		// A repo's top node (Dir "") is preferred over any folder node of the same repo. Nodes sit
		// two levels below each Binder entry.
		var node = Binder.SelectMany(p => p.Children).SelectMany(s => s.Children).FirstOrDefault(n => n.Repo == repo && n.Dir == "")
			?? Binder.SelectMany(p => p.Children).SelectMany(s => s.Children).FirstOrDefault(n => n.Repo == repo);
		if (node == null)
		{
			return;
		}
		// Only the secondary that holds the node is expanded, so the node becomes visible.
		foreach (var secondary in Binder.SelectMany(p => p.Children).Where(sec => sec.Children.Contains(node)))
		{
			secondary.IsExpanded = true;
		}
		// A repo with no mapping opens with an empty folder on the workspace's branch, out of
		// lockstep.
		await Open(node, ws.MappingFor(repo) ?? new WsMapping(repo, "", ws.Branch, false));
	}

	/// <summary>Forwarder for the Workspace-pane repo-row context menu; the row passes itself, or the pane's row is the
	/// selection.</summary>
	[RelayCommand]
	private Task OpenMapping(MappingRowVm row) => Guard(async () =>
	{
		row ??= SelectedMapping;
		if (row != null)
		{
			await GoToRepo(row.M.Repo);
		}
	});

	/// <summary>File ▸ New workspace… (context-switch-ux §7.2): on the web it is the desktop's operation, so name that.</summary>
	[RelayCommand]
	private Task NewWorkspace() => Guard(async () =>
	{
		SwitcherOpen = false;
		if (!await Agent.IsUp())
		{
			Say(OperatingSystem.IsBrowser()
				? "Workspaces are created by the desktop app (the browser cannot reach your computer)"
				: "Workspaces are unavailable: the evvilix executable was not found beside the desktop app", true);
			return;
		}
		var dlg = new NewWorkspaceVm(Server, Agent, User.Name, Repo?.Path, Branch?.Name);
		await dlg.Load();
		// A cancelled dialog and one that created nothing both end here without a message.
		if (!await ShowWorkspaceDialog(dlg) || dlg.Created == null)
		{
			return;
		}
		Say($"Workspace {dlg.Created.Name} ready at {dlg.Created.Root}: {dlg.Created.Mappings.Count} repos" + (dlg.SavedTemplate is not null ? ", saved as template " + dlg.SavedTemplate : ""), false);
		await ChooseWorkspaceAsync(dlg.Created);
		CentreTab = PendingTab;
	});

	/// <summary>Workspace ▸ New branch…: a lockstep branch across the workspace.</summary>
	[RelayCommand]
	private Task NewBranchInWorkspace() => Guard(async () =>
	{
		// False means only that a precondition failed. A cancelled or empty form returns true, so
		// this message is not shown then.
		if (!await NewLockstepBranch())
		{
			Say("New lockstep branch needs a multi-repo workspace with lockstep repos (Workspace ▸ New workspace…)", true);
		}
	});
	private List<WsMapping> LockstepMappings() =>
		Workspace?.Mappings.Where(m => m.Lockstep && m.Pin is null).ToList() ?? new List<WsMapping>();

	/// <summary>Creates a lockstep branch from the current tips in every ticked lockstep repo, then moves the workspace
	/// onto it.</summary>
	private async Task<bool> NewLockstepBranch()
	{
		var ws = Workspace;
		if (ws == null || !ws.IsMulti)
		{
			return false;
		}
		var lockstep = LockstepMappings();
		if (lockstep.Count == 0)
		{
			return false;
		}
		var fields = new System.Collections.Generic.List<FormField>
		{
			new FormField("Name", "", null, "e.g. feature/can-fd"),
			new FormField("Type", "dev", new() { "dev", "release", "task" }),
		};
		fields.AddRange(lockstep.Select(m => new FormField(m.Folder + "  (" + m.Repo + ")", "true", null, "from " + m.Branch, Check: true)));
		var form = await Ask(new FormSpec("New lockstep branch", "Creates the branch in every ticked repo of workspace " + ws.Name
			+ ", each from the branch it is on now, in one step, and moves the workspace to it. Untick a repo to leave it where it is.", "Create", fields));
		if (form == null)
		{
			// A cancel still returns true, so the caller does not report a missing precondition.
			return true;
		}
		// Name and Type fill form[0] and form[1], and the ticks follow in the order of lockstep.
		// With three lockstep repos, they are form[2] to form[4].
		var folders = lockstep.Where((m, i) => form[2 + i] == "true").Select(m => m.Folder).ToList();
		if (folders.Count == 0)
		{
			Say("Tick at least one repo", true);
			return true;
		}
		var made = await Agent.LockstepBranch(ws.Root, form[0].Trim(), form[1], folders);
		Say($"Created {made.Name} in {made.Members.Count} repos (" + string.Join(", ", made.Members.Select(m => m.Repo)) + "); the workspace is on it", false);
		// The workspace is now on the new lockstep branch: refresh its state and the list, then show its branches in the
		// current repository so they can be opened and switched (context-switch-ux §7.9).
		Workspace = null;
		await RefreshWorkspaces(false);
		// With no tab selected this is also true, so the view is left alone.
		if (SelectedLeftTab?.Root != ws.Root)
		{
			return true; // the user moved off this workspace while the transaction ran: theirs wins, do not change the view
		}
		// The workspace is looked up again by root because the refreshed list holds its new state.
		// It is null if it is no longer listed.
		Workspace = Workspaces.FirstOrDefault(w => w.Root == ws.Root);
		await ReloadBranchesAndWorkspace();
		return true;
	}

	/// <summary>Repopulates the current repository's branch list, selects the branch its workspace is on, and reloads the
	/// breadcrumb, file list and preview to match.</summary>
	private async Task ReloadBranchesAndWorkspace()
	{
		if (Repo != null)
		{
			// The name is kept, not the object, because the list is refilled. The workspace
			// mapping's branch wins, then the current branch, then the first branch listed.
			var keep = (Workspace?.MappingFor(Repo.Path)?.Branch ?? Branch?.Name);
			Branches.Clear();
			foreach (var b in await Server.Branches(Repo.Path))
			{
				Branches.Add(b);
			}
			var sel = Branches.FirstOrDefault(b => b.Name == keep) ?? Branches.FirstOrDefault();
			if (sel != Branch)
			{
				// The flag marks this selection as made here. LoadAll below then reloads
				// everything once.
				suppressBranch = true;
				Branch = sel;
				suppressBranch = false;
			}
			await LoadAll();
		}
		else
		{
			await LoadWorkspace();
		}
	}

	/// <summary>Switches the current workspace to another of its branches: on a workspace it is every lockstep repo that
	/// has the branch (the others stay and show as out of lockstep), on a single-repo workspace that repo's branch
	/// (context-switch-ux §7.9). The current branch is not offered, and neither are the agent thread branches, which their
	/// agent chats own.</summary>
	[RelayCommand]
	private Task SwitchWorkspaceBranch() => Guard(async () =>
	{
		if (!NeedWorkspace())
		{
			return;
		}
		var ws = Workspace!;
		System.Collections.Generic.List<string> choices;
		string blurb;
		if (ws.IsMulti)
		{
			// The branch the workspace is on and the agent thread branches are never offered.
			choices = (await Agent.BranchChoices(ws.Root)).Branches.Where(b => b != ws.Lockstep && !IsThreadBranch(b)).ToList();
			blurb = "Moves every lockstep repo of " + ws.Name + " that has the branch; the others stay where they are and show as out of lockstep. Linked branches are listed first. Needs no pending files.";
		}
		else
		{
			choices = (await Server.Branches(ws.Repo!)).Select(b => b.Name).Where(b => b != ws.Branch && !IsThreadBranch(b)).ToList();
			blurb = $"Moves workspace {ws.Name} to another branch of {ws.Repo}. Agent thread branches are not listed: their chats own them. Needs no pending files.";
		}
		if (choices.Count == 0)
		{
			Say("There is no other branch to switch to", true);
			return;
		}
		var form = await Ask(new FormSpec("Switch workspace branch", blurb, "Switch",
			new System.Collections.Generic.List<FormField> { new FormField("Branch", choices[0], choices) }));
		if (form != null)
		{
			await SwitchWorkspace(ws, form[0]);
		}
	});

	/// <summary>The selected repo's own branch: it leaves the lockstep, so branching across the workspace, switching the
	/// workspace and merging stop driving it.</summary>
	[RelayCommand]
	private Task MappingOwnBranch() => Guard(async () =>
	{
		var ws = Workspace;
		if (ws == null || !ws.IsMulti || SelectedMapping is not { } row)
		{
			Say("Select a repo in the workspace pane", true);
			return;
		}
		if (row.M.Pin is not null)
		{
			Say(row.M.Folder + " is pinned; unpin it first", true);
			return;
		}
		var branches = (await Server.Branches(row.M.Repo)).Select(b => b.Name).ToList();
		var form = await Ask(new FormSpec(row.M.Folder + ": own branch",
			"Puts " + row.M.Repo + " on a branch of its own, out of lockstep. New branch, switch and merge then leave it alone until you put it back.",
			"Switch", new() { new FormField("Branch", row.M.Branch, branches) }));
		if (form == null)
		{
			return;
		}
		// Leaving the lockstep also clears any pin.
		await Agent.MappingSet(ws.Root, row.M.Folder, form[0], lockstep: false, pin: null);
		Say(row.M.Folder + " is on " + form[0] + ", out of lockstep", false);
		await RefreshWorkspaces(false);
		await ReloadBranchesAndWorkspace();
	});

	/// <summary>The selected, out-of-lockstep repo back on the linked branch; it errors if that branch has none there.</summary>
	[RelayCommand]
	private Task MappingRejoin() => Guard(async () =>
	{
		var ws = Workspace;
		if (ws == null || !ws.IsMulti || SelectedMapping is not { } row)
		{
			Say("Select a repo in the workspace pane", true);
			return;
		}
		var link = ws.Lockstep;
		if (link is null)
		{
			Say("The workspace has no lockstep branch", true);
			return;
		}
		// This is checked first so the user gets the Add repo hint instead of a failure from the
		// agent.
		if (!(await Server.Branches(row.M.Repo)).Any(b => b.Name == link))
		{
			Say(row.M.Repo + " has no branch " + link + ": use Add repo to linked branch", true);
			return;
		}
		await Agent.MappingSet(ws.Root, row.M.Folder, link, lockstep: true, pin: null);
		Say(row.M.Folder + " is back in lockstep on " + link, false);
		await RefreshWorkspaces(false);
		await ReloadBranchesAndWorkspace();
	});

	/// <summary>Adds another depot's repo to a multi-repo workspace from desktop (context-switch-ux §7.2.5): the repos this
	/// user has that the workspace does not carry, a folder name (default the repo name), and, when the workspace has a
	/// lockstep branch, whether to put the repo on it.</summary>
	[RelayCommand]
	private Task AddRepoToWorkspace() => Guard(async () =>
	{
		var ws = Workspace;
		if (ws == null || !ws.IsMulti)
		{
			Say("Adding repos needs a multi-repo workspace: create one with Workspace ▸ New workspace…", true);
			return;
		}
		// Only repos with no mapping in this workspace are offered.
		var candidates = repos.Select(r => r.Path).Where(p => ws.MappingFor(p) is null).ToList();
		if (candidates.Count == 0)
		{
			Say("Every repo is already in this workspace", true);
			return;
		}
		var lockstep = ws.Lockstep;
		var fields = new System.Collections.Generic.List<FormField>
		{
			new FormField("Repo", candidates[0], candidates),
			new FormField("Folder", "", null, "default: the repo name"),
		};
		if (lockstep is not null)
		{
			fields.Add(new FormField("Add to linked branch " + lockstep, "true", null, "creates the branch in this repo if needed", Check: true));
		}
		var form = await Ask(new FormSpec("Add repo to workspace", "Maps another repo (any depot) into " + ws.Name + ".", "Add", fields));
		if (form == null)
		{
			return;
		}
		// form[2] is read only when the lockstep checkbox was added; the short-circuit keeps it
		// from being read otherwise.
		var link = lockstep is not null && form[2] == "true";
		// An unlinked repo goes on "main", out of lockstep. The final argument asks for the linked
		// branch to be created in the repo when needed.
		await Agent.MappingAdd(ws.Root, new WsMapping(form[0], form[1].Trim(), link ? lockstep! : "main", link), link);
		Say("Added " + form[0] + (link ? " on linked branch " + lockstep : ""), false);
		await RefreshWorkspaces(false);
		if (SelectedLeftTab?.Root != ws.Root)
		{
			return; // the user moved off this workspace while the transaction ran: theirs wins, do not change the view
		}
		Workspace = Workspaces.FirstOrDefault(w => w.Root == ws.Root);
		await LoadWorkspace();
	});

	/// <summary>The "Actual size" item's header, naming the current zoom (context-switch-ux §7.2.2).</summary>
	public string ZoomResetText => $"_Actual size  (now {UiZoom * 100:0}%)";

	/// <summary>Where the desktop remembers its zoom between runs, in the shared home.</summary>
	private static string ZoomFile => Path.Combine(Brand.UserHome, "desktop-zoom.txt");

	/// <summary>The remembered zoom, clamped to the steps the View menu can reach.</summary>
	private static double LoadZoom()
	{
		if (OperatingSystem.IsBrowser())
		{
			return 1; // the web client zooms by its own width rule
		}
		try
		{
			// The invariant culture reads "1.25" the same under every locale.
			if (File.Exists(ZoomFile) && double.TryParse(File.ReadAllText(ZoomFile).Trim(),
				System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
			{
				// ZoomSteps must be ascending and non-empty. A saved value above the last step
				// comes back as the last step.
				return Math.Clamp(z, ZoomSteps[0], ZoomSteps[^1]);
			}
		}
		catch (IOException) { } // an unreadable preference: the home zoom
		catch (UnauthorizedAccessException) { }
		return 1;
	}

	/// <summary>
	/// The 0.001 margin stops a float that sits on a step from counting as below it. At the top
	/// step the zoom stays there.
	/// </summary>
	[RelayCommand] private void ZoomIn() => UiZoom = ZoomSteps.FirstOrDefault(z => z > UiZoom + 0.001, ZoomSteps[^1]);
	/// <summary>
	/// At the lowest step the zoom stays there.
	/// </summary>
	[RelayCommand] private void ZoomOut() => UiZoom = ZoomSteps.LastOrDefault(z => z < UiZoom - 0.001, ZoomSteps[0]);
	[RelayCommand] private void ZoomReset() => UiZoom = 1;
}
