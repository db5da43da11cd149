namespace JurassicWar.Editor;

/// <summary>A document the studio opens: its extension, display name, kind and whether it installs into a game.</summary>
public sealed record StudioDocumentType(string Extension, string Name, StudioDocumentKind Kind, bool CanInstall);

/// <summary>A document named on the command line; OpenEditor is set by --open-editor.</summary>
public sealed record StudioFileRequest(string Path, bool OpenEditor);
