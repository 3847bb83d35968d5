/*
 * Holds the bindable state of one repository row, with observable properties generated by the
 * toolkit from the annotated fields. Changes to picked or name make the owning view model
 * revalidate, and changes to picked or log report this row to it. State and problem changes raise
 * notifications for the computed properties derived from them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace EvviLix.UI.Shell;

/// <summary>One row of the repo list.</summary>
public sealed partial class GitRepoRowVm : ObservableObject
{
    private readonly ImportGitVm _owner;

    /// <summary>
    /// New rows start picked, and the fields are assigned directly, so the change hooks do not call
    /// the owner during construction.
    /// </summary>
    public GitRepoRowVm(ImportGitVm owner, string path, string name)
    {
        _owner = owner;
        Path = path;
        picked = true;
        this.name = name;
    }

    public string Path { get; }

  public bool HasProblem => Problem != "";
  /// <summary>
  /// Any non-empty state not listed, such as a step in progress, shows the arrow glyph, while an
  /// empty state shows nothing.
  /// </summary>
  public string StateGlyph => State switch
  {
    "done" => "✓",
    "failed" => "✗",
    "waiting" => "·",
    "skipped" => "–",
    "" => "",
    _ => "▸",
  };

  public bool IsDone => State == "done";
  public bool IsFailed => State == "failed";

  public string? ForgejoFullName { get; init; }
  /// <summary>
  /// A row counts as Forgejo only when ForgejoFullName was supplied at initialization.
  /// </summary>
  public bool IsForgejo => ForgejoFullName != null;

  [ObservableProperty] private bool picked;
  [ObservableProperty] private string name;
  [ObservableProperty] private string facts = "reading…";
  [ObservableProperty] private string defaultBranch = "";
  [ObservableProperty] private string target = "";
  [ObservableProperty] private string problem = "";
  [ObservableProperty] private string status = "";
  [ObservableProperty] private string state = "";
  [ObservableProperty] private string log = "";

  partial void OnPickedChanged(bool value) { _owner.Revalidate(); _owner.RowChanged(this); }
  partial void OnNameChanged(string value) => _owner.Revalidate();
  partial void OnProblemChanged(string value) => OnPropertyChanged(nameof(HasProblem));
  /// <summary>
  /// These computed properties have no setters, so bindings to them update only because of these
  /// explicit notifications.
  /// </summary>
  partial void OnStateChanged(string value)
  {
    OnPropertyChanged(nameof(StateGlyph));
    OnPropertyChanged(nameof(IsDone));
    OnPropertyChanged(nameof(IsFailed));
  }
  partial void OnLogChanged(string value) => _owner.RowChanged(this);
}
