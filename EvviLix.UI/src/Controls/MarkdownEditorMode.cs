namespace EvviLix.UI.Controls;

/// <summary>What the MarkdownEditor shows: the source, the source beside the rendered page, or the page.</summary>
public enum MarkdownEditorMode { Write, Split, Preview }
