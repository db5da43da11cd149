/*
 * Declares three editor enumerations for document kinds, map resize anchors and paint transforms,
 * with the last one visible only inside this assembly.
 */
namespace JurassicWar.Editor;
public enum StudioDocumentKind { Map, Campaign, AssetPack, Rules, CampaignRecovery, StoryTown, StoryCutscene }
public enum MapResizeAnchor { TopLeft, TopRight, BottomLeft, BottomRight, Center, Top, Left, Right, Bottom }
internal enum PaintTransform { FlipHorizontal, FlipVertical, Rotate90, Rotate180, ShiftLeft, ShiftRight, ShiftUp, ShiftDown }
