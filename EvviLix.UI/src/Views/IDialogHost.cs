using Avalonia.Controls;

namespace EvviLix.UI.Views;

/// <summary>
/// ShellView implements this to show a control as an overlay and close it.
/// </summary>
public interface IDialogHost
{
    Panel DialogLayer { get; }
    void ShowOverlay(Control content);
    void CloseOverlay();
}
