/*
 * Declares the studio window's state for editing a custom asset pack: its controls, caches, undo
 * history, background verification, recovery, audio playback and the user-facing texts it shows.
 * It also holds the ambience draft logic. Edits to the ambient interval and volume controls are
 * marked pending against one chosen sound. On commit they are checked on a copy of that sound and
 * only then written back. Outside that path, the binding flags keep control updates made by code
 * from counting as edits. Last, it builds the expander that gathers the pose export, shadow maker
 * and folder and sheet import commands.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Combat;
using JurassicWar.Core.Graphics;
using JurassicWar.Render;
using Size = System.Windows.Size;
using MediaBrush = System.Windows.Media.Brush;
using MediaPoint = System.Windows.Point;
using Image = System.Windows.Controls.Image;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// The sound that the ambient interval and volume controls currently edit; while null, edits in
    /// those controls only refresh the summary and are never recorded as a draft.
    /// </summary>
    private CustomAssetPack.Sound? _ambienceDraftSound;
    /// <summary>
    /// Set by a user edit to the ambient controls and cleared by a successful commit or by
    /// ClearAmbienceDraft, so a failed commit leaves it set and the edit can be committed again
    /// later.
    /// </summary>
    private bool _ambienceDraftPending;
    private readonly CheckBox _exportHd082;
    private readonly ComboBox _previewMode;
    private readonly CheckBox _onion;
    private readonly CheckBox _alignLoop;
    private readonly ComboBox _previewBackground;
    private readonly TextBlock _artworkInfo;
    private readonly Slider _loopScrub;
    private readonly ScrollViewer _artworkViewport;
    private bool _scrubBinding;
    private readonly TextBox _soundSearch;
    private readonly CheckBox _allSoundSlots;
    private readonly TextBlock _soundContext;
    private readonly TextBlock _soundExplanation;
    private readonly TextBlock _soundAssignment;
    private readonly TextBlock _soundPlaybackStatus;
    private readonly Canvas _soundWave;
    private readonly Slider _soundSeek;
    private readonly Slider _soundVolume;
    private readonly TextBox _ambientInterval;
    private readonly Slider _ambientVolume;
    private readonly StackPanel _ambientControls;
    private readonly MediaPlayer _assetAudio;
    private readonly DispatcherTimer _audioTimer;
    private string? _assetAudioFile;
    private TrwBank? _retailAudioBank;
    /// <summary>
    /// While true, AmbienceDraftChanged still refreshes the summary but records no draft, so values
    /// the code loads into the ambient controls are not mistaken for edits.
    /// </summary>
    private bool _audioBinding;
    private bool _audioSeekUpdating;
    private bool _audioPaused;
    private Guid? _soundScopeAsset;
    private bool _soundScopeEligible;
    private CancellationTokenSource? _audioImportCancellation;
    private readonly Button _audioImportButton;
    private readonly Button _audioImportCancel;
    private bool _audioWindowClosed;
    private bool _assetStorageBusy;
    private bool _assetCloseApproved;
    private bool _assetConfirmingClose;
    private string? _assetSourceHash;
    private CancellationTokenSource? _assetStorageCancellation;
    /// <summary>
    /// 33554432 bytes is 32 MiB (32 × 1024 × 1024), one of the two caps for the asset image cache;
    /// the other is the 256-entry count below.
    /// </summary>
    private const long AssetImageByteLimit = 33554432L;
    private const int AssetImageEntryLimit = 256;
    /// <summary>
    /// Maps a key straight to its node in _assetImageOrder, so an entry can be found by key and
    /// then moved or removed in the order list without walking the list.
    /// </summary>
    private Dictionary<AssetImageKey, LinkedListNode<AssetImageEntry>> _assetImages;
    private LinkedList<AssetImageEntry> _assetImageOrder;
    private long _assetImageBytes;
    /// <summary>
    /// Name under which the asset selection is put on the clipboard; a reader must ask for this
    /// same string to get the data back.
    /// </summary>
    private const string AssetClipboardFormat = "JurassicWar.WorldStudio.AssetSelection.v1";
    private readonly CheckBox _collision;
    private readonly CheckBox _mirror;
    private readonly ComboBox _previewZoom;
    private readonly CheckBox _passive;
    private readonly ComboBox _poseGroup;
    private readonly TextBlock _footprintInfo;
    private readonly DataGrid _matchups;
    private readonly TextBlock _readiness;
    private MatchupRow[]? _matchupRows;
    private readonly TextBlock _matchupContext;
    private readonly TextBlock _matchupHelp;
    private readonly TextBlock _matchupExample;
    private readonly TextBox _matchupSearch;
    private readonly ComboBox _matchupFilter;
    private readonly PwarPalette _palette;
    private readonly TrsSheet _retail;
    private readonly CombatCatalog _catalog;
    private readonly Action<string> _use;
    private CustomAssetPack _pack;
    private string? _path;
    private readonly bool _soundsOnly;
    private bool _dirty;
    /// <summary>
    /// The general binding guard; like _audioBinding, while it is true the ambient controls' change
    /// events record no draft and do not reach Changed.
    /// </summary>
    private bool _binding;
    private CustomAssetPack.Definition? _editing;
    private readonly TextBox _packName;
    private readonly TextBox _author;
    private readonly TextBox _description;
    private readonly TextBox _name;
    private readonly ListBox _assets;
    private readonly ListBox _frames;
    private readonly ListBox _sounds;
    private readonly ComboBox _template;
    private readonly ComboBox _produces;
    private readonly TextBox _cost;
    private readonly TextBox _producedCost;
    private readonly TextBox _carriedFood;
    private readonly StackPanel _carriedFoodPanel;
    private readonly TextBlock _statLimitsNote;
    private readonly Image _iconPreview;
    private readonly CheckBox _replace;
    private readonly TextBox[] _stats;
    private readonly TextBlock _status;
    private readonly TextBlock _templateInfo;
    private readonly Image _preview;
    private readonly TextBox _pivotX;
    private readonly TextBox _pivotY;
    private readonly TextBox _flipX;
    private readonly TextBox _flipY;
    private readonly DispatcherTimer _timer;
    private readonly CheckBox _play;
    private string? _protectedSource;
    private bool _artworkFieldsBinding;
    private bool _artworkOffsetsDirty;
    private bool _artworkTimingDirty;
    private CustomAssetPack.Definition? _artworkDraftAsset;
    private CustomAssetPack.Frame? _artworkDraftFrame;
    private int _lastPoseGroup;
    internal const string GamePhaseLabel = "As in game";
    /// <summary>
    /// Taking the tip's 55 ms per tick, a loop of 4 frames at 3 ticks each runs 12 ticks, which is
    /// 12 × 55 = 660 ms, or 0.66 s, at normal game speed.
    /// </summary>
    internal const string GamePhaseTip = "Plays loops from the game's shared tick, as the game does: every unit of this type animates in step, and a loop does not restart when the pose starts. Off: the loop starts at its first frame. One tick is 55 ms at normal game speed; other game speeds change it, because loops follow the game tick.";
    /// <summary>
    /// Starts with a line break, so once formatted it reads as its own line when added after other
    /// info text; {0}/{1} are frame and frame count, {2} ticks, {3} loop seconds.
    /// </summary>
    internal const string LoopTimingLine = "\nFrame {0}/{1} · {2} ticks · {3} s loop at normal game speed";
    private readonly CheckBox _gamePhase;
    private readonly Stopwatch _previewClock;
    private long _previewClockTicks;
    /// <summary>
    /// {0} takes the volume percent and {1} the pause in seconds before the sound plays again.
    /// </summary>
    internal const string AmbiencePlaying = "Playing as ambience: {0}% in-game volume, again {1} s after it ends. Stop ends the loop.";
    private DispatcherTimer? _ambienceTimer;
    private bool _ambienceLooping;
    internal const string UpscaleProgress = "Making HD artwork: {0} of {1} frames… Cancel image import stops it; nothing changes until it ends.";
    internal const string UpscaleCancelled = "Making HD artwork was cancelled; nothing was changed.";
    internal const string UpscaleChanged = "The pack changed while HD artwork was made; nothing was changed. Choose Make HD for all again.";
    private SourceStamp? _assetSourceStamp;
    /// <summary>
    /// {0} is the count of frames still on the old link, where the mirrored offset simply equals
    /// the normal offset.
    /// </summary>
    internal const string LegacyMirrorNoteText = "{0} frames of this pack use the old mirror link (mirrored offset = normal offset), so art that is not centred jumps sideways when the unit turns. Animation & artwork → Alignment → Update mirror links applies the game's rule.";
    /// <summary>
    /// Worked example of the rule: a frame 20 pixels wide at left 2 mirrors to 32 − 20 − 2 = 10, so
    /// it lands as far from x = 16 on the other side.
    /// </summary>
    internal const string LegacyMirrorDone = "Mirror links updated on {0} frames (mirrored left = 32 − width − left). Frames whose mirrored offsets you set yourself were kept. Undo restores them.";
    internal const string LegacyMirrorNone = "Every mirror link already follows the game's rule.";
    internal const string MirrorRuleTip = "The game mirrors a unit about the middle of its tile (x = 16): mirrored left = 32 − width − left. Only links that World Studio made are updated; offsets you set yourself are kept.";
    internal const string MirrorAxisLabel = "Show the mirror axis (x = 16)";
    private readonly CheckBox _showMirrorAxis;
    internal const string LeftoverMagentaNote = "{0} HD samples look magenta but touch no team-colour area, so they keep their colour in the HD view. Paint them in the magenta key colour (FF00FF) if they are meant to be team colour.";
    internal const string PriceSourceTrainerLevel = "From the trainer's food for this level";
    internal const string PriceSourceTrainer = "From the trainer's recruit food";
    internal const string PriceSourceUnitLevel = "From the unit's food for this level";
    internal const string PriceSourceUnit = "From the unit's Build / recruit food";
    internal const string PriceSourceOriginal = "The original price";
    internal const string LevelPriceLine = "Level {0}: {1} food · {2}";
    internal const string LevelPriceOriginal = "Level {0}: original price";
    private readonly TabControl _guideTabs;
    private Expander? _guidePackDetails;
    private long _guideContentChange;
    private string? _guideCacheStamp;
    private string? _guideSavedHash;
    private string? _guideSavedProblem;
    private bool _guideSaved;
    private readonly Dictionary<string, CreationState> _guideSnapshots;
    /// <summary>
    /// Keyed by array identity, not by contents, and holding no strong reference to the key, so a
    /// hash stays attached only while that exact byte array is alive.
    /// </summary>
    private readonly ConditionalWeakTable<byte[], PayloadHash> _payloadHashes;
    private Task? _payloadHashTask;
    private Task? _guideVerificationTask;
    private Task? _guideVerificationPublication;
    private long _payloadHashVerifiedRevision;
    private CustomAssetPack? _payloadHashVerifiedPack;
    private long _guideVerificationGeneration;
    private string? _savedEncodedHash;
    private string? _verificationRequest;
    private string? _verifiedFileIdentity;
    private long _savedEncodedRevision;
    private DateTime _verificationStarted;
    private bool _verificationPending;
    private readonly TextBlock _hdInfo;
    private readonly Button _removeHd;
    private readonly Image _hdSideClassic;
    private readonly Image _hdSideHd;
    private readonly StackPanel _hdSide;
    internal const string FrameIdenticalNote = "Same pixels and placement as the original frame: the game keeps its own HD art for it, so HD artwork here is not used. Change the pixels to use your own HD art.";
    /// <summary>
    /// At most 32 undo steps are kept.
    /// </summary>
    private const int HistoryLimit = 32;
    /// <summary>
    /// 201326592 bytes is 192 MiB (192 × 1024 × 1024), a byte cap on the undo history's payloads
    /// next to the step count above.
    /// </summary>
    private const long HistoryPayloadLimit = 201326592L;
    private readonly List<AssetPackDraft> _assetUndo;
    private readonly List<AssetPackDraft> _assetRedo;
    private AssetPackDraft? _assetHistoryCurrent;
    private bool _historyPending;
    private bool _historyRestoring;
    private bool _assetClosed;
    private readonly DispatcherTimer _assetRecoveryTimer;
    private Task? _assetRecoveryTask;
    private long _assetRecoveryRevision;
    private long _assetRecoveryGeneration;
    private readonly object _assetRecoveryWriteGate;
    private DateTime _lastAssetRecovery;
    private readonly string _assetRecoveryPath;
    private CancellationTokenSource? _imageImportCancellation;
    private bool _imageWindowClosed;
    private bool _imageImportGuardsPose;
    private readonly Button _imageImportCancel;
    private string? _studioExePath;
    private TrsSheet? _hudBank;
    private bool _hudBankRead;
    private readonly ComboBox _uiTarget;
    private TrsSheet? _menuBank;
    private bool _menuBankRead;
    private byte[]? _cursorRecords;
    private bool _cursorsRead;
    private readonly CheckBox _uiCustomOnly;
    private readonly ListBox _uiList;
    private readonly Image _uiView;
    private readonly TextBlock _uiInfo;
    private readonly TextBlock _uiCount;
    private PixelPainter? _uiPainter;
    private UIElement? _uiTab;
    private RadioButton? _uiHotspot;
    private readonly Canvas _uiHotspotMark;
    private readonly UniformGrid _uiPaletteGrid;
    private int _uiSelected;
    private int _uiPaletteKind;
    private byte[]? _uiStroke;
    private byte[]? _uiClipboard;
    private bool _uiBinding;
    private readonly CheckBox _uiHdView;
    internal int _uiThumbnailBuilds;
    private (int, int)? _uiHdOpen;
    internal const string PaddedNote = "The image has another shape than the artwork, so it was fitted inside without stretching and the rest was left transparent.";
    internal const string IconIdenticalNote = "Same pixels as the original icon: the game keeps its own HD art for it, so this pack's HD artwork is not used. Change the pixels to use your HD art.";
    private LiveArtSender? _tileLive;
    private LiveArtSender? _uiLive;
    private readonly TextBox _cellWidth;
    private readonly TextBox _cellHeight;
    private readonly TextBox _animationTicks;
    private int _previewTicks;
    private readonly ComboBox _soundSlot;
    private readonly CheckBox _soundForAsset;
    private string? _retailSoundBankPath;
    internal const string LoopPhaseLabel = "Loop phase in the game";
    internal const string LoopPhaseTip = "Shared: every unit of this asset shows the same loop frame (all in step, as before). Unit: each unit runs the loop with its own offset. Pose: the loop starts at its first frame when the unit takes this pose. Unit and Pose need pack version 12 (game 1.12.166 or newer).";
    internal const string LoopOnceLabel = "Play once, then hold the last frame";
    internal const string LoopOnceTip = "With Pose: the loop plays once from its first frame and then holds its last frame until the pose ends (one-shot attacks, deaths).";
    internal const string HdShadowLabel = "Soft HD shadow from the HD art";
    internal const string HdShadowTip = "In the HD view with Advanced lighting shadows, the shadow of this asset's frames with HD art is cast from the HD art's shape (crisp at the feet, softer further away) instead of the blurred Classic silhouette. Pack version 12, game 1.12.166 or newer.";
    internal const string LeanChargeLabel = "Lean HD memory charge";
    internal const string LeanChargeTip = "Saves the pack as version 12 so game 1.12.166 or newer charges it its size without its HD art in the map's 128 MiB budget (HD art is read when it is drawn), as it does for big packs. Older games cannot use a version 12 pack.";
    internal const string RecolourRegisterLabel = "Keep the game's HD registration (pack version 12)";
    internal const string RecolourRegisterTip = "Recoloured copies keep the exact placement of the game's own HD art (offsets that are not multiples of 4). The pack then needs version 12 (game 1.12.166 or newer). Off: the art is placed on whole Classic pixels, as before.";
    private readonly ComboBox _loopPhase;
    private readonly CheckBox _loopOnce;
    private readonly CheckBox _hdShadow;
    private readonly CheckBox _leanCharge;
    private readonly CheckBox _recolourRegister;
    private bool _v12Binding;
    private int _posePreviewSlot;
    private int _posePreviewTicks;
    private HdArtPack? _recolourRoster;
    private bool _recolourRosterRead;
    private string? _referenceMapDestination;
    private readonly Image _uiSidebar;
    private readonly CheckBox _uiSidebarHd;
    private readonly TextBlock _uiSidebarTitle;
    private readonly CheckBox _uiSidebarResources;
    private readonly Image _uiSidebarExtras;
    private readonly Dictionary<(int, int, bool), BitmapSource> _sidebarCache;
    private (object, long) _sidebarCacheKey;
    internal const string TierCaption = "Food per level";
    internal const string ProducedTierCaption = "Trainer's food per level";
    internal const string TierTip = "The food each training level costs (1-65535). Leave a level empty to use the unit's Build / recruit food, or the original price. Needs game 1.12.164 or newer.";
    internal const string ProducedTierTip = "What this trainer charges for each level it trains. Empty uses Trainer's recruit food, then the unit's own prices.";
    internal const string TierLevel = "Level {0}";
    internal const string TierInherit = "Inherit {0} food";
    internal const string TierInheritPlain = "Inherit";
    internal const string TierProblem = "Food per level: enter 1–65535 food, or leave a level empty to inherit.";
    private readonly TextBox[] _tierCosts;
    private readonly TextBox[] _producedTierCosts;
    private readonly TextBlock[] _tierHints;
    private readonly TextBlock[] _producedTierHints;
    private readonly StackPanel _tierPanel;
    private readonly StackPanel _producedTierPanel;
    private readonly TextBlock _tierNote;
    private readonly ComboBox _tileSet;
    private readonly CheckBox _tileCustomOnly;
    private readonly ListBox _tileList;
    private readonly Image _tileView;
    private readonly TextBlock _tileInfo;
    private readonly TextBlock _tileCount;
    private PixelPainter? _tilePainter;
    private UIElement? _tilesTab;
    private readonly Image _tilePreview3;
    private readonly Image _tilePreviewMap;
    private readonly TextBlock _tilePreviewMapInfo;
    private readonly UniformGrid _tilePaletteGrid;
    private int _tileSelected;
    private byte[]? _tileStroke;
    private byte[]? _tileClipboard;
    private CustomAssetPack.InterfaceHd? _tileClipboardHd;
    private bool _tileBinding;
    private readonly CheckBox _tileHdView;
    internal int _tileThumbnailBuilds;
    private (int, int)? _tileHdOpen;
    private ((int, int, int, int), (int, int)?)? _tileMapCell;
    internal int _tileMapScans;
    internal const string TileIdenticalNote = "Same pixels as the original tile: Classic is unchanged. The game's HD view draws this pack's HD artwork for it when it has one, else the game's own HD art.";
    internal const string HdViewTip = "Shows the HD artwork as the game draws it: with an owner's team colour, mirrored (the unit facing the other way), or at HD density 2 (the game halves the art: the tester plays at density 2).";
    private readonly ComboBox _hdTribe;
    private readonly CheckBox _hdMirrored;
    private readonly CheckBox _hdDensity2;
    private readonly CheckBox _hdGround;
    internal const string BudgetTitle = "Pack budget";
    private readonly TextBox _assetSearch;
    internal const string SoundToolsHeader = "Sound tools";
    internal const string SoundToolNone = "This slot has no sound of this pack to edit. Import one first.";
    internal const string SoundToolDone = "{0}: {1} s at {2} Hz. Undo restores the sound.";
    private readonly TextBox _fadeIn;
    private readonly TextBox _fadeOut;
    private readonly CheckBox _trimLong;
    private readonly CheckBox _dither;
    internal const string WaveZoomTip = "Zooms the waveform in (1-64x) and moves the shown part along the sound, to place trims and fades.";
    private readonly Slider _waveZoom;
    private readonly Slider _waveStart;
    internal const string SlotImportDone = "Imported {0} sounds by slot number; skipped {1} files without a slot number 0-107.";
    internal const string SlotImportDoneFailed = "Imported {0} sounds by slot number; skipped {1} files without a slot number 0-107. {2} files could not be imported: {3}";
    internal string[]? LastSlotImportFailed;
    internal const string ExportFolderDone = "Exported {0} frames of \"{1}\" to {2} (Classic, HD, Demo and offsets.json). Import folder… on Classic or HD reads them back.";
    private readonly TextBox _sheetMargin;
    private readonly TextBox _sheetSpacing;
    private readonly CheckBox _sheetSkipEmpty;
    private readonly CheckBox _sheetRows;
    private readonly Image _sheetPreview;
    private readonly TextBlock _sheetInfo;
    private string? _sheetPath;
    private BitmapSource? _sheetImage;
    internal const string SheetMarginTip = "For sheets with a border (margin) around all cells and gaps (spacing) between them. Fully transparent cells can be skipped, so the next drawn cell goes to the next pose.";
    internal const string SheetRowsTip = "Each row of the sheet becomes the animation of one pose (from the selected pose on), for sheets that hold one direction or action per row.";
    internal const string SheetDetected = "{0} × {1} px sheet: cells of {2} × {3} px found ({4} columns, {5} rows). Check the grid, then import.";
    internal const string SheetNotDetected = "{0} × {1} px sheet: no regular grid was found. Type the cell size; the grid shows where the cells fall.";
    internal const string AsepriteDone = "Imported {0} frames from Aseprite into {1} poses ({2} animations); {3} tags matched no pose of this family.";
    internal const string AsepriteTip = "Imports an Aseprite file (.aseprite / .ase) or its exported sheet JSON. Tags named after poses (\"Pose 05\", \"pose5\", \"Fall right 1\" or a pose number) become those poses, with Aseprite's frame durations; without tags the frames go to the poses from the selected one on.";
    internal const string HdOnlyDone = "HD artwork attached to {0} frames from the folder; their Classic pixels are unchanged. {1} images matched no custom frame of this asset (import those poses first).";
    internal const string HdOnlyTip = "Matches HD images to this asset's existing custom frames by pose name (as Import folder… does: \"Pose 05.png\", \"Pose 05 - 2.png\" for loop frames) and stores them as the frames' HD artwork. The Classic pixels stay as they are.";
    internal const string LibraryTitle = "Asset pack library";
    internal const string LibraryHint = "Lists the asset packs in a folder and its subfolders. Search by pack name, author, asset name or family; Open loads the pack here.";
    internal const string LibraryMapsNone = "No map in this folder uses \"{0}\".";
    internal const string LibraryMapsFound = "Maps in this folder that use \"{0}\": {1}";
    internal const string AddHdManyHint = "Add HD artwork takes one PNG for the shown frame. For many frames at once: Import folder… with HD images, Import sheet as pose animation… with an HD sheet, or Make HD for all Classic-only art below.";
    private Func<string, Task<bool>>? _workflowUseAsync;
    private Button? _workflowPrimary;
    private readonly ComboBox _assetScope;
    private readonly TextBlock _scopeImpact;
    private readonly TextBlock _workflowState;
    private readonly TextBlock _workflowProblem;
    private readonly TextBlock[] _statSources;
    private readonly TextBlock _costSource;
    private readonly TextBlock _producedCostSource;
    private readonly TextBlock _recipeSummary;
    private readonly TextBlock _combatSummary;
    private readonly Image _recipeIcon;
    private bool _workflowReady;
    private bool _workflowBinding;
    private readonly TextBlock _workflowTemplate;
    private FrameworkElement? _workflowAssetForm;
    private FrameworkElement? _workflowEmptyPrompt;
    private FrameworkElement? _workflowAssetActions;
    private FrameworkElement? _workflowStatsPanel;
    private readonly List<Button> _workflowSelectionActions;
    private readonly Expander _workflowProduction;
    private readonly TextBlock _casterSummary;
    private readonly Button _casterMagicAction;
    private FrameworkElement? _casterAbilitiesPanel;
    private string? _casterTribeName;
    private Func<int, IEnumerable<WorldRules.Spell>>? _casterSpells;
    private Action<int, Guid>? _editCasterMagic;
    private readonly CheckBox _linkMirrorAlignment;
    private readonly TextBlock _poseInheritance;
    private MediaPoint _artworkOrigin;
    private MediaPoint _artworkDragStart;
    private Size _artworkRenderSize;
    private double _artworkZoom;
    private int[]? _artworkDragOffsets;
    private bool _artworkDragging;
    private readonly ComboBox _soundScope;
    private readonly TextBlock _soundScopeSummary;
    private readonly TextBlock _ambientSummary;
    private readonly Button _audioBatchImportButton;
    private bool _soundScopeSync;

    /// <summary>
    /// Each call adds another pair of handlers, so it must run once per window; a second call would
    /// run AmbienceDraftChanged twice for every edit.
    /// </summary>
    private void TrackAmbienceDrafts()
    {
        _ambientInterval.TextChanged += (_, _) => AmbienceDraftChanged();
        _ambientVolume.ValueChanged += (_, _) => AmbienceDraftChanged();
    }

    /// <summary>
    /// Runs on every change of either ambient control, including changes the code makes itself.
    /// </summary>
    private void AmbienceDraftChanged()
    {
        // The summary is refreshed before the guard, so it always matches what the controls show,
        // even while binding or with no sound chosen.
        UpdateAmbientSummary();
        // Edits made while binding, or with no target sound, stop here and leave the pending flag
        // and the pack untouched.
        if (_audioBinding || _binding || _ambienceDraftSound is null) return;
        // The flag goes up before Changed runs, so whatever Changed triggers already sees a draft
        // waiting to be committed.
        _ambienceDraftPending = true;
        Changed();
    }

    /// <summary>
    /// After this, edits no longer count until a sound is set again, and CommitAmbienceDraft does
    /// nothing because both of its conditions fail.
    /// </summary>
    private void ClearAmbienceDraft()
    {
        _ambienceDraftSound = null;
        _ambienceDraftPending = false;
    }

    /// <summary>
    /// Writes the pending interval and volume into the target sound. If nothing is pending or no
    /// sound is set, it does nothing. It throws InvalidDataException when the sound is no longer in
    /// the pack.
    /// </summary>
    private void CommitAmbienceDraft()
    {
        // Returns quietly with nothing pending or no target, so it is safe to call before any save
        // or action whether or not the user touched the ambient controls.
        if (!_ambienceDraftPending || _ambienceDraftSound is not CustomAssetPack.Sound sound) return;
        // Contains checks the pack's current sound list; if the target was removed or replaced,
        // writing to it would change an object the pack no longer holds, so the commit refuses and
        // leaves the draft pending.
        if (!_pack.Sounds.Contains(sound))
            throw new InvalidDataException("The ambience assignment changed. Restore the intended sound before applying its settings.");
        // Reads both values from the controls at commit time, not at edit time, so only the last
        // state of the controls is applied.
        ReadAmbientSettings(out int interval, out int volume);
        // A copy carrying the new interval and volume plus the target's other fields, so
        // validation sees the sound exactly as it would be after the commit.
        var candidate = new CustomAssetPack.Sound
        {
            Asset = sound.Asset,
            Resource = sound.Resource,
            Name = sound.Name,
            Rate = sound.Rate,
            Samples = sound.Samples,
            IntervalSeconds = interval,
            VolumePercent = volume
        };
        // If validation throws, control leaves before the assignments below, so the stored sound
        // keeps its old interval and volume and the draft stays pending.
        ValidatePreparedSound(candidate);
        // The target is changed in place only after the copy has passed validation.
        sound.IntervalSeconds = interval;
        sound.VolumePercent = volume;
        // Cleared last, so any failure on the way leaves the draft marked and a later commit
        // retries it.
        _ambienceDraftPending = false;
    }

    /// <summary>
    /// Wraps the commit for callers that must not go on after a failed commit: false means the
    /// reason is now shown in the status line.
    /// </summary>
    private bool TryCommitAmbienceDraft()
    {
        try
        {
            CommitAmbienceDraft();
            return true;
        }
        catch (InvalidDataException exception)
        {
            _status.Text = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Builds the collapsible panel for pose export, the shadow maker and sheet and folder import;
    /// the buttons call their handlers when clicked.
    /// </summary>
    private UIElement BuildArtTools082()
    {
        var panel = new StackPanel();
        // _exportHd082 is a single control held by the window, and a WPF element can have only one
        // parent, so this method can put it into a tree only once.
        panel.Children.Add(_exportHd082);
        var buttons = new WrapPanel();
        panel.Children.Add(buttons);
        // The checkbox is read inside each lambda, so an export uses the HD choice at the moment
        // of the click, not the one at build time; the second argument is passed as null.
        buttons.Children.Add(StudioMenuButton("Export", StudioUi.Glyph("\uEDE1", 16d),
            "Export the selected pose as a sprite sheet or an animated GIF (HD export: 4x)",
            new (string, Action)[]
            {
                ("Export pose sheet…", () => ExportPoseSheet(_exportHd082.IsChecked == true, null)),
                ("Export pose GIF…", () => ExportPoseGif(_exportHd082.IsChecked == true, null))
            }));
        // Both entries are method groups, so each menu item calls the import handler directly with
        // no arguments.
        buttons.Children.Add(StudioMenuButton("Import", StudioUi.Glyph("\uE8B5", 16d),
            "Import a sprite sheet as this pose's animation, or a folder of images named after poses",
            new (string, Action)[]
            {
                ("Import sheet as pose animation…", ImportSheetAsPoseAnimation),
                ("Import folder…", ImportFolder)
            }));
        // The shadow maker gets its own plain button beside the two menus.
        AddButton(buttons, "Shadow maker…", OpenShadowMaker);
        panel.Children.Add(new TextBlock
        {
            Text = "Sheets and GIFs import back with the sheet and animation imports. Import folder maps images to poses by file name (pose name or number).",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (MediaBrush)FindResource("StudioMuted"),
            Margin = new Thickness(0d, 4d, 0d, 0d)
        });
        // The panel is returned inside an Expander, so these tools stay folded away until the user
        // opens the header.
        var expander = new Expander
        {
            Header = "Export, shadow & folder import",
            Content = panel
        };
        return expander;
    }
}
