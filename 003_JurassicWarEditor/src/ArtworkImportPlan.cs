namespace JurassicWar.Editor;

/// <summary>What the artwork import brings in: one image, a sprite sheet cut into cells, or a loop of frame files.</summary>
internal enum ArtworkImportKind { Image, Sheet, Loop }

// Moved here from the end of App.xaml.cs, so the import workflow compiles without App.
internal sealed record ArtworkImportPlan(ArtworkImportKind Kind, string[] Files,
    int CellWidth, int CellHeight, int Ticks, bool Hd = false);
