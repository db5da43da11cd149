/*
 * Declares the shared state of the editor's main window. This covers the open map with its
 * archives, palette and tiles, and the mode and drag flags of each painting, selection, paste and
 * pan tool. It also holds caches of sprites, tiles and HD art with their byte budgets, undo
 * history, recovery bookkeeping, and the windows and panels the editor can open. Most user-facing
 * texts are internal constants, many of them composite format strings with numbered placeholders
 * such as {0}. The using aliases give each WPF type one fixed name, so a same-named type from
 * another imported namespace cannot be picked instead. The Win32 imports bring a window forward
 * and register or withdraw the text Windows shows when unsaved work holds up sign-out or shutdown.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Editor;
using JurassicWar.Editor.Models;
using JurassicWar.Render;
using Microsoft.Win32;
using SkiaSharp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PixelFormat = System.Windows.Media.PixelFormat;
using WpfWindow = System.Windows.Window;
using WpfSelectionMode = System.Windows.Controls.SelectionMode;
using WpfMenu = System.Windows.Controls.Menu;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfSlider = System.Windows.Controls.Slider;
using WpfSplitter = System.Windows.Controls.GridSplitter;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfImage = System.Windows.Controls.Image;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfCursors = System.Windows.Input.Cursors;
using WpfKey = System.Windows.Input.Key;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButton = System.Windows.Input.MouseButton;

namespace JurassicWar.Editor;

public partial class MainWindow : WpfWindow
{
    /// <summary>
    /// Keyed by string with the default comparer, so lookups are ordinal and case-sensitive: "Map1"
    /// and "map1" are two entries. As with every readonly collection here, the dictionary object is
    /// never replaced; only its entries change.
    /// </summary>
    private readonly Dictionary<string, FullMapSnapshot> _originalMapSnapshots = new();
    /// <summary>
    /// Each key holds its own list, so a key absent from the dictionary and a key whose list is
    /// empty are two different states that a reader has to tell apart.
    /// </summary>
    private readonly Dictionary<string, List<NamedCheckpoint>> _namedCheckpoints = new();
    /// <summary>
    /// Null until a bitmap is made. A WriteableBitmap is a DispatcherObject, so unless frozen it
    /// may only be written on the thread that created it.
    /// </summary>
    private WriteableBitmap? _advancedDiagnosticsBitmap;

    /// <summary>
    /// A 64-bit count of the same type as the Revision member of _autoTileHover. Even at a million
    /// steps a second, 2^63 − 1 (about 9.2 × 10^18) lasts far beyond any session.
    /// </summary>
    private long _mapEditRevision;

    private readonly List<CatalogAsset> _catalog = new();
    /// <summary>
    /// Counts are plain ints keyed by AssetKey, so two keys count as one asset only when AssetKey's
    /// own equality says so.
    /// </summary>
    private readonly Dictionary<AssetKey, int> _assetUsage = new();

    /// <summary>
    /// The collection expression [] builds an empty dictionary, the same as new() on the
    /// neighbouring fields.
    /// </summary>
    private readonly Dictionary<SKImage, ImageSource> _assetImages = [];
    /// <summary>
    /// These three are typed object, so == on them compares references: a new palette or archive
    /// object with the same content still counts as different.
    /// </summary>
    private object? _catalogPalette;
    private object? _catalogTerrain;
    private object? _catalogSprites;
    /// <summary>
    /// StringComparer.Ordinal compares names case-sensitively, character by character. The field is
    /// not readonly, so a replacement set keeps this rule only if it is built with the same
    /// comparer.
    /// </summary>
    private HashSet<string> _favoriteAssets = new(StringComparer.Ordinal);
    private List<string> _recentAssets = new();
    private bool _assetPreferencesLoaded;
    private bool _bindingAssetSelection;
    private AssetKey? _previewLibraryAsset;
    private AssetKind? _assetSearchCategory;
    /// <summary>
    /// Created in a field initializer, which runs before any constructor body; like every WPF
    /// element it needs the window to be built on an STA thread.
    /// </summary>
    private readonly WrapPanel _librarySearchChips = new();
    private readonly Dictionary<int, LibraryCategoryPreferences> _libraryCategoryPreferences = new();
    /// <summary>
    /// Starts at 0 because it has no initializer, so category 0 and "nothing chosen yet" read the
    /// same.
    /// </summary>
    private int _lastLibraryCategory;
    private bool _libraryFilterBinding;
    private readonly Dictionary<Guid, CustomAssetPack.Definition> _independentAssets = [];
    /// <summary>
    /// Tuple element names take no part in equality: a key written (id, 3) finds the entry stored
    /// as (AssetId: id, IndependentUnitId: 3).
    /// </summary>
    private readonly Dictionary<(Guid AssetId, int IndependentUnitId), CustomAssetPack.Frame> _independentFrames = [];

    private JurassicWar.Core.Formats.TrsSheet? _retailPackSprites;
    /// <summary>
    /// OrdinalIgnoreCase makes "Forest.pack" and "FOREST.PACK" the same key, which suits Windows
    /// file names that differ only in case.
    /// </summary>
    private readonly Dictionary<string, string> _assetPackSources = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, CustomAssetPack.Definition> _packDefinitions = [];

    internal const string SharedMergeIntro = "These attached packs carry the same asset identity with different content:";
    /// <summary>
    /// Describes three outcomes, so it reads right only beside a three-button Yes/No/Cancel choice;
    /// "first" and "second" follow the order in which the two packs are listed after
    /// SharedMergeIntro.
    /// </summary>
    internal const string SharedMergeChoice = "Yes keeps the copy of the first pack, No keeps the copy of the second pack, Cancel merges nothing. Placed units and rosters cannot use a shared identity, so only scripted events and the look of that asset change.";
    /// <summary>
    /// {0} takes the list of families that clash; the rest of the text tells the user the two ways
    /// out, so none of its advice applies once the merge has started.
    /// </summary>
    internal const string MergeReplacementConflict = "Several attached packs replace the same original family map-wide: {0}. One merged pack can hold one map-wide replacement per family. Remove one of them, or make it an independent asset in the Creation Studio, before merging this map.";
    internal const string GiveNewIdentitiesChoose = "Choose the pack whose shared assets get new identities.";
    /// <summary>
    /// The \" escapes put literal double quotes around {0}, the pack's name, in the shown message.
    /// </summary>
    internal const string GiveNewIdentitiesNone = "No asset of \"{0}\" has the same identity as an asset in another attached pack.";
    /// <summary>
    /// Three placeholders in this order: {0} the number of assets, {1} the pack name, {2} the copy.
    /// For example, formatting it with 3, "Forest" and "Forest-2.pack" yields "3 assets of "Forest"
    /// got new identities; the copy Forest-2.pack is attached in its place…".
    /// </summary>
    internal const string GiveNewIdentitiesDone = "{0} assets of \"{1}\" got new identities; the copy {2} is attached in its place (the original file is unchanged). Scripted events that used them follow the copy. Save the map to keep the new reference.";
    internal const string GiveNewIdentitiesExists = "Choose a new filename for the copy. Existing files are kept unchanged.";
    internal const string HdDensity2Label = "Custom HD art at density 2 (as the tester plays)";
    /// <summary>
    /// Label and tooltip of one option; both say the art is drawn at density 2, so a change to one
    /// text should be matched in the other.
    /// </summary>
    internal const string HdDensity2Tip = "Shows the custom HD art of the map's asset packs as the game draws it at HD density 2: the game halves the art, so fine detail is softer.";
    /// <summary>
    /// False by default, so the density-2 preview starts switched off.
    /// </summary>
    private bool _hdCustomDensity2;
    /// <summary>
    /// Arrays are stored by reference: changing an element of an array taken from this dictionary
    /// changes the stored entry too.
    /// </summary>
    private readonly Dictionary<int, int[]> _originalAssetStats = new();
    private bool _autoTileEnabled;
    /// <summary>
    /// Without an initializer this holds the type's default value until a ground is chosen.
    /// </summary>
    private AutoTileGround _autoTileGround;
    // The brush starts at 1 × 1, the size whose button InitializeAutoTile084 ticks.
    private int _autoTileSize = 1;
    private AutoTileStroke _autoTileStroke;
    private System.Windows.Controls.Primitives.ToggleButton? _autoTileToggle;
    private System.Windows.Controls.WrapPanel? _autoTileSwatches;
    /// <summary>
    /// Filled with radio buttons after construction; it starts empty, so any lookup by index needs
    /// the buttons to exist first.
    /// </summary>
    private readonly List<WpfRadioButton> _autoTileSizeButtons = new();
    private System.Windows.Controls.Canvas? _autoTileCanvas;
    private AutoTileRules _autoTileRules;
    /// <summary>
    /// ValueTuple equality compares its object members with their Equals, which for types that do
    /// not override it means reference identity, so a rebuilt rules source always counts as a new
    /// key.
    /// </summary>
    private (int, object, object, object) _autoTileRulesKey;
    /// <summary>
    /// Because the tuple carries a revision and an HD flag, two hovers over the same tile, size and
    /// ground compare unequal as soon as either of those differs.
    /// </summary>
    private (int X, int Y, int Size, AutoTileGround Ground, long Revision, bool Hd)? _autoTileHover;
    /// <summary>
    /// The (int, bool) key keeps one image per value for HD and for non-HD: (5, true) and (5,
    /// false) are separate entries.
    /// </summary>
    private readonly Dictionary<(int, bool), System.Windows.Media.ImageSource> _autoTileImages = new();
    private object? _autoTileImagesBank;
    private bool _autoTileImagesHd;
    /// <summary>
    /// WPF path mini-language: M moves to (2,2), H14 draws right to x = 14, V14 down to y = 14, H2
    /// back left, and Z closes, giving a 12 × 12 square.
    /// </summary>
    private const string PAutoTile = "M2,2 H14 V14 H2 Z";
    /// <summary>
    /// Starts at (14,7.5), curves with control points (10,7.5) and (7.5,10) to (7.5,14), runs along
    /// the bottom to (14,14), and Z closes up the right edge: a rounded wedge filling the
    /// lower-right of the square above.
    /// </summary>
    private const string PAutoTileFill = "M14,7.5 C10,7.5 7.5,10 7.5,14 H14 Z";
    private bool _autoTileSyncing;
    private bool _autoTileSolvePending166;
    private bool _autoTileSolveQueued166;
    private BrushStroke _brushStroke;
    /// <summary>
    /// Both fields are BrushStroke values, so the two can differ; a value assigned from one to the
    /// other is copied only if BrushStroke is a struct.
    /// </summary>
    private BrushStroke _brushMutation;
    private bool _deploymentInProgress;
    private bool _deploymentSeparateCopy;
    /// <summary>
    /// Nullable, so "no decision yet" is null and stays distinct from every InstallConflict value.
    /// </summary>
    private InstallConflict? _deploymentDecided;
    private CampaignGuideWindow? _campaignGuide;
    private AssetSelectionItem _singleObjectCopy;
    private PwarMap? _selectedGroundMap;
    private AssetKind? _selectedGroundKind;
    private int _selectedGroundX;
    private int _selectedGroundY;
    private int _selectedGroundOffset;
    private int _selectedGroundId;
    private string? _selectedGroundMapKey;
    /// <summary>
    /// A 64-bit generation stored beside the selected ground, comparable with
    /// _mapDocumentGeneration, which has the same type.
    /// </summary>
    private long _selectedGroundGeneration;
    private bool _clipboardPastePending;
    /// <summary>
    /// An int depth rather than a flag, so nested batches can be counted; it should never drop
    /// below 0.
    /// </summary>
    private int _creationSnapshotBatchDepth;
    private bool _creationSnapshotPolling;
    private bool _creationBatchDocumentCaptured;
    private CustomMapFile _creationBatchDocument;
    private CreationState _creationBatchMapSnapshot;
    private GuideFileState _creationBatchFiles;
    private bool _creationBatchFilesCaptured;
    private string? _creationFileTaskKey;
    private System.Threading.Tasks.Task<GuideFileState>? _creationFileTask;
    private GuideFileState _creationFileState;
    /// <summary>
    /// A DateTime that is never assigned stays DateTime.MinValue, so a time check against it sees a
    /// gap of about two thousand years.
    /// </summary>
    private DateTime _creationFileChecked;
    private CreationGuideHubWindow? _creationGuideHub;
    private CreationGuideWindow? _creationGuide;
    private AssetPackStudio _creationAssetStudio;
    private CreationGuideJournal _creationGuideJournal;
    private CreationDefinition _creationDefinition;
    private string? _creationMapStamp;
    private CreationState _creationMapCache;
    private System.Threading.Tasks.Task? _creationCheckTask;
    private string? _creationMapWorkKey;
    /// <summary>
    /// A Task&lt;CreationState&gt; whose result can be read once it completes; _creationMapWorkKey
    /// sits beside it as a string.
    /// </summary>
    private System.Threading.Tasks.Task<CreationState>? _creationMapTask;
    /// <summary>
    /// Names game 1.12.140 and map format 11, the same pair Format11Notice gives; if either text
    /// changes its version, the other should be changed to match.
    /// </summary>
    internal const string DiplomacyExplanation = "Ticked pairs start the match allied; every other pair is hostile, as before. Allies share their vision, never attack each other (also not by order or hostile spells), the AI does not target them, and victory counts allies as one side: you win when no tribe hostile to you is left. Wildlife is never allied. In 8-player versus multiplayer the lobby teams decide and these alliances are ignored; single player, skirmish, editor playtests and co-op campaigns use them. Alliances need game 1.12.140 or newer (map format 11).";
    internal const string DiplomacyCampaignNote = "Campaign missions: each mission plays its own map, so a mission's alliances are the alliances of its map. In the campaign editor choose Mission diplomacy to open that map here.";
    private System.Windows.Controls.Border? _dockedMinimap166;
    private System.Windows.Controls.Image? _dockedMinimapImage166;
    private System.Windows.Shapes.Rectangle? _dockedMinimapFrame166;
    private System.Windows.Controls.Grid? _dockedMinimapSurface166;
    private bool _dockedMinimapVisible166;
    private bool _dockedMinimapDots166;
    private bool _dockedMinimapDragging166;
    /// <summary>
    /// The minimap size in whole units; it is 0 until set.
    /// </summary>
    private int _dockedMinimapSize166;
    /// <summary>
    /// ValueTuple key: the object member compares by reference unless its type overrides Equals, so
    /// a replaced palette or tile object yields a new key even with equal content.
    /// </summary>
    private (long, long, object, bool)? _dockedMinimapKey166;
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher thread that owns it, so its handler may
    /// touch WPF elements directly.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _dockedMinimapTimer166;
    private uint[]? _dockedMinimapColours166;
    private object? _dockedMinimapPalette166;
    private object? _dockedMinimapTiles166;
    private WpfWindow? _eventPickWindow;
    /// <summary>
    /// Takes four ints; DraftRegionProblem describes a region as tile X, Y, width and height, the
    /// shape such a result would carry.
    /// </summary>
    private Action<int, int, int, int>? _eventPickResult;
    private bool _eventPickRegion;
    private WpfPoint? _eventPickStart;
    private System.Windows.Shapes.Rectangle? _eventPickOutline;
    internal const string OverviewTitle = "Event overview · what fires when";
    internal const string OverviewIntro = "A static run of this map's events (no game is started): match start, timers, chains and switches with their delays. Events that wait for the players are listed with what they start; the game may show messages later when several wait.";
    internal const string OverviewTimeline = "Timeline";
    internal const string OverviewWhen = "What fires when";
    internal const string OverviewFlow = "Chains";
    /// <summary>
    /// {0} time, {1} event name, {2} reason. For example, formatting it with "0:30", "Ambush" and
    /// "timer" yields `0:30 · "Ambush" fires (timer)`.
    /// </summary>
    internal const string OverviewFiresAt = "{0} · \"{1}\" fires ({2})";
    internal const string OverviewFiresAgain = "{0} · \"{1}\" fires again (time {2})";
    /// <summary>
    /// Four placeholders: {0} time, {1} event name, {2} seconds on screen, {3} message text.
    /// </summary>
    internal const string OverviewMessageAt = "{0} · message of \"{1}\" for {2} s: {3}";
    internal const string OverviewOnPlay = "When the players make it happen · \"{0}\": {1}";
    internal const string OverviewNever = "Never fires · \"{0}\"";
    /// <summary>
    /// This text and OverviewHorizon both name a 30-minute span (1800 seconds); the two must keep
    /// the same span as each other.
    /// </summary>
    internal const string OverviewNothing = "No event fires by itself in the first 30 minutes.";
    internal const string OverviewHorizon = "Shown: the first 30 minutes of game time.";
    private System.Windows.Controls.Image? _fairnessImage166;
    private bool _fairnessVisible166;
    private (long, long)? _fairnessKey166;
    private WpfWindow? _fairnessWindow166;
    private WpfWindow? _findReplaceWindow166;
    private HashSet<int>? _scopeCells167;
    internal const string PicturesMissingTitle = "Pictures missing";
    private bool _floodFillEnabled166;
    // The fill strip's "Contiguous" box starts ticked; its handlers only see later changes.
    private bool _floodContiguous166 = true;
    private bool _floodGround166;
    private System.Windows.Controls.Primitives.ToggleButton? _floodToggle166;
    private (int, int, long, bool, bool)? _floodHover166;
    /// <summary>
    /// Nullable, so null is distinct from tile 0; internal and settable, so code anywhere in the
    /// assembly can set it.
    /// </summary>
    internal int? FloodTileOverride166;
    private TrcArchive? _terrainRulesSource;
    private TerrainCatalog _terrainRulesCache;
    private TerrainTilesetConversion _terrainConversionCache;
    /// <summary>
    /// A preview scale cap of 4.0, so one source pixel spans at most 4 × 4 screen pixels.
    /// </summary>
    private const double HdPreviewMaxScale = 4.0;
    /// <summary>
    /// 2.4e7 is a double of 24,000,000 pixels; a 6000 × 4000 preview sits exactly at the limit.
    /// </summary>
    private const double HdPreviewPixelBudget = 2.4e7;
    /// <summary>
    /// 256 × 1024 × 1024 = 268,435,456 bytes. The L suffix makes the multiplication long from the
    /// first operand on.
    /// </summary>
    private const long HdPreviewCacheBudgetBytes = 256L * 1024 * 1024;
    private HdArtPack _hdPack;
    private string? _hdPackFolder;
    private string? _hdPackProblem;
    private bool _hdPreviewWanted;
    private bool _hdPreviewSettingRead;
    private int _tilesSet;
    private long _hdTileDraws;
    private long _hdSpriteDraws;
    /// <summary>
    /// Keyed by four numbers, two int and two uint; the byte total and the clock beside it are
    /// plain longs.
    /// </summary>
    private readonly Dictionary<(int, int, uint, uint), HdImage> _hdCache = new();
    private long _hdCacheBytes;
    private long _hdCacheClock;
    /// <summary>
    /// Static: one SKPaint per process, shared by every MainWindow instance and alive beyond any
    /// single window.
    /// </summary>
    private static SkiaSharp.SKPaint? _hdPaint;
    private long _hdPackChecked;
    private bool _hdPackExisted;
    private bool _loadingHdToggle;
    /// <summary>
    /// Nullable tuple: null means nothing is stored, while a stored value may still carry a null
    /// Grass array.
    /// </summary>
    private (int Tileset, byte[]? Grass)? _hdBaseGrass;
    private Dictionary<int, CustomAssetPack.Frame>? _mapWideHdFrameStore;
    internal const string HdArtLabel169 = "HD artwork (as in the game's HD view)";
    internal const string HdArtTip169 = "Show the map with the game's HD artwork, as in the game's HD view. Zoom in to see the full detail. Custom artwork keeps its own pixels.";
    private WpfMenuItem? _hdMenu169;
    private WpfMenuItem? _hdDensityMenu169;
    /// <summary>
    /// Ends with a space, so placing it before a title reads "Guide: " + "Terrain" = "Guide:
    /// Terrain".
    /// </summary>
    internal const string GuidePrefix = "Guide: ";
    private System.Windows.Controls.Primitives.Popup? _tourPopup;
    private System.Windows.Documents.AdornerLayer? _tourLayer;
    private System.Windows.Documents.Adorner? _tourHighlight;
    private int _tourStep;
    internal const string ShortcutsTitle166 = "Keyboard shortcuts";
    /// <summary>
    /// Fixed text: it does not follow key bindings, so it must be edited by hand whenever a
    /// shortcut changes.
    /// </summary>
    internal const string ShortcutsText166 = "Map: Ctrl+Z undo, Ctrl+Y or Ctrl+Shift+Z redo, Ctrl+S save, Ctrl+O open, Ctrl+N new map, F5 save and playtest. Selection: Ctrl+C copy, Ctrl+X cut, Ctrl+V paste (then click the destination), Ctrl+D duplicate, Delete delete (in Terrain: plain ground), Ctrl+A select all, Ctrl+F search map, Escape back to Select. View: Home fit map, 1 actual size, + and − zoom, F frame the selection, F11 focus map, arrow keys scroll, Space or middle mouse button + drag pan. Right-click: Pick this terrain, Delete, Properties, Raw tile details; Shift+right-click: raw tile details. Place: Shift+click places a unit on blocked ground anyway. Inspector: Up/Down steps a number (Shift: 10). F1 opens help.";
    /// <summary>
    /// The limit is counted in bytes, not characters; when a character encodes to more than one
    /// byte, fewer than 24 characters fit.
    /// </summary>
    private const int SiScenarioNameMaxBytes = 24;
    private bool _updatingInspector;
    /// <summary>
    /// The same text is shown by _builderJobHint, whose initializer reads this constant.
    /// </summary>
    private const string RosterConstructorAssignmentMessage = "The tribe roster controls this constructor's building assignment. Choose Original or an independent asset before changing it.";
    private System.Windows.Controls.ContextMenu? _equipmentMenu169;
    // One lock per MapLayer166, indexed by the layer's value.
    private readonly bool[] _layerLocks166 = new bool[Enum.GetValues<MapLayer166>().Length];
    private long _mapDocumentGeneration;
    private bool _mapFeatures166Ready;
    private int _overlayRenderSuspended166;
    private bool _tileOverlayPending166;
    private bool _unitOverlayPending166;
    private string? _lastMapEditError166;
    /// <summary>
    /// A ConditionalWeakTable does not keep its keys alive: once a snapshot is no longer referenced
    /// elsewhere, its label goes with it.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<MapEditSnapshot, string> _undoLabels166 = new();
    /// <summary>
    /// Static, so it is one value per process, shared by all windows.
    /// </summary>
    private static bool _mapFeatures166ClassKeys;
    /// <summary>
    /// Internal and readonly: code in the assembly can add or read menu items, but the dictionary
    /// itself is never replaced.
    /// </summary>
    internal readonly Dictionary<string, WpfMenuItem> MapFeatureMenu166 = new();
    private (int X, int Y)? _lastClickTile166;
    private bool _pressConsumed167;
    internal WpfPoint? PointerOverride167;
    private long _statusNoteUntil;
    private bool _documentStatusFromTimer;
    /// <summary>
    /// Nullable: null means no mask is stored, as opposed to an array of all-false entries.
    /// </summary>
    private bool[]? _tileCopyMask;
    private int _terrainPasteMode;
    private string? _pasteRefusal;
    /// <summary>
    /// A nullable rectangle given by two corners (X0, Y0) and (X1, Y1).
    /// </summary>
    private (int X0, int Y0, int X1, int Y1)? _dirtyTiles166;
    private bool _dirtyQueued166;
    private long _dirtyRedraws166;
    /// <summary>
    /// MapPoint values are found by MapPoint's own equality, so duplicates collapse into one entry
    /// only as far as that equality decides.
    /// </summary>
    private HashSet<MapPoint>? _brushOccupied166;
    private int _tileBrushKept166;
    private bool _tileBrushTreesChanged166;
    private (int, int)? _tileBrushArea166;
    // ShowPasteGhost166 colours the outline by whether the paste fits; the blocked cells are filled red.
    private readonly System.Windows.Shapes.Rectangle _pasteGhost166 = new() { StrokeThickness = 2 };
    /// <summary>
    /// ARGB 110, 220, 60, 40: an alpha of 110 of 255 gives about 43 % opacity, so tiles under the
    /// red cells stay visible.
    /// </summary>
    private readonly System.Windows.Shapes.Path _pasteGhostCells166 = new() { Fill = new SolidColorBrush(WpfColor.FromArgb(110, 220, 60, 40)) };
    private (int, int)? _pasteGhostAt166;
    internal System.Windows.Controls.ContextMenu? _lastContextMenu167;
    /// <summary>
    /// Internal and mutable, so any code in the assembly can switch context menus off.
    /// </summary>
    internal bool SuppressContextMenuForTests167;
    private bool _terrainShapeArmed;
    private bool _shapeAreaHooks166;
    private bool _inspectorHooks166;
    /// <summary>
    /// Keyed by TextBox; DependencyObject seals Equals as reference equality, so each box is its
    /// own key, and an entry keeps its box alive until removed.
    /// </summary>
    private readonly Dictionary<WpfTextBox, System.Windows.Media.Brush> _inspectorBorders166 = new();
    private (long, long, string, object, string)? _fingerprintCache166;
    private long _fingerprintTaken166;
    private long _fingerprintsTaken166;
    /// <summary>
    /// A non-nullable tuple: before assignment every array member is null and Set is 0.
    /// </summary>
    private (byte[] Tiles, int Set, uint[] Crc, bool[] Known) _hdCrc166;
    private ushort[]? _materialVariants166;
    private int _rawBrushSize166;
    /// <summary>
    /// 20 × 15 = 300 tiles in one screen; CameraCenterOffsetTiles quotes the same size.
    /// </summary>
    internal const int ScreenTilesWide166 = 20;
    internal const int ScreenTilesHigh166 = 15;
    private UnitEntry? _dragMoveEntity166;
    private WpfPoint _dragMoveStart166;
    private bool _dragMoving166;
    private bool _moveWithoutGroundNote166;
    private (double, double, int, int, double, double)? _tileLayerKey166;
    private WpfPoint? _tileLayerOrigin166;
    private long _selectionRasters166;
    private System.Windows.Shapes.Path? _selectedAssetShape166;
    /// <summary>
    /// An SKBitmap holds native pixel memory, so a bitmap removed from this field should be
    /// disposed once nothing draws from it.
    /// </summary>
    private SkiaSharp.SKBitmap? _tileLayerBitmap166;
    private SkiaSharp.SKBitmap? _unitLayerBitmap166;
    private SkiaSharp.SKRect? _layerWindow166;
    /// <summary>
    /// At most 100 notes of 200 characters each, so the notes can total 20,000 characters.
    /// </summary>
    internal const int MaxNotes166 = 100;
    internal const int MaxNoteLength166 = 200;
    /// <summary>
    /// A fixed string key; renaming it would stop earlier stored notes from being found under the
    /// new name.
    /// </summary>
    private const string NotesKey166 = "MapNotes166";
    private bool _notesVisible166;
    private bool _notePick166;
    private string? _notePickText166;
    private System.Windows.Controls.Canvas? _notesCanvas166;
    private (long, long, int)? _notesKey166;
    private WpfWindow? _notesWindow166;
    private Action? _notesWindowRefresh166;
    private int _lastResizeNotesMoved167;
    private int _lastResizeNotesOutside167;
    /// <summary>
    /// Promises that nothing was changed, so it fits only a path that stops before any edit is
    /// made.
    /// </summary>
    private const string TerrainConversionBusy = "A terrain conversion is still being prepared. Wait until it finishes, then try again. Nothing was changed.";
    /// <summary>
    /// Nullable CancellationTokenSource; a source that is replaced should be cancelled and
    /// disposed, since it may hold a timer or wait handle.
    /// </summary>
    private System.Threading.CancellationTokenSource? _terrainPropertyWork;
    private System.Windows.Controls.Grid? _overlayHost166;
    private System.Windows.Controls.Canvas? _overlayCanvas166;
    private MapGridLayer166 _gridLayer166;
    private System.Windows.Controls.TextBlock? _readoutText166;
    private bool _gridVisible166;
    private bool _readoutVisible166;
    private int _gridSpacing166;
    private (int, int)? _readoutTile166;
    private (int, int, long, long)? _stepsKey166;
    private int[]? _steps166;
    /// <summary>
    /// Each value is an IDisposable, so an entry taken out of the dictionary should be disposed, or
    /// whatever it holds stays held.
    /// </summary>
    private readonly Dictionary<string, IDisposable> _recoverySourcePins = new();
    /// <summary>
    /// Static and internal: one count per process, shared by all windows and readable by code
    /// anywhere in the assembly.
    /// </summary>
    internal static int RecoveryWorkerFailures167;
    private string? _lastRecoveryWorkerFailure167;
    private bool _mapRecoveryRunning;
    private long _mapRecoveryGeneration;
    private System.Threading.Tasks.Task? _mapRecoveryTask;
    private bool _campaignRecoveryRunning;
    private long _campaignRecoveryGeneration;
    private System.Threading.Tasks.Task? _campaignRecoveryTask;
    private bool _emergencyRecoveryIncomplete;
    private bool _recoveryHoldsDrafts;
    private string? _recoveryDocFingerprint;
    private string? _pendingRecoveryDocFingerprint;
    /// <summary>
    /// Static like RecoveryWorkerFailures167: one count for the whole process.
    /// </summary>
    internal static int EmergencyCopiesSkipped;
    private string? _openedMapSourcePath;
    private string? _openedMapSourceHash;
    /// <summary>
    /// A fixed word stored where a hash would otherwise stand, so a real hash string never equals
    /// it by chance unless it is exactly "missing".
    /// </summary>
    private const string MissingMapSource = "missing";
    /// <summary>
    /// A jagged array: one byte array per section, each with its own length.
    /// </summary>
    private byte[][]? _documentSections;
    private string? _customMapPath;
    private string? _documentResourceDirectory;
    private CustomMapFile.Manifest _customMapInfo;
    private string? _gameDataDirectory;
    private TrcArchive? _libraryCampaign;
    private TrcArchive? _libraryMultiplayer;
    private bool _studioBusy;
    private bool _loadingDocument;
    private bool _bindingMapDocument;
    private string? _savedFingerprint;
    /// <summary>
    /// Ticks once a second on the dispatcher thread that created it, so its handlers may update the
    /// window directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _documentTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _closingApproved;
    private bool _confirmingClose;
    /// <summary>
    /// Shown when closing stops because an owned window is still open; the text tells the user to
    /// close again, so nothing is closed by it.
    /// </summary>
    private const string OwnedWindowStayedOpen = "A window stayed open, so World Studio did not close. Close World Studio again when you are ready.";
    private WpfWindow? _minimapWindow;
    private System.Windows.Controls.Image? _minimapImage;
    private System.Windows.Controls.Grid? _minimapSurface;
    private System.Windows.Controls.TextBlock? _minimapCaption;
    private System.Windows.Shapes.Rectangle? _minimapViewport;
    private bool _minimapScrollHooked;
    private uint[]? _minimapColours;
    private object? _minimapPalette;
    private object? _minimapTiles;
    private System.Windows.Controls.TabControl? _viewTabs;
    private System.Windows.Controls.Border? _viewMinimapPanel;
    private bool _minimapPinned;
    private Action? _stopLightingPreview;
    private System.Windows.Threading.DispatcherTimer? _mapSummaryTimer;
    private long _mapSummaryRevision;
    private long _mapSummaryGeneration;
    private long _mapSummaryPendingGeneration;
    private string? _mapSummaryPendingKey;
    private bool _mapSummaryClosed;
    private bool _handTool;
    private bool _spacePan;
    private bool _focusMap;
    private WpfMouseButton? _panButton;
    private WpfPoint _panOrigin;
    private WpfPoint _panOffset;
    private WpfPoint? _pendingInspectPan;
    private bool _assetsWanted;
    private bool _inspectorWanted;
    private bool _inspectorRequested;
    /// <summary>
    /// A bool? with three states: null means no choice yet, which is not the same as false.
    /// </summary>
    private bool? _compactDockSelection;
    private double _assetPanelWidth;
    private double _inspectorPanelWidth;
    private MapPlaytestWindow? _playtestWindow;
    private bool _playtestCampaign;
    private bool _preparingPlaytest;
    private bool _playtestPick166;
    private (int, int)? _pendingPlaytestCamera166;
    /// <summary>
    /// Not nullable: before assignment it is (0, DateTime.MinValue), an expiry that lies before any
    /// real time.
    /// </summary>
    private (long Generation, DateTime Expires) _pendingPlaytestScope166;
    internal const string AnimatedPortraitButton = "Animated portrait…";
    /// <summary>
    /// Names map format 16 and game 1.12.170; the portrait texts below that name format 15 refer to
    /// game 1.12.166.
    /// </summary>
    internal const string AnimatedPortraitTip = "Import an animated GIF, a sprite strip (frames side by side) or several images (used in file name order). The frames become one strip picture kept as Pictures\\<code>.bmp beside the map. Makes the map format 16 (game 1.12.170).";
    internal const string PortraitLibraryButton = "Portrait library…";
    internal const string PortraitLibraryTip = "Pick a still or animated portrait already kept in the Pictures folder beside the map. Each message chooses its own, so one character can have several animations.";
    internal const string PortraitLibraryTitle = "Portrait library";
    internal const string PortraitLibraryIntro = "Pictures beside this map. Click one to use it for this message; frame time and loop stay per message.";
    internal const string PortraitLibraryEmpty = "No pictures yet. Use Choose portrait… or Animated portrait… to add one.";
    internal const string PortraitFramesFormat = "{0} frames";
    internal const string PortraitStillText = "Still picture";
    internal const string PortraitFramesCaption = "Frames";
    internal const string PortraitFramesTip = "How many equal frames the portrait picture holds side by side (1 = a still picture).";
    internal const string PortraitFrameMsCaption = "Frame time (ms)";
    /// <summary>
    /// 40–2000 ms per frame allows 25 frames a second at the fastest and one frame every 2 seconds
    /// at the slowest.
    /// </summary>
    internal const string PortraitFrameMsTip = "How long each frame is shown, 40-2000 milliseconds.";
    internal const string PortraitLoopCaption = "Loop";
    internal const string PortraitLoopTip = "Ticked: the animation repeats while the message is shown. Unticked: it plays once and holds the last frame.";
    /// <summary>
    /// {0} takes the portrait's code and {1} its frame count, e.g. "Animated portrait Chief, 6
    /// frames…".
    /// </summary>
    internal const string AnimatedPortraitChosenFormat = "Animated portrait {0}, {1} frames…";
    internal const string AnimatedPortraitImportTitle = "Choose an animated portrait";
    internal const string AnimatedPortraitImportProblem = "Choose an animated GIF with at least 2 frames, a sprite strip whose width splits into equal frames, or at least 2 images.";
    internal const string PortraitPreviewTip = "Preview as the game plays it. Click to play it again.";
    internal WpfWindow? _lastPortraitLibrary169;
    internal const string PortraitFileDamaged172 = "The file is damaged or is not an image World Studio can read.";
    /// <summary>
    /// The 4096 x 4096 limit in this text matches GifMaximumPixels172; the two should change
    /// together.
    /// </summary>
    internal const string GifTooLarge172 = "This GIF is too large to import. Use a GIF of at most 4096 x 4096 pixels, or one with fewer frames.";
    /// <summary>
    /// Starts in lower case and ends with ". ", so it reads as the middle of a longer sentence; {0}
    /// is the strip's frame count.
    /// </summary>
    internal const string StillShowsStrip172 = "its message portrait is an animated strip of {0} frames, but this message shows it as a still picture (Frames = 1), so the game draws the whole strip squashed into the portrait box. Set Frames to match the strip or choose a still picture. ";
    /// <summary>
    /// Same shape as StillShowsStrip172: a lower-case fragment ending with a space, made to sit
    /// between other text.
    /// </summary>
    internal const string StillRefused172 = "its message portrait is not a picture the game shows as a still (an uncompressed 24 or 32-bit BMP of 8x8 to 512x512 pixels, at most 1 MiB, pixel data complete), so the game shows the message without it. Set Frames for an animated strip or choose another picture. ";
    /// <summary>
    /// 4096 × 4096 = 16,777,216 pixels, computed as long because of the L suffix.
    /// </summary>
    internal const long GifMaximumPixels172 = 4096L * 4096;
    /// <summary>
    /// 1024 × 1024 × 1024 = 1,073,741,824 bytes (1 GiB).
    /// </summary>
    internal const long GifFrameBudget172 = 1024L * 1024 * 1024;
    private MapPrefab166 _prefabPlacement166;
    private System.Windows.Shapes.Rectangle? _prefabGhost166;
    private WpfWindow? _prefabWindow166;
    /// <summary>
    /// Readonly and created with the window, so one token source serves the window's whole life;
    /// once cancelled it stays cancelled.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _recentPreviewCancellation = new();
    private System.Threading.CancellationTokenSource? _recentRefreshCancellation;
    private System.Threading.Tasks.Task? _recentPreviewTask;
    private int _recentPreviewGeneration;
    private PreviewLibrary _recentPreviewLibrary;
    private string? _workspaceServiceWarning;
    /// <summary>
    /// For each string key it keeps a (bool Available, DateTime Checked) pair, the check time
    /// stored beside its outcome.
    /// </summary>
    private readonly Dictionary<string, (bool Available, DateTime Checked)> _recentAvailability = new();
    private readonly HashSet<string> _recentChecking = new();
    private readonly Dictionary<int, byte[]> _terrainCache = new();
    private TrcArchive? _terrainArchive;
    private MapRenderer _terrainRenderer;
    private PwarPalette? _rendererPalette;
    private byte[]? _rendererTiles;
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes, a quarter of HdPreviewCacheBudgetBytes.
    /// </summary>
    private const long PreviewCacheBudgetBytes = 64L * 1024 * 1024;
    private Dictionary<(Guid, int), long>? _spriteCacheUse;
    private (Guid PackId, int Flat)? _lastSpriteCacheKey;
    private long _spriteCacheClock;
    private Dictionary<(int TileSet, int Slot), byte[]>? _packTiles;
    private Dictionary<(int, int), (byte[] Native, byte[] Art128)>? _packTileHd;
    private readonly Dictionary<int, (byte[] Source, byte[] Combined)> _packTileBanks = new();
    private string? _undoMetadataText;
    private string? _undoProjectText;
    /// <summary>
    /// Static and internal: one count per process across all windows.
    /// </summary>
    internal static int UndoTextShared;
    private bool _undoTrimNoticeShown;
    private bool _scatterEnabled166;
    private ScatterStroke166 _scatterStroke166;
    private System.Windows.Controls.Primitives.ToggleButton? _scatterToggle166;
    /// <summary>
    /// Starts at 0, as do ScatterSpacing166 and the walkable-only flag; only ScatterDensity166 has
    /// a starting value.
    /// </summary>
    internal int ScatterRadius166;
    // 25 % is one of the Scatter options window's choices, so the first stroke scatters what it shows.
    internal int ScatterDensity166 = 25;
    internal int ScatterSpacing166;
    internal bool ScatterWalkableOnly166;
    /// <summary>
    /// Nullable: null is no seed at all and is distinct from a seed of 0.
    /// </summary>
    internal int? ScatterSeed166;
    private readonly List<AssetKey> _scatterMix166 = new();
    private System.Windows.Shapes.Ellipse? _scatterCursor166;
    private WpfWindow? _scatterOptions166;
    private readonly List<WorkflowTarget> _workflowSelection = new();
    private long _workflowSelectionGeneration;
    private string? _workflowSelectionKey;
    private bool _selectionWorkflowInitialized;
    private bool _workflowMarquee;
    private WpfPoint? _workflowDragStart;
    // The marquee and stamp outline is gold unless a drag-move target does not fit.
    private readonly System.Windows.Shapes.Rectangle _workflowGhost = new() { Stroke = WpfBrushes.Goldenrod, StrokeThickness = 2 };
    private MapStampDefinition _workflowStampPlacement;
    /// <summary>
    /// Stretch.Fill stretches the image to the ghost's size without keeping its aspect ratio, and
    /// Opacity 0.6 leaves the map below visible.
    /// </summary>
    private readonly System.Windows.Controls.Image _workflowStampGhost = new() { Stretch = Stretch.Fill, Opacity = 0.6 };
    /// <summary>
    /// Win32 message numbers: WM_QUERYENDSESSION (0x0011 = 17) asks each top-level window whether
    /// the session may end; WM_ENDSESSION (0x0016 = 22) then says whether it really ends.
    /// </summary>
    private const int WmQueryEndSession = 0x0011;
    private const int WmEndSession = 0x0016;
    /// <summary>
    /// Two texts for the shutdown screen: the first says a recovery copy exists, the second says
    /// none could be made, so each fits only its own outcome.
    /// </summary>
    private const string ShutdownBlockReason = "World Studio has unsaved work. A recovery copy was saved. Save your work, then sign out or restart again.";
    private const string ShutdownBlockReasonNotCopied = "World Studio has unsaved work that could not be copied to a recovery file. Save your work, then sign out or restart again.";
    private bool _shutdownBlocked;
    private bool _sessionEndAllowed;
    private DateTime _sessionEndQueried;
    private System.Windows.Threading.DispatcherTimer? _clipboardTimer166;
    private object? _clipboardSignature166;
    private SharedClipboard166 _clipboardMemory166;
    private long _clipboardSeen166;
    private long _clipboardGeneration166;
    private Dictionary<CustomAssetPack.Definition, int>? _representativeSprites;
    private List<MapStampDefinition>? _stampLibrary;
    private string? _stampLibraryPath;
    private List<string>? _stampLibraryBaseline;
    private bool _stampLibraryUnread;
    private bool _startTool;
    private WpfComboBox? _startTribe;
    private WpfComboBox? _startScope;
    private WpfTextBox? _startX;
    private WpfTextBox? _startY;
    private System.Windows.Controls.TextBlock? _startSummary;
    private System.Windows.Controls.TextBlock? _startFeedback;
    private WpfComboBox? _startTarget;
    private WpfCheckBox? _startMoveArmy;
    // One card per tribe slot, made by BuildStartPanel.
    private readonly WpfButton[] _startCards = new WpfButton[8];
    private bool _refreshingStarts;
    private WpfPoint? _startDragOrigin;
    private MapPoint? _startDragAnchor;
    private MapPoint? _startGhost;
    private bool _startDragging;
    /// <summary>
    /// Labels for tribes 0 to 7, built once per window; the count of 8 matches the 8 entries of
    /// _startCards.
    /// </summary>
    private readonly string[] _startTribeNames = Enumerable.Range(0, 8).Select(GameNames.GetTribeLabel).ToArray();
    /// <summary>
    /// A Mutex is owned by the thread that takes it and must be released on that same thread, or
    /// ReleaseMutex throws.
    /// </summary>
    private System.Threading.Mutex? _recoverySessionLock;
    private WpfWindow? _symmetryWindow166;
    private bool _terrainShapePending;
    private bool _terrainShapeHooks;
    private long _terrainShapeRequest;
    private bool _pickingTerrain;
    private bool _compactInterface;
    private readonly Dictionary<string, string> _hotkeys166 = new();
    private readonly Dictionary<string, Action> _hotkeyCommands166 = new();
    /// <summary>
    /// Each command name maps to a button and a string, so one name reaches both the control and
    /// its extra text.
    /// </summary>
    private readonly Dictionary<string, (System.Windows.Controls.Primitives.ButtonBase, string)> _hotkeyButtons166 = new();
    private Func<CustomMapFile.TriggerBox>? _pendingTriggerRecoveryDraft;
    private Func<bool>? _hasPendingTriggerRecoveryDraft;
    private WpfWindow? _triggerWorkflowWindow;
    /// <summary>
    /// Game 1.12.140 and format 11 are the same pair DiplomacyExplanation names.
    /// </summary>
    internal const string Format11Notice = "This map uses scripted-event features of map format 11: it needs game 1.12.140 or newer.";
    internal const string CustomUnitTip = "Only units of this custom unit (an independent asset of an attached asset pack) count or are changed. Tip: choose Original units to use every unit of the type (a custom unit makes the map format 12; see the note below).";
    internal const string CustomUnitTribeTip = "The tribe, or wildlife for custom creatures, whose units of the chosen custom unit are watched.";
    internal const string NoCustomUnitsHint = "This map has no custom units yet: attach an asset pack with an independent unit asset (Map → Map asset packs…) to choose one.";
    internal const string AnyItemLabel = "Any item";
    internal const string PickupItemTip = "The item type to watch; Any item counts every item type 1–29. Food is not an item here. Tip: relics such as the Skull Stick make good quest items.";
    internal const string PickupRegionTip = "Tick to count only the tribe's units standing inside this event's region (draw the region); untick to count its units on the whole map.";
    internal const string DefeatTribeCaption = "Tribe that loses";
    internal const string DefeatTribeProblem = "Choose the tribe that loses (a tribe, not wildlife).";
    internal const string DefeatTribeProblemTitle = "Invalid defeat action";
    internal const string MessageSecondsCaption = "On-screen time (seconds)";
    internal const string MessageSecondsPlaceholder = "Automatic";
    /// <summary>
    /// The 1–60 second range here is the one MessageSecondsProblem repeats; both should change
    /// together.
    /// </summary>
    internal const string MessageSecondsTip = "How long the message stays on screen (1-60 seconds). Leave it empty for the automatic time: at least 3 seconds, longer for long messages. The next message waits until this one has been shown. Needs game 1.12.164 or newer.";
    internal const string MessageSecondsProblem = "Enter an on-screen time of 1–60 seconds, or leave the box empty for the automatic time.";
    internal const string MessageSecondsProblemTitle = "Invalid message";
    internal const string CameraKeepUnlockHint = "With Give control back in the same event, the camera still moves to the target and stays there (game 1.12.164 or newer).";
    internal const string EventOrderHint = "The game checks the events from top to bottom on every tick: an event higher in the list acts first in the same tick. Move an event with the arrows or Alt+Up / Alt+Down.";
    internal const string EventPositionFormat = "Event {0} of {1} · checked from the top";
    internal const string MoveEventUpTip = "Moves the selected event up: the game checks it earlier in each tick. Alt+Up";
    internal const string MoveEventDownTip = "Moves the selected event down: the game checks it later in each tick. Alt+Down";
    internal const string NeedsRepairBadge = "Needs repair before Save";
    internal const string AppliedWithProblems = "Applied, but Save refuses this event until it is repaired:";
    internal const string EventWarningsHeading = "Warnings (the map saves, but the game may play this differently than you expect):";
    internal const string ActivatingTribeTip166 = "The tribe whose units, buildings or progress the condition watches; Declare victory, Reveal fog and Move the camera act for this tribe (Reveal fog for its allies too in co-op).";
    /// <summary>
    /// 0 fires in the same tick only for an event lower in the list, because the game checks events
    /// from top to bottom (see EventOrderHint).
    /// </summary>
    internal const string DelayTip166 = "Game seconds after the other event's last firing. 0 fires in the same tick when this event is lower in the list, else on the next tick; a repeating event needs 1 second or more (with 0 it fires only once).";
    internal const string RevealHint166 = "Keeps this region fully visible to the activating tribe (and its allies in co-op), including enemy units. When the duration ends, Modern fog returns; explored terrain remains known. With Classic fog (the player's choice, or a mission fixed to Classic) a reveal stays for the whole match and the duration has no effect.";
    internal const string OwnershipAllUnits166 = "All units (buildings only with Buildings too)";
    internal const string OnceTip166 = "Untick to let the event fire again each time its condition becomes true again after being false: an area when the tribe leaves and comes back, a captured building after a recapture, Another event has fired each time the other event fires (with a delay of 1 second or more before map format 15), An item is picked up for every pick-up, a counter each time its comparison turns true. Elapsed game time repeats every period from map format 15. Some conditions happen only once (the match starts, a chosen unit dies ...).";
    internal const string SpawnTileOutside = "Choose a target tile inside this map.";
    /// <summary>
    /// Units 1–13 belong to tribes and creatures 14–25 to wildlife: 13 unit classes and 12 creature
    /// classes.
    /// </summary>
    internal const string SpawnOwnerProblem = "Choose a unit or creature to spawn and its owner: a tribe for units 1–13, wildlife for creatures 14–25.";
    internal const string SpawnTileBlocked = "The target tile is not walkable for this unit. Choose a free, walkable tile (only flying units can spawn over impassable ground).";
    internal const string SpawnNoExample = "Place one original unit of this class on the map first (a wild creature for wildlife, a tribe's unit for tribe units); the event copies it.";
    internal const string DraftNameProblem = "Give the event a name of 1–64 characters.";
    internal const string DraftActionsProblem = "An event needs 1–8 actions. Add an action before applying.";
    internal const string DraftRegionProblem = "Draw the event's region inside the map (tile X, Y, width, height).";
    internal const string DraftOccupantsProblem = "Required units and buildings must be 0–20, and an area event needs at least one of them.";
    internal const string DraftTribeProblem = "Choose the activating tribe.";
    /// <summary>
    /// 86,400 seconds = 24 × 60 × 60, one full day of game time; DraftDelayProblem and the
    /// countdown texts use the same bound.
    /// </summary>
    internal const string DraftTimerProblem = "Enter 1–86400 elapsed game seconds.";
    internal const string DraftDelayProblem = "Enter a delay of 0–86400 game seconds.";
    internal const string DraftCountProblem = "Enter a count of 1–200.";
    internal const string DraftLevelProblem = "Choose the unit type and a stat value: Experience 1–10000000, the others 1–255.";
    /// <summary>
    /// The −1,000,000 to 1,000,000 range recurs in CounterValueCaption, CounterActionProblem and
    /// CountersProblem, so all of them should change together.
    /// </summary>
    internal const string CounterConditionProblem = "Choose one of the map's counters, a comparison and a value from -1000000 to 1000000.";
    internal const string DraftItemProblem = "Choose the item to pick up.";
    /// <summary>
    /// {0} is the number of characters typed, out of 80, and {1} the estimated seconds on screen.
    /// </summary>
    internal const string MessageHelperFormat = "Characters: {0} / 80 · about {1} s on screen";
    internal const string MessageHelperAscii = "Only English letters, digits, spaces and punctuation are shown by the game.";
    internal const string CounterCaption = "Counter";
    internal const string CounterPickTip = "One of the map's counters (Counters… below the event list). Using a counter makes the map format 15 (game 1.12.166).";
    internal const string CompareCaption = "Comparison";
    internal const string CompareTip = "How the counter is compared with the value; the event fires when the comparison becomes true.";
    internal const string CounterValueCaption = "Value (-1000000 to 1000000)";
    internal const string CounterValueTip = "The value the counter is compared with.";
    internal const string CounterOpCaption = "Change";
    internal const string CounterOpTip = "Add changes the counter by the value; Set gives it the value.";
    internal const string CounterActionValueTip = "The value to add or set, -1000000 to 1000000.";
    internal const string CounterActionProblem = "Choose one of the map's counters and a value from -1000000 to 1000000.";
    internal const string CounterProblemTitle = "Invalid counter action";
    internal const string AudienceCaption = "Who sees the message";
    internal const string AudienceTip = "Every player, only the activating tribe's players, the activating tribe and its allies, or one tribe's players. Anything but Every player makes the map format 15 (game 1.12.166); the message queue timing is the same for all.";
    internal const string AudienceTribeCaption = "Tribe that sees it";
    internal const string AudienceTribeTip = "The tribe whose players see the message.";
    internal const string TranslationsCaption = "Text in other languages (optional)";
    /// <summary>
    /// The {1}, {2} in this text are the message syntax for counter values that the tip explains to
    /// the user.
    /// </summary>
    internal const string TranslationsTip = "The game shows the text of its running language, else the English text above. Up to 80 characters each; the HUD line holds 95 bytes (Korean about 2 bytes per Hangul, Chinese up to 3 per character). {1}, {2} ... show counters. Makes the map format 15 (game 1.12.166).";
    internal const string HudBytesFormat = "Message line: {0} of {1} bytes";
    internal const string TranslationProblem = "Each translated text can have at most 80 characters and no line breaks.";
    internal const string CountersButton = "Counters…";
    /// <summary>
    /// Up to 16 counters, the same limit CountersHelp and CountersProblem state.
    /// </summary>
    internal const string CountersTip = "The map's counters (up to 16): a name and a start value. Change a counter actions and A counter reaches a value conditions use them; {1}, {2} ... in a message show their values (map format 15, game 1.12.166).";
    internal const string CountersTitle = "Counters";
    internal const string CountersHelp = "One counter per line: a name, then = and its start value, for example \"Relics = 0\". Up to 16 counters; the line number is the counter's number ({1} is the first). Removing or moving a line renumbers the events that use it; an event that used a removed counter must choose another before Save.";
    internal const string CountersShowHelp = "Add \"show\" after the value (\"Relics = 0 show\") to show the counter in the game's events box at the top right of the battlefield (game 1.12.166).";
    internal const string CountersProblem = "Each line needs a name of 1-32 characters, then = and a whole number from -1000000 to 1000000; at most 16 lines.";
    internal const string CountersApplied = "Counters applied · map Undo restores the previous counters.";
    /// <summary>
    /// Ends with a space so that placing it before a template name reads "My library · Ambush".
    /// </summary>
    internal const string LibraryLabelPrefix = "My library · ";
    internal const string LibraryTemplateTip = "An event you saved to your library (with the events it starts). Targets missing on this map must be picked again.";
    internal const string TemplateCreatedOne = "Template created. Draw its region and pick its targets where needed; Save names anything still missing.";
    internal const string TemplateCreatedMany = "Template created: {0} linked events. Draw their region and pick their targets where needed; Save names anything still missing.";
    internal const string MoreToolsHeader = "More: overview, library, counters, copy";
    internal const string EventOverviewButton = "Event overview…";
    internal const string EventOverviewTip = "Timeline, chains and a \"what fires when\" run of this map's events, without starting the game.";
    internal const string SaveToLibraryButton = "Save to my library";
    internal const string SaveToLibraryTip = "Keeps the selected event (and the events it starts) as a template for other maps.";
    internal const string RemoveFromLibraryButton = "Remove from library";
    internal const string RemoveFromLibraryTip = "Removes the library template chosen in the template list.";
    internal const string CopyEventButton = "Copy event";
    internal const string CopyEventTip = "Copies the selected event (and the events it starts) to the clipboard, for this or another map.";
    internal const string PasteEventsButton = "Paste events";
    internal const string PasteEventsTip = "Adds the copied events to this map with new identities; targets that are not on this map must be picked again.";
    internal const string UndoActionButton = "Undo action change";
    internal const string UndoActionTip = "Undoes the last add, update, remove or move of an action in this draft.";
    internal const string ActionUndoneText = "Last action change undone (not applied yet).";
    internal const string SavedToLibraryOne = "Saved to your library. Choose it in the template list on any map.";
    internal const string SavedToLibraryMany = "Saved to your library with {0} linked events. Choose it in the template list on any map.";
    internal const string ChooseLibraryTemplate = "Choose one of your library templates in the template list first.";
    internal const string RemovedFromLibrary = "Removed from your library.";
    internal const string CopiedOne = "Event copied. Paste events adds it to this or another map.";
    internal const string CopiedMany = "{0} linked events copied. Paste events adds them to this or another map.";
    internal const string NothingToPaste = "The clipboard holds no copied scripted events.";
    internal const string PastedOne = "Event pasted with a new identity. Pick its targets again where Save asks for them.";
    internal const string PastedMany = "{0} events pasted with new identities. Pick their targets again where Save asks for them.";
    internal const string ScriptedEventsArea = "Scripted events";
    /// <summary>
    /// {0} counts cleared unit or building targets and {1} cleared counter references, the same
    /// order as the two fields of LastForeignCleared167.
    /// </summary>
    internal const string ForeignCleared = "They come from another map, so {0} unit or building targets and {1} counter references were cleared. Choose them again on this map.";
    internal (int Targets, int Counters) LastForeignCleared167;
    internal const string EventClipboardMapFormat = "JurassicWar.ScriptedEvents.v1.Map";
    /// <summary>
    /// The map variant is this name plus ".Map", so the two clipboard format names stay distinct.
    /// </summary>
    internal const string EventClipboardFormat = "JurassicWar.ScriptedEvents.v1";
    internal const string SpeakerCaption = "Speaker (optional, up to 24 characters)";
    internal const string SpeakerTip = "Shown before the text as \"Speaker: text\" on the same line. Makes the map format 15 (game 1.12.166).";
    internal const string ChoosePortraitButton = "Choose portrait…";
    internal const string ClearPortraitButton = "No portrait";
    internal const string PortraitTip = "A small picture shown left of the message while it is on screen. The picture is kept as Pictures\\<code>.bmp beside the map and copied when the map is installed, exported or tested. Makes the map format 15 (game 1.12.166).";
    internal const string NoPortraitText = "No portrait";
    internal const string PortraitChosenFormat = "Portrait {0}…";
    internal const string CameraToCaption = "Whose camera moves";
    internal const string CameraToTip = "Only the activating tribe's players (as before), it and its allies, or every player (co-op cinematics). Anything else than the activating tribe makes the map format 15 (game 1.12.166).";
    internal const string LockTribesCaption = "Whose control is locked";
    internal const string LockTribesTip = "Every human player (as before), only the activating tribe's players, or it and its allies; only they see the cinema bars. Give control back unlocks everyone. Anything else than every player makes the map format 15 (game 1.12.166).";
    internal const string ActionUnitCaption = "Unit";
    internal const string ActionUnitTip = "The placed unit or creature this action works on. Tip: Pick unit on map, then click near it.";
    internal const string PickActionUnitButton = "Pick unit on map…";
    internal const string PickActionUnitTip = "Click the map near the unit or creature; the nearest one within 3 tiles is chosen.";
    internal const string GiveItemCaption = "Item to give";
    internal const string GiveItemTip = "The item put into the unit's first free inventory slot.";
    internal const string PercentCaption = "Health in percent of the maximum (1-100)";
    internal const string PercentTip = "100 heals the unit fully; the unit keeps at least 1 HP.";
    internal const string CountdownSecondsCaption = "Countdown seconds (0-86400, 0 hides it)";
    internal const string CountdownSecondsTip = "The time shown counting down in the game's events box. It only displays; add Another event has fired on this event after the same seconds for what happens at 0.";
    internal const string CountdownLabelCaption = "Countdown label (optional, up to 24 English characters)";
    internal const string CountdownLabelTip = "Shown before the time, for example \"Reinforcements\".";
    internal const string ObjectiveClearCaption = "Clear the objective line";
    internal const string ObjectiveClearTip = "Tick to remove the objective line; untick to set it to the text above.";
    /// <summary>
    /// Classes 1–8 are the unit classes that carry items; creatures and buildings are named as
    /// excluded.
    /// </summary>
    internal const string GiveItemProblem = "Choose a living unit of classes 1-8 of this map (creatures and buildings carry no items).";
    internal const string ActionUnitProblem = "Choose a living unit or creature of this map.";
    internal const string ActionUnitProblemTitle = "Invalid unit action";
    internal const string PercentProblem = "Enter a health percentage of 1-100.";
    internal const string CountdownProblem = "Enter 0-86400 countdown seconds and a label of up to 24 printable English ASCII characters.";
    internal const string CountdownProblemTitle = "Invalid countdown";
    /// <summary>
    /// The 1–80 character bound matches the 80-character message lines named in
    /// MessageHelperFormat.
    /// </summary>
    internal const string ObjectiveProblem = "Enter an objective of 1-80 printable English ASCII characters, or tick Clear the objective line.";
    internal const string ObjectiveProblemTitle = "Invalid objective";
    internal const string SpeakerProblem = "A speaker name can have at most 24 characters and no line breaks.";
    internal const string PictureTitle = "Choose a picture";
    internal const string PictureSaveFirst = "Save the map (or campaign) first: its pictures are kept in a Pictures folder beside it.";
    /// <summary>
    /// {0} takes the picture's code, giving for example "Picture kept as Pictures\Chief.bmp beside
    /// the document."
    /// </summary>
    internal const string PictureImported = "Picture kept as Pictures\\{0}.bmp beside the document.";
    internal const string ScenarioFogCaption = "Scenario fog of war";
    internal const string ScenarioFogTip = "Fixes the fog rule of this map in skirmish, co-op and campaign missions whose own fog is Player's choice (8-player versus keeps the lobby rule). Classic or Modern makes the map format 15 (game 1.12.166).";
    private WpfWindow? _undoHistoryWindow166;
    private MapValidationWindow? _worldValidationWorkflow;
    private bool _showPassability;
    private bool _showEventZones;
    private bool _viewOverlayFlagsRead;
    private TerrainPassability _passability;
    private (int, byte[], object, object) _passabilityKey;
    private (int, int)? _passabilityFocus;
    private WpfWindow? _rockListWindow;
    private const string PassabilityLegend = "Passability · red = blocked for walking units · blue = water · violet = rock or cliff that units can walk over · flying units ignore terrain";
    /// <summary>
    /// Each marker keeps its map rectangle, the drawn rectangle and its label together, so all
    /// three can be moved or removed as one.
    /// </summary>
    private readonly List<(WpfRect, System.Windows.Shapes.Rectangle, System.Windows.Controls.TextBlock)> _zoneMarkers = new();
    private string? _zoneSignature;
    private double _zoneScale;
    private WpfPoint _zoneOrigin;
    /// <summary>
    /// Internal counters readable by code anywhere in the assembly.
    /// </summary>
    internal int ZoneRebuilds;
    internal int ZoneVisible;
    private WpfRect _renderRegion;
    private double _renderScale;
    private bool _viewportQueued;
    private CustomCampaignWindow? _campaignWorkspace;
    private readonly List<string> _recentDocuments = new();
    private string? _recoveryFingerprint;
    private DateTime _lastRecovery;
    // This session's recovery file: RecoverySessionId reads the session from its name.
    private readonly string _recoveryPath = System.IO.Path.Combine(StudioFolders.RecoveryFolder, $"session-{Guid.NewGuid():N}.jwmap");
    private string? _campaignRecoveryFingerprint;
    private int _compatibilityGeneration;
    private string? _lastTimedDraftKey;

    private List<UnitEntry>? _currentUnitEntries;
    private UnitEntry? _selectedEntry;
    /// <summary>
    /// Each editor is paired with its int code, so the list can be scanned for the editor of a
    /// given code.
    /// </summary>
    private readonly List<(int Code, WpfTextBox Editor)> _selObAdvancedEditors = new();
    private readonly Dictionary<AssetKey, List<UnitEntry>> _assetJumpIndex = new();
    /// <summary>
    /// A cursor per asset key, beside the per-key lists of _assetJumpIndex.
    /// </summary>
    private readonly Dictionary<AssetKey, int> _assetJumpCursor = new();

    private bool _editMode;
    private bool _editTiles;
    private bool _tileBrushEnabled;

    private bool _tileBrushDragActive;
    private bool _tileBrushRecordedUndo;
    private int _tileBrushLastTileX;
    private int _tileBrushLastTileY;
    private int _tileBrushPaintedCount;
    private bool _tileSelectionToolEnabled;
    private bool _assetSelectionToolEnabled;
    private AssetSelectionFilter _assetSelectionFilter;
    private AssetSelectionFilter _assetCopyFilter;
    private AssetSelectionFilter[]? _assetCopyClearFilters;
    private bool _eraseToolEnabled;
    private bool _eraseDragActive;
    private int _eraseLastTileX;
    private int _eraseLastTileY;

    // Optional tile selection buffer for terrain copy & paste.
    private ushort[]? _tileCopyBuffer;
    /// <summary>
    /// Width and height of the copied block; the ushort buffer holds 16-bit tile values, the same
    /// width that BaseTileIdMask and UpperNonFlipMask split.
    /// </summary>
    private int _tileCopyWidth;
    private int _tileCopyHeight;
    private int _tileCopySourceTileset;
    private readonly Dictionary<(int, int), TilesetPasteRemap> _tilesetPasteRemapCache = [];
    /// <summary>
    /// Starts at -1, a value no tile coordinate on the map takes, so the first paste position never
    /// matches it.
    /// </summary>
    private int _lastPasteTileX = -1;
    private int _lastPasteTileY = -1;
    private bool _placingCopiedLoadout;

    // Unit/tree paintbrush.
    private bool _assetBrushEnabled;
    private bool _assetBrushDragActive;
    private int _assetBrushLastTileX;
    private int _assetBrushLastTileY;

    // Visual camera overlay.
    private bool _cameraViewVisible;

    // Camera drag state.
    private bool _cameraDragActive;
    private WpfPoint? _cameraDragStartPx;
    private int _cameraDragStartOriginPxX;
    private int _cameraDragStartOriginPxY;

    /// <summary>
    /// With an origin tile of (10, 4) the crosshair falls on tile (17, 11).
    /// </summary>
    private const int CameraCenterOffsetTiles = 7; // Screen view is 20x15 tiles; center crosshair is 7 tiles right/down from origin.

    // Tile selection state.
    private readonly HashSet<int> _selectedTiles = [];
    private System.Windows.Shapes.Path? _selectedTilePath;
    private HashSet<int>? _selectedTileVisualSnapshot;
    private (WpfPoint Result, WpfPoint Start, WpfRect? Body, int W, int H, double BodyWidth, double BodyHeight)? _selectedTileVisualState;
    private WpfPoint? _tileSelectStartPx;
    private bool _tileSelectDragActive;
    private bool _tileSelectPending;
    private bool _tileSelectCtrl;
    /// <summary>
    /// Measured in screen pixels, not tiles, so the threshold stays the same at every zoom level.
    /// </summary>
    private const double TileSelectDragThresholdPx = 6.0;

    // Asset selection state.
    private readonly List<AssetSelectionItem> _assetCopyBuffer = [];
    private int _assetCopyWidth;
    private int _assetCopyHeight;
    private bool _assetSelectionActive;
    private int _assetSelectionMinX;
    private int _assetSelectionMinY;
    private int _assetSelectionMaxX;
    private int _assetSelectionMaxY;
    /// <summary>
    /// Tile numbers are stored as plain ints; the set keeps each one at most once.
    /// </summary>
    private readonly HashSet<int> _selectedAssetTiles = [];
    private readonly List<System.Windows.Shapes.Rectangle> _selectedAssetRects = [];
    private WpfPoint? _assetSelectStartPx;
    private bool _assetSelectDragActive;
    private bool _assetSelectPending;

    private AssetKey? _activePlacementAsset;
    /// <summary>
    /// Each of these seven override dictionaries is keyed by string with the default ordinal,
    /// case-sensitive comparer and stores byte arrays by reference.
    /// </summary>
    private readonly Dictionary<string, byte[]> _obOverrides = [];

    private readonly Dictionary<string, byte[]> _biOverrides = [];

    private readonly Dictionary<string, byte[]> _moOverrides = [];

    private readonly Dictionary<string, byte[]> _oiOverrides = [];

    private readonly Dictionary<string, byte[]> _omOverrides = [];

    private readonly Dictionary<string, byte[]> _giOverrides = [];

    private readonly Dictionary<string, byte[]> _bgOverrides = [];

    private readonly HashSet<string> _resizedMapKeys = [];

    // In-session undo/redo history per map.
    private const int MaxUndoEdits = 50;
    private readonly Dictionary<string, MainWindow.UndoRedoState> _undoRedoByMapKey = [];

    // The empty project ResetDocumentState gives, so the notes timer and undo have one before any load.
    private ProjectData? _projectData = new();
    private string? _projectFilePath;

    private readonly Dictionary<string, string> _mpMapNameOverrides = [];

    private bool _mapsArc13Dirty;

    private string? _currentMapKey;
    private byte[]? _currentMapOb;
    private byte[]? _currentMapOi;
    /// <summary>
    /// Offsets are shorts, so each component lies in −32,768 … 32,767.
    /// </summary>
    private readonly Dictionary<int, (short X, short Y)> _itemOffsetCache = [];
    private PwarMap? _currentMap;
    private int _currentMapWidth;
    private int _currentMapHeight;
    private int _currentMapNum;
    /// <summary>
    /// Starts at -1 on both axes, outside any tile, until the pointer first hovers the map.
    /// </summary>
    private int _hoverTileX = -1;
    private int _hoverTileY = -1;
    /// <summary>
    /// PlacementMode.Mouse opens the popup at the pointer, StaysOpen = false closes it on a click
    /// outside, and AllowsTransparency lets its background be transparent.
    /// </summary>
    private readonly System.Windows.Controls.Primitives.Popup _tileHexPopup = new()
    {
        Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
        AllowsTransparency = true,
        StaysOpen = false,
        IsOpen = false,
    };
    private readonly System.Windows.Controls.TextBlock _tileHexPopupText = new() { Background = WpfBrushes.White, Padding = new Thickness(6) };
    private SKColor[]? _tribeColors;
    /// <summary>
    /// 10 hue and saturation pairs, two more than the 8 tribe slots of _startCards.
    /// </summary>
    private readonly (double Hue, double Sat)[] _tribeHueSat = new (double, double)[10];
    private bool _tribePaletteReady;

    /// <summary>
    /// Units, trees and items start visible; the debug layers start hidden.
    /// </summary>
    private bool _showUnits = true;
    private bool _showTrees = true;
    private bool _showItems = true;
    private bool _showBiDebug;
    private bool _showMoDebug;
    private bool _useUnitSprites;
    private TrsSheet? _unitTrs;

    /// <summary>
    /// SKImage holds native memory, so an image removed from this cache should be disposed once
    /// nothing draws it.
    /// </summary>
    private readonly Dictionary<(Guid Source, int Rid), SKImage> _spriteCache = [];
    private readonly Dictionary<int, byte[]> _globalItemTemplates = [];
    private readonly Dictionary<(int Map, int Animation), byte[]> _globalObTemplates = [];

    /// <summary>
    /// Starts at -1 rather than 0, so tileset 0 stays a real choice.
    /// </summary>
    private int _tilesetOverride = -1;
    /// <summary>
    /// The low 11 bits (0x07FF, values 0–2047) form the base tile id; UpperNonFlipMask (0xF800)
    /// takes the top 5 bits, and together they cover all 16. Example: 0x0C05 &amp; 0x07FF = 0x0405
    /// (1029) and 0x0C05 &amp; 0xF800 = 0x0800.
    /// </summary>
    private const int BaseTileIdMask = 0x07FF;
    private const int FlipMask = 0x0000;
    private const int UpperNonFlipMask = 0xF800;
    /// <summary>
    /// 1024 is half of the 2048 values the base mask can express.
    /// </summary>
    private const int MaxBaseTileCount = 1024;
    private const int ConservativeGameSafeTilesetLimit = 591;
    private const int TileByteSize = 1024;

    private TrcArchive? _mapsArc;
    private TrcArchive? _mapsArc08;
    private TrcArchive? _mapsArc10;

    private TrcArchive? _mapsArc13;
    private TrcArchive? _mapsArcSave;
    private string? _mapSourceLabel;
    private TrcArchive? _palArc;
    private TrcArchive? _tilesArc;
    private string? _openedZipPath;
    private string? _pwarExePathOverride;
    private string? _victoryConditionsExePath;
    private IReadOnlyList<PwarExeVictoryConditions.VictoryConditionInfo>? _victoryConditions;
    private string? _victoryConditionsError;

    private PwarPalette? _pal;
    private byte[]? _mainPalBytes;
    private int _palBankCount;
    private int _mapCount;
    private List<MapGroup>? _mapGroups;

    private byte[]? _tiles;
    /// <summary>
    /// 4096 bytes each, four times TileByteSize.
    /// </summary>
    private readonly byte[] _tilePreviewBuffer = new byte[4096];
    private readonly byte[] _tilePreviewTemp = new byte[4096];

    private WriteableBitmap? _mapBaseBitmap;

    private WriteableBitmap? _mapOverlayTilesBitmap;
    private WriteableBitmap? _mapUnitsOverlayBitmap;

    /// <summary>
    /// 1.0 is actual size; _fitToWindow starts false.
    /// </summary>
    private double _zoom = 1.0;
    private bool _fitToWindow;

    private int _pendingFitToken;
    private bool _suppressZoomSliderChange;
    private bool _suppressAutoCenter;
    private int _compoundEditDepth;

    // Called with one entry per saved-metadata change whenever a resize would alter more
    // than the tile grid (event regions, fog, placements). Returning false aborts the resize.
    internal const string ResizeCancelled = "Resize cancelled; the map is unchanged.";
    /// <summary>
    /// The callback gets the list of changes and answers; the explicit = null is the same as the
    /// field's default.
    /// </summary>
    private Func<IReadOnlyList<string>, bool>? _confirmResizeMetadataChanges = null;
    private List<string>? _lastResizeMetadataChanges;
    private int _pendingOneShotFitToken;

    /// <summary>
    /// With 16-byte entries, entry 3 starts at byte 48.
    /// </summary>
    private const int OiEntrySize = 16;

    private byte[]? _tileImageBank;

    private const int ItemBaseIndex = 2526;

    private int _placeAssetAtTileDepth167;

    private bool _groundRuleDecided167;

    /// <summary>
    /// Field initializers run before the constructor, so Application.Current must already exist and
    /// hold an "EditorHint" style, or FindResource throws ResourceReferenceKeyNotFoundException.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock _builderJobHint = new()
    {
        Style = (Style)System.Windows.Application.Current.FindResource("EditorHint"),
        // Shown under a constructor whose job the tribe roster decides (UpdateSelectedPanel).
        Text = RosterConstructorAssignmentMessage,
    };
    private bool _contentLoaded;

    /// <summary>
    /// Asks Windows to make this HWND the foreground window; Windows may refuse when the process
    /// may not take focus, and then it returns false.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(nint window);

    /// <summary>
    /// ShowWindow takes an nCmdShow code such as SW_RESTORE (9) or SW_SHOW (5); its result says
    /// whether the window was visible before, not whether the call worked.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(nint window, int command);

    /// <summary>
    /// Returns true while the window is minimized, so a caller can tell whether a restore is needed
    /// before the window is brought forward.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(nint window);

    /// <summary>
    /// Shows a reason on the sign-out or shutdown screen for this window. The function exists only
    /// in a wide-character form, so CharSet.Unicode must stay, and SetLastError lets
    /// Marshal.GetLastWin32Error report a failure.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ShutdownBlockReasonCreate", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool ShutdownBlockReasonCreate(nint window, string reason);

    /// <summary>
    /// Withdraws that reason; until it is called, Windows keeps listing the window with the old
    /// text whenever the session ends.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ShutdownBlockReasonDestroy", SetLastError = true)]
    private static extern bool ShutdownBlockReasonDestroy(nint window);
}
