namespace JurassicWar.Editor;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using Microsoft.Win32;
using CustomMapFile = JurassicWar.Core.Maps.CustomMapFile;

public partial class MainWindow
{
  // Warnings about the edited map's scripted events: the lint, and portraits
  // the game cannot find or split into frames.
  internal List<string> EventWarningLines(int playerTribe = -1)
  {
    CustomMapFile events = EventCheckFile();
    if (events is null)
    {
      return [];
    }
    try
    {
      // EventWarnings is this same lint without the player's tribe, so it is not added again.
      List<string> lines = JurassicWar.Core.Maps.Fix166Events.Lint(events, playerTribe);
      // A portrait the game cannot find is drawn as nothing; that has to say
      // so somewhere before the test run.
      if (JurassicWar.Core.Maps.Fix166Events.Formats166 && events.Info.Triggers is { } portraitTriggers)
      {
        for (int index = 0; index < portraitTriggers.Count; index++)
        {
          foreach (CustomMapFile.TriggerEvent portraitEvent in portraitTriggers[index]?.Events ?? [])
          {
            // A portrait that is a picture hash but cannot be found beside the map is reported
            // here. Otherwise the animated check runs.
            if (portraitEvent?.Kind == "Message"
              && JurassicWar.Core.Maps.Fix166Events.IsPictureHash(portraitEvent.Portrait)
              && JurassicWar.Core.Maps.Fix166Events.FindPicture(portraitEvent.Portrait, [CurrentDocumentFolder166()]) is null)
            {
              lines.Add($"Scripted event {index + 1} \"{portraitTriggers[index].Name}\": its message portrait is not in the Pictures folder beside the map, so the game shows the message without it. Choose the portrait again. ");
            }
            else if (portraitEvent is not null && AnimatedPortraits.IsAnimated(portraitEvent))
            {
              string file = JurassicWar.Core.Maps.Fix166Events.FindPicture(portraitEvent.Portrait, [CurrentDocumentFolder166()]);
              // FindPicture can return null, and then the strip check is skipped. The whole file
              // is read to check the strip.
              if (file is not null && AnimatedPortraits.StripProblem(File.ReadAllBytes(file), portraitEvent.PortraitFrames) is not null)
              {
                lines.Add($"Scripted event {index + 1} \"{portraitTriggers[index].Name}\": its animated portrait does not split into {portraitEvent.PortraitFrames} equal frames of 8x8 to 512x512 pixels (a strip is at most 4096 pixels wide and 4 MiB), so the game shows the message without it. Correct Frames or choose the portrait again. ");
              }
            }
          }
        }
      }
      if (JurassicWar.Core.Maps.Fix166Events.Formats166)
      {
        lines.AddRange(StillPortraitWarnings172(events.Info));
      }
      if (JurassicWar.Core.Maps.Fix166Events.Formats166)
      {
        lines.AddRange(MapPictureTransfer173(events));
      }
      return lines;
    }
    catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException or ArgumentException)
    {
      // A file the editor holds but cannot decode has no warnings to report;
      // never let the status line fail over advice.
      return [];
    }
  }

  // The message editor's helper line: the text's length and about how long
  // the game keeps it on screen.
  internal string MessageHelperText(string text, string secondsText)
  {
    // Whichever is higher, the document's version or the file's saved format, sets the timing; 1
    // is used when neither is known.
    int saved = Math.Max(_customMapInfo?.Version ?? 1, EventCheckFile()?.SavedFormat() ?? 1);
    // Junk in the gap box is read as if no wait at all were set.
    int waitSeconds = int.TryParse(secondsText.Trim(), out int n) && n >= 1 && n <= 60 ? n : 0;
    int? gap = waitSeconds > 0 ? waitSeconds : null;
    // Where a wait is set, the format is raised to the one that has it.
    if (gap is not null)
    {
      saved = Math.Max(saved, 14);
    }
    double seconds = JurassicWar.Core.Maps.Fix166Events.TicksToSeconds(JurassicWar.Core.Maps.Fix166Events.MessageTicks(text, gap, saved));
    // InvariantCulture keeps the decimal point the same on every system.
    string reply = string.Format(CultureInfo.InvariantCulture, MessageHelperFormat, text.Length, Math.Round(seconds, 1));
    // Only printable ASCII from 32 to 126 passes, so a tab or a line break also triggers the note.
    bool inGameCharset = text.All(c => c >= 32 && c <= 126);
    return inGameCharset ? reply
      : reply + "\nOnly English letters, digits, spaces and punctuation are shown by the game.";
  }

  // The same checks as an issue list are ScriptedEventIssues (MainWindow.RulesStudioImportAndPlaytest.cs); the older
  // copy here, for an issue record with a file and a source, was dropped.

  // The portraits the map sends the other players with it, as a note when the co-op download
  // leaves some of them out.
  internal List<string> MapPictureTransfer173(CustomMapFile events)
  {
    string note = CoopLimits172.MapPictureNote(events.Info, [CurrentDocumentFolder166()], CoopLimits172.MapBundleBase(_customMapPath, events.Info));
    return note.Length == 0 ? [] : [note];
  }

  internal static string EventLibraryPath => JurassicWar.Core.Maps.Fix167Data.LibraryStore
    ? Path.Combine(JurassicWar.Core.Formats.StudioFolders.SettingsFolder, "event-library.json")
    : Path.Combine(Environment.GetEnvironmentVariable("JURASSIC_WAR_STUDIO_SETTINGS")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "JurassicWarEditor"), "event-library.json");

  // One save at a time: serialise across processes with the settings file's
  // lock and read-modify-write the file inside it, so concurrent saves merge
  // instead of overwriting each other.
  internal static List<LibraryEntry> UpdateEventLibrary(Action<List<LibraryEntry>> change, List<LibraryEntry> held)
  {
    // Without the shared store there is no lock: the change edits the caller's own list in place,
    // and that same instance is saved and returned.
    if (!JurassicWar.Core.Maps.Fix167Data.LibraryStore)
    {
      change(held);
      SaveEventLibrary(held);
      return held;
    }
    List<LibraryEntry> written = held;
    JurassicWar.Core.Formats.StudioSettingsFile.WithLock(EventLibraryPath, () =>
    {
      // Inside the lock the file is read again and the caller's held list is ignored, so another
      // process's save since the last load is kept.
      List<LibraryEntry> fresh = LoadEventLibrary();
      change(fresh);
      SaveEventLibrary(fresh);
      written = fresh;
    }, 3000);
    return written;
  }

  internal static List<LibraryEntry> LoadEventLibrary()
  {
    try
    {
      // A missing file or a null document reads as empty, and entries without a name or without
      // events are dropped.
      return File.Exists(EventLibraryPath)
        ? (JsonSerializer.Deserialize<List<LibraryEntry>>(File.ReadAllBytes(EventLibraryPath)) ?? [])
          .Where(e => e?.Name is { Length: > 0 } && e.Events?.Count > 0).ToList()
        : [];
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
    {
      // An unreadable or malformed library reads as empty.
      return [];
    }
  }

  // The file is replaced whole and atomically, so a crash cannot leave the
  // library half-written.
  internal static void SaveEventLibrary(List<LibraryEntry> library)
  {
    // EventLibraryPath always has a folder part, so the directory can be created before the write.
    Directory.CreateDirectory(Path.GetDirectoryName(EventLibraryPath));
    AtomicFile.WriteAllBytes(EventLibraryPath, JsonSerializer.SerializeToUtf8Bytes(library, new JsonSerializerOptions { WriteIndented = true }));
  }

  // Takes a trigger and the events reachable from it through their own switches.
  internal static LibraryEntry LibraryEntryFrom(CustomMapFile.TriggerBox start, List<CustomMapFile.TriggerBox> all, string name)
  {
    List<CustomMapFile.TriggerBox> chosen = new() { start };
    // The search is breadth-first from the start trigger and stops at 8 triggers in all, start
    // included; relatives past the cap are dropped.
    for (int i = 0; i < chosen.Count && chosen.Count < 8; i++)
    {
      Guid id = chosen[i].Id;
      // A relative is a trigger fired by a chosen one (EventFired naming its id) or one that a
      // chosen trigger's EventSwitch targets.
      foreach (CustomMapFile.TriggerBox relative in all.Where(t => t is not null && !chosen.Contains(t)
        && ((t.Activation == "EventFired" && t.SourceEvent == id)
          || chosen[i].Events.Any(e => e?.Kind == "EventSwitch" && e.TargetEvent == t.Id))))
      {
        if (chosen.Count < 8) chosen.Add(relative);
      }
    }
    // Copies are stored, so the library entry shares no objects with the open map.
    return new LibraryEntry(name, chosen.Select(t => WorldRules.Copy(t)).ToList());
  }

  // Fresh ids, switches rewired between the copies, and optionally any
  // reference to what is not there.
  internal List<CustomMapFile.TriggerBox> InstantiateEvents(IEnumerable<CustomMapFile.TriggerBox> source)
  {
    return InstantiateEvents(source, false);
  }

  internal List<CustomMapFile.TriggerBox> InstantiateEvents(IEnumerable<CustomMapFile.TriggerBox> source, bool foreign)
  {
    List<CustomMapFile.TriggerBox> copies = source.Select(t => WorldRules.Copy(t)).ToList();
    // Maps each old id to a new one; two copies with the same id make ToDictionary throw.
    Dictionary<Guid, Guid> ids = copies.ToDictionary(t => t.Id, _ => Guid.NewGuid());
    var live = _currentMap is { } map ? CustomMapFile.LiveEntitySlots(map.GI, map.OB) : null;
    // Clearing foreign references happens only when the PasteForeign flag is also on.
    foreign &= JurassicWar.Core.Maps.Fix167Data.PasteForeign;
    int clearedTargets = 0;
    int clearedCounters = 0;
    if (foreign)
    {
      foreach (CustomMapFile.TriggerBox box in copies)
      {
        if (box.Activation == CounterCaption)
        {
          // Only counters that were actually set are counted; every counter index is reset to -1
          // either way.
          if (box.CounterIndex >= 0)
          {
            clearedCounters++;
          }
          box.CounterIndex = -1;
        }
        foreach (CustomMapFile.TriggerEvent triggerEvent in box.Events)
        {
          if (triggerEvent.Kind == CounterCaption)
          {
            if (triggerEvent.CounterIndex >= 0)
            {
              clearedCounters++;
            }
            triggerEvent.CounterIndex = -1;
          }
          if (triggerEvent.Kind is "Message" or "Objective")
          {
            triggerEvent.Text = ClearForeignHelpers(triggerEvent.Text);
            if (triggerEvent.Texts is not null)
            {
              foreach (string language in triggerEvent.Texts.Keys.ToList())
              {
                triggerEvent.Texts[language] = ClearForeignHelpers(triggerEvent.Texts[language]);
              }
            }
          }
        }
      }
    }
    try
    {
      return RewireCopies(copies, ids, live, foreign, ref clearedTargets, ref clearedCounters);
    }
    finally
    {
      LastForeignCleared167 = (clearedTargets, clearedCounters);
    }

    // Another map's counter placeholders in a text would show this map's counters: they become
    // {0}, and each one that named a counter is counted ({0} and {00} name none).
    string ClearForeignHelpers(string text) => Regex.Replace(text ?? "", Fix166Events.PlaceholderPattern, m =>
    {
      if (m.Value != "{0}" && m.Value != "{00}") clearedCounters++;
      return "{0}";
    });
  }

  // Gives the copies their new ids and points their event references at the copies; a
  // reference outside the copies, a unit or building that does not live here, or a counter
  // this map lacks is cleared. For a foreign map every target is cleared and counted.
  private List<CustomMapFile.TriggerBox> RewireCopies(List<CustomMapFile.TriggerBox> copies, Dictionary<Guid, Guid> ids,
    HashSet<int> live, bool foreign, ref int clearedTargets, ref int clearedCounters)
  {
    int targets = 0, counters = 0;
    int counterCount = _customMapInfo?.Counters?.Count ?? 0;
    Guid Rewire(Guid id) => ids.TryGetValue(id, out Guid copy) ? copy
      : !foreign && _customMapInfo?.Triggers?.Any(t => t?.Id == id) == true ? id : Guid.Empty;
    int Target(int slot, CustomMapFile.EntityTarget kind)
    {
      if (slot == 0) return 0;
      if (!foreign && _currentMap != null && live != null && CustomMapFile.IsLivingTarget(live, _currentMap.OB, slot, kind)) return slot;
      if (foreign) targets++;
      return 0;
    }
    int Counter(int index)
    {
      if (index < counterCount) return index;
      counters++;
      return -1;
    }
    foreach (CustomMapFile.TriggerBox box in copies)
    {
      box.Id = ids[box.Id];
      box.SourceEvent = box.SourceEvent == Guid.Empty ? Guid.Empty : Rewire(box.SourceEvent);
      box.TargetEntity = Target(box.TargetEntity, box.Activation is "UnitKilled" or "UnitInRegion" ? CustomMapFile.EntityTarget.Unit : CustomMapFile.EntityTarget.Building);
      if (box.Activation == CounterCaption) box.CounterIndex = Counter(box.CounterIndex);
      foreach (CustomMapFile.TriggerEvent action in box.Events)
      {
        if (action.Kind == "EventSwitch") action.TargetEvent = action.TargetEvent == Guid.Empty ? Guid.Empty : Rewire(action.TargetEvent);
        if (action.Kind == CounterCaption) action.CounterIndex = Counter(action.CounterIndex);
        action.FollowEntity = Target(action.FollowEntity, CustomMapFile.EntityTarget.Unit);
        action.TargetEntity = Target(action.TargetEntity, action.Kind == "Order" ? CustomMapFile.EntityTarget.Any : CustomMapFile.EntityTarget.Unit);
      }
    }
    clearedTargets += targets;
    clearedCounters += counters;
    return copies;
  }

  // True unless the id names the map that is open.
  internal bool EventsAreForeign(string sourceMap)
  {
    // A missing or unparsable id, the empty Guid, or no open map all count as foreign.
    return !Guid.TryParse(sourceMap, out Guid id) || id == Guid.Empty
      || _customMapInfo is null || _customMapInfo.Id != id;
  }

  internal string ForeignClearedText()
  {
    // Text is returned only when something was cleared; it starts with a line break so it can be
    // appended.
    if (LastForeignCleared167.Targets != 0 || LastForeignCleared167.Counters != 0)
    {
      return "\n" + string.Format(CultureInfo.InvariantCulture, ForeignCleared, LastForeignCleared167.Targets, LastForeignCleared167.Counters);
    }
    return "";
  }

  // Ready-made trigger sets: hero must survive, capture a building, relic
  // hunt, escort and ambush. Null with a reason when the map lacks what a
  // template needs.
  internal List<CustomMapFile.TriggerBox> Template166(int index, int tribe, int other, int x, int y, int width, int height, out string reason)
  {
    reason = "";
    // This is the centre of the area, using integer division: x 10 and width 5 give cx 12.
    int cx = x + width / 2, cy = y + height / 2;
    // The live slot table of the scenario being edited. Each slot is 96 bytes of OB: the
    // template at +0, the tribe at +1 and the health left at +10.
    HashSet<int> live = _currentMap is { } m ? CustomMapFile.LiveEntitySlots(m.GI, m.OB) : [];
    switch (index)
    {
      case 0:
        // Among live tribe units (templates 1-13, the classes a hero can be) in slots 1 to 599
        // of the tribe, this picks the strongest (most health left), and the lowest slot on a
        // tie. Slot 0 is outside the range, so 0 means none was found.
        int victim = _currentMap is { } mapForHero
          ? Enumerable.Range(1, 599)
            .Where(s => CustomMapFile.IsLivingTarget(live, mapForHero.OB, s, CustomMapFile.EntityTarget.Unit)
              && mapForHero.OB[s * 96 + 1] == tribe && mapForHero.OB[s * 96] <= 13)
            .OrderByDescending(s => mapForHero.OB[s * 96 + 10]).ThenBy(s => s).FirstOrDefault()
          : 0;
        if (victim == 0)
        {
          reason = "Hero must survive needs a living unit of the activating tribe. Place the hero first.";
          return null;
        }
        CustomMapFile.TriggerBox hero = Template166Box("Hero must survive", "UnitKilled");
        hero.TargetEntity = victim;
        hero.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "Our hero has fallen!" });
        hero.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Defeat", Tribe = Math.Clamp(tribe, 0, 7) });
        return [hero];
      case 1:
        // The first live building slot of another tribe (one the tribe can capture), or 0 when
        // there is none.
        int target = _currentMap is { } mapForCapture
          ? Enumerable.Range(1, 599)
            .FirstOrDefault(s => CustomMapFile.IsLivingTarget(live, mapForCapture.OB, s, CustomMapFile.EntityTarget.Building)
              && mapForCapture.OB[s * 96 + 1] != tribe)
          : 0;
        if (target == 0)
        {
          reason = "Capture a building needs a building of another tribe on the map. Place it first.";
          return null;
        }
        CustomMapFile.TriggerBox capture = Template166Box("Building captured", "BuildingCaptured");
        capture.TargetEntity = target;
        capture.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Food", Tribe = Math.Clamp(tribe, 0, 7), Amount = 500 });
        capture.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "The building is ours: 500 food captured." });
        return [capture];
      case 2:
        CustomMapFile.TriggerBox relic = Template166Box("Relic hunt", "ItemPickedUp");
        relic.ItemType = 29;
        relic.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "The Skull Stick is ours!" });
        relic.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Win" });
        return [relic];
      case 3:
        CustomMapFile.TriggerBox start = Template166Box("Escort starts", "GameStart");
        CustomMapFile.TriggerBox arrival = Template166Box("Escort arrives", "Area");
        arrival.Owner = Math.Clamp(other, 0, 7);
        CustomMapFile.TriggerBox winBox = Template166Box("Escort victory", "GameStart");
        // The victory trigger starts disabled, and only the arrival trigger's switch turns it on.
        winBox.Enabled = false;
        start.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Order", Tribe = Math.Clamp(other, 0, 7), UnitType = 0, Order = "Move", X = cx, Y = cy });
        start.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "Escort our friends to the marked area." });
        arrival.Events.Add(new CustomMapFile.TriggerEvent { Kind = "EventSwitch", TargetEvent = winBox.Id, Enabled = true });
        arrival.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "Our friends are safe." });
        winBox.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Win" });
        return [start, arrival, winBox];
      default:
        // Classes 1 to 13 are tried in order, and 0 means no class has a prototype placed.
        int prototype = Enumerable.Range(1, 13).FirstOrDefault(c => HasTriggerSpawnPrototype(c));
        if (prototype == 0)
        {
          reason = "Ambush needs one original tribe unit placed on the map to copy. Place an example of the enemy unit first.";
          return null;
        }
        CustomMapFile.TriggerBox ambush = Template166Box("Ambush", "Area");
        ambush.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Spawn", SpawnClass = prototype, SpawnOwner = Math.Clamp(other, 0, 7), X = cx, Y = cy });
        ambush.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Order", Tribe = Math.Clamp(other, 0, 7), UnitType = 0, InRegion = false, Order = "Move", X = cx, Y = cy });
        ambush.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "Ambush!" });
        return [ambush];
    }

    // Every template event acts for the activating tribe over the selected area.
    CustomMapFile.TriggerBox Template166Box(string name, string activation) => new()
    {
      Name = name, Activation = activation, Owner = Math.Clamp(tribe, 0, 7),
      X = x, Y = y, Width = width, Height = height, Events = []
    };
  }

  // The templates of game 1.12.166, in the order of Template166's cases.
  internal static readonly string[] TemplateLabels166 = ["Hero must survive", "Capture a building", "Relic hunt", "Escort", "Ambush"];
  internal static readonly string[] TemplateTips166 =
  [
    "Defeat when the activating tribe's strongest hero dies. Place the hero first.",
    "500 food and a message when the building is captured. Place the building first.",
    "Victory when the Skull Stick is picked up.",
    "An ally walks to the selected area; victory when it arrives (three linked events, the tribes start allied).",
    "Enemy units appear in the selected area and attack when the tribe enters it."
  ];

  // Stored fog rules of a map, in the order of ScenarioFogLabels; null stands for the first.
  internal static readonly string[] ScenarioFogValues = ["Player", "Classic", "Modern"];
  internal static readonly string[] ScenarioFogLabels = ["Player's choice", "Classic fog", "Modern fog"];

  // The folder whose Pictures folder holds a document's portraits, or null for
  // a fresh document that has not been saved yet.
  internal string CurrentDocumentFolder166()
  {
    // The full path resolves a relative path against the current directory before its folder is
    // taken.
    return string.IsNullOrEmpty(_customMapPath) ? null : Path.GetDirectoryName(Path.GetFullPath(_customMapPath));
  }

  // Returns the stored picture's name, or null. The converted copy lands in
  // the Pictures folder of the given folder.
  internal static string ImportPicture166(Window owner, string folder)
  {
    // An unsaved document has no folder to hold Pictures, so the user is told to save first.
    if (folder is null)
    {
      MessageBox.Show(owner, PictureSaveFirst, PictureTitle, MessageBoxButton.OK, MessageBoxImage.None);
      return null;
    }
    OpenFileDialog dialog = new() { Title = PictureTitle, Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" };
    if (dialog.ShowDialog(owner) != true)
    {
      return null;
    }
    try
    {
      return Fix166Events.StorePicture(PictureBmp(File.ReadAllBytes(dialog.FileName)), folder);
    }
    catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException
                                 or UnauthorizedAccessException or ArgumentException or System.Runtime.InteropServices.COMException)
    {
      // An unreadable image or a folder the editor cannot write is an expected
      // outcome of the user's own choice, not a program fault: say so.
      MessageBox.Show(owner, e.Message, PictureTitle, MessageBoxButton.OK, MessageBoxImage.None);
      return null;
    }
  }

  // A 24-bit bmp of 8 to 512 pixels each way, scaled to fit while keeping
  // its ratio.
  internal static byte[] PictureBmp(byte[] image)
  {
    BitmapSource source = BitmapDecoder.Create(new MemoryStream(image),
      BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
    // This step only scales down. For example, 1024x256 gives 0.5, which makes 512x128.
    double scale = Math.Min(1.0, Math.Min(512.0 / source.PixelWidth, 512.0 / source.PixelHeight));
    // A picture smaller than the minimum each way is scaled up instead.
    scale = Math.Max(scale, Math.Max(8.0 / source.PixelWidth, 8.0 / source.PixelHeight));
    // When the scale is 1, the transform is skipped.
    BitmapSource scaled = Math.Abs(scale - 1.0) < 1e-9
      ? source : new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
    FormatConvertedBitmap bgr = new(scaled, System.Windows.Media.PixelFormats.Bgr24, null, 0);
    // A very thin picture can pass 512 after the scale-up: 4x2000 scales by 2 to 8x4000, which is
    // clamped to 8x512 and cropped.
    int width = Math.Clamp(bgr.PixelWidth, 8, 512);
    int height = Math.Clamp(bgr.PixelHeight, 8, 512);
    // The buffer uses three bytes per Bgr24 pixel with no row padding, so the stride is width * 3.
    byte[] pixels = new byte[width * height * 3];
    // The copy rectangle is kept within the converted bitmap, in case rounding leaves it smaller
    // than the clamped size; any pixels not copied stay zero.
    bgr.CopyPixels(new Int32Rect(0, 0, Math.Min(width, bgr.PixelWidth), Math.Min(height, bgr.PixelHeight)),
      pixels, width * 3, 0);
    return Fix166Events.EncodeBmp24(width, height, pixels);
  }

  // Copies the pictures a mission uses (its own and those its map names) into
  // a play-test folder, looked up in the campaign folder and beside the map.
  static void CopyPlaytestPictures166(CustomCampaignFile.Mission mission, string folder, string campaignFolder)
  {
    if (!Fix166Events.Formats166)
    {
      return;
    }
    try
    {
      List<string> pictures = new();
      string sourceFolder = null;
      // The mission's own picture is included only when it is a picture hash.
      if (Fix166Events.IsPictureHash(mission.Picture))
      {
        pictures.Add(mission.Picture);
      }
      // File.Exists is false for a null path, so a mission without a map copies only its own
      // picture, and the search folder is then null.
      if (File.Exists(mission.SourcePath))
      {
        pictures.AddRange(Fix166Events.MapPictures(CustomMapFile.Load(mission.SourcePath).Info));
        sourceFolder = Path.GetDirectoryName(Path.GetFullPath(mission.SourcePath));
      }
      if (pictures.Count > 0)
      {
        Fix166Events.CopyPictures(pictures, [campaignFolder, sourceFolder], folder);
      }
    }
    catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
    {
      // The play-test folders are throwaway copies; a missing picture there
      // must not stop the test run.
    }
  }

  // The scenario's fog rule box. A change is undoable and raises the map
  // format where the rule needs it.
  private System.Windows.Controls.ComboBox ScenarioFog166(System.Windows.Controls.Panel host, Action changed)
  {
    System.Windows.Controls.TextBlock caption = new()
    {
      Text = ScenarioFogCaption,
      Margin = new System.Windows.Thickness(0, 9, 0, 3),
      ToolTip = ScenarioFogTip
    };
    System.Windows.Controls.ComboBox box = new() { ItemsSource = ScenarioFogLabels, ToolTip = ScenarioFogTip };
    // A fog value that is not in the list selects the first entry, and a null fog is looked up as
    // "Player".
    box.SelectedIndex = Math.Max(0, Array.IndexOf(ScenarioFogValues, _customMapInfo?.Fog ?? "Player"));
    host.Children.Add(caption);
    host.Children.Add(box);
    // The handler is attached after the initial SelectedIndex is set, so showing the box records
    // no undo step and calls nothing.
    box.SelectionChanged += (_, _) =>
    {
      if (_customMapInfo is null || _currentMapKey is null || box.SelectedIndex < 0)
      {
        return;
      }
      // The first entry is stored as null, not as its value.
      string fog = box.SelectedIndex == 0 ? null : ScenarioFogValues[box.SelectedIndex];
      // Choosing the value already set adds no undo step.
      if (fog == _customMapInfo.Fog)
      {
        return;
      }
      // The snapshot is taken before Fog changes, so an undo restores the previous rule.
      RecordUndoSnapshot(_currentMapKey);
      _customMapInfo.Fog = fog;
      if (CustomMapFile.UsesFormat15(_customMapInfo))
      {
        // The version is only ever raised here, never lowered, and the rules are rebuilt to match
        // the new version.
        _customMapInfo.Version = Math.Max(_customMapInfo.Version, 15);
        _customMapInfo.Rules = CustomMapFile.RulesFor(_customMapInfo.Version);
      }
      UpdateDocumentStatus();
      changed();
    };
    return box;
  }

  internal (int Back, int Forward) HistoryCounts166()
  {
    string key = GetActiveMapKey();
    // With no active map or no history for it, both counts are 0.
    return key is not null && _undoRedoByMapKey.TryGetValue(key, out UndoRedoState state)
      ? (state.Undo.Count, state.Redo.Count)
      : (0, 0);
  }
}
