using System.Windows;
using System.Windows.Controls;

namespace JurassicWar.Editor;

/// <summary>Batch edit request: an optional tribe to force and a preset to apply.</summary>
internal sealed record BatchEditRequest(int? Tribe, string Preset);
