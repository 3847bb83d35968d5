using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
    private void ShowTourStep(int index)
    {
        // Built once on first use, because the targets are named controls of this view.
        tourSteps ??=
        [
            new(ServerNode, "Find the shared files",
                "Open the server in the Navigator. A depot groups repositories, and each repository lists all its branches and history. Branches that coding agents work on are grouped under Threads, each with a status icon that shows whether its agent is working, waiting for your approval or reply, ready for review, or merged. A thread whose work is merged moves to Archived inside Threads; right-click threads to archive done or inactive ones yourself. Everyone browses the same server record."),
            new(LensButtons, "Two lenses on the same files",
                "Use Library and Source to look at the same files. Library shows document versions and approvals. Source shows file revisions and pending changes. You can also switch lenses from View."),
            new(NavigatorGetLatest, "Bring work onto your computer",
                "A workspace maps files from one or more repositories into local folders. Get latest updates those folders together. A repository pinned to a particular change stays at that version. To work on something else alongside, right-click a workspace and choose Clone workspace: the copy keeps your pending changes and is registered as a workspace of its own."),
            new(NavigatorSwitch, "Switch branches together",
                "Each workspace shows the branch it is on, and its branch list ticks that branch. Pick another branch there, or use Switch, to move the workspace. A workspace can span depots: Switch moves repositories that follow the workspace branch together in lockstep, and a repository on its own branch can stay there. Agent threads belong to their chats, so a workspace never switches to one. Once a thread's work is merged, the thread and its chat move to Archived; reactivate the chat to work in it again."),
            new(ChangeMenu, "Share a draft or submit a change",
                "Local edits collect in a pending change, on the Pending change tab just left of Files. In Change, Shelve saves a draft on the server for review or handoff. Submit records a numbered change in branch history and makes it available through Get latest. Select a History row to see its diff beside it, with each file's change summarized by a coding agent once one is recorded."),
            new(WorkMenu, "Follow a fix into a release",
                "Work opens the Issues list. Select an issue to read and edit it in the pane below the list, or double-click it for its full case file with its linked changes. Where fixed shows which branches and baselines contain the fix, so you can check what reached a release.")
        ];

        // Runs before tourTarget changes, so the previous step's adorner is removed rather than
        // left behind.
        ClearTourHighlight();
        tourIndex = index;
        // A negative index shows the welcome panel with no highlight. Any other index must be
        // below tourSteps.Length.
        var step = index >= 0 ? tourSteps[index] : null;
        TourPanel.IsVisible = true;
        TourProgress.Text = step is not null ? $"{index + 1} of {tourSteps.Length}" : "Getting started";
        TourTitle.Text = step?.Title ?? "Welcome to EvviLix";
        TourDescription.Text = step?.Description ??
            "Take a short tour of the workbench. You can open the highlighted controls as you go and replay the tour from Help.";
        // Hidden on the first step and on the welcome panel.
        TourBack.IsVisible = index > 0;
        // With six steps, index 5 gives "6 of 6" and "Finish".
        TourNext.Content = index >= 0 ? (index + 1 == tourSteps.Length ? "Finish" : "Next") : "Start tour";
        if (step is null) return;

        tourTarget = step.Target;
        // Lens buttons may only be visible on the server tab, so the server is selected first. If
        // the tab still isn't showing, the View menu is highlighted instead, which the step text
        // also names.
        if (tourTarget == LensButtons)
        {
            Vm?.NavSelectServerCommand.Execute(null);
            if (Vm?.IsServerTab != true) tourTarget = ViewMenu;
        }
        tourTarget.BringIntoView();
        // IsHitTestVisible false lets clicks reach the highlighted control, so users can open it
        // during the tour.
        AdornerLayer.SetAdorner(tourTarget, new Border
        {
            BorderBrush = Native.Accent,
            BorderThickness = new Thickness(2),
            IsHitTestVisible = false
        });
        TourNext.Focus();
    }

    private void EndTour(object? sender, RoutedEventArgs e)
    {
        ClearTourHighlight();
        TourPanel.IsVisible = false;
        try
        {
            // The marker's folder may not exist yet. CreateDirectory does nothing if it already
            // does.
            Directory.CreateDirectory(Path.GetDirectoryName(TourSeenFile)!);
            File.WriteAllText(TourSeenFile, "");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Marker not writable: the tour is shown again.
        }
    }
}
