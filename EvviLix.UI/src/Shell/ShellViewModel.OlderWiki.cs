/*
 * Holds the observable state of the shell's wiki reader, editor and conflict views, plus the
 * review, work item, matrix and recording panels. Generated property setters call the partial
 * change handlers here, which turn a newly set value into display strings, visibility flags and
 * command enablement. Choosing a wiki page starts an asynchronous load without waiting for it.
 * Setting the current page rebuilds its title, meta line and text, and matches its revision
 * against the loaded revision rows.
 */
using System.Runtime.InteropServices;
using EvviLix.Client;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;
using EvviLix.UI.Pages;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
    // ---------- Updates ----------
    [ObservableProperty] public bool canOlderVersion;
    [ObservableProperty] private bool canNewerVersion;

    [ObservableProperty] private string caseAttachmentsHeader;
    [ObservableProperty] private bool caseHasAttachments;
    
    [ObservableProperty] private bool recording;

    [ObservableProperty] private bool recordingPaused;

    partial void OnRecordingPausedChanged(bool value)
    {
        // The label names the action now available: while paused it reads "Resume", otherwise
        // "Pause".
        RecordingToggleText = value ? "Resume" : "Pause";
    }

    [ObservableProperty] private bool recordingBusy;

    [ObservableProperty] private string recordingTime;

    [ObservableProperty] private WikiScopeVm? wikiScope;
    
    partial void OnWikiScopeChanged(WikiScopeVm? value)
    {
        // A new scope, null included, rebuilds the section list for that scope.
        RefreshWikiSections(value);
    }
    
    [ObservableProperty]
    private WikiInfo? selectedWikiPage;

    partial void OnSelectedWikiPageChanged(WikiInfo? value)
    {
        // The load is discarded rather than awaited, so this handler returns before the page
        // arrives.
        _ = LoadWikiPageAsync(value);
    }

    [ObservableProperty] private WikiPage? wikiCurrent;

    /// <summary>
    /// Every wiki display field is rewritten from the page, with placeholders when the page is
    /// null.
    /// </summary>
    partial void OnWikiCurrentChanged(WikiPage? value)
    {
        WikiTitle = value?.Title ?? "(no page)";
        // The hash is cut to at most eight characters; for RevSeq 5 and head "abcdef1234" this
        // gives "rev seq 5   head abcdef12", and a shorter hash is shown whole.
        WikiMeta = value is null
            ? string.Empty
            : $"rev seq {value.RevSeq}   head {value.HeadHash[..Math.Min(8, value.HeadHash.Length)]}";
        WikiText = value?.Text ?? string.Empty;

        // The selection is cleared first, so a page whose RevSeq matches no row keeps no stale
        // revision selected; the first matching row wins.
        SelectedWikiRev = null;
        if (value is not null)
        {
            foreach (var r in WikiRevs)
            {
                if (r.Seq == value.RevSeq) { SelectedWikiRev = r; break; }
            }
        }
    }

    [ObservableProperty] private string wikiTitle = "(no page)";
    [ObservableProperty] private string wikiMeta = string.Empty;
    [ObservableProperty] private string wikiText = string.Empty;

    [ObservableProperty] private string wikiMode = "Reader";

    partial void OnWikiModeChanged(string value)
    {
        // "Editor" shows only the editor and "Conflict" only the conflict view; any other string,
        // "Reader" included, shows the reader.
        bool authoring = value is "Editor" or "Conflict";
        ShowReader = !authoring;
        ShowEditor = value == "Editor";
        ShowConflict = value == "Conflict";
        // Both casts assume RelayCommand instances; the null checks skip notification while a
        // command is unassigned.
        if (SwitchEditorCommand is not null)
            ((RelayCommand)SwitchEditorCommand).NotifyCanExecuteChanged();
        if (SwitchConflictCommand is not null)
            ((RelayCommand)SwitchConflictCommand).NotifyCanExecuteChanged();
    }

    [ObservableProperty] private string wikiEditTitle = string.Empty;

    partial void OnWikiEditTitleChanged(string value)
    {
        // A title edit refreshes the preview and rechecks whether page creation may run.
        RefreshPreview();
        CreatePageCommand?.NotifyCanExecuteChanged();
    }

    [ObservableProperty] private string wikiEditText = string.Empty;
    partial void OnWikiEditTextChanged(string value) => RefreshPreview();

    [ObservableProperty] private string wikiEditComment = string.Empty;

    [ObservableProperty] private WikiRevRowVm? selectedWikiRev;

    [ObservableProperty] private string wikiBanner = string.Empty;

    partial void OnWikiBannerChanged(string value)
    {
        // The match ignores case, so "error: save failed" sets the error flag, while "Saved" or
        // null clears it.
        IsBannerError = value is not null && value.StartsWith("Error", StringComparison.OrdinalIgnoreCase);
    }

    // ---------- Document Center ----------
    [ObservableProperty] private string wikiFilter = string.Empty;

    /// <summary>
    /// Each change to the filter text re-filters the page list.
    /// </summary>
    partial void OnWikiFilterChanged(string value) => RefreshWikiPages();

    [ObservableProperty] private IReadOnlyList<string> wikiTitles = Array.Empty<string>();

    [ObservableProperty] private IReadOnlyList<string> wikiSlugs = Array.Empty<string>();

    // ---------- Review Board ----------
    [ObservableProperty] private string wikiEditStatus = "no edit session";
    [ObservableProperty] private bool wikiHasDraft;

    [ObservableProperty] private WikiPage? wikiConflict;

    partial void OnWikiConflictChanged(WikiPage? value)
    {
        // A null conflict returns early and leaves the previous conflict fields in place.
        if (value is null) return;
        ConflictTitle = value.Title;
        LocalText = value.Text;
        RemoteText = string.Empty;
        // The merge text starts as a copy of the local text, and the remote side starts empty.
        MergedText = value.Text;
    }

    [ObservableProperty] private PrStatus? currentPr;

    partial void OnCurrentPrChanged(PrStatus? value)
    {
        if (value is null)
        {
            PrSummary = "PR: none";
        }
        else
        {
            // The id is cut to eight characters, e.g. "PR: 1a2b3c4d  Open  risk=Low  approvals=2".
            PrSummary = $"PR: {value.PrId[..Math.Min(8, value.PrId.Length)]}  {value.Status}  " +
                        $"risk={value.Risk}  approvals={value.ApprovalCount}";
        }
        // The review buttons are refreshed for both null and non-null status.
        RefreshReviewButtons();
    }

    [ObservableProperty] private string prSummary = "PR: none";

    [ObservableProperty] private ItemRowVm? selectedWorkItem;

    partial void OnSelectedWorkItemChanged(ItemRowVm? value)
    {
        // Clearing the selection empties both detail texts.
        ItemDetailUlidText = value?.ItemUlid ?? string.Empty;
        ItemDetailDigestText = value?.StateDigest ?? string.Empty;
    }

    // ---------- Work Item Board ----------
    [ObservableProperty] private string itemKindFilter = string.Empty;

    /// <summary>
    /// The kind and state filters both re-run the same item filtering.
    /// </summary>
    partial void OnItemKindFilterChanged(string value) => ApplyItemFilter();

    [ObservableProperty] private string itemStateFilter = string.Empty;

    partial void OnItemStateFilterChanged(string value) => ApplyItemFilter();

    [ObservableProperty] private string itemSearch = string.Empty;

    [ObservableProperty] private string matrixHeader = "## Summary";

    [ObservableProperty] private MatrixRowVm? selectedMatrixRow;

    partial void OnSelectedMatrixRowChanged(MatrixRowVm? value)
    {
        // A null row keeps the last shown matrix details instead of blanking them.
        if (value is null) return;
        MatrixHasCheck      = value.HasCheck;
        MatrixCheck         = value.Check;
        MatrixRequirement   = value.Requirement;
        MatrixEvidenceKind  = value.EvidenceKind;
        MatrixEvidencePath  = value.EvidencePath;
        MatrixEvidenceDigest = value.EvidenceDigest;
        MatrixLastChecked   = value.LastChecked;
    }

    [ObservableProperty] private BaselineRowVm? selectedBaseline;
    
}
