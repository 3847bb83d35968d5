using Microsoft.Win32;
using Task = System.Threading.Tasks.Task;

namespace EvviLix.Client;

/// <summary>One gated, unsubmitted shelf as seen in /approvals.</summary>
public sealed record DocAction(string Repo, string Branch, string Path,
                         ulong? Change, string Comment);

/// <summary>One shelved payload file. Base is the trunk change it was
/// saved against.</summary>
public sealed record SubmitFileRec(string Path, string Action, string Blob,
                         ulong Size, ulong? Base);

/// <summary>One shelf in the repository list.
/// Submitted = the committed trunk change, if any.</summary>
public sealed record Shelf(ulong Number, string Repo, string Branch, string Owner,
                 string Description, long TimeNs, List<SubmitFileRec> Files,
                 ulong? Submitted);

/// <summary>What applying a review suggestion to a shelf did, in one line.</summary>
public sealed record UpdateShelf(string Summary);

/// <summary>
/// A library rule for one directory of a repo: mode, checkout requirement,
/// filename prefix, column schema and minimum marking.
/// </summary>
public sealed record LibraryRule(string Repo, string Dir, string Mode,
                       bool RequireCheckout,
                       string IdPrefix,
                       List<LibColumn> Columns,
                       string MinMarking,
                       string SetBy = "",
                       long SetNs = 0,
                       bool RequireApproval = false);
