/*
 * Holds bindable state for the shell's desk selections, left-panel headers, a case editor form and
 * its version history. The CommunityToolkit source generator turns each annotated private field
 * into a public property (deskSelectedReview becomes DeskSelectedReview) that raises change
 * notifications when its value changes. A few fields also raise notifications for dependent
 * computed properties, so views bound to those values refresh together.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
    {
        /// <summary>
        /// The three desk selections are nullable, so each can hold no selected row.
        /// </summary>
        [ObservableProperty]
        private ReviewRowVm? deskSelectedReview;

        [ObservableProperty]
        private LockRowVm? deskSelectedLock;

        [ObservableProperty]
        private ShelfRowVm? deskSelectedShelf;

        [ObservableProperty]
        private LeftTabVm selectedLeftTab;

        [ObservableProperty]
        private string myWorkHeader;

        [ObservableProperty]
        private bool wsThreadsExpanded;

        [ObservableProperty]
        private string workspaceBranchesHeader;

        /// <summary>
        /// Setting ThreadsAttention also notifies HasThreadsAttention, ThreadsAttentionBadge and
        /// ThreadsAttentionTip, so a badge bound to them updates with the count; any new value
        /// derived from it needs its own attribute here.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasThreadsAttention))]
        [NotifyPropertyChangedFor(nameof(ThreadsAttentionBadge))]
        [NotifyPropertyChangedFor(nameof(ThreadsAttentionTip))]
        private int threadsAttention;

        /// <summary>
        /// Toggling this notifies WsArchivedChevron and ShowWsArchivedThreads, keeping the chevron
        /// and the archived list in step.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(WsArchivedChevron))]
        [NotifyPropertyChangedFor(nameof(ShowWsArchivedThreads))]
        private bool wsArchivedExpanded;

        [ObservableProperty]
        private string[] caseAssignees;

        [ObservableProperty]
        private string edTitle;

        [ObservableProperty]
        private string edBody;

        [ObservableProperty]
        private string edKind;

        [ObservableProperty]
        private string edState;

        [ObservableProperty]
        private string edSeverity;

        [ObservableProperty]
        private string edAssignee;

        [ObservableProperty]
        private string edFoundIn;

        [ObservableProperty]
        private string edLabels;

        [ObservableProperty]
        private string caseSaveState;

        [ObservableProperty]
        private bool caseSaving;

        /// <summary>
        /// Changing this also notifies CaseBodyReadOnly, so the body's read-only binding is
        /// re-read.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CaseBodyReadOnly))]
        private bool caseEnhancing;

        [ObservableProperty]
        private List<TicketVersion> ticketVersions;

        [ObservableProperty]
        private TicketVersion? selectedTicketVersion;

        [ObservableProperty]
        private bool viewingVersion;

        [ObservableProperty]
        private string versionBanner;

        [ObservableProperty]
        private string versionChanges;

        /// <summary>
        /// These eight flags match the eight Ed fields by name, from Title through Labels.
        /// </summary>
        [ObservableProperty]
        private bool chTitle;

        [ObservableProperty]
        private bool chBody;

        [ObservableProperty]
        private bool chKind;

        [ObservableProperty]
        private bool chState;

        [ObservableProperty]
        private bool chSeverity;

        [ObservableProperty]
        private bool chAssignee;

        [ObservableProperty]
        private bool chFoundIn;

        [ObservableProperty]
        private bool chLabels;
}
