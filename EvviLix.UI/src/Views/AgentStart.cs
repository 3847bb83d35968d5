using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using EvviLix.Client;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

/// <summary>The saved choices and generation settings a launch is started from.</summary>
public sealed record AgentStart(
    AgentWorkspace Workspace,
    CodingAgent Agent,
    AgentSettings Settings,
    string Instructions,
    bool Proof,
    bool AutoApprove,
    bool AutoMerge);
