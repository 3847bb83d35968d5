using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;
using EvviLix.UI.ViewModels;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel
{
    partial void OnSelectedNodeChanged(BinderNodeVm? oldValue, BinderNodeVm? newValue)
    {
        var node = newValue;
        if (oldValue != null)
        {
            oldValue.ShowMountActions = false;
        }
        RefreshMountActions(node);
        // Null and placeholder nodes only refresh mount actions; the admin, desk and case flags
        // and the left tab keep their previous state.
        if (node == null || node.IsPlaceholder)
        {
            return;
        }
        // Order matters: a true AdminOpen clears DeskOpen in its handler, and a true DeskOpen
        // clears AdminOpen, so at most one ends up open.
        AdminOpen = node.Kind == NodeKind.Admin;   // admin is a destination, not a repo
        DeskOpen = node.Kind == NodeKind.Desk;     // desk is a destination too
        // Nothing about the case stays presented across nodes: reopening is what loads it.
        CaseOpen = false;
        // The desk takes the My Work tab; every other node gives the row back to
        // the server tab.
        var forNode = DeskOpen ? MyWorkTab : LeftTabs.FirstOrDefault(t => t.Kind == LeftTabKind.Server);
        if (forNode != null && !ReferenceEquals(SelectedLeftTab, forNode))
        {
            // The flag is up only while this assignment runs, so the left-tab handler can tell a
            // change made by node selection from one made by the user; finally lowers it even if
            // the assignment throws.
            selectingTab = true;
            try
            {
                SelectedLeftTab = forNode;
            }
            finally
            {
                selectingTab = false;
            }
        }
        if (AdminOpen || DeskOpen)
        {
            return;
        }
        // Selection owns navigation: landing on a node puts you at the top of it.
        Guard(() => Open(node!));
    }

    partial void OnBranchChanged(BranchRec? value)
    {
        // suppressBranch lets code set Branch without a reload; a null branch never loads.
        if (suppressBranch || value == null)
        {
            return;
        }
        Guard(LoadAll);
    }

    partial void OnLensChanged(string value)
    {
        // the lens picks the sibling's surface: pending is a library-only verb,
        // and a Source lens must never show it because the library was last open.
        OnPropertyChanged(nameof(IsLibrary));
        OnPropertyChanged(nameof(IsSource));
        OnPropertyChanged(nameof(LensText));
        OnPropertyChanged(nameof(ShowWorkspacePending));
        // a lens without pending moves the centre off the pending tab onto the document
        if (CentreTab == PendingTab && !ShowWorkspacePending)
        {
            CentreTab = FilesTab;
        }
        NotifyContext();
        SelectSupportTabs();
        Guard(LoadFiles);
    }

    partial void OnSelectedFileChanged(FileRowVm? value)
    {
        FileHistory.Clear();
        if (value == null || value.IsDir)
        {
            return;
        }
        // Selecting the matching pending row also fires its own diff preview.
        var pending = PendingFile(value);
        if (pending != null)
        {
            SelectedPending = pending;
        }
        lastDocument = (Repo?.Path, value.Path);
        // The document is only rendered while centre tab 1 is up, but lastDocument is recorded
        // either way.
        if (CentreTab == FilesTab)
        {
            Guard(() => ShowFile(value));
        }
    }

    partial void OnFilterChanged(string value)
    {
        ApplyFilter();
    }

    partial void OnCentreTabChanged(int value)
    {
        // The map is reloaded only when it is missing or belongs to another repo path.
        if (value == StrataTab && (StrataMap == null || StrataMap.Repo != Repo?.Path))
        {
            Guard(LoadStrata);
        }
        // Compositions load once, while the list is still empty.
        if (value == LinkedTab && CompositionList.Count == 0)
        {
            Guard(() => LoadCompositions());
        }
        // Deleted and Wiki load on their tab as their commands do; a running command is not started twice.
        if (value == DeletedTab && ShowDeletedCommand.CanExecute(null)) ShowDeletedCommand.Execute(null);
        if (value == WikiTab) Guard(EnsureWikiScopes);
        ContextChanged();
    }

    partial void OnSelectedChangeChanged(LedgerRowVm? value)
    {
        if (value != null)
        {
            LoadChangeDiff(value, BottomTab != HistoryTab, true);
        }
    }

    partial void OnSelectedVersionChanged(VersionRowVm? value)
    {
        // A version list that has not caught up (the grid on a hidden tab) hands back a version of the
        // document selected before: only the selected document's own versions are compared, and the
        // stray one is let go, so that an equal version of that document is a change when it comes back.
        if (value == null || !Versions.Contains(value))
        {
            if (value != null) SelectedVersion = null;
            return;
        }
        Guard(() => CompareVersion(value));
    }

    partial void OnWorkspaceChanged(AgentWorkspace? value)
    {
        OnPropertyChanged(nameof(HasWorkspace));
        OnPropertyChanged(nameof(NoWorkspace));
    }

    partial void OnSelectedPendingChanged(PendingRowVm? value)
    {
        // Stale-request guard: a slower diff must not overwrite a newer selection.
        var pendingRequest = ++pendingDiffRequest;
        // The pane is reset before the null check, so deselecting, or having no workspace root,
        // leaves an empty diff under the prompt title.
        PendingDiffLines = [];
        PendingDiffTitle = "Select a pending file";
        if (value == null || Workspace?.Root is not { } root)
        {
            return;
        }
        PendingDiffTitle = value.Path + "   loading…";
        PreviewPendingFile(root, value.Path, pendingRequest);
    }

    partial void OnAdminOpenChanged(bool value)
    {
        // Runs on both opening and closing.
        WorkOpenChanged();
        if (value)
        {
            // The Work shelf is a single pane: only one destination plate shows
            // at a time.
            DeskOpen = false;
            CaseOpen = false;
            CentreHeader = "Administration";
            Admin.Load();
        }
    }

    partial void OnSelectedMarkingChanged(string value)
    {
        OnPropertyChanged(nameof(HasMarking));
        OnPropertyChanged(nameof(ShowMarking));
        OnPropertyChanged(nameof(SelectedMarkingBrush));
    }

    partial void OnSelectedDiffFileChanged(DiffFileVm? value)
    {
        OnPropertyChanged(nameof(DiffFilePosition));
        ExternalTargetChanged();
        DiffSummary = value?.Summary ?? "";
        if (value == null)
        {
            return;
        }
        Diff.Clear();
        if (value.IsAll)
        {
            // All files still renders every change, bounded per file,
            // rather than leaving the group pane selectable-but-empty.
            foreach (var file in DiffFiles.Where(f => !f.IsAll))
            {
                AddFileLines(file.D, 800, true);
            }
        }
        else
        {
            // A single file gets a larger bound than each file gets under All.
            AddFileLines(value.D, 4000, true);
        }
        // Raised only after the new lines are in place; a null selection never raises it.
        DiffReplaced?.Invoke();
    }

    partial void OnDiffFileFilterChanged(string value) => RefilterDiffFiles();

    partial void OnToolsReportChanged(ToolsReport? value)
    {
        OnPropertyChanged(nameof(ExternalDiffName));
        OnPropertyChanged(nameof(ExternalMergeName));
        OnPropertyChanged(nameof(OpenExternalDiffText));
        OnPropertyChanged(nameof(MergeExternalText));
    }

    partial void OnSelectedTickChanged(StrataTick? value)
    {
        if (value == null)
        {
            TickTitle = "";
            TickBody = "";
            return;
        }
        // The band that contains the tick names the title, so a merge seam reads
        // as what it is without opening the inspector.
        var band = StrataMap?.Bands.FirstOrDefault(b => b.Ticks.Contains(value));
        // band can be null when no band holds the tick; it then renders as empty text.
        TickTitle = $"@{value.Change} · {band?.Name} · {value.Author} · {Time.Utc(value.TimeNs)}";
        var lines = new List<string> { value.Summary };
        if (value.MergeFrom is { } src)
        {
            lines.Add($"Merge seam: {src} up to @{value.MergeUpto}");
        }
        if (value.Docs.Count > 0)
        {
            lines.Add("Documents: " + string.Join(", ", value.Docs));
        }
        lines.Add($"{value.Files} files");
        TickBody = string.Join("\n", lines);
    }

    partial void OnTraceGapsOnlyChanged(bool value) => FillTrace();

    partial void OnSelectedCompositionChanged(Composition? value)
    {
        LinkedBranchList.Clear();
        if (value == null)
        {
            return;
        }
        LinkedBranchList.Add("main");
        foreach (var branch in value.LinkedBranches ?? new List<string>())
        {
            LinkedBranchList.Add(branch);
        }
        // Example: LinkedBranches ["a", "b"] gives main, a, b and selects "a"; null or empty
        // selects "main".
        SelectedLinkedBranch = LinkedBranchList.Count > 1 ? LinkedBranchList[1] : "main";
    }

    partial void OnSelectedLinkedBranchChanged(string value) => Guard(LoadLinkedStatus);

    partial void OnNavMyWorkExpandedChanged(bool value) => OnPropertyChanged(nameof(NavMyWorkChevron));

    partial void OnNavServerExpandedChanged(bool value) => OnPropertyChanged(nameof(NavServerChevron));

    // A shelf is only drawn while the Shelves tab is up.
    partial void OnSelectedShelfChanged(ShelfRowVm? value)
    {
        if (value != null && CentreTab == ShelvesTab)
        {
            Guard(() => ShowShelf(value));
        }
    }

    partial void OnShelvesIncludeSubmittedChanged(bool value) => Guard(LoadShelves);

    // The Review tab alone opens the selected review.
    partial void OnSelectedReviewChanged(ReviewRowVm? value)
    {
        if (value == null || CentreTab != ReviewsTab)
        {
            return;
        }
        Guard(() => ShowReview(value.R.Number));
    }

    partial void OnReviewFilterChanged(string value) => Guard(LoadReviews);

    /// <summary>
    /// The review pane is the whole story: header, subtitle and description,
    /// with the conversation and votes below.
    /// </summary>
    partial void OnCurrentReviewChanged(Review? value)
    {
        OnPropertyChanged(nameof(HasReview));
        OnPropertyChanged(nameof(CanVote));
        OnPropertyChanged(nameof(CanSubmitShelf));
        OnPropertyChanged(nameof(IsPr));
        NotifyMerge();
        // The pull-request facts line travels with the review.
        if (value?.IsPr != true)
        {
            CurrentPr = null;
            PrSummary = "";
        }
        // Cleared before the null check, so a null review leaves both lists empty.
        Votes.Clear();
        Comments.Clear();
        ShowReviewProcess(value);
        if (value == null)
        {
            ReviewTitle = "";
            ReviewSubtitle = "";
            ReviewDescription = "";
            return;
        }
        ReviewTitle = (value.IsPr ? $"Pull request R{value.Number}  " : $"R{value.Number}  ") + value.Title;
        ReviewSubtitle = $"{value.State.ToUpperInvariant()}  ·  {value.Target.Text} on {value.Target.Repo} ▸ {value.Target.Branch}  ·  by {value.Author}, {Time.Relative(value.CreatedNs)}";
        ReviewDescription = value.Description;
        foreach (var v in value.Reviewers)
        {
            Votes.Add(new VoteRowVm(v));
        }
        foreach (var c in value.Comments)
        {
            Comments.Add(new CommentRowVm(c));
        }
    }

    partial void OnDeskOpenChanged(bool value)
    {
        WorkOpenChanged();
        if (value)
        {
            // Same hold one level up: Desk and Administration do not stack.
            AdminOpen = false;   // Desk owns the centre frame.
            Guard(LoadDesk);
        }
    }
}
