using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using EvviLix.Client;
using EvviLix.UI.App;
using EvviLix.UI.ViewModels;

#pragma warning disable CS8775

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
	// ── centre tabs ───────────────────────────────────────────────
	[ObservableProperty, NotNull] private int centreTab;
	/// <summary>
	/// Starts as an empty string, so the header binding never reads null before the first
	/// assignment.
	/// </summary>
	[ObservableProperty, NotNull] private string centreHeader = "";
	// the changelist picked in the middle column. null = no selection.
	[ObservableProperty] private LedgerRowVm? selectedChange;
	// the version picked in the Version panel. null = no selection.
	[ObservableProperty] private VersionRowVm? selectedVersion;
	// the bottom-panel tab strip.
	[ObservableProperty] private int bottomTab;
	// the Compare bottom panel.
	[ObservableProperty] private string compareTitle;
	[ObservableProperty] private string compareStats;
	// the Version panel's comment of the picked version.
	[ObservableProperty] private string versionComment;
	[ObservableProperty] private string diffTitle;

	// ── dashboard ────────────────────────────────────────────────
	[ObservableProperty] private bool agentOnline;
	[ObservableProperty] private AgentWorkspace? workspace;
	[ObservableProperty] private WsStatus wsStatus;

	// ── changelists panel ────────────────────────────────────────
	// the changelist picked in the middle column; `SubmitDescription` is what its Submit button
	// sends with its files. null = no selection.
	[ObservableProperty] private PendingRowVm? selectedPending;
	[ObservableProperty] private string submitDescription;
	// the middle column's own header.
	[ObservableProperty] private string pendingHeader;

	// The Task Details header.
	[ObservableProperty] private string detailsTitle;
	[ObservableProperty] private string boundTitle;
	// the bottom-panel summary above the Task Details grid.
	[ObservableProperty] private string sectionTitle = "Hover any action to read its plain-English rule, or pick a changelist to see its impact";

	// ── status strip + busy lock ─────────────────────────────────
	[ObservableProperty] private string statusText = "Starting…";
	[ObservableProperty, NotNull] private IBrush? statusBrush;
	// workspace caption — empty until the workspace loads.
	[ObservableProperty] private string statusWorkspace = "";
	// count caption.
	[ObservableProperty] private string statusCount = "";
	// true while an agent call is in flight.
	[ObservableProperty] private bool busy;

	// ── admin ────────────────────────────────────────────────────
	[ObservableProperty] private bool adminOpen;
	[ObservableProperty] private LibraryRule? rule;
	[ObservableProperty] private string pendingDiffTitle;
	[ObservableProperty] private IReadOnlyList<DiffLineVm> pendingDiffLines;
	[ObservableProperty] private string selectedMarking;
	[ObservableProperty] private DeletedRowVm? selectedDeleted;

	// ── background work ──────────────────────────────────────────
	[ObservableProperty] private bool backgroundOpen;
	/// <summary>
	/// Changing this also raises change notifications for ShowBackgroundIndicator,
	/// BackgroundSummary and HasDevMode, so bindings to those derived values refresh. If one of
	/// these attributes is removed, that binding keeps showing the old value.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ShowBackgroundIndicator))]
	[NotifyPropertyChangedFor(nameof(BackgroundSummary))]
	[NotifyPropertyChangedFor(nameof(HasDevMode))]
	private DevMode? devWatcher;
	/// <summary>
	/// Of the derived values, only BackgroundSummary depends on this state, so it is the only one
	/// re-raised.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BackgroundSummary))]
	private string devModeState;
	/// <summary>
	/// Setting or clearing the build refreshes HasReadyBuild, ReadyBuildTitle, ReadyBuildDetail and
	/// BackgroundSummary in one assignment.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasReadyBuild))]
	[NotifyPropertyChangedFor(nameof(ReadyBuildTitle))]
	[NotifyPropertyChangedFor(nameof(ReadyBuildDetail))]
	[NotifyPropertyChangedFor(nameof(BackgroundSummary))]
	private DevBuild? readyBuild;
}
