/*
 * Builds and maintains the controls of the event editor form, all held in one shared panel. The
 * field helpers append a label and its control to that panel, so the order of calls sets the
 * layout, and InsertFieldsAfter can later move controls next to an anchor. The choosers fill combo
 * boxes from the host's map data. When a stored reference matches no entry, they add a placeholder
 * so the current value stays visible and selectable. Other handlers keep summary and helper text,
 * and owner text, in step with field edits.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using JurassicWar.Render;
using SkiaSharp;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfPath = System.Windows.Shapes.Path;
using WpfSize = System.Windows.Size;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
private sealed partial class EventEditor
{
    /// <summary>
    /// Clears the host's reference once the trigger window closes, so the host no longer holds a
    /// closed window.
    /// </summary>
    void TriggerIntentEditor_Closed(object? sender, EventArgs e) => host._triggerWorkflowWindow = null;

    TextBox Field(string label, string value, string? tip = null)
    {
        TextBlock block = new() { Text = label, Margin = new Thickness(0, 9, 0, 3), ToolTip = tip };
        panel.Children.Add(block);
        // The label block is kept in Tag, so code holding only the box can still reach its label.
        TextBox box = new() { Text = value, Padding = new Thickness(6, 4, 6, 4), Tag = block, ToolTip = tip };
        panel.Children.Add(box);
        return box;
    }


    ComboBox Chooser(string label, System.Collections.IEnumerable items, string tip)
    {
        TextBlock block = new() { Text = label, Margin = new Thickness(0, 9, 0, 3), ToolTip = tip };
        panel.Children.Add(block);
        // As in Field, Tag holds the label block.
        ComboBox box = new()
        {
            ItemsSource = items,
            Tag = block,
            ToolTip = tip,
            MaxDropDownHeight = 320
        };
        panel.Children.Add(box);
        return box;
    }


    CheckBox CheckField(string label, string tip, bool value = false)
    {
        CheckBox box = new() { Content = label, IsChecked = value, ToolTip = tip, Margin = new Thickness(0, 9, 0, 3) };
        panel.Children.Add(box);
        return box;
    }


    Button FieldAction(string label, string tip)
    {
        Button button = new() { Content = label, ToolTip = tip, Padding = new Thickness(8, 4, 8, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(button);
        return button;
    }


    void RegionCoords_Changed(object sender, TextChangedEventArgs e) =>
        regionSummary.Text = "Region · tile X, Y, width, height: " + coords.Text;


    string? IndependentAssetName(System.Guid id) =>
        host._independentAssets.TryGetValue(id, out var definition) ? definition.Name : null;


    void UpdateMessageHelper()
    {
        // When EventTools is off, the helper text is simply emptied.
        if (Fix166Events.EventTools) EditorLocalization.SetPreserveText(messageHelper, false);
        messageHelper.Text = Fix166Events.EventTools ? host.MessageHelperText(text.Text, messageSeconds.Text) : "";
    }


    void TranslationHelper_Changed(object sender, TextChangedEventArgs e) => UpdateMessageHelper();


    void MessageHelper_Changed(object sender, TextChangedEventArgs e) => UpdateMessageHelper();


    (int Value, string Label) SpawnAssetOption(int id) => (id, EventWorkflowModel.AssetName(id) + (host.HasTriggerSpawnPrototype(id) ? " · placed example ready" : " · place an original example first"));


    void EventSpawn_Changed(object sender, TextChangedEventArgs e)
    {
        // A class of 14 or more forces the owner text to "8", and the method returns before the
        // reset below.
        if (int.TryParse(spawnClass.Text, out int value) && value >= 14)
        {
            spawnOwner.Text = "8";
            return;
        }
        // Reverts a forced "8" when the class no longer qualifies. An unselected owner (index -1)
        // is clamped to 0.
        if (spawnOwner.Text == "8") spawnOwner.Text = Math.Max(0, owner.SelectedIndex).ToString();
    }


    void EventEntityChooser(ComboBox box, int value)
    {
        var choices = (host._customMapInfo?.Counters ?? []).Select((c, i) => new EventEntityChoice(i, $"{i + 1} · {c.Name}")).ToList();
        // By operator precedence, a placeholder is added whenever value matches no counter, and
        // for any negative value. For example, with three counters and value 5, the slots are 0,
        // 1, 2 and 5, and the placeholder for 5 is then selected.
        if (value >= 0 && choices.All(c => c.Slot != value) || value < 0) choices.Add(new EventEntityChoice(value, "[Missing counter: choose another]"));
        box.ItemsSource = choices;
        box.SelectedItem = choices.FirstOrDefault(c => c.Slot == value) ?? choices.FirstOrDefault();
    }


    void UpdatePortraitLabel()
    {
        // The animation's label wins when present. Otherwise the first eight characters of the
        // hash are shown, so a non-null hash must be at least eight characters long.
        portraitLabel.Text = portraitAnim?.Label(portraitHash) ??
                             (portraitHash == null ? "No portrait" : string.Format(System.Globalization.CultureInfo.InvariantCulture, PortraitChosenFormat, portraitHash[..8]));
        portraitAnim?.Show(portraitHash);
    }


    void InsertFieldsAfter(UIElement anchor, params UIElement?[] items)
    {
        // Pre-increment places the first item right after the anchor and keeps the given order. If
        // the anchor is absent, IndexOf returns -1 and the items go to the top.
        int index = panel.Children.IndexOf(anchor);
        foreach (UIElement? item in items)
            if (item != null)
            {
                // Removing first lets existing children be moved rather than added twice.
                panel.Children.Remove(item);
                panel.Children.Insert(++index, item);
            }
    }


    internal void EventEntityChooser(ComboBox box, CustomMapFile.EntityTarget target, int slot, string? none = null)
    {
        var choices = host.EventEntityChoices(target).ToList();
        // The optional "none" entry takes slot 0. Because the missing-target check only covers
        // positive slots, slot 0 selects it.
        if (none != null) choices.Insert(0, new EventEntityChoice(0, none));
        if (slot > 0 && choices.All(c => c.Slot != slot))
            choices.Add(new EventEntityChoice(slot, $"[Missing target, slot {slot}: choose a replacement]"));
        box.ItemsSource = choices;
        // Unlike the counter chooser, this falls back to no selection when nothing matches.
        box.SelectedItem = choices.FirstOrDefault(c => c.Slot == slot);
    }


    void EventReferenceChooser(ComboBox box, System.Guid value, bool includeCurrent)
    {
        var choices = EventReferenceChoices(host._customMapInfo?.Triggers, draft?.Id ?? System.Guid.Empty, includeCurrent).ToList();
        if (value != System.Guid.Empty && choices.All(c => c.Id != value))
            choices.Add(new EventReferenceChoice(value, "[Missing event: choose another]"));
        box.ItemsSource = choices;
        box.SelectedItem = choices.FirstOrDefault(c => c.Id == value);
    }


    void CustomUnitChooser(ComboBox box, bool optional, System.Guid pack, System.Guid variant,
        Func<CustomUnitChoice, bool>? suits = null)
    {
        var choices = CustomUnitPickerItems(customUnits, optional, pack, variant, suits);
        box.ItemsSource = choices;
        // Falls back to the first item when the pack and variant pair is not listed.
        box.SelectedItem = choices.FirstOrDefault(c => c.Pack == pack && c.Variant == variant) ?? choices.FirstOrDefault();
    }


    bool UsesItemRegion(string condition) => condition == "ItemPickedUp" && itemInRegion.IsChecked == true;


    /// <summary>
    /// Clamping maps no selection (-1) to the first condition and keeps out-of-range indexes valid.
    /// SelectedAction works the same way.
    /// </summary>
    string SelectedCondition() => EventWorkflowModel.Conditions[Math.Clamp(activation.SelectedIndex, 0, EventWorkflowModel.Conditions.Length - 1)];


    string SelectedAction() => EventWorkflowModel.Actions[Math.Clamp(kind.SelectedIndex, 0, EventWorkflowModel.Actions.Length - 1)];


    void BindAvailable()
    {
        // Saving the prior flag lets nested calls leave an outer true in place. The finally block
        // restores the flag even if binding throws.
        bool prior = rebinding;
        rebinding = true;
        try
        {
            BindAvailableCore();
        }
        finally
        {
            rebinding = prior;
        }
    }
}
}
