using System;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>
/// One step of a guided creation: its goal, the action that performs it, the
/// evidence that it is done and written instructions.
/// </summary>
// How a step's completion is known: detected from the work, confirmed by the author, or passed by
// the creation check.
internal enum CreationEvidence { Automatic, Review, Check }

internal sealed record CreationStep(
    string Key, string Title, string Goal, string Action, string ActionLabel,
    CreationEvidence Evidence, string[] Instructions);

internal sealed record CreationDefinition(
    string Id, string Title, string Description, string Icon, bool Asset,
    string[] Visuals, params CreationStep[] Steps);
/// <summary>
/// ToString returns Name so that list and combo controls display the target's name.
/// </summary>
internal sealed record CreationTarget(string Key, string Name)
{
    public override string ToString() => Name;
}
