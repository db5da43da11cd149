using System.Windows;
using System.Windows.Controls;

namespace JurassicWar.Editor;

/// <summary>
/// Formation placement request: the formation, an anchor position and spacing,
/// optionally forcing a tribe and a preset.
/// </summary>
internal sealed record BulkEditRequest(string Formation, int AnchorX, int AnchorY, int Spacing, int? Tribe, string Preset);
