/*
 * Supports a WPF control for editing a custom campaign with static choice data for fog settings,
 * the ten-step creation guide and required items. It also holds the command handlers for saving,
 * testing, removing, reordering and selecting missions, and small records for snapshot state and
 * map dependencies. Most handlers first commit pending form edits through Commit or CommitAsync
 * and act only when that succeeds. The _binding flag marks changes the code makes itself, so
 * selection and objective handlers skip their follow-up work. _selected, _campaign and
 * _dependencyRevision are shared by the handlers and the background dependency checks.
 */
using JurassicWar.Core;
using JurassicWar.Core.Maps;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace JurassicWar.Editor;

internal sealed partial class CustomCampaignWindow : UserControl
{
    internal static readonly string[] FogLabels = ["Player's choice (default)", "Classic fog", "Modern fog"];
    /// <summary>
    /// Holds ten steps, each with a title, a subtitle, three tips, a key string and an action
    /// label; some steps pass one further key string.
    /// </summary>
    internal static readonly CampaignGuideStep[] GuideSteps =
    [
        new("Give it a purpose", "Tell the player what this journey is about.",
            ["Choose a memorable campaign name and write a short premise.",
             "Describe the setting, conflict and what changes by the finale.",
             "Start small: three focused missions make a useful first campaign."], "details", "Write campaign details"),
        new("Build the mission journey", "Make each mission earn its place.",
            ["Create or add maps, then give each mission a distinct title.",
             "Use the arrows to arrange an introduction, a new challenge and a finale.",
             "Review pacing: introduce one idea at a time before combining them."], "missions", "Add / arrange missions", "order"),
        new("Shape readable maps", "Give the player clear routes and room to act.",
            ["Open the selected mission's working map and shape terrain.",
             "Check routes to goals, room around bases and access to food.",
             "Look at every map; avoid accidental blocked paths and empty travel."], "terrain", "Edit selected map terrain", "maps"),
        new("Set up tribes & armies", "Choose a player who can actually start.",
            ["Choose the player tribe and difficulty for each mission.",
             "Open starting armies to position camps, units and rivals.",
             "Check the player has a living start; place opponents that serve the mission."], "starts", "Edit selected starting armies"),
        new("Choose a clear objective", "Make success understandable and achievable.",
            ["Open mission settings and choose its victory condition.",
             "Set the target, quantity or time; capture goals need living target buildings.",
             "Match the objective to the map and difficulty, then explain it in the briefing."], "objective", "Choose selected mission objective"),
        new("Brief the player", "Explain the mission before it begins.",
            ["Write a briefing for every mission.",
             "State the goal, useful allies or resources, and the main danger.",
             "Use the preview to check readability; keep the objective easy to find."], "briefing", "Write selected mission briefing"),
        new("Review resources & atmosphere", "Support the mission without hiding its goal.",
            ["Review starting food and sound, or keep the original map settings.",
             "Add weather and scripted events only when they help the mission.",
             "Check that supplies, spells and events support the intended challenge."], "resources", "Open food & sound", "resources"),
        new("Check the whole campaign", "Repair problems before playing.",
            ["Run Check campaign to verify every map, player start and objective.",
             "Select a mission with a problem and repair it through the relevant step.",
             "Run the check again after changing maps, rules or mission settings."], "check", "Check campaign now"),
        new("Play every mission", "Judge the actual experience in the game.",
            ["Launch each selected mission with its intended tribe and difficulty. Use Run latest edits after a change.",
             "Try both success and failure; check pacing, supplies, routes and events.",
             "After testing, record your review below. Changed missions need another review."], "test", "Playtest selected mission"),
        new("Save & share the journey", "Deliver all the files the campaign needs.",
            ["Save the campaign and its guide progress.",
             "Export a ZIP for sharing, or install it into the game.",
             "Keep maps and asset dependencies together; check the package on another machine when possible."], "export", "Save & export campaign"),
    ];
    /// <summary>
    /// Item key 30 is left out of this list, which is then sorted by display name.
    /// </summary>
    private static readonly Choice[] RequiredItems = GameNames.Item.Where(p => p.Key != 30)
        .OrderBy(p => p.Value).Select(p => new Choice(p.Key, p.Value)).ToArray();
    /// <summary>
    /// Adds key 30 back at the end with a label saying it cannot be obtained, so a list built from
    /// this array can still show that item.
    /// </summary>
    private static readonly Choice[] RequiredItemsWithFood = RequiredItems
        .Append(new Choice(30, $"{GameNames.GetItemLabel(30)} [cannot be obtained — choose another item]")).ToArray();
    private void Guide() => GuideRequested?.Invoke();
    private void Save() => SaveAsync(false);
    private void SaveCopy() => SaveAsync(true);
    /// <summary>
    /// TestRequested is raised only when the pending edits commit successfully.
    /// </summary>
    private async void Test(object? sender, RoutedEventArgs e) { if (await CommitAsync()) TestRequested?.Invoke(); }
    private void ExportRequest() => ExportRequested?.Invoke();
    private void InstallRequest() => InstallRequested?.Invoke();
    /// <summary>
    /// Cancels any running campaign and weather work so it does not keep going after the control is
    /// unloaded.
    /// </summary>
    private void OnUnloaded(object? sender, RoutedEventArgs e)
    { _campaignWork?.Cancel(); _weatherWork?.Cancel(); }
    private void Remove()
    {
        Commit();
        // A mission settings error stops the removal, leaving the form unchanged so the error can
        // be fixed.
        if (MissionSettingsError.Length > 0) return;
        if (_selected is null) return;
        Remember();
        // The order is captured before the removal because RebaseBranches needs to compare it with
        // the order that remains afterwards.
        var order = MissionOrder167();
        _campaign!.Missions.Remove(_selected);
        var chain = _campaign.RebaseBranches(order);
        // _selected is cleared before Refresh so the list does not try to reselect the removed
        // mission.
        _selected = null; Refresh(); MarkDirty(); ReportBranchReset167(chain);
    }
    private void Up() => Move(-1);
    private void Down() => Move(+1);
    /// <summary>
    /// Wraps a page's content in a vertically scrolling viewer, giving every tab the same padding.
    /// </summary>
    internal static TabItem Page(string title, StackPanel content) =>
        new() { Header = title, Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content, Padding = new(14, 8, 14, 14) } };
    private async void PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Only Alt alone counts; for example, Ctrl+Alt+Up is ignored.
        if (Keyboard.Modifiers != ModifierKeys.Alt || key is not (Key.Up or Key.Down)) return;
        // The key is marked handled before the await because once the await starts, the event has
        // already finished routing.
        e.Handled = true;
        if (await CommitAsync()) Move(key == Key.Up ? -1 : +1);
    }
    private async void Select(object sender, SelectionChangedEventArgs e)
    { if (_binding) return;
        // The requested item is captured before the await so the code can tell whether the user
        // picked something else while the commit was running.
        var requested = _missions.SelectedItem;
        if (!await CommitAsync())
        { if (requested == _missions.SelectedItem) { _binding = true; _missions.SelectedItem = _selected; _binding = false; } return; }
        // A selection made during the await has its own Select call, so this older call stops
        // here.
        if (requested != _missions.SelectedItem) return;
        if (MissionSettingsError.Length > 0)
        { _binding = true; _missions.SelectedItem = _selected; _binding = false; MessageBox.Show(Host, MissionSettingsError, "Mission settings"); return; }
        _selected = _missions.SelectedItem as CustomCampaignFile.Mission; BindMission();
    }

    private void Dirty(object? s, System.Windows.Controls.TextChangedEventArgs e) => Dirty();
    private void ObjectiveTypeChanged(object? s, SelectionChangedEventArgs e)
    { Dirty(); RefreshObjectiveHint(); if (!_binding) RefreshDependency(); }

    private sealed record MissionSoundRow(int Resource, string Name, string Scope, CustomAssetPack.Sound Sound)
    { public string Text => ToString(); public override string ToString() => $"{Resource:000} · {Name} · {Scope}"; }
    private bool IsCurrentDependencyWork(CustomCampaignFile.Mission? mission, string source, long revision, CancellationToken token)
    => !token.IsCancellationRequested && revision == _dependencyRevision && ReferenceEquals(_selected, mission) && source == mission.SourcePath;

    private sealed class Dependency
    {
        internal readonly string Path;
        internal readonly string Identity;
        internal readonly CustomMapFile Map;
        /// <summary>
        /// This is the only mutable member, so the preview image task can be assigned after the
        /// dependency is created.
        /// </summary>
        internal Task<ImageSource?>? Picture;
        public Dependency(string path, string identity, CustomMapFile map) => (Path, Identity, Map) = (path, identity, map);
    }
    private sealed record State(string Json, string[] Sources, string[] SoundSources, int Selected,
        CampaignRecoveryFile.WeatherForm Weather, Dictionary<int, CampaignRecoveryFile.ObjectiveForm> Objectives,
        CampaignRecoveryFile.FoodForm Food, Guid[] Identities, string[] MapHashes, string[] SoundHashes,
        string[] RebasedMapHashes, Guid? SelectedWeather);

    private static void RecordPreview(CustomCampaignFile document, ref (string revision, string path, string kind) output)
    {
        // Creates the creation guide if the document has none, then stores the revision, the
        // absolute path and the kind.
        var guide = document.CreationGuide ??= new();
        guide.DeliveryRevision = output.revision;
        // A relative path is resolved against the process's current directory.
        guide.DeliveryPath = Path.GetFullPath(output.path);
        guide.DeliveryKind = output.kind;
    }
    private static State RecordPreview(State history, ref (string revision, string path, string kind) output)
    {
        // Round-trips the snapshot's JSON and returns a new State with only Json replaced; the
        // input snapshot keeps its old JSON, and the other members are shared with it.
        var document = JsonSerializer.Deserialize<CustomCampaignFile>(history.Json)!;
        RecordPreview(document, ref output);
        return history with { Json = JsonSerializer.Serialize(document) };
    }

    /// <summary>
    /// Matches by Id rather than by reference, so a separate copy of the edited event also matches.
    /// </summary>
    private bool IsEditingWeather(CustomCampaignFile.WeatherEvent e) => e.Id == _editingWeather?.Id;
    private bool IsEditedWeather(CustomCampaignFile.WeatherEvent e) => e.Id == _editingWeather?.Id;

    private void TextRun(FrameworkElementFactory content, string? property, string converter, Brush color, bool bold = false)
    {
        var run = new FrameworkElementFactory(typeof(TextBlock));
        run.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        run.SetValue(TextBlock.ForegroundProperty, color);
        if (bold) run.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        // With no property path, the binding passes the whole data item to MissionCardConverter
        // along with the converter key; otherwise it binds directly to the given path.
        run.SetBinding(TextBlock.TextProperty, property is null
            ? new Binding { Converter = new MissionCardConverter(this, converter) } : new Binding(property));
        content.AppendChild(run);
    }
}
