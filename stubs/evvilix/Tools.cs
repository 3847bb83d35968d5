// Stand-in for the `evvilix` executable, written from the client's calls: `evvilix --json tool list`
// (ExternalTools.Report), the diff and merge programs found on this machine. Nothing is configured
// (`tool set` is not written), so both configs are null and the first tool found is used.
using System.Text.Json;
using EvviLix.Client;

namespace EvviLix.Stub;

static class Tools
{
    static readonly (string Id, string Name, string? Exe, string Diff, string Merge)[] Presets =
    [
        ("araxis", "Araxis Merge", OperatingSystem.IsWindows() ? "Compare" : null,
            "/wait /title1:$LEFT_TITLE /title2:$RIGHT_TITLE $LEFT $RIGHT", "/wait /3 /a3 $OURS $BASE $THEIRS $MERGED"),
        ("meld", "Meld", "meld", "--label $LEFT_TITLE --label $RIGHT_TITLE $LEFT $RIGHT", "$OURS $BASE $THEIRS --output $MERGED"),
        ("kdiff3", "KDiff3", "kdiff3", "--L1 $LEFT_TITLE --L2 $RIGHT_TITLE $LEFT $RIGHT", "$BASE $OURS $THEIRS -o $MERGED"),
        ("bcompare", "Beyond Compare", "bcompare", "$LEFT $RIGHT", "$OURS $THEIRS $BASE $MERGED"),
        ("vimdiff", "Vim", "vimdiff", "$LEFT $RIGHT", "$MERGED $OURS $BASE $THEIRS"),
    ];

    public static int List()
    {
        var presets = Presets.Select(p => new ToolPreset(p.Id, p.Name, (p.Exe is null ? null : Tool.Locate(p.Exe, @"C:\Program Files\Araxis\Araxis Merge"))!, p.Diff, p.Merge)).ToList();
        var found = presets.FirstOrDefault(p => p.Detected is not null);
        ResolvedTool? Use(string args) => found is null ? null : new(found.Id, found.Name, found.Detected, args, true);
        var report = new ToolsReport(presets, null!, null!, Use(found?.DiffArgs ?? "")!, Use(found?.MergeArgs ?? "")!,
            found is null ? ["No diff or merge program found (" + string.Join(", ", Presets.Select(p => p.Exe).OfType<string>()) + ")"] : []);
        Console.WriteLine(JsonSerializer.Serialize(report, Json.Options));
        return 0;
    }
}
