/*
 * Nested helper types for the editor window: picker records whose ToString returns Label, so
 * controls that render items as text show the label; an options record with a five-value
 * Deconstruct; a settings class with display defaults; and a one-way WPF converter that turns a
 * label into a translated tooltip.
 */
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    internal sealed partial record SymmetryOptions166
    {
        /// <summary>
        /// Initialized from the record's Owners constructor parameter, so the value given at
        /// construction becomes this init-only property.
        /// </summary>
        public IReadOnlyList<IReadOnlyDictionary<int, int>> Owners { get; init; } = Owners;

        /// <summary>
        /// Allows positional deconstruction into five values, in the order Mode, Terrain, Objects,
        /// Events, Owners.
        /// </summary>
        public void Deconstruct(out SymmetryMode166 Mode, out bool Terrain, out bool Objects, out bool Events,
            out IReadOnlyList<IReadOnlyDictionary<int, int>> Owners)
        {
            Mode = this.Mode;
            Terrain = this.Terrain;
            Objects = this.Objects;
            Events = this.Events;
            Owners = this.Owners;
        }
    }

    private sealed record HotkeyAction166(string Id, string Label)
    {
        /// <summary>
        /// Looked up again from Id on each read rather than stored.
        /// </summary>
        public string Default => Hotkeys166.Default(Id);
    }

    private sealed class MapToolSettings166
    {
        public bool Grid { get; set; }
        public bool MinimapDots { get; set; }
        public Dictionary<string, string>? Hotkeys { get; set; }
        /// <summary>
        /// A new instance starts with spacing 1, readout and minimap on, minimap size 220, Grid and
        /// MinimapDots off, and Hotkeys null.
        /// </summary>
        public int GridSpacing { get; set; } = 1;
        public bool Readout { get; set; } = true;
        public bool Minimap { get; set; } = true;
        public int MinimapSize { get; set; } = 220;
    }

    internal sealed record EventEntityChoice(int Slot, string Label)
    {
        public override string ToString() => Label;
    }

    internal sealed record EventReferenceChoice(Guid Id, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed class LabelTipConverter : IValueConverter
    {
        private readonly Func<string, string?> tip;

        public LabelTipConverter(Func<string, string?> tip)
        {
            this.tip = tip;
        }

        /// <summary>
        /// A non-string value, or a tip that comes back null or empty, yields UnsetValue, so the
        /// binding falls back to its FallbackValue or the property default instead of showing an
        /// empty tooltip.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string label)
            {
                string? text = tip(label);
                if (!string.IsNullOrEmpty(text))
                    return EditorLocalization.Translate(text);
            }
            return DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// One-way only: converting back always throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    internal sealed record CustomUnitChoice(Guid Pack, Guid Variant, int Template, string Label)
    {
        public override string ToString() => Label;
    }

    internal sealed record LibraryEntry(string Name, List<CustomMapFile.TriggerBox> Events);

    internal sealed record UndoHistoryRow166(int Delta, string Label, bool Undone, bool Current);

}
