/*
 * Wraps one attachment of a numbered item for display. It derives the kind, a size/author/age line
 * and a markdown reference from the attachment record. Thumb starts null and is assigned from
 * outside; setting it also raises a change notification for HasThumb.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;
using EvviLix.UI.Controls;

namespace EvviLix.UI.Shell;

/// <summary>One staged/committed attachment for the ticket dialog's strip. Thumbnail decode
/// rides attachment-stream, lazily, the strip builds these.</summary>
public sealed partial class TicketAttachmentVm(ulong item, ItemAttachment a) : ObservableObject
{
    public ulong ItemNumber { get; } = item;
    public ItemAttachment A { get; } = a;
    public string Name => A.Name;

    public bool IsImage => A.Type.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    public bool IsVideo => A.Type.StartsWith("video/", StringComparison.OrdinalIgnoreCase) || A.Type.StartsWith("audio/", StringComparison.OrdinalIgnoreCase);
    public string GlyphKind => IsVideo ? "video" : IsImage ? "image" : Glyph.ForFile(A.Name);
    /// <summary>
    /// Sizes under 1048576 bytes show in KB with at most one decimal, e.g. 1536 bytes gives "1.5
    /// KB".
    /// </summary>
    public string Info => $"{(A.Size < 1048576 ? $"{A.Size / 1024.0:0.#} KB" : $"{A.Size / 1048576.0:0.#} MB")} · {A.By} · {Time.Relative(A.TimeNs)}";
    /// <summary>
    /// Images get a leading "!" so the markdown embeds them instead of linking.
    /// </summary>
    public string Reference => $"{(IsImage ? "!" : "")}[{A.Name}](attachment:{A.Id})";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasThumb))]
    public partial Bitmap? Thumb { get; set; }
    public bool HasThumb => Thumb is not null;
}
