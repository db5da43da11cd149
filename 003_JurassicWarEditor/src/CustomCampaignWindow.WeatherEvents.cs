/*
 * Builds and drives the weather-event editor for the selected campaign mission: a list, two
 * read-only timelines, a WHEN/THEN form and action buttons. Loading goes through BindWeatherEvents
 * and BindWeatherForm, which set the shared _binding flag so the change handlers ignore their own
 * writes; real user edits set _weatherFormDirty and mark the window dirty. CaptureWeatherDraft and
 * RestoreWeatherDraft carry the raw, possibly unparsed, form text through recovery files. Saving
 * goes ReadWeatherForm, then ValidateWeatherEvents, then SetWeatherEvent, and a read error is kept
 * in _weatherError, which Duplicate checks before copying.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JurassicWar.Core.Maps;
using WeatherEvent = JurassicWar.Core.Maps.CustomCampaignFile.WeatherEvent;

namespace JurassicWar.Editor;

sealed partial class CustomCampaignWindow
{
    void InitializeWeatherEvents()
    {
        _weatherDetails.Children.Add(new TextBlock { Text = "Atmosphere · selected mission",
            FontSize = 22, Foreground = (Brush)Application.Current.FindResource("StudioAccent") });
        _weatherDetails.Children.Add(new TextBlock {
            Text = "Campaign mission events run alongside authored map events. Each mission event fires once; its weather lasts until the next weather action. World weather cycle returns control to normal world simulation. Preview lighting in View is temporary and does not change these rules.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) });
        _weatherDetails.Children.Add(_weatherList);
        _weatherDetails.Children.Add(_weatherTimeline);
        _weatherDetails.Children.Add(_authoredWeather);
        Field(_weatherDetails, "Event name", _weatherName);
        _weatherDetails.Children.Add(new TextBlock { Text = "WHEN · activation condition",
            FontSize = 18, Foreground = (Brush)Application.Current.FindResource("StudioAccent"),
            Margin = new Thickness(0, 12, 0, 0) });
        _weatherActivation.ItemTemplate = WeatherConditionTemplate();
        Field(_weatherDetails, "When it happens", _weatherActivation);
        _weatherDetails.Children.Add(_weatherHelp);
        WeatherField("After elapsed game seconds (1–86400)", _weatherSeconds);
        WeatherField("Discovery region (tile X, Y, width, height)", _weatherRegion);
        // Offers the fourteen building ids 26 through 39; index 1 is id 27, the same default that
        // CaptureWeatherDraft, BindWeatherForm and ReadWeatherForm fall back to.
        _weatherBuilding.ItemsSource = Enumerable.Range(26, 14)
            .Select(id => new WeatherBuildingChoice(id, GameNames.GetBuildingLabelHex(id))).ToArray();
        _weatherBuilding.SelectedIndex = 1;
        WeatherField("Building milestone", _weatherBuilding);
        WeatherField("Number of completed / living buildings (1–200)", _weatherCount);
        _weatherDetails.Children.Add(new TextBlock { Text = "THEN · change weather",
            FontSize = 18, Foreground = (Brush)Application.Current.FindResource("StudioAccent"),
            Margin = new Thickness(0, 16, 0, 0) });
        var choices = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        _weatherDetails.Children.Add(choices);
        // The tooltips read _weatherChoice.Items by index, so that combo box must already hold at
        // least four string items in this same order.
        string[] icons = { "↻ Cycle", "☀ Sunlight", "☂ Rain", "⚡ Storm" };
        for (int choice = 0; choice < icons.Length; choice++)
        {
            // Copied per pass so each click handler keeps its own index rather than the loop
            // variable's final value.
            int selected = choice;
            var option = new Button { Content = icons[choice], FontSize = 16,
                Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 7, 0),
                ToolTip = "Select " + (string)_weatherChoice.Items[choice] };
            option.Click += (_, _) => _weatherChoice.SelectedIndex = selected;
            choices.Children.Add(option);
        }
        Field(_weatherDetails, "Weather", _weatherChoice);
        Field(_weatherDetails, "Optional in-game message (80 English ASCII characters)", _weatherMessage);
        var actions = _weatherActions;
        ButtonAsync(actions, "New event", async () => { WeatherNavigationTask = StartNewWeatherEventAsync(); await WeatherNavigationTask; });
        Button(actions, "Keep event", KeepWeatherEventBackground);
        // Duplicate first commits the form, then stops if that left a read error; the copy gets a
        // fresh Id, and the name is cut to 59 characters before adding " copy", so a 70-character
        // name becomes 64.
        ButtonAsync(actions, "Duplicate", async () => { if (!await CommitAsync()) return; if (_editingWeather is null || _weatherError.Length != 0) return; var copy = WorldRules.Copy(_editingWeather); copy.Id = Guid.NewGuid(); copy.Name = (copy.Name.Length > 59 ? copy.Name[..59] : copy.Name) + " copy"; await SetWeatherEventAsync(copy); });
        ButtonAsync(actions, "Remove", () => { RemoveWeatherEvent(); return Task.CompletedTask; });
        ButtonAsync(actions, "Discard event draft", () => { DiscardWeatherDraft(true); return Task.CompletedTask; });
        // Selection changes raised by code during binding are ignored, so only a user's pick
        // starts navigation.
        _weatherList.SelectionChanged += async (_, _) => { if (_binding) return; WeatherNavigationTask = SelectWeatherEventAsync(_weatherList.SelectedItem as WeatherEvent); await WeatherNavigationTask; };
        foreach (var box in new[] { _weatherName, _weatherSeconds, _weatherRegion, _weatherCount, _weatherMessage })
            box.TextChanged += (_, _) => WeatherDraftChanged();
        foreach (var box in new[] { _weatherActivation, _weatherChoice, _weatherBuilding })
            box.SelectionChanged += (_, _) => { WeatherDraftChanged(); UpdateWeatherFields(); };
        UpdateWeatherFields();
    }

    void WeatherDraftChanged()
    {
        // Writes made while binding, or with no mission selected, are not user edits and must not
        // flag the draft.
        if (_binding || _selected is null) return;
        _weatherFormDirty = true;
        MarkDirty();
    }

    /// <summary>
    /// Returns null unless there are unsaved edits on a selected mission; the form's raw text is
    /// stored as typed, so input that would not parse yet still survives recovery.
    /// </summary>
    CampaignRecoveryFile.WeatherForm? CaptureWeatherDraft() => !_weatherFormDirty || _selected is null ? null : new()
    {
        Editing = _editingWeather?.Id,
        Name = _weatherName.Text, Seconds = _weatherSeconds.Text,
        Region = _weatherRegion.Text, Count = _weatherCount.Text,
        Message = _weatherMessage.Text,
        Activation = _weatherActivation.SelectedItem as string ?? "Timer",
        Weather = _weatherChoice.SelectedIndex,
        Building = (_weatherBuilding.SelectedItem as WeatherBuildingChoice)?.Id ?? 27
    };

    void RestoreWeatherDraft(CampaignRecoveryFile.WeatherForm? draft)
    {
        if (draft is null || _selected is null) return;
        // When the draft's Editing id is null or no longer matches an event, _editingWeather
        // becomes null and the form is treated as a new event.
        _editingWeather = _selected.WeatherEvents?.FirstOrDefault(e => e.Id == draft.Editing);
        // The previous flag value is saved and put back instead of being cleared, so a call from
        // inside another binding pass leaves that pass still guarded.
        bool binding = _binding; _binding = true;
        _weatherList.SelectedItem = _editingWeather;
        _weatherName.Text = draft.Name; _weatherSeconds.Text = draft.Seconds; _weatherRegion.Text = draft.Region;
        _weatherCount.Text = draft.Count; _weatherMessage.Text = draft.Message;
        _weatherActivation.SelectedItem = draft.Activation; _weatherChoice.SelectedIndex = draft.Weather;
        // First throws if the stored building id is not among 26–39.
        _weatherBuilding.SelectedItem = _weatherBuilding.Items.Cast<WeatherBuildingChoice>().First(b => b.Id == draft.Building);
        // Marked dirty again because the restored text is still unsaved, even though it was
        // written while binding.
        _weatherFormDirty = true; _binding = binding; UpdateWeatherFields();
    }

    void RestoreWeatherSelection(Guid? identity)
    {
        // Nothing changes when the id is null or the event is gone from the mission.
        var restored = identity is null ? null : _selected?.WeatherEvents?.FirstOrDefault(e => e.Id == identity);
        if (restored is null) return;
        bool binding = _binding; _binding = true;
        try
        {
            _editingWeather = restored;
            _weatherList.SelectedItem = restored;
            BindWeatherForm();
        }
        finally { _binding = binding; }
    }

    void UpdateWeatherFields()
    {
        var activation = _weatherActivation.SelectedItem as string ?? "Timer";
        void Show(FrameworkElement field, bool visible)
        {
            // Hidden fields are also disabled, and the row is collapsed only for fields that have
            // an entry in _weatherFieldRows.
            field.IsEnabled = visible;
            if (_weatherFieldRows.TryGetValue(field, out var row)) row.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
        Show(_weatherSeconds, activation == "Timer");
        Show(_weatherRegion, activation == "Discovery");
        Show(_weatherBuilding, activation == "BuildingCount");
        Show(_weatherCount, activation == "BuildingCount");
        // Any activation other than Timer or Discovery gets the building-count help text.
        _weatherHelp.Text = activation == "Timer"
            ? "Time starts when the mission simulation begins. Pause does not advance it."
            : activation == "Discovery"
                ? "Fires when the player's units first enter this region. Use the map overview and tile coordinates to choose the area."
                : "Fires when the player owns this many buildings of the chosen family anywhere on the map.";
    }

    void BindWeatherEvents()
    {
        _weatherError = "";
        bool binding = _binding; _binding = true;
        // The edited event is kept only when the same mission is being rebound; after switching
        // missions the first event, or none, is selected instead.
        var current = _weatherBoundMission == _selected?.Id
            ? _selected?.WeatherEvents?.FirstOrDefault(e => e.Id == _editingWeather?.Id)
            : null;
        _weatherBoundMission = _selected?.Id;
        _weatherDetails.IsEnabled = _weatherActions.IsEnabled = _selected is not null;
        _editingWeather = null;
        // Clearing ItemsSource first makes the list rebuild even when the mission's collection is
        // the same instance it already showed.
        _weatherList.ItemsSource = null;
        _weatherList.ItemsSource = _selected?.WeatherEvents;
        if (current is not null) _weatherList.SelectedItem = current;
        else _weatherList.SelectedIndex = _weatherList.Items.Count > 0 ? 0 : -1;
        _editingWeather = _weatherList.SelectedItem as WeatherEvent;
        BindWeatherForm();
        RefreshWeatherTimeline();
        _binding = binding;
    }

    void BindWeatherForm()
    {
        bool binding = _binding; _binding = true;
        // A new event starts on building 27, the form's own default: the list holds only 26–39.
        var e = _editingWeather ?? new WeatherEvent { BuildingType = 27 };
        _weatherName.Text = e.Name;
        _weatherSeconds.Text = e.AfterSeconds.ToString();
        _weatherRegion.Text = $"{e.X}, {e.Y}, {e.Width}, {e.Height}";
        _weatherCount.Text = e.RequiredCount.ToString();
        _weatherMessage.Text = e.Message;
        _weatherActivation.SelectedItem = e.Activation;
        _weatherChoice.SelectedIndex = e.Weather;
        _weatherBuilding.SelectedItem = _weatherBuilding.Items.Cast<WeatherBuildingChoice>().First(b => b.Id == e.BuildingType);
        // A freshly loaded form has no unsaved edits.
        _weatherFormDirty = false;
        UpdateWeatherFields(); _binding = binding;
    }

    static string FormatWeatherTime(int seconds)
        => $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}";

    void RefreshWeatherTimeline()
    {
        var missionEvents = _selected?.WeatherEvents ?? new();
        _weatherTimeline.Text = missionEvents.Count == 0
            ? "Mission scope · no added weather events."
            : "Mission scope\n" + string.Join("\n", missionEvents.OrderBy(e => e.Activation == "Timer" ? e.AfterSeconds : int.MaxValue)
                .Select(e => "WHEN " + (e.Activation == "Timer" ? "after " + FormatWeatherTime(e.AfterSeconds) :
                    e.Activation == "Discovery" ? $"discover ({e.X}, {e.Y})" :
                    $"own {e.RequiredCount} × {GameNames.GetBuildingLabelHex(e.BuildingType)}") + " → THEN " + _weatherChoice.Items[e.Weather] + " · " + e.Name));
        var missionIds = missionEvents.Select(e => e.Id).ToHashSet();
        // Map triggers whose Id matches a mission event are left out, so an event appears only in
        // the mission section; the result is null while no mission map is loaded.
        var staticWeatherEvents = _visibleDependency?.Map.Info.Triggers?.Where(t => !missionIds.Contains(t.Id) && t.Events.Any(a => a.Kind == "Weather")).ToArray();
        _authoredWeather.Text = staticWeatherEvents is null ? "Map scope · load the mission map to review authored weather." :
            staticWeatherEvents.Length == 0 ? "Map scope · no authored weather events." :
            "Map scope · authored weather (edit through Edit mission map)\n" + string.Join("\n", staticWeatherEvents.Take(12)
                .Select(t => $"{t.Name} · WHEN {EventWorkflowModel.ConditionSummary(t)} → THEN " + string.Join(", ", t.Events.Where(a => a.Kind == "Weather").Select(EventWorkflowModel.ActionSummary))))
            + (staticWeatherEvents.Length > 12 ? $"\n… {staticWeatherEvents.Length - 12} more map events" : "");
    }

    static DataTemplate WeatherConditionTemplate()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // The binding has no path, so each item passed to the converter is the activation string
        // itself.
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding { Converter = new WeatherConditionConverter() });
        return new DataTemplate { VisualTree = text };
    }

    WeatherEvent ReadWeatherForm()
    {
        var activation = _weatherActivation.SelectedItem as string ?? "Timer";
        // Only Discovery reads the region; other kinds get 0, 0, 1, 1. Each part that does not
        // parse becomes -1, and a count other than four parts throws here.
        var region = activation == "Discovery" ? _weatherRegion.Text.Split(',').Select(s => int.TryParse(s.Trim(), out int n) ? n : -1).ToArray() : new[] { 0, 0, 1, 1 };
        if (region.Length != 4) throw new InvalidDataException("Enter region as X, Y, width, height.");
        // An unparseable timer value becomes -1 and an unused one becomes 1, so every value passes
        // through the same ValidateWeatherEvents call; count below follows the same pattern.
        int seconds = activation == "Timer" && int.TryParse(_weatherSeconds.Text, out int s) ? s : activation == "Timer" ? -1 : 1;
        int count = activation == "BuildingCount" && int.TryParse(_weatherCount.Text, out int n) ? n : activation == "BuildingCount" ? -1 : 1;
        // Reuses the edited event's Id, or a new Guid for a new event; the name is trimmed but the
        // message is kept as typed.
        var value = new WeatherEvent { Id = _editingWeather?.Id ?? Guid.NewGuid(), Name = _weatherName.Text.Trim(),
            Activation = activation, AfterSeconds = seconds, Weather = _weatherChoice.SelectedIndex,
            X = region[0], Y = region[1], Width = region[2], Height = region[3],
            BuildingType = (_weatherBuilding.SelectedItem as WeatherBuildingChoice)?.Id ?? 27, RequiredCount = count,
            Message = _weatherMessage.Text };
        CustomCampaignFile.ValidateWeatherEvents([value]);
        return value;
    }

    internal void SetWeatherEvent(WeatherEvent value)
    {
        // Blocks on the asynchronous set through AwaitWeatherCompatibility and turns a false
        // result into InvalidDataException.
        if (!AwaitWeatherCompatibility(() => SetWeatherEventAsync(value))) throw new InvalidDataException("The weather draft changed while it was being checked. Keep the current event again.");
    }

    void KeepWeatherEvent()
    {
        if (_selected is null) return;
        // Only exceptions that IsDependencyReadError accepts are caught; their message is kept in
        // _weatherError and shown in the status bar, and any other exception still propagates.
        try { SetWeatherEvent(ReadWeatherForm()); _weatherError = ""; }
        catch (Exception ex) when (IsDependencyReadError(ex)) { _weatherError = ex.Message; _campaignStatus.Text = ex.Message; }
    }

    void CommitWeatherForm()
    {
        // Saves only when there are unsaved edits, so a form that is only being viewed is never
        // re-read or re-validated.
        if (_weatherFormDirty && _selected is not null) KeepWeatherEvent();
    }

    internal Task<bool>? WeatherCommitTask { get; private set; }
}
