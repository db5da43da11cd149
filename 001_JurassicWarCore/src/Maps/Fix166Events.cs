using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JurassicWar.Core.Formats;

namespace JurassicWar.Core.Maps;

/// <summary>
/// The numbered events wave: the checks that warn about broken wiring, the plain-language
/// route simulator, the flow maps, the map-wide counters with a picture, and brief
/// messages with a placeholder.
/// </summary>
public static class Fix166Events
{
  /// <summary>The map holds at most sixteen counters named in up to 32 characters.</summary>
  public const int MaximumCounters = 16;
  public const int MaximumCounterName = 32;
  /// <summary>A counter holds a number between these limits.</summary>
  public const int CounterLimit = 1000000;
  /// <summary>A picture is a Windows BMP of 8 to 512 pixels on each side, at most 1 MiB.</summary>
  public const string PicturesFolder = "Pictures";
  public const int MaximumPictureBytes = 1048576;
  public const int MinimumPictureSide = 8;
  public const int MaximumPictureSide = 512;

  /// <summary>The message for a picture whose pixel data stops short.</summary>
  public const string BmpTruncated172 = "The BMP pixel data is incomplete: the file is cut short or its header is wrong.";

  /// <summary>The width of the in-game instruction panel in 8-bit bytes.</summary>
  public const int HudLineBytes = 95;
  /// <summary>The game moves in ticks of 55 ms.</summary>
  public const int TickMilliseconds = 55;


  /// <summary>The planned editor flags from the production patch (default on). Set
  /// &lt;flag&gt;=0 at launch to switch one off.</summary>
  public static readonly bool EventChecks = Read("JW_EDITOR_EVENT_CHECKS");
  public static readonly bool EventLint = Read("JW_EDITOR_EVENT_LINT");
  public static readonly bool EventTargets = Read("JW_EDITOR_EVENT_TARGETS");
  public static readonly bool EventOrder = Read("JW_EDITOR_EVENT_ORDER");
  public static readonly bool EventTips = Read("JW_EDITOR_EVENT_TIPS");
  public static readonly bool TribeNames = Read("JW_EDITOR_TRIBE_NAMES");
  public static readonly bool CampaignCheck = Read("JW_EDITOR_CAMPAIGN_CHECK");
  public static readonly bool PickerScan = Read("JW_EDITOR_PICKER_SCAN");
  public static readonly bool PlaytestGates = Read("JW_EDITOR_PLAYTEST_GATES");
  public static readonly bool EventSearch = Read("JW_EDITOR_EVENT_SEARCH");
  public static readonly bool SecondsOpen = Read("JW_EDITOR_SECONDS_OPEN");
  public static readonly bool EventTools = Read("JW_EDITOR_EVENT_TOOLS");
  public static readonly bool Formats166 = Read("JW_EDITOR_FORMATS166");
  public static readonly bool EventTrace = Read("JW_EDITOR_EVENT_TRACE");
  private static bool Read(string name)
  {
    // Any value other than exactly "0", including an unset variable, turns the flag on. Each flag
    // is read once when the class is first used.
    return Environment.GetEnvironmentVariable(name) != "0";
  }

  /// <summary>Turns a trace line into plain words for the replay page, or null to drop
  /// it. <paramref name="names"/> are the event names in file order; an event number in
  /// a line is shown with the name of the event at that number.</summary>
  public static string? DescribeTrace(string line, IReadOnlyList<string> names)
  {
    string Event(string number)
    {
      // Only plain digits are accepted (no sign or spaces). With three names, "3" becomes 3 "c"; a
      // number out of range is shown as written.
      return int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out int value) && value >= 1 && value <= names.Count
          ? $"{value} \"{names[value - 1]}\""
          : number;
    }

    string[] part = line.Split(' ');
    // A line carries a clock: "MM:SS Prefix Command ...".
    if (part.Length < 3 || !part[0].Contains(':'))
    {
      return line == "TRUNCATED" ? "The trace stopped after 50000 lines." : null;
    }

