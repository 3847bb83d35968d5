/*
 * Tracks the state of each opened document library, defines a record of eight text fields, and
 * edits the external diff and merge tool settings. EditExternalToolsAsync reads the current tool
 * report and builds a four-field form. The form is prefilled from saved configuration or Araxis
 * defaults. The method then saves the choice as one cleared setting or as separate diff and merge
 * settings, and reports the outcome through Say.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
	sealed partial record MountPreference;

	/// <summary>
	/// Mutable state for one opened library. Folder is derived rather than stored, so root "C:\w"
	/// with Library.Dir "docs" gives "C:\w\docs".
	/// </summary>
	sealed class LibraryMount
	{
		public LibraryMount(DocumentLibrary library, string branch, string root)
		{
			Library = library;
			Branch = branch;
			Root = root;
			// A fresh or resumed working tree can hold edits that were not
			// autosaved before the app closed, so settle it once at open.
			Dirty = true;
		}

		public DocumentLibrary Library { get; }
		public string Branch { get; }
		public string Root { get; }
		public string Folder => Path.Combine(Root, Library.Dir);
		public FileStream? Lease { get; set; }
		public string ExplorerId { get; set; }
		public string MacVolume { get; set; }
		public DateTime NextSync { get; set; }
		public DateTime RemindAfter { get; set; }
		public bool PromptOpen { get; set; }
		public bool Releasing { get; set; }
		public FileSystemWatcher? Watcher { get; set; }
		public DateTime CheckAfter { get; set; }
		public bool Dirty { get; set; }

		public string ReminderFile => Path.Combine(Brand.StateDir(Root), "reminder.txt");
	}

	sealed record FieldSet(
		string Title,
		string Body,
		string Kind,
		string State,
		string Severity,
		string Assignee,
		string FoundIn,
		string Labels
	);

	/// <summary>Prefills the Diff & Merge form from what the tools see.</summary>
	async Task EditExternalToolsAsync()
	{
		// Without the desktop app nothing is read or written; the user only sees an error message.
		if (!ExternalToolsAvailable)
		{
			Say("External tools need the desktop app", error: true);
			return;
		}

		var report = await ExternalTools.Report();
		var araxis = report.Presets.FirstOrDefault(x => x.Id == "araxis");
		// When both diff and merge settings exist, the diff setting wins, so the Program field and
		// the Tool choice come from the diff side.
		var current = report.DiffConfig ?? report.MergeConfig;
		var presets = new[] { "Araxis Merge", "Another program", "None" };
		// A saved preset is kept as it is. Otherwise the choice falls back to detection: with no
		// saved setting and Araxis detected, the form opens on "Araxis Merge", and without
		// detection it opens on "None".
		var preset = current?.Preset switch
		{
			"custom" => presets[1],
			"araxis" => presets[0],
			_ => araxis?.Detected is not null ? presets[0] : presets[2],
		};
		var found = araxis?.Detected is not null ? $"Araxis Merge found at {araxis.Detected}." : "Araxis Merge was not found on this computer: give its Compare program below.";
		var help =
			"Used by Open in … on the Diff pane, Merge in … for conflicts, and `evvilix diff --tool` / `resolve --tool`. " +
			found + " Three-way merging needs Araxis Merge Professional. " +
			"Placeholders: diff $LEFT $RIGHT $LEFT_TITLE $RIGHT_TITLE; merge $BASE $OURS $THEIRS $MERGED $BASE_TITLE $OURS_TITLE $THEIRS_TITLE.";
		// Each argument field shows the saved arguments only when they are non-empty. Otherwise it
		// shows the Araxis defaults, and an empty string when Araxis is unknown.
		var page = await Ask(new FormSpec(
			"External diff and merge tools",
			help,
			"Save",
			[
				new("Tool", preset, presets.ToList()),
				new("Program", current?.Path ?? "", Hint: "Empty: find Araxis Merge's Compare program automatically"),
				new("Diff arguments", report.DiffConfig?.Args is { Length: > 0 } ? report.DiffConfig.Args : araxis?.DiffArgs ?? ""),
				new("Merge arguments", report.MergeConfig?.Args is { Length: > 0 } ? report.MergeConfig.Args : araxis?.MergeArgs ?? ""),
			]));
		// A null page means the form was dismissed, so the settings stay unchanged.
		if (page is null)
		{
			return;
		}

		// Page entries follow the field order: Tool, Program, Diff arguments, Merge arguments.
		// "None" clears both settings in a single call.
		if (page[0] == presets[2])
		{
			ToolsReport = await ExternalTools.Set("both", "none", null, null);
			Say(ToolsReport.Diff is not null ? $"Setting cleared: {ToolsReport.Diff.Name} is still used because it is installed" : "No external diff or merge tool");
			return;
		}

		// Only the two remaining choices reach this point, so any value other than "Another
		// program" is saved as the araxis preset.
		var id = page[0] == presets[1] ? "custom" : "araxis";
		// Typed arguments are sent for a custom program; Araxis gets null unless they differ from
		// its defaults. ToolsReport keeps the merge call's result, which the message reads.
		ToolsReport = await ExternalTools.Set("diff", id, page[1], NonDefaultArgs(page[2], araxis?.DiffArgs, id));
		ToolsReport = await ExternalTools.Set("merge", id, page[1], NonDefaultArgs(page[3], araxis?.MergeArgs, id));
		// Any problems are joined with "; " and shown as an error. Otherwise the message names the
		// diff and merge tools now in use.
		Say(ToolsReport.Problems.Count > 0
			? string.Join("; ", ToolsReport.Problems)
			: $"Diff: {ExternalDiffName} · Merge: {ExternalMergeName}", error: ToolsReport.Problems.Count > 0);
	}
}
