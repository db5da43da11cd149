using System.Windows.Media;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>
/// One step of the campaign guide: what it is for, tips, the workspace action that performs it and,
/// for a step the author confirms, the review it records.
/// </summary>
internal sealed record CampaignGuideStep(string Title, string Summary, string[] Tips, string Action, string ActionLabel,
    string? ReviewKind = null);

/// <summary>
/// One mission as the guide judged it. Fingerprint identifies the prepared map and mission settings
/// (empty when the map could not be read); Layout and Resources identify what the map and resource
/// reviews cover. Issue is the first problem, Notes advice that never blocks.
/// </summary>
internal sealed record CampaignGuideMission(CustomCampaignFile.Mission Mission, string Fingerprint, bool MapReady,
    bool StartReady, bool ObjectiveReady, string Issue, string Layout, string Resources, Guid MapId, bool PlayTested,
    string Notes);

/// <summary>
/// The guide's view of a campaign at one revision. Done and Status follow the ten GuideSteps; Revision
/// is empty while any mission cannot be judged. Picture is filled by the window that shows the snapshot.
/// </summary>
internal sealed record CampaignGuideSnapshot(string Name, string Revision, bool[] Done, string[] Status,
    CampaignGuideMission[] Missions, int Selected, bool Dirty, ImageSource? Picture,
    Dictionary<string, string> ReviewRevisions, bool Saved, string SettingsError);
