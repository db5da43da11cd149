namespace JurassicWar.Editor.Localization;

// Stand-in for the editor's WPF localisation in the linked editor classes: the tests read the
// English summaries, which pass text through unchanged.
internal static class EditorLocalization
{
    internal static string Translate(string text) => text;
}
