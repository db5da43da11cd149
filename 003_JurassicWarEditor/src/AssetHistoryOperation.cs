using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>How a committed draft enters the studio's undo history.</summary>
internal enum AssetHistoryOperation { Replace }

/// <summary>A committed draft state, the undo list it goes onto and how.</summary>
internal sealed record AssetPackCommit(AssetPackDraft State, List<AssetPackDraft> Undo, AssetHistoryOperation Operation);
