/*
 * Holds view state for the shell's review, diff, strata, trace and navigation panes as
 * toolkit-generated observable properties, and keeps row lists in step with that state. Changes to
 * the tools report, current review, diff file filter and review filter each rebuild rows through
 * the generated change hooks. A new report rebuilds the desk rows while the desk is open, and the
 * current review's rows otherwise. Selecting a strata tick refreshes its detail and then asks the
 * current review to show only its diff.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;
using EvviLix.UI.Services;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
    private ShellCommands _commands;

    /// <summary>
    /// Queues the action onto the Avalonia UI thread and returns without waiting for it to run.
    /// </summary>
    private readonly Action<Action> _post = action => Dispatcher.UIThread.Post(action);
    [ObservableProperty]
    private bool toastOpen;

    [ObservableProperty]
    private DiffFileVm? selectedDiffFile;

    [ObservableProperty]
    [NotNull]
    private string? diffFileFilter;

    /// <summary>
    /// A change to DiffSummary also raises a change for HasDiffSummary, so bindings to that derived
    /// flag refresh with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDiffSummary))]
    [NotNull]
    private string? diffSummary;

    [ObservableProperty]
    private ToolsReport? toolsReport;

    partial void OnToolsReportChanged(ToolsReport? value)
    {
        // Only one list is rebuilt per report change, chosen by whether the desk is open at that
        // moment.
        if (DeskOpen) RebuildDeskRows();
        else RebuildCurrentReviewRows();
    }

    [ObservableProperty]
    private Strata? strataMap;

    [ObservableProperty]
    private StrataTick? selectedTick;

    [ObservableProperty]
    [NotNull]
    private string? strataHeader;

    [ObservableProperty]
    [NotNull]
    private string? tickTitle;

    [ObservableProperty]
    [NotNull]
    private string? tickBody;

    [ObservableProperty]
    private TraceRowVm? selectedTraceRow;

    [ObservableProperty]
    [NotNull]
    private string? traceHeader;

    [ObservableProperty]
    [NotNull]
    private string? traceDocument;

    [ObservableProperty]
    private bool traceGapsOnly;

    [ObservableProperty]
    private Composition? selectedComposition;

    [ObservableProperty]
    private string? selectedLinkedBranch;

    [ObservableProperty]
    [NotNull]
    private string? linkedHeader;

    /// <summary>
    /// Both navigation sections start expanded.
    /// </summary>
    [ObservableProperty]
    private bool navMyWorkExpanded = true;

    [ObservableProperty]
    private bool navServerExpanded = true;

    [ObservableProperty]
    [NotNull]
    private string? navWorkspacesHeader;

    [ObservableProperty]
    private bool refreshing;

    [ObservableProperty]
    private bool startupComplete;

    [ObservableProperty]
    [NotNull]
    private string? reviewProgress;

    [ObservableProperty]
    private bool shelvesIncludeSubmitted;

    [ObservableProperty]
    private ReviewRowVm? selectedReview;

    [ObservableProperty]
    [NotNull]
    private string? reviewFilter;

    [ObservableProperty]
    private ShelfRowVm? selectedShelf;

    [ObservableProperty]
    [NotNull]
    private string? reviewHeader;

    [ObservableProperty]
    private int rightTab;

    [ObservableProperty]
    private Review? currentReview;

    [ObservableProperty]
    [NotNull]
    private string? reviewTitle;

    [ObservableProperty]
    [NotNull]
    private string? reviewSubtitle;

    [ObservableProperty]
    [NotNull]
    private string? reviewDescription;

    [ObservableProperty]
    [NotNull]
    private string? reviewText;

    [ObservableProperty]
    private bool deskOpen;

    [ObservableProperty]
    [NotNull]
    private string? deskHeader;

    partial void OnCurrentReviewChanged(Review? value)
    {
        RebuildCurrentReviewRows();
    }

    partial void OnSelectedTickChanged(StrataTick? value)
    {
        // The tick detail is applied before the review is switched to its diff-only view.
        ApplyTickDetail();
        // The null-conditionals make this a no-op when there is no current review or it has no
        // ViewDiffOnly handler.
        CurrentReview?.ViewDiffOnly?.Invoke();
    }

    partial void OnDiffFileFilterChanged(string value)
    {
        RebuildCurrentReviewRows();
    }

    private void RebuildDeskRows()
    {
        // With no report, DeskRows becomes an empty list rather than null; ReviewsOmitShelves
        // leaves shelves out of the rows.
        var reviews = ToolsReport?.ReviewsOmitShelves();
        var filter = ReviewFilter;
        // A null or empty filter keeps every review; any other filter keeps only reviews that
        // ReviewOps.Matches accepts.
        DeskRows = reviews is null
            ? []
            : [.. reviews
                .Where(r => string.IsNullOrEmpty(filter) || ReviewOps.Matches(r, filter))
                .Select(ReviewRowVm.From)];
    }

    partial void OnReviewFilterChanged(string value)
    {
        // Builds rows the same way as RebuildDeskRows but from the new value, and every review
        // goes through ReviewOps.Matches, even when the value is empty.
        var reviews = ToolsReport?.ReviewsOmitShelves();
        DeskRows = reviews is null
            ? []
            : [.. reviews
                .Where(r => ReviewOps.Matches(r, value))
                .Select(ReviewRowVm.From)];
    }
}
