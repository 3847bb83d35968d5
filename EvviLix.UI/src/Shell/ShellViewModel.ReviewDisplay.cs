/*
 * Shows a review in the shell, and also creates and mounts a sparse disk image. ShowReview fetches
 * the review and branches on its target kind. It then loads branch, shelf, change or document
 * diffs into the shared view state. After every server await it re-checks the diffRequest token
 * and the centre tab, so only the newest request still on the reviews tab writes results.
 * MountImage reuses an existing mount point when one is found, and attaches a new one otherwise.
 */
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;
using EvviLix.UI.Controls;
using EvviLix.UI.ViewModels;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
    private static async Task<string> MountImage(string id, string image, string name)
    {
        // The mount point comes from the id, so different ids attach at different paths under
        // /Volumes.
        var mountPoint = Path.Combine("/Volumes", "EvviLix-" + id);
        // A sparse bundle is a directory on disk, so the image is created only when no directory
        // exists at that path.
        if (!Directory.Exists(image))
            await DiskImage("create", "-size", "1t", "-type", "SPARSEBUNDLE", "-fs", "APFS", "-volname", name, image);

        var info = XDocument.Parse(await DiskImage("info", "-plist"));
        // The plist stores each value as the element after its key, so the image path is read from
        // the key's next sibling.
        foreach (var key in info.Descendants("key").Where(k => k.Value == "image-path"))
        {
            if (key.ElementsAfterSelf().FirstOrDefault()?.Value != image)
                continue;
            // The mount point is looked up inside the same parent as the matching image-path key,
            // so it belongs to that image.
            var mounted = key.Parent?.Descendants("key").FirstOrDefault(k => k.Value == "mount-point");
            var existing = mounted?.ElementsAfterSelf().FirstOrDefault()?.Value;
            if (existing != null)
                return existing;
        }

        // This is reached only when no attached image reports this path with a mount point.
        await DiskImage("attach", "-mountpoint", mountPoint, image);
        return mountPoint;
    }

    private async Task ShowReview(ulong number)
    {
        // Each call takes a new token; a reply is dropped when a later request started or the
        // centre tab is no longer ReviewsTab.
        var request = ++diffRequest;
        var r = await Server.Review(number);
        if (request != diffRequest || CentreTab != ReviewsTab)
            return;

        CurrentReview = r;
        RightTab = 3;
        // Kinds other than the four listed leave CurrentReview and RightTab set but load no diff.
        switch (r.Target.Kind)
        {
            case "branch":
                await ShowPr(r);
                break;
            case "shelf":
                if (r.Target.Shelf is ulong shelf)
                {
                    var title = $"R{r.Number} · shelf S{shelf}";
                    var shelfDiffs = await Server.ShelfDiff(shelf);
                    if (request != diffRequest || CentreTab != ReviewsTab)
                        return;
                    ShowDiffs(title, shelfDiffs);
                }
                break;
            case "change":
                if (r.Target.Change is ulong change)
                {
                    var title = $"R{r.Number} · change @{change}";
                    var changeDiffs = await Server.ChangeDiff(change);
                    if (request != diffRequest || CentreTab != ReviewsTab)
                        return;
                    ShowDiffs(title, changeDiffs);
                }
                break;
            case "document":
                var path = r.Target.Path;
                if (path == null)
                    break;
                var versions = await Server.DocVersions(r.Target.Repo, r.Target.Branch, path);
                if (request != diffRequest || CentreTab != ReviewsTab)
                    return;
                // A target blob missing from the version list leaves the redline untouched and
                // shows nothing.
                var at = versions.FindIndex(v => v.Blob == r.Target.Blob);
                if (at < 0)
                    break;
                // The next list entry is taken as the earlier version. With 3 versions and at = 2,
                // before is null and the compare is labelled as the first version.
                var before = at + 1 < versions.Count ? versions[at + 1] : null;
                // The redline is cleared before the blob check, so a version with no blob ends
                // with an empty redline.
                Redline.Clear();
                var blob = versions[at].Blob;
                if (blob != null)
                {
                    var compare = await Server.DocCompare(path, before?.Blob, blob);
                    if (request != diffRequest || CentreTab != ReviewsTab)
                        return;
                    CompareTitle = $"R{r.Number} · {Path.GetFileName(path)}  " + (before == null
                        ? "version " + versions[at].Version + " (first version)"
                        : "version " + before.Version + " → " + versions[at].Version);
                    CompareStats = $"{compare.Format}: {compare.Changed} changed, {compare.Added} inserted, {compare.Removed} deleted";
                    foreach (var block in compare.Blocks)
                        Redline.Add(block);
                }
                // The compare tab is switched to only in library mode; otherwise the bottom tab
                // stays as it was.
                if (IsLibrary)
                    BottomTab = CompareTab;
                break;
        }
    }
}
