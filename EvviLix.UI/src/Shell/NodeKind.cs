namespace EvviLix.UI.Shell;

/// <summary>What a line of the binder tree stands for.</summary>
public enum NodeKind { Folder, Program, Section, Library, Repo, Branch, Threads, Archived, Admin, Desk, Fork, Server }

/// <summary>The left panel's tab kinds: My work, the server's binder, and one per open workspace.</summary>
public enum LeftTabKind { MyWork, Server, Workspace }
