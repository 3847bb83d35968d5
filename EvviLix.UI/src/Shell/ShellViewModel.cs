/*
 * Holds the observable state behind the workbench shell: the open binder, repository and branch,
 * file lists, diffs, pending changes, reviews, tickets, wiki pages, recordings and status bar. The
 * constructor needs a signed-in ServerClient and the server's Hello, builds an AgentClient and an
 * AdminViewModel from them, and starts every list empty. Most fields carry CommunityToolkit's
 * ObservableProperty attribute, so the source generator turns each one into a public property that
 * raises PropertyChanged when set. Integer tab constants give meaning to the CentreTab and
 * BottomTab values, and several DispatcherTimer fields hold timers that, when created, tick on the
 * UI thread.
 */
using Avalonia.Threading;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;
using EvviLix.UI.Binder;
using EvviLix.UI.ViewModels;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
	/// <summary>
	/// Fails with an EvviLixException carrying the code "invalid" when server.User is null, so a
	/// view model only exists for a signed-in session.
	/// </summary>
	public ShellViewModel(ServerClient server, Hello hello)
	{
		Server = server;
		Agent = new AgentClient(server);
		User = server.User ?? throw new EvviLixException("invalid", "Sign in before opening the workbench");
		ServerName = hello.ServerName;
		ServerVersion = hello.ServerVersion;
		// Collection expressions give each of these list properties an empty collection, so
		// bindings never meet null before the first load.
		Binder = []; Branches = []; Files = []; Ledger = []; Versions = []; Redline = [];
		FileHistory = []; Diff = []; Pending = []; Details = []; Bound = []; SectionInfo = [];
		// OperatingSystem.IsBrowser is true when running as WebAssembly in a browser, which turns
		// external tools off there.
		ExternalToolsAvailable = !OperatingSystem.IsBrowser();
		// Created last, so every property assigned above already holds its value when
		// AdminViewModel receives this object.
		Admin = new AdminViewModel(this);
	}

	ArtifactScan? lastScan;
	string? scanRoot;
	int scanGeneration;
	long diffRequest;
	long issueRequest;
	bool syncingItemRow;

	/// <summary>
	/// With ObservableProperty, a field such as selectedNode becomes a generated SelectedNode
	/// property that raises change notification and calls the partial OnSelectedNodeChanged hooks.
	/// </summary>
	[ObservableProperty] private BinderNodeVm? selectedNode;
	[ObservableProperty] private string binderTitle = "No binder open";
	[ObservableProperty] private string binderSource = "";

	BinderFile? binderDef;
	List<RepoRec> repos = new();
	List<DocumentLibrary> libraries = new();

	[ObservableProperty] private RepoRec? repo;
	[ObservableProperty] private BranchRec? branch;
	[ObservableProperty] private string dir = "";
	/// <summary>
	/// The leading " · " joins this text onto other header text rather than standing alone.
	/// </summary>
	[ObservableProperty] private string scopeText = " · whole branch";
	[ObservableProperty] private string lens = "Pending";
	List<FileRowVm> allFiles = new();

	[ObservableProperty] private FileRowVm? selectedFile;
	[ObservableProperty] private string filter = "";

	/// <summary>
	/// Centre pane tab indices from 0 to 10, in the order of the CentreTab values; WikiTab further
	/// down continues the sequence at 11.
	/// </summary>
	public const int PendingTab = 0;
	public const int FilesTab = 1;
	public const int DeletedTab = 2;
	public const int ShelvesTab = 3;
	public const int ReviewsTab = 4;
	public const int ItemsTab = 5;
	public const int WhereFixedTab = 6;
	public const int BaselinesTab = 7;
	public const int StrataTab = 8;
	public const int TraceTab = 9;
	public const int LinkedTab = 10;
	/// <summary>
	/// Starts at 0, which is PendingTab, matching the default header "Pending changes" and the
	/// default lens "Pending".
	/// </summary>
	[ObservableProperty] private int centreTab;
	[ObservableProperty] private string centreHeader = "Pending changes";

	[ObservableProperty] private LedgerRowVm? selectedChange;
	Dictionary<ulong, ChangeRec> changeIndex = new();

	/// <summary>
	/// Bottom pane indices; they reuse 0 to 2 but belong to BottomTab, so VersionsTab and
	/// PendingTab share a number without clashing.
	/// </summary>
	public const int VersionsTab = 0;
	public const int CompareTab = 1;
	public const int HistoryTab = 2;
	[ObservableProperty] private int bottomTab;

	[ObservableProperty] private VersionRowVm? selectedVersion;
	[ObservableProperty] private string compareTitle = "";
	[ObservableProperty] private string compareStats = "";
	[ObservableProperty] private string versionComment = "";
	[ObservableProperty] private string diffTitle = "Select a file to see its changes";

	[ObservableProperty] private bool agentOnline;
	[ObservableProperty] private AgentWorkspace? workspace;
	[ObservableProperty] private WsStatus? wsStatus;
	[ObservableProperty] private PendingRowVm? selectedPending;
	[ObservableProperty] private string submitDescription = "";
	[ObservableProperty] private string pendingHeader = "0 change sets";
	[ObservableProperty] private string detailsTitle = "Details";
	[ObservableProperty] private string boundTitle = "Nothing open";
	[ObservableProperty] private string sectionTitle = "";

	[ObservableProperty] private string statusText = "Starting…";
	/// <summary>
	/// Starts with the same Native.Ink brush as WorkspaceSubtitleBrush.
	/// </summary>
	[ObservableProperty] private IBrush statusBrush = Native.Ink;
	[ObservableProperty] private string statusWorkspace = "";
	[ObservableProperty] private string statusCount = "0 change sets";
	[ObservableProperty] private bool busy;
	[ObservableProperty] private bool adminOpen;
	bool suppressBranch;

	DocListing? listing;
	[ObservableProperty] private LibraryRule? rule;
	[ObservableProperty] private string? pendingDiffTitle;
	[ObservableProperty] private IReadOnlyList<DiffLineVm>? pendingDiffLines;
	long pendingDiffRequest;

	[ObservableProperty] private string? selectedMarking;

	[ObservableProperty] private DeletedRowVm? selectedDeleted;
	[ObservableProperty] private bool backgroundOpen;
	/// <summary>
	/// Setting DevWatcher also raises PropertyChanged for ShowBackgroundIndicator,
	/// BackgroundSummary and HasDevMode, so those computed properties refresh in bindings.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(ShowBackgroundIndicator), nameof(BackgroundSummary), nameof(HasDevMode))]
	private DevMode? devWatcher;
	/// <summary>
	/// BackgroundSummary is notified from three fields, devWatcher, devModeState and readyBuild, so
	/// a change in any of them refreshes it.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(BackgroundSummary))]
	private string? devModeState;
	/// <summary>
	/// Replacing ReadyBuild refreshes the four computed properties that describe it, including
	/// BackgroundSummary.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasReadyBuild), nameof(ReadyBuildTitle), nameof(ReadyBuildDetail), nameof(BackgroundSummary))]
	private DevBuild? readyBuild;
	[ObservableProperty] private bool toastOpen;
	[ObservableProperty] private DiffFileVm? selectedDiffFile;
	[ObservableProperty] private string diffFileFilter = "";
	/// <summary>
	/// HasDiffSummary is re-read whenever DiffSummary changes.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasDiffSummary))]
	private string diffSummary = "";
	[ObservableProperty] private ToolsReport? toolsReport;
	(string root, string path)? extLocal;
	(FileDiff diff, string beforeTitle, string afterTitle)? extRevision;
	/// <summary>
	/// A DispatcherTimer raises its Tick on the UI thread, so handlers can touch bound properties
	/// directly.
	/// </summary>
	DispatcherTimer? itemAgentTimer;

	readonly List<KeyValue> caseAgentRows = new();
	readonly List<LibraryMount> mounts = new();
	/// <summary>
	/// One token source for the view model's whole life; a CancellationTokenSource cannot be reset
	/// once cancelled.
	/// </summary>
	readonly CancellationTokenSource mountLifetime = new();
	bool checkingMounts;
	bool mountsStarted, mountsClosed;

	// Strata and Trace
	[ObservableProperty] private Strata? strataMap;
	[ObservableProperty] private StrataTick? selectedTick;
	[ObservableProperty] private string strataHeader = "Loading strata…";
	[ObservableProperty] private string tickTitle = "Select a milestone";
	[ObservableProperty] private string tickBody = "";
	[ObservableProperty] private TraceRowVm? selectedTraceRow;
	[ObservableProperty] private string traceHeader = "Trace";
	[ObservableProperty] private string traceDocument = "";
	[ObservableProperty] private bool traceGapsOnly;
	Trace? lastTrace;
	(string repo, string path) lastDocument;

	// Linked baselines
	[ObservableProperty] private Composition? selectedComposition;
	[ObservableProperty] private string? selectedLinkedBranch;
	[ObservableProperty] private string linkedHeader = "Linked baselines";

	[ObservableProperty] private bool navMyWorkExpanded;

	[ObservableProperty] private bool navServerExpanded;

	[ObservableProperty] private string navWorkspacesHeader = "My workspaces";

	readonly HashSet<string> navCollapsed = new();
	readonly HashSet<string> navExpanded = new();

	[ObservableProperty] private bool refreshing;
	DispatcherTimer? pollTimer;
	DispatcherTimer? soonTimer;
	bool refreshAgents, refreshDetail;
	string agentSignature = "";
	/// <summary>
	/// DateTime.MinValue is earlier than any real timestamp, marking that no refresh has been
	/// recorded yet.
	/// </summary>
	DateTime lastRefresh = DateTime.MinValue;
	Dictionary<string, AgentWorkspace> knownCounts = new();
	[ObservableProperty] private bool startupComplete;
	/// <summary>
	/// Starts as an already completed task, so awaiting it before any tab load has begun returns at
	/// once.
	/// </summary>
	Task tabLoad = Task.CompletedTask;

	// Reviews
	[ObservableProperty] private string reviewProgress = "Reviews";

	[ObservableProperty] private ShelfRowVm? selectedShelf;
	[ObservableProperty] private bool shelvesIncludeSubmitted;
	[ObservableProperty] private ReviewRowVm? selectedReview;
	[ObservableProperty] private string reviewFilter = "";
	[ObservableProperty] private int rightTab;
	[ObservableProperty] private Review? currentReview;
	[ObservableProperty] private string reviewTitle = "";
	[ObservableProperty] private string reviewSubtitle = "";
	[ObservableProperty] private string reviewDescription = "";
	[ObservableProperty] private string reviewText = "";

	// My work and Workspaces
	[ObservableProperty] private bool deskOpen;
	[ObservableProperty] private string? deskHeader;
	[ObservableProperty] private ReviewRowVm? deskSelectedReview;
	[ObservableProperty] private LockRowVm? deskSelectedLock;
	[ObservableProperty] private ShelfRowVm? deskSelectedShelf;
	/// <summary>
	/// Null means no review or shelf is held.
	/// </summary>
	ulong? pendingReview; ulong? pendingShelf;
	string? pendingPath;

	[ObservableProperty] private string myWorkHeader = "0 open tabs";

	Desk? lastDesk;
	bool tabsRestored;
	bool selectingTab;

	ThreadArchiveStore? threadArchive;
	/// <summary>
	/// Public constant text "threads/", available to code outside this class.
	/// </summary>
	public const string ThreadPrefix = "threads/";
	[ObservableProperty] private string workspaceBranchesHeader = "Branches";

	/// <summary>
	/// One count drives the badge text, its visibility flag and its tooltip, all notified together.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(ThreadsAttentionBadge), nameof(HasThreadsAttention), nameof(ThreadsAttentionTip))]
	private int threadsAttention;

	/// <summary>
	/// Toggling this refreshes both the chevron and whether archived threads are shown.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(WsArchivedChevron), nameof(ShowWsArchivedThreads))]
	private bool wsArchivedExpanded;
	readonly Dictionary<string, HashSet<string>> mergedThreads = new();
	DispatcherTimer? threadTimer;

	// Ticket detail pane
	[ObservableProperty] private string[]? caseAssignees;
	[ObservableProperty] private string caseSaveState = "";
	bool loadingFields;
	// edits arrived while a save was in flight
	bool saveAgain;
	FieldSet liveFields;

	// Older versions of the selected ticket
	[ObservableProperty] private List<TicketVersion> ticketVersions = new();
	[ObservableProperty] private string versionBanner = "";
	[ObservableProperty] private string versionChanges = "";
	/// <summary>
	/// An attribute on a multi-variable field declaration applies to every variable, so each of
	/// these flags gets its own generated property.
	/// </summary>
	[ObservableProperty] private bool chTitle, chBody, chKind, chState, chSeverity, chAssignee, chFoundIn, chLabels;
	[ObservableProperty] private bool canOlderVersion, canNewerVersion;
	[ObservableProperty] private string caseAttachmentsHeader = "Attachments";
	[ObservableProperty] private bool caseHasAttachments;

	// Screen recordings for the selected ticket
	readonly Dictionary<(ulong item, ulong attachment), Avalonia.Media.Imaging.Bitmap> thumbs = new();
	ScreenRecorder? recorder;
	ulong recordingItem;
	string? recordingFfmpeg;
	DispatcherTimer? recordingTimer;
	[ObservableProperty] private bool recording;
	[ObservableProperty] private bool recordingBusy;
	/// <summary>
	/// Starts at zero elapsed time.
	/// </summary>
	[ObservableProperty] private string recordingTime = "00:00";

	/// <summary>
	/// Continues the centre tab numbering after LinkedTab.
	/// </summary>
	public const int WikiTab = 11;

	[ObservableProperty] private string wikiTitle = "";
	[ObservableProperty] private string wikiMeta = "";
	[ObservableProperty] private string wikiText = "";
	[ObservableProperty] private WikiRevRowVm? selectedWikiRev;
	/// <summary>
	/// Array.Empty gives non-null empty lists until titles and slugs are loaded.
	/// </summary>
	[ObservableProperty] private IReadOnlyList<string> wikiTitles = Array.Empty<string>();
	[ObservableProperty] private IReadOnlyList<string> wikiSlugs = Array.Empty<string>();
	[ObservableProperty] private string wikiEditStatus = "";
	[ObservableProperty] private bool wikiHasDraft;

	List<WikiInfo> wikiAll = new();
	uint? wikiEditBase;
	string? wikiEditSlug;
	string? wikiStartTitle;
	string? wikiStartText;
	string? wikiDraftKey;
	string? wikiShownScope;
	bool wikiListing;
	/// <summary>
	/// Readonly, so one WikiDrafts instance serves the view model's whole life.
	/// </summary>
	readonly WikiDrafts wikiDrafts = new();

	[ObservableProperty] private string prSummary = "";
	[ObservableProperty] private string itemSearch = "";
	[ObservableProperty] private string matrixHeader = "Traceability";


	[ObservableProperty] private string caseTitle = "";
	[ObservableProperty] private string caseSubtitle = "";
	[ObservableProperty] private string caseBody = "";
	[ObservableProperty] private string caseText = "";
	[ObservableProperty] private CaseDocVm? selectedCaseDoc;

	[ObservableProperty] private LedgerRowVm? selectedCaseChange;

	[ObservableProperty] private ItemRowVm? deskSelectedItem;

	/// <summary>
	/// Public choices offered when removing a repository; the text itself is what gets shown and
	/// compared.
	/// </summary>
	public const string KeepRepo = "Keep";
	public const string RemoveRepo = "Remove, delete its folder";
	public const string RemoveRepoKeepFiles = "Remove, keep its files";
	/// <summary>
	/// Private placeholder text for the absence of a repository.
	/// </summary>
	const string NoRepo = "(none)";

	[ObservableProperty] private MappingRowVm? selectedMapping;
	[ObservableProperty] private bool switcherOpen;
	[ObservableProperty] private string workspaceTitle = "No branch open";
	[ObservableProperty] private string workspaceSubtitle = "";
	[ObservableProperty] private IBrush workspaceSubtitleBrush = Native.Ink;

}