    // The clock is cut to MM:SS, so "12:34.567" shows as 12:34.
    string when = part[0].Length > 5 ? part[0][..5] : part[0];
    switch (part[2])
    {
      case "START": return when + " · the mission starts";
      case "LOAD": return when + " · a save was loaded (event state restored)";
      case "REBUILD": return when + " · a save was loaded (event state rebuilt from the world)";
      case "FIRED" when part.Length > 3:
        return line.EndsWith(" forced", StringComparison.Ordinal) ? when + " · event " + Event(part[3]) + " fired from the editor" : when + " · event " + Event(part[3]) + " fired";
      case "WAIT" when part.Length > 5:
        return $"{when} · event {Event(part[3])}: action {part[4]} {(part[5] == "MESSAGE" ? "waits until a message has been shown" : "waits for a free place to spawn")}";
      case "SKIP" when part.Length > 5:
        // The reason is every word from the seventh on.
        return $"{when} · event {Event(part[3])}: action {part[4]} skipped: {string.Join(' ', part.Skip(6))}";
      case "DONE" when part.Length > 3:
        return when + " · event " + Event(part[3]) + " finished its actions";
      case "COUNTER" when part.Length > 4:
        return $"{when} · counter {part[3]} is now {part[4]}";
      case "SWITCH" when part.Length > 4:
        return part[4] == "ON" ? when + " · event " + Event(part[3]) + " switched on" : when + " · event " + Event(part[3]) + " switched off";
      case "WIN" when part.Length > 3:
        // Tribes are zero-based in the trace and one-based here; a tribe that does not parse shows
        // as 0.
        return $"{when} · victory for tribe {(int.TryParse(part[3], out int winner) ? winner + 1 : 0)}";
      case "DEFEAT" when part.Length > 3:
        return $"{when} · tribe {(int.TryParse(part[3], out int loser) ? loser + 1 : 0)} loses";
      case "RESULT" when part.Length > 3:
        return part[3] == "VICTORY" ? when + " · the mission ends in victory" : when + " · the mission ends in defeat";
      case "FIRE" when part.Length > 4:
        string state = part[4] == "OK"
                ? when + " · fire event " + Event(part[3]) + ": done"
                : part[4] == "BUSY"
                    ? when + " · fire event " + Event(part[3]) + ": its actions are still running"
                    : part[4] == "UNKNOWN"
                        ? when + " · fire event " + Event(part[3]) + ": no such event"
                        : when + " · fire event " + Event(part[3]) + ": refused (not in single-player)";
        return state;
      default:
        return null;
    }
  }

  /// <summary>Says a map or campaign uses a 1.12.166 feature and which game version players
  /// need for it.</summary>
  public static string Native166Notice
  {
    get { return "Uses a 1.12.166 feature (map format 15 or campaign format 5): players need Jurassic War " + Native166 + " or newer."; }
  }

  /// <summary>The native version the map/campaign gates require.</summary>
  public static readonly Version Native166 = new(1, 12, 166);

  /// <summary>What a counter action can do.</summary>
  public static readonly string[] CounterOps = ["Add", "Set"];

  /// <summary>How a counter condition compares.</summary>
  public static readonly string[] CounterCompares = ["AtLeast", "AtMost", "Equal", "NotEqual", "Above", "Below"];

  /// <summary>Who sees a message by team.</summary>
  public static readonly string[] MessageAudiences = ["All", "Owner", "Allies", "Tribe"];

  /// <summary>The languages a message can carry its own text in.</summary>
  public static readonly string[] MessageLanguages = ["Korean", "Danish", "Polish", "Spanish", "German", "French", "Chinese"];

  /// <summary>The pixel width of each printable ASCII character in the panel font.</summary>
  private static readonly byte[] RetailAdvance =
  [
    9, 3, 5, 8, 8, 9, 9, 4, 6, 6, 8, 7, 4, 8, 3, 7, 9, 4, 8, 8, 9, 8, 9, 8, 9, 9, 3, 4, 6, 7, 6, 8,
    9, 8, 8, 8, 9, 8, 6, 9, 8, 3, 6, 8, 6, 9, 9, 9, 8, 9, 8, 9, 9, 8, 9, 9, 9, 9, 8, 5, 7, 5, 7, 8,
    4, 9, 9, 7, 9, 9, 5, 9, 8, 3, 5, 8, 3, 9, 8, 9, 9, 9, 5, 8, 5, 8, 7, 9, 7, 7, 6, 7, 3, 7, 9
  ];

  /// <summary>The English tribe names the game uses by default for slots 1..8.</summary>
  public static readonly string[] RetailTribeNames = ["Tyrano", "Kanoose", "Romack", "Masai", "Moospell", "Koomba", "Radumba", "Koaka"];

  /// <summary>The description and the briefing joined by a blank line, or whichever is set.</summary>
  public static string ChooserText(string? description, string? briefing)
  {
    if (!string.IsNullOrEmpty(description))
    {
      // Both empty or null gives "". A description with no briefing is returned alone.
      return string.IsNullOrEmpty(briefing) ? description : description + "\n\n" + briefing;
    }
    return briefing ?? "";
  }

  /// <summary>How many pixels a character takes in the panel font; characters outside
  /// printable ASCII take 8.</summary>
  private static int Advance(char c)
  {
    // The table covers space (32) through tilde (126), 95 entries, indexed from the space.
    return c is < ' ' or > '~' ? 8 : RetailAdvance[c - ' '];
  }

  /// <summary>Breaks a briefing into the pages of the in-game instruction panel: lines are
  /// broken at spaces to fit <paramref name="width"/> pixels, each line is 18 pixels high
  /// and a page holds what fits in <paramref name="height"/>. Retail is true when the text
  /// holds only printable ASCII and newlines.</summary>
  public static (List<List<string>> Pages, bool Retail) BriefingPages(string text, int width = 556, int height = 193)
  {
    // CR LF becomes LF; any other control character makes the text not retail.
    text = text.Replace("\r\n", "\n");
    // Only space through tilde and newline count as retail; tabs and characters outside ASCII do
    // not.
    bool retail = text.All(c => c == '\n' || (c >= ' ' && c <= '~'));
    List<List<string>> pages = [];

    List<string>? Measure(int start, int length)
    {
      List<string> lines = [];
      int at = start;
      int end = start + length;
      while (at < end)
      {
        int pixels = 0;
        int wrap = at, cut = at;
        while (cut < end && text[cut] != '\n')
        {
          int advance = Advance(text[cut]);
          // The check applies only from the second character on, so a line always takes at least
          // one character even if that character alone is wider than the panel.
          if (pixels + advance > width && cut > at)
          {
            if (wrap > at)
            {
              // The line ends before the last space that fit; that space and any following blanks
              // are skipped below.
              cut = wrap;
              break;
            }
            // There is no space to wrap at, so the word is cut at the character that overflowed.
            break;
          }
          pixels += advance;
          if (text[cut] == ' ')
          {
            wrap = cut;
          }
          cut++;
        }
        if (cut == at && text[cut] != '\n')
        {
          cut++;
        }
        lines.Add(text[at..cut]);
        // With the default height of 193, ten lines fit (10 * 18 - 2 = 178) and an eleventh gives
        // 196, which is too tall.
        if (lines.Count * 18 - 2 > height)
        {
          return null; // a line would start past the bottom edge
        }
        at = cut;
        if (at < end && text[at] == '\n')
        {
          at++; // a newline is dropped
          continue;
        }
        while (at < end && text[at] == ' ')
        {
          at++; // blanks at a wrap do not start the next line
        }
      }
      return lines;
    }

    int start = 0;
    do
    {
      // The longest prefix that fits, found by measuring the whole prefix.
      int size = 1, length = text.Length - start, kept = 0;
      while (size <= length)
      {
        // Binary search for the longest prefix whose lines fit the page height. It measures every
        // candidate prefix from the page start, so the wrapping matches the final layout.
        int mid = size + (length - size) / 2;
        if (Measure(start, mid) != null)
        {
          kept = mid;
          size = mid + 1;
        }
        else
        {
          length = mid - 1;
        }
      }
      // A page that does not end the text is cut back to its last space or newline.
      if (kept > 0 && start + kept < text.Length)
      {
        int cut = kept;
        while (cut > 0 && text[start + cut - 1] != ' ' && text[start + cut - 1] != '\n')
        {
          cut--;
        }
        if (cut > 0)
        {
          kept = cut;
        }
      }
      if (kept == 0 && start < text.Length)
      {
        kept = 1; // a first character that does not fit is taken anyway
      }
      // If even a single forced character does not fit the height, it becomes a page with one line
      // of its own.
      pages.Add(Measure(start, kept) ?? [text.Substring(start, kept)]);
      start += kept;
    } while (start < text.Length && pages.Count < 4100);
    return (pages, retail);
  }

  /// <summary>What a message costs in ticks: its own seconds when it has them and the map
  /// format is 14 or later, the reading speed (1000 ms plus 400 per word, clamped from
  /// 3000 to 10000 ms) otherwise, rounded up to whole ticks.</summary>
  public static int MessageTicks(string? text, int? seconds, int format)
  {
    if (format >= 14 && seconds is > 0)
    {
      // Rounded up to whole ticks: 4 s is 4054 / 55 = 73 ticks (4015 ms).
      return (seconds.Value * 1000 + TickMilliseconds - 1) / TickMilliseconds;
    }
    int words = 0;
    bool inWord = false;
    foreach (char c in text ?? "")
    {
      // Only spaces separate words, so a tab or newline does not start a new word; runs of spaces
      // count once.
      if (c == ' ')
      {
        inWord = false;
      }
      else if (!inWord)
      {
        inWord = true;
        words++;
      }
    }
    // Example: 5 words gives 3000 ms, which is 55 ticks. 20 words give 9000 ms, which is 164 ticks
    // (9020 ms).
    return (Math.Clamp(1000 + 400 * words, 3000, 10000) + TickMilliseconds - 1) / TickMilliseconds;
  }

  /// <summary>How long a message holds the message queue: 72 ticks before format 14, and
  /// its display time but at least 72 ticks from format 14 on.</summary>
  public static int MessageGateTicks(string? text, int? seconds, int format)
  {
    int ticks = MessageTicks(text, seconds, format);
    // Reading speed is at least 55 ticks, so before format 14 the gate is always 72 ticks (3.96
    // s).
    return format < 14 || ticks <= 72 ? 72 : ticks;
  }

  /// <summary>The tick count back to elapsed seconds.</summary>
  public static double TicksToSeconds(int ticks)
  {
    return ticks * TickMilliseconds / 1000.0;
  }

  /// <summary>Minute:second clock for the route simulator.</summary>
  public static string Clock(double seconds)
  {
    // Math.Round rounds halves to even, and 59.6 s shows as 01:00.
    int whole = (int)Math.Round(seconds);
    return $"{whole / 60:00}:{whole % 60:00}";
  }

  /// <summary>True when a unit filter can never match, which is a wiring mistake rather
  /// than a choice: tribe 8 is wildlife, which owns only creatures. A unit type of 0
  /// matches any unit.</summary>
  public static bool NeverMatches(int tribe, int unitType)
  {
    // Types 1 to 13 are tribe units and 14 to 25 are creatures. Any other type never counts as a
    // mismatch.
    return unitType != 0 && (tribe == 8 ? unitType >= 1 && unitType <= 13 : unitType >= 14 && unitType <= 25); // creatures belong to wildlife, tribe units do not
  }

  /// <summary>The rows that an entity reference at a slot points at, with how the row
  /// uses it: its condition, an action aimed at it, or a camera that follows it.</summary>
  public static List<(CustomMapFile.TriggerBox Row, int Event, string Use)> TargetReferences(
      CustomMapFile.Manifest info, int slot)
  {
    List<(CustomMapFile.TriggerBox, int, string)> found = [];
    // Slots run from 1 to 599; an out-of-range slot or missing trigger list gives an empty list.
    if (info?.Triggers == null || slot is < 1 or > 599)
    {
      return found;
    }
    foreach (CustomMapFile.TriggerBox row in info.Triggers)
    {
      if (row == null)
      {
        continue;
      }
      if ((row.Activation is "BuildingDestroyed" or "UnitKilled" or "BuildingCaptured" or "UnitInRegion")
          && row.TargetEntity == slot)
      {
        // Index -1 marks the row's own condition rather than one of its actions.
        found.Add((row, -1, "condition"));
      }
      for (int i = 0; i < (row.Events?.Count ?? 0); i++)
      {
        CustomMapFile.TriggerEvent e = row.Events[i];
        if (e == null)
        {
          continue;
        }
        if ((e.Kind is "GiveItem" or "SetHealth" or "KillUnit") && e.TargetEntity == slot)
        {
          found.Add((row, i, "attack"));
        }
        if (e.Kind == "Camera" && e.FollowEntity == slot)
        {
          found.Add((row, i, "follow"));
        }
        if (e.Kind == "Order" && e.Order == "Attack" && e.TargetEntity == slot)
        {
          found.Add((row, i, "attack"));
        }
      }
    }
    return found;
  }

  /// <summary>Clears a deleted entity's references and returns the names of the rows it
  /// touched; a camera that followed the entity is moved to the given tile.</summary>
  public static List<string> ClearTargetReferences(CustomMapFile.Manifest info, int slot, int tileX, int tileY)
  {
    List<string> names = [];
    foreach ((CustomMapFile.TriggerBox row, int index, string use) in TargetReferences(info, slot))
    {
      if (use == "condition")
      {
        row.TargetEntity = 0;
      }
      else if (use == "attack")
      {
        row.Events[index].TargetEntity = 0;
      }
      else
      {
        CustomMapFile.TriggerEvent e = row.Events[index];
        e.FollowEntity = 0;
        // A negative tile leaves the camera where it was and only drops the follow.
        if (tileX >= 0 && tileY >= 0)
        {
          e.X = tileX;
          e.Y = tileY;
        }
      }
      // A row is named once even when several of its references are cleared.
      if (!names.Contains(row.Name))
      {
        names.Add(row.Name);
      }
    }
    return names;
  }

  /// <summary>True when a value is a picture's content hash: sha256 of the file bytes,
  /// 64 lower-case hex characters.</summary>
  public static bool IsPictureHash(string? value)
  {
    return value != null && value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
  }

  /// <summary>The start of a line about one scripted event.</summary>
  public static string EventLinePrefix(int index)
  {
    return $"Scripted event {index + 1} \"";
  }

  /// <summary>The console command that fires an event by its number.</summary>
  public static string FireCommandLine(int eventNumber)
  {
    return "fire " + eventNumber.ToString(CultureInfo.InvariantCulture) + "\r\n";
  }

  /// <summary>Why a picture cannot be used, or null when it can: at most 1 MiB, a Windows
  /// BMP, uncompressed with 24 or 32 bits per pixel, 8 to 512 pixels on each side.</summary>
  public static string? PictureProblem(byte[] bytes)
  {
    if (bytes.Length > MaximumPictureBytes)
    {
      return "A picture can have at most 1 MiB.";
    }
    // The check needs at least 54 bytes, the file header plus a 40-byte info header, before any
    // field is read.
    if (bytes.Length < 54 || bytes[0] != 'B' || bytes[1] != 'M')
    {
      return "A picture must be a Windows BMP file.";
    }
    int width = BitConverter.ToInt32(bytes, 18);
    int height = BmpHeight172(bytes);
    int bits = BitConverter.ToUInt16(bytes, 28);
    bool bitsOk = bits == 24 || bits == 32;
    if (!bitsOk
        || BitConverter.ToInt32(bytes, 30) != 0
        || (Fix172Editor.PictureRules && !BmpHeaderOk172(bytes)))
    {
      return "A picture must be an uncompressed BMP with 24 or 32 bits per pixel.";
    }
    if (width is < MinimumPictureSide or > MaximumPictureSide)
    {
      return "A picture must be 8x8 to 512x512 pixels.";
    }
    if (height is < MinimumPictureSide or > MaximumPictureSide)
    {
      return "A picture must be 8x8 to 512x512 pixels.";
    }
    if (Fix172Editor.PictureRules && !BmpPixelsComplete172(bytes, width, height, bits))
    {
      return BmpTruncated172;
    }
    return null;
  }

  // The height as a size: bottom-up and top-down BMPs both count, and with the picture
  // rules on the lowest value, which has no positive twin, reads as too large.
  public static int BmpHeight172(byte[] bytes)
  {
    // The sign only gives the row order, so its absolute value is the size.
    int height = BitConverter.ToInt32(bytes, 22);
    return Fix172Editor.PictureRules && height == int.MinValue ? int.MaxValue : Math.Abs(height);
  }

  public static bool BmpHeaderOk172(byte[] bytes)
  {
    // The info header must be at least 40 bytes and have exactly one colour plane.
    return BitConverter.ToUInt32(bytes, 14) >= 40 && BitConverter.ToUInt16(bytes, 26) == 1;
  }

  public static bool BmpPixelsComplete172(byte[] bytes, int width, int height, int bits)
  {
    long offset = BitConverter.ToUInt32(bytes, 10);
    // Each row is padded to 4 bytes: 10 pixels at 24 bits gives (240 + 31) / 32 * 4 = 32 bytes.
    // Using long keeps a large width times height from overflowing.
    long rows = ((long)width * bits + 31) / 32 * 4;
    // The pixel offset must lie past the headers and inside the file, with every row present after
    // it.
    return offset >= 54 && offset <= bytes.Length && rows * height <= bytes.Length - offset;
  }

  /// <summary>Writes an uncompressed 24-bit Windows BMP over BGR bytes given top row first.
  /// The head is the 40-byte BITMAPINFOHEADER, rows padded to 4 bytes.</summary>
  public static byte[] EncodeBmp24(int width, int height, byte[] bgrTopDown)
  {
    // Example: a width of 10 gives 30 bytes rounded up to 32.
    int stride = (width * 3 + 3) & ~3;
    int size = 54 + (stride * height);
    byte[] bmp = new byte[size];
    bmp[0] = (byte)'B';
    bmp[1] = (byte)'M';
    BitConverter.GetBytes(size).CopyTo(bmp, 2);
    BitConverter.GetBytes(54).CopyTo(bmp, 10);
    BitConverter.GetBytes(40).CopyTo(bmp, 14);
    BitConverter.GetBytes(width).CopyTo(bmp, 18);
    // A positive height makes the file bottom-up, so rows are written in reverse below.
    BitConverter.GetBytes(height).CopyTo(bmp, 22);
    BitConverter.GetBytes((ushort)1).CopyTo(bmp, 26);
    BitConverter.GetBytes((ushort)24).CopyTo(bmp, 28);
    BitConverter.GetBytes(stride * height).CopyTo(bmp, 34);
    const int ppm = 2835;
    BitConverter.GetBytes(ppm).CopyTo(bmp, 38);
    BitConverter.GetBytes(ppm).CopyTo(bmp, 42);
    for (int row = 0; row < height; row++)
    {
      // The input must hold width * 3 * height bytes with no row padding.
      Buffer.BlockCopy(bgrTopDown, row * width * 3, bmp, 54 + ((height - 1 - row) * stride), width * 3);
    }
    return bmp;
  }

  /// <summary>Copies a picture into a folder's store under its content hash and returns the
  /// hash, or throws when the picture does not fit the rules.</summary>
  public static string StorePicture(byte[] bmp, string folder)
  {
    string? problem = PictureProblem(bmp);
    if (problem != null)
    {
      throw new InvalidDataException(problem);
    }
    // The name is the content hash, so storing identical bytes twice keeps one file and leaves an
    // existing file untouched.
    string sha = PictureHash(bmp);
    string path = Path.Combine(folder, PicturesFolder, sha + ".bmp");
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    if (!File.Exists(path))
    {
      AtomicFile.WriteAllBytes(path, bmp);
    }
    return sha;
  }

  /// <summary>What a picture's file name is: the sha256 of its bytes.</summary>
  public static string PictureHash(byte[] bytes)
  {
    // Lower case matches IsPictureHash, so stored names pass that check.
    return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
  }

  /// <summary>The pictures a map's messages show, by their hash, each once.</summary>
  public static IEnumerable<string> MapPictures(CustomMapFile.Manifest info)
  {
    return (info.Triggers ?? [])
      .Where(t => t?.Events != null)
      .SelectMany(t => t.Events)
      .Where(e => e?.Kind == "Message" && IsPictureHash(e.Portrait))
      .Select(e => e.Portrait)
      .Distinct();
  }

  /// <summary>Where one of the given folders keeps a picture with this hash, or null; the
  /// bytes themselves are checked so a renamed or damaged copy does not qualify.</summary>
  public static string? FindPicture(string sha, IEnumerable<string> folders)
  {
    // Empty folder names are skipped and the same folder is tried once whatever its case. A folder
    // that cannot be read is passed over.
    foreach (string folder in folders.Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase))
    {
      string path = Path.Combine(folder, PicturesFolder, sha + ".bmp");
      try
      {
        if (File.Exists(path) && PictureHash(File.ReadAllBytes(path)) == sha)
        {
          return path;
        }
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
      }
    }
    return null;
  }

  /// <summary>Fills a destination folder with the named pictures and returns how many of
  /// them no source folder holds.</summary>
  public static int CopyPictures(IEnumerable<string> shas, IEnumerable<string> sourceFolders, string destination)
  {
    int missing = 0;
    List<string> sources = sourceFolders.ToList();
    foreach (string sha in shas.Distinct())
    {
      string target = Path.Combine(destination, PicturesFolder, sha + ".bmp");
      // A picture already at the destination is kept without rehashing it.
      if (File.Exists(target))
      {
        continue;
      }
      string? source = FindPicture(sha, sources);
      if (source == null)
      {
        missing++;
        continue;
      }
      Directory.CreateDirectory(Path.GetDirectoryName(target)!);
      // A source that resolves to the target itself is not copied.
      if (!Path.GetFullPath(source).Equals(Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
      {
        File.Copy(source, target, overwrite: true);
      }
    }
    return missing;
  }

  /// <summary>The placeholder pattern: one or two digits between curly braces, ASCII
  /// digits only when the flag is on.</summary>
  public static string PlaceholderPattern => Fix167Data.AsciiPlaceholders ? @"\{([0-9]{1,2})\}" : @"\{(\d{1,2})\}";

  private static int PlaceholderNumber(string digits)
  {
    if (!Fix167Data.AsciiPlaceholders)
    {
      return int.Parse(digits, CultureInfo.InvariantCulture);
    }
    int value = 0;
    foreach (char c in digits)
    {
      // Only ASCII digits reach this path, so plain arithmetic is enough: {07} gives 7. Two digits
      // cap the number at 99.
      value = value * 10 + (c - '0');
    }
    return value;
  }

  /// <summary>The placeholders a text names, in order (not validated against range).</summary>
  public static IEnumerable<int> Placeholders(string? text)
  {
    return string.IsNullOrEmpty(text)
        ? Enumerable.Empty<int>()
        : Regex.Matches(text, PlaceholderPattern).Select(m => PlaceholderNumber(m.Groups[1].Value));
  }

  /// <summary>True when a text names at least one placeholder.</summary>
  public static bool HasPlaceholder(string? text)
  {
    return Placeholders(text).Any();
  }

  /// <summary>Bytes a text takes in the 8-bit panel: one per ASCII character; any other
  /// character takes two in Korean, its UTF-8 length in Chinese and one otherwise.</summary>
  public static int HudBytes(string? text, string language)
  {
    int total = 0;
    foreach (char c in text ?? "")
    {
      // Example: "Hi 你" takes 6 bytes in Chinese (3 + 3) and 4 in Korean.
      total += c < 0x80 ? 1 : language == "Korean" ? 2 : language == "Chinese" ? System.Text.Encoding.UTF8.GetByteCount(c.ToString()) : 1;
    }
    return total;
  }

  /// <summary>After a counter is deleted and the rest renumbered, every counter number
  /// stored in a trigger row or a text placeholder is updated the same way.
  /// <paramref name="newIndex"/> maps old positions to new ones (or -1 when deleted).</summary>
  public static void RenumberCounters(CustomMapFile.Manifest info, int[] newIndex)
  {
    // An index that is out of range or deleted becomes -1.
    int MapCounter(int old) => old < 0 || old >= newIndex.Length ? -1 : newIndex[old];
    string MapText(string text) => Regex.Replace(text, PlaceholderPattern, m =>
    {
      int n = PlaceholderNumber(m.Groups[1].Value);
      // Placeholders are one-based and counter indexes zero-based. With newIndex [0, -1, 1], {3}
      // becomes {2} and {2}, a deleted counter, becomes {0}.
      int nn = n >= 1 && n <= newIndex.Length ? newIndex[n - 1] : -1;
      return nn < 0 ? "{0}" : "{" + (nn + 1).ToString(CultureInfo.InvariantCulture) + "}";
    });
    foreach (CustomMapFile.TriggerBox trigger in info.Triggers ?? [])
    {
      if (trigger == null)
      {
        continue;
      }
      if (trigger.Activation == "Counter")
      {
        trigger.CounterIndex = MapCounter(trigger.CounterIndex);
      }
      foreach (CustomMapFile.TriggerEvent e in trigger.Events ?? [])
      {
        if (e == null)
        {
          continue;
        }
        if (e.Kind == "Counter")
        {
          e.CounterIndex = MapCounter(e.CounterIndex);
        }
        if (e.Kind is "Message" or "Objective")
        {
          e.Text = MapText(e.Text);
          if (e.Texts != null)
          {
            // The keys are copied first so the values can be rewritten while looping over them.
            foreach (string code in e.Texts.Keys.ToList())
            {
              e.Texts[code] = MapText(e.Texts[code]);
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// The same plan and checks against a map's own contents, shared by the editor and the
  /// tests: which triggers can run, which may never fire, and story lines that never
  /// appear. One warning per line to show; an empty list means nothing to check.
  /// <para><paramref name="playerTribe"/> drives the campaign lines: victory for a tribe
  /// that is neither the player's nor allied ends the mission in defeat, and a defeat aimed
  /// at the tribe the Eliminate goal names (any other tribe when
  /// <paramref name="eliminateAll"/> is true) does not meet that goal.
  /// <paramref name="campaignOnly"/> returns only the campaign lines.</para>
  /// </summary>
  public static List<string> Lint(CustomMapFile file, int playerTribe = -1, int eliminateTarget = -2, bool eliminateAll = false, bool campaignOnly = false)
  {
    List<string> warnings = [], campaign = [];
    if (!EventLint)
    {
      return warnings;
    }
    List<CustomMapFile.TriggerBox>? triggers = file.Info.Triggers;
    if (triggers == null)
    {
      return warnings;
    }
    string Prefix(int i) => $"Scripted event {i + 1} \"{triggers[i]?.Name}\": ";
    void AddBoth(string line)
    {
      warnings.Add(line);
      campaign.Add(line);
    }
    int format = file.SavedFormat();

    // 1. Who can still start. Game's start, a timer and switched-on events can; an event
    //    that waits for another can start only when the thing it waits for can.
    bool[] canRun = new bool[triggers.Count];
    // A row that waits for another row waits until that row can run.
    bool Waits(int row) => triggers[row].Activation == "EventFired"
        && triggers.FindIndex(o => o?.Id == triggers[row].SourceEvent) is int source && source >= 0 && !canRun[source];
    bool changed = true;
    while (changed)
    {
      // Fixed point: rows switched on from the start, and rows that runnable rows switch on, can
      // run once what they wait for can. Rows are only ever raised, so the loop ends.
      changed = false;
      for (int i = 0; i < triggers.Count; i++)
      {
        if (triggers[i]?.Enabled == true && !canRun[i] && !Waits(i))
        {
          canRun[i] = true;
          changed = true;
        }
      }
      for (int i = 0; i < triggers.Count; i++)
      {
        if (!canRun[i]
            || triggers[i]?.Events == null)
        {
          continue;
        }
        foreach (CustomMapFile.TriggerEvent climb in triggers[i].Events)
        {
          if (climb?.Kind != "EventSwitch" || !climb.Enabled)
          {
            continue;
          }
          int up = triggers.FindIndex(o => o?.Id == climb.TargetEvent);
          if (up >= 0 && !canRun[up] && !Waits(up))
          {
            canRun[up] = true;
            changed = true;
          }
        }
      }
    }
    // The set holds every row that any switch-on action targets, whether or not the switching row
    // itself can run.
    HashSet<Guid> switched = new(
        triggers.Where(t => t?.Events != null)
            .SelectMany(t => t.Events)
            .Where(e => e?.Kind == "EventSwitch" && e.Enabled)
            .Select(e => e.TargetEvent));
    bool controlReturned = triggers.Select((t, i) => (t, i))
        .Any(p => p.t?.Events?.Any(e => e?.Kind == "UnlockControl") == true && canRun[p.i]);
    int messageRows = triggers.Count(t => t?.Events?.Any(e => e?.Kind == "Message") == true);

    // 2. One pass over every row and event: the warnings.
    for (int i = 0; i < triggers.Count; i++)
    {
      CustomMapFile.TriggerBox? trigger = triggers[i];
      if (trigger?.Events == null)
      {
        continue;
      }

      int lockAt = trigger.Events.FindIndex(e => e?.Kind == "LockControl");
      // The warning is left out when the same event declares victory or defeat after the lock,
      // since the match ends there.
      if (lockAt >= 0 && !controlReturned && trigger.Events.Skip(lockAt + 1).All(e => e?.Kind is not ("Win" or "Defeat")))
      {
        warnings.Add(Prefix(i) + $"action {lockAt + 1} locks player control, but no event that can run gives control back. "
            + "The game keeps every human player locked (in co-op both players) until the match ends. "
            + "Add Give control back, for example in an event that waits for this one. ");
      }
      if (!trigger.Enabled && !switched.Contains(trigger.Id))
      {
        warnings.Add(Prefix(i) + "it starts switched off and no Switch an event action switches it on, so it never fires. ");
      }
      if (trigger.Activation == "EventFired")
      {
        int source = triggers.FindIndex(o => o?.Id == trigger.SourceEvent);
        if (source >= 0 && !canRun[source] && (trigger.Enabled || switched.Contains(trigger.Id)))
        {
          warnings.Add(Prefix(i) + $"it waits for \"{triggers[source].Name}\", which can never fire (it starts switched off and nothing that can run switches it on). ");
        }
      }
      if (trigger.Activation == "EventFired" && !trigger.Once && trigger.AfterSeconds == 0 && !Fix166Contract.RepeatZeroDelayFixed(format))
      {
        warnings.Add(Prefix(i) + "it repeats with a delay of 0 seconds, but the game fires it only the first time (its condition never turns false). "
            + "Use a delay of 1 second or more, or tick Fire only once. ");
      }
      if (trigger.Activation == "Timer" && !trigger.Enabled && !Fix166Contract.TimerFromSwitchOn(trigger))
      {
        warnings.Add(Prefix(i) + "it is a switched-off timer. Elapsed game time counts from the match start, so when it is "
            + $"switched on after {Clock(trigger.AfterSeconds)} it fires at once. For a countdown from the switch-on, use "
            + "Another event has fired with a delay. ");
      }

      for (int j = 0; j < trigger.Events.Count; j++)
      {
        CustomMapFile.TriggerEvent? e = trigger.Events[j];
        if (e == null)
        {
          continue;
        }
        if ((e.Kind is "RemoveUnits" or "Order") && NeverMatches(e.Tribe, e.UnitType))
        {
          warnings.Add(Prefix(i) + (e.Tribe == 8
              ? $"action {j + 1} names wildlife and a tribe unit type; wildlife owns only creatures, so it never acts. "
              : $"action {j + 1} names a tribe and a creature type; creatures always belong to wildlife, so it never acts. "));
        }
        if (e.Kind == "Ownership" && e.UnitType is >= 14 and <= 25)
        {
          warnings.Add(Prefix(i) + $"action {j + 1} (Change owner) names a creature type; creatures never change owner, so it never acts. ");
        }
        if (e.Kind == "Ownership" && e.UnitType is >= 26 and <= 39 && !e.IncludeBuildings)
        {
          warnings.Add(Prefix(i) + $"action {j + 1} (Change owner) names a building type without Buildings too, so it never acts. Tick Buildings too. ");
        }
        if (Fix167Data.LiteralBraces && e.Kind == "Message" && format < 15 && HasPlaceholder(e.Text))
        {
          warnings.Add(Prefix(i) + $"action {j + 1} (Message) has a number in curly braces. That shows a counter only on a map with counters; this map has none, "
              + "so the game shows the text as written. ");
        }
        if (e.Kind == "Message" && !Fix166Contract.MessagesDoNotHoldActions(format))
        {
          int waiting = trigger.Events.Skip(j + 1).ToList().FindIndex(x => x?.Kind is "Win" or "Defeat" or "Spawn" or "UnlockControl" or "EventSwitch");
          // A message can wait only if another message can be on screen: another row shows one, or
          // an earlier action of this row does.
          bool messageInRow = messageRows > 1 || trigger.Events.Take(j).Any(x => x?.Kind == "Message");
          if (waiting >= 0 && messageInRow)
          {
            CustomMapFile.TriggerEvent after = trigger.Events[j + 1 + waiting];
            // This is the worst-case gate over every message in the map. With no messages it is 72
            // ticks, 3.96 s, which rounds up to 4 s.
            int seconds = (int)Math.Ceiling(TicksToSeconds(triggers.Where(o => o?.Events != null).SelectMany(o => o.Events)
               .Where(x => x?.Kind == "Message").Select(x => MessageGateTicks(x.Text, x.Seconds, format)).DefaultIfEmpty(72).Max()));
            warnings.Add(Prefix(i) + (format >= 14 && Formats166
                ? $"action {j + 1} (Message) comes before action {j + 2 + waiting} ({after.Kind}). On games before 1.12.166, while another message is still shown, "
                    + $"the game holds this message and every later action of the event (here up to about {seconds} s per waiting message). "
                    + "Put the action before the message, or the message in its own event. "
                : $"action {j + 1} (Message) comes before action {j + 2 + waiting} ({after.Kind}). While another message is still shown, "
                    + $"the game holds this message and every later action of the event (here up to about {seconds} s per waiting message). "
                    + "Put the action before the message, or the message in its own event. "));
          }
        }
        // Victory for a tribe that is neither the player's nor allied ends a campaign
        // mission in defeat.
        if (e.Kind == "Win" && playerTribe >= 0 && trigger.Owner != playerTribe && !Allied(file.Info, trigger.Owner, playerTribe))
        {
          // The owner is zero-based and shown one-based.
          AddBoth(Prefix(i) + $"action {j + 1} declares victory for tribe {trigger.Owner + 1}, which is not the player's tribe or its ally. "
              + "In a campaign mission that victory ends the mission in defeat. ");
        }
        // The campaign's Eliminate goal counts only living units and buildings: defeating
        // the named enemy tribe outright leaves its units standing, so the goal is never met.
        if (e.Kind == "Defeat" && playerTribe >= 0 && e.Tribe != playerTribe
            && (eliminateAll || e.Tribe == eliminateTarget))
        {
          if (!Fix166Contract.CampaignCountsDefeat)
          {
            AddBoth(Prefix(i) + $"action {j + 1} makes tribe {e.Tribe + 1} lose, but this mission's Eliminate goal counts only living units and buildings; the defeated tribe's units stay, so the goal is not met. "
                + "Add Remove units for that tribe, or a Declare victory event. ");
          }
        }
      }
    }
    // Tribe rules that keep the English default name show it in every language.
    if (TribeNames)
    {
      foreach (WorldRules.Tribe tribe in file.Info.TribeRules ?? [])
      {
        if (tribe != null && tribe.Slot >= 0 && tribe.Slot < RetailTribeNames.Length
            && tribe.Name == RetailTribeNames[tribe.Slot])
        {
          warnings.Add($"Tribe {tribe.Slot + 1}: its rules carry the English name \"{tribe.Name}\", which the game shows in every language "
              + "(Korean players see it instead of their own tribe name). Type the name you want in Spell & Tribe Studio, or keep it if English is fine.");
        }
      }
    }
    // Scripted events that all fire when play starts and each show a message: the game
    // shows waiting messages in a rotating order, not in list order.
    List<(CustomMapFile.TriggerBox Row, int Index)> starts = triggers
        .Select((t, i) => (t, i)).Where(p => p.t != null && p.t.Enabled && p.t.Activation == "GameStart"
                && p.t.Events?.Any(e => e?.Kind == "Message") == true).ToList();
    if (starts.Count > 1 && !Fix166Contract.MessagesInFiringOrder(format))
    {
      // Only the first five names are listed.
      warnings.Add("Scripted events " + string.Join(", ", starts.Take(5).Select(p => "\"" + p.Row.Name + "\""))
          + " all show a message when the match starts. The game shows waiting messages in a rotating order, not in list order. "
          + "Put the lines in one event, or chain them with Another event has fired.");
    }

    // The campaign lines are also part of the full list, so campaignOnly only narrows the result.
    if (!campaignOnly)
    {
      return warnings;
    }
    return campaign;
  }

  /// <summary>True when two tribes have a signed alliance (pairs stored lower tribe first).</summary>
  private static bool Allied(CustomMapFile.Manifest info, int a, int b)
  {
    // Pairs are normalised to lower tribe first before matching, so the argument order does not
    // matter.
    return info.Alliances?.Any(p => p.A == Math.Min(a, b) && p.B == Math.Max(a, b)) == true;
  }

  /// <summary>What a run of the event runner produces: when each event fires, when each
  /// message appears, and the events that did not fire.</summary>
  public sealed record Simulation(
    List<SimulatedFiring> Firings,
    List<SimulatedMessage> Messages,
    List<int> Never,
    List<int> OnCondition);

  /// <param name="Event">Index of the scripted event.</param>
  /// <param name="Seconds">Game seconds when the actions run.</param>
  /// <param name="When">The trigger's activation.</param>
  /// <param name="Exact">True when the firing time is exact.</param>
  /// <param name="Repeat">How many times the event has fired, this time included.</param>
  public sealed record SimulatedFiring(int Event, double Seconds, string When, bool Exact, int Repeat);

  /// <param name="Start">When the message begins being shown.</param>
  /// <param name="Shown">How long it is shown, in seconds.</param>
  public sealed record SimulatedMessage(int Event, int Action, double Start, double Shown, string? Text);


  /// <summary>Runs the map's events from the match start and returns when each event's
  /// actions would run and when each message shows. Counter conditions are evaluated from
  /// a copy of the counters; other conditions are not simulated.</summary>
  public static Simulation Simulate(CustomMapFile.Manifest info, int format, int horizonSeconds = 1800)
  {
    List<CustomMapFile.TriggerBox> triggers = info.Triggers ?? [];
    List<SimulatedFiring> firings = [];
    List<SimulatedMessage> messages = [];
    bool[] on = triggers.Select(t => t?.Enabled == true).ToArray();
    int[] fired = new int[triggers.Count];
    double?[] last = new double?[triggers.Count];
    SortedSet<(double Time, int Order, int Index)> queue = new();
    int order = 0;
    double messageFree = 0;

    // Counter conditions: evaluated over a copy of the map's starting counters; a
    // condition fires when it turns true.
    long[] counters = info.Counters?.Select(c => c.Start).ToArray() ?? [];
    bool[] compareWasTrue = new bool[triggers.Count];
    void Can(double time)
    {
      for (int i = 0; i < triggers.Count; i++)
      {
        CustomMapFile.TriggerBox? trigger = triggers[i];
        if (trigger?.Activation != "Counter" || trigger.CounterIndex < 0 || trigger.CounterIndex >= counters.Length)
        {
          continue;
        }
        long value = counters[trigger.CounterIndex];
        bool same = trigger.Compare switch
        {
          "AtLeast" => value >= trigger.CounterValue,
          "AtMost" => value <= trigger.CounterValue,
          "Equal" => value == trigger.CounterValue,
          "NotEqual" => value != trigger.CounterValue,
          "Above" => value > trigger.CounterValue,
          "Below" => value < trigger.CounterValue,
          _ => false
        };
        // Edge-triggered: a row is queued only when its comparison goes from false to true. The
        // previous result is recorded even while the row is off, so a row switched on while its
        // condition already holds waits for the condition to turn false and true again.
        if (same && !compareWasTrue[i] && on[i])
        {
          queue.Add((time, order++, i)); // fires when the condition turns true
        }
        compareWasTrue[i] = same;
      }
    }

    void Apply(int i, double time)
    {
      CustomMapFile.TriggerBox trigger = triggers[i];
      double now = time;
      for (int j = 0; j < (trigger.Events?.Count ?? 0); j++)
      {
        CustomMapFile.TriggerEvent? e = trigger.Events[j];
        if (e == null)
        {
          continue;
        }
        if (e.Kind == "Message")
        {
          // One message queue is shared by the whole map: a message starts at its own time or when
          // the previous gate ends, whichever is later.
          double start = Math.Max(now, messageFree);
          int ticks = MessageTicks(e.Text, e.Seconds, format);
          double shown = TicksToSeconds(ticks);
          messages.Add(new SimulatedMessage(i, j, start, shown, e.Text));
          messageFree = start + TicksToSeconds(MessageGateTicks(e.Text, e.Seconds, format));
          if (!Fix166Contract.MessagesDoNotHoldActions(format))
          {
            // When messages hold actions, the rest of this event's actions run no earlier than the
            // message start, for example 12 s if the queue is busy until then.
            now = start; // the actions after a message wait until it is shown, in one event
          }
          continue;
        }
        // Counters are clamped to +/-2000000000.
        if (e.Kind == "Counter" && e.CounterIndex >= 0 && e.CounterIndex < counters.Length)
        {
          long next = e.CounterOp == "Set" ? e.CounterValue : counters[e.CounterIndex] + e.CounterValue;
          // The clamp keeps an Add from overflowing into the wrong sign in later comparisons.
          counters[e.CounterIndex] = Math.Clamp(next, -2000000000L, 2000000000L);
          Can(now);
          continue;
        }
        if (e.Kind == "EventSwitch")
        {
          int target = triggers.FindIndex(o => o?.Id == e.TargetEvent);
          if (target < 0)
          {
            continue;
          }
          bool wasOn = on[target];
          on[target] = e.Enabled;
          CustomMapFile.TriggerBox? patched = triggers[target];
          if (e.Enabled && !wasOn && patched != null)
          {
            if (patched.Activation == "GameStart")
            {
              queue.Add((now, order++, target));
            }
            if (patched.Activation == "Timer")
            {
              // Example with a delay of 60 s switched on at 90 s: counting from the match start it
              // fires at once at 90 s; counting from the switch-on it fires at 150 s.
              queue.Add((Fix166Contract.TimerFromSwitchOn(patched) ? now + patched.AfterSeconds : Math.Max(now, patched.AfterSeconds), order++, target));
            }
            if (patched.Activation == "EventFired")
            {
              int source = triggers.FindIndex(o => o?.Id == patched.SourceEvent);
              // A waiting row switched on late fires at once only when its source has already
              // fired and the delay has passed since then.
              if (source >= 0 && last[source] is { } at && now >= at + patched.AfterSeconds)
              {
                queue.Add((now, order++, target));
              }
            }
          }
          continue;
        }
      }
      for (int k = 0; k < triggers.Count; k++)
      {
        CustomMapFile.TriggerBox? row = triggers[k];
        if (row?.Activation != "EventFired" || row.SourceEvent != trigger.Id)
        {
          continue;
        }
        // A repeating row with a delay of 0 is queued only until it has fired once, unless the
        // format fixes that. This matches the lint warning about zero-delay repeats.
        if (row.Once || row.AfterSeconds != 0 || fired[k] <= 0 || Fix166Contract.RepeatZeroDelayFixed(format))
        {
          // The delay counts from the source's firing time, not from where a message left the
          // action clock.
          queue.Add((time + row.AfterSeconds, order++, k));
        }
      }
    }

    // Counters whose starting value already meets a condition fire that row at 0 s, ahead of the
    // game-start rows.
    Can(0);
    for (int i = 0; i < triggers.Count; i++)
    {
      CustomMapFile.TriggerBox? trigger = triggers[i];
      if (trigger != null && trigger.Enabled)
      {
        if (trigger.Activation == "GameStart")
        {
          queue.Add((0, order++, i));
        }
        if (trigger.Activation == "Timer")
        {
          queue.Add((trigger.AfterSeconds, order++, i));
        }
      }
    }

    int guard = 0;
    // Entries pop in time order, and the order counter breaks ties by insertion. It also keeps two
    // firings of the same row at the same second as separate set entries. The guard caps the run
    // at 4096 pops, which bounds a repeating timer with a delay of 0.
    while (queue.Count > 0 && guard++ < 4096)
    {
      (double time, int _, int index) = queue.Min;
      queue.Remove(queue.Min);
      // The set is ordered by time, so once one entry passes the horizon every later one does too,
      // and the run can stop here.
      if (time > horizonSeconds)
      {
        break;
      }
      CustomMapFile.TriggerBox? trigger = triggers[index];
      // Switched-off state and Fire only once are checked when the entry is popped, not when it is
      // queued. A row switched off after being queued is dropped here.
      if (trigger == null || !on[index] || (trigger.Once && fired[index] > 0))
      {
        continue;
      }
      fired[index]++;
      last[index] = time;
      firings.Add(new SimulatedFiring(index, time, trigger.Activation, true, fired[index]));
      Apply(index, time);
      // Repeating timers re-arm only from format 15 on, each one a full delay after the last
      // firing.
      if (trigger.Activation == "Timer" && !trigger.Once && format >= 15)
      {
        queue.Add((time + trigger.AfterSeconds, order++, index));
      }
    }

    List<int> never = [];
    List<int> onCondition = [];
    for (int i = 0; i < triggers.Count; i++)
    {
      CustomMapFile.TriggerBox? trigger = triggers[i];
      if (trigger == null || fired[i] > 0)
      {
        continue;
      }
      // Not-fired rows are sorted as follows. Rows nothing can switch on never fire. Rows with
      // conditions the run does not model, rows in chains rooted in such a condition, and timers
      // beyond the horizon are reported as on-condition. Everything else counts as never firing.
      bool timed = trigger.Activation is "GameStart" or "Timer" or "EventFired";
      bool started = trigger.Enabled || triggers.Any(o => o?.Events != null && o.Events.Any(e => e?.Kind == "EventSwitch" && e.Enabled && e.TargetEvent == trigger.Id));
      if (!started)
      {
        never.Add(i);
        continue;
      }
      if (!timed)
      {
        onCondition.Add(i);
        continue;
      }
      // A chain that loops or points at a missing event gives -1 here and so falls through to
      // never.
      int root = trigger.Activation == "EventFired" ? ChainRoot(triggers, i) : -1;
      if (root >= 0 && triggers[root]?.Activation is not ("GameStart" or "Timer" or "EventFired"))
      {
        onCondition.Add(i);
        continue;
      }
      if (trigger.Activation == "Timer" && trigger.AfterSeconds > horizonSeconds)
      {
        onCondition.Add(i);
        continue;
      }
      never.Add(i);
    }

    // Firings are sorted by time, then by event index. Messages keep the order in which they were
    // produced.
    return new Simulation(firings.OrderBy(f => f.Seconds).ThenBy(f => f.Event).ToList(), messages, never, onCondition);
  }

  /// <summary>The first event in the chain that is not itself another event firing, or -1
  /// when the chain goes round in a loop.</summary>
  public static int ChainRoot(List<CustomMapFile.TriggerBox> triggers, int index)
  {
    HashSet<int> guard = [];
    // The visited set stops a loop. A missing source ends with index -1, which is also returned as
    // -1.
    while (index >= 0 && triggers[index]?.Activation == "EventFired" && guard.Add(index))
    {
      index = triggers.FindIndex(o => o?.Id == triggers[index].SourceEvent);
    }
    return index < 0 || triggers[index]?.Activation == "EventFired" ? -1 : index;
  }

  /// <summary>The route as a list of event indexes, depth-first, with a link label for
  /// every row that a parent leads to ("+30 s", "switches on"); rows that wait for no
  /// existing event start a tree, and a row reached again is listed without its children.
  /// Depth is cut at 12. Each item: row, depth, link label (may be empty).</summary>
  public static List<(int Row, int Depth, string Link)> Flow(List<CustomMapFile.TriggerBox> triggers)
  {
    List<(int, int, string)> rows = [];
    Dictionary<Guid, List<(int, string)>> children = new();
    for (int i = 0; i < triggers.Count; i++)
    {
      CustomMapFile.TriggerBox? trigger = triggers[i];
      if (trigger?.Activation == "EventFired")
      {
        if (!children.TryGetValue(trigger.SourceEvent, out List<(int, string)>? list))
        {
          children[trigger.SourceEvent] = list = [];
        }
        // Example label: a delay of 30 s on a repeating row reads "+30 s (repeats)".
        list.Add((i, "+" + trigger.AfterSeconds.ToString(CultureInfo.InvariantCulture) + " s" + (trigger.Once ? "" : " (repeats)")));
      }
      foreach (CustomMapFile.TriggerEvent e in trigger?.Events ?? [])
      {
        if (e?.Kind == "EventSwitch")
        {
          int target = triggers.FindIndex(o => o?.Id == e.TargetEvent);
          if (target >= 0)
          {
            if (!children.TryGetValue(trigger!.Id, out List<(int, string)>? list))
            {
              children[trigger.Id] = list = [];
            }
            list.Add((target, e.Enabled ? "switches on" : "switches off"));
          }
        }
      }
    }
    HashSet<int> shown = [];
    void Add(int i, int depth, string link)
    {
      rows.Add((i, depth, link));
      // A row reached again is listed but not expanded. Below depth 12 rows are still listed, but
      // their children are not.
      if (!shown.Add(i) || depth > 12)
      {
        return;
      }
      foreach ((int child, string label) in children.GetValueOrDefault(triggers[i].Id) ?? [])
      {
        Add(child, depth + 1, label);
      }
    }
    for (int i = 0; i < triggers.Count; i++)
    {
      // Roots are rows that do not wait for an event, or that wait for one that does not exist.
      if (triggers[i] != null && (triggers[i].Activation != "EventFired" || triggers.FindIndex(o => o?.Id == triggers[i].SourceEvent) < 0) && !shown.Contains(i))
      {
        Add(i, 0, "");
      }
    }
    // Loops (an event that waits on another that waits on it) are shown on their own,
    // once, so that no row is missing from the list.
    for (int i = 0; i < triggers.Count; i++)
    {
      if (triggers[i] != null && !shown.Contains(i))
      {
        // Only rows reached from no root remain here, which means rows that wait on each other in
        // a cycle.
        Add(i, 0, "loop");
      }
    }
    return rows;
  }
}
