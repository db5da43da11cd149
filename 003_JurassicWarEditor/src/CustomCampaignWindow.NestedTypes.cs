/*
 * Defines the small records and WPF value converters that the campaign editor window uses for
 * issue lists, state snapshots, repair targets, pick lists and mission cards. MissionCardConverter
 * reads the window's live campaign, so each instance is built with the window and a field name
 * that picks its output. Several records override ToString so list controls show their names.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Threading;
using System.Runtime.CompilerServices;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

sealed partial class CustomCampaignWindow : UserControl
{
	internal sealed record CampaignIssue(JurassicWar.Core.Maps.CustomCampaignFile.Mission? Mission, string Message)
	{
		/// <summary>
		/// A mission named "Delta" with the message "No objective" gives "Delta · No objective", a
		/// newline, then "↗ " and the Label from CampaignRepair.
		/// </summary>
		public override string ToString() => (Mission == null ? Message : Mission.Name + " · " + Message) + "\n↗ " + CampaignRepair(this).Label;
	}
	sealed record CampaignEvaluation(JurassicWar.Core.Maps.CustomCampaignFile Campaign, Dictionary<Guid, JurassicWar.Core.Maps.CampaignRecoveryFile.ObjectiveForm> ObjectiveForms, Dictionary<Guid, string> ObjectiveProblems, string SettingsError, int Selected, bool Dirty, string Path, string Key);

	sealed record CampaignRepairTarget(int Tab, string Field, string Label);
	sealed record Choice(int Id, string Name, Guid? Identity = null)
	{
		// A capture target is made from a map building and labelled by RefreshCaptureList.
		public Choice() : this(0, "") { }
		public string DisplayName { get; init; } = "";
		public string Location { get; init; } = "";
		public int Type { get; init; }
		public int Controller { get; init; }
		public bool IsGenerator { get; init; }
		public override string ToString() => Name;
	}
	sealed record WeatherBuildingChoice(int Id, string Name) { public override string ToString() => Name; }
	sealed class SoundAttachmentRequest { public long Revision; }
	/// <summary>
	/// For a value that is not a Mission, the result is null. For "number", the result is the
	/// 1-based position in _campaign.Missions, so index 2 gives "03". For "objective", an unmatched
	/// id gives "Choose an objective". Any other field gives the player line. ConvertBack returns
	/// Binding.DoNothing, so edits never flow back.
	/// </summary>
	sealed class MissionCardConverter(CustomCampaignWindow studio, string field) : IValueConverter { public object? Convert(object? value, Type target, object? parameter, System.Globalization.CultureInfo culture) => value is not JurassicWar.Core.Maps.CustomCampaignFile.Mission mission ? null : field == "image" ? studio.MissionCardImage(mission) : field == "number" ? (studio._campaign.Missions.IndexOf(mission) + 1).ToString("00") : field == "objective" ? CampaignObjectives.All.FirstOrDefault(o => o.Id == mission.Objective)?.Name ?? "Choose an objective" : "Player " + GameNames.GetTribeLabel(mission.PlayerTribe) + (mission.DependencyError.Length > 0 ? " · Needs repair" : ""); public object ConvertBack(object? value, Type target, object? parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing; }
	/// <summary>
	/// Strings other than the three known keys pass through unchanged. ConvertBack throws, so only
	/// one-way bindings can use this converter.
	/// </summary>
	sealed class WeatherConditionConverter : IValueConverter { public object Convert(object? value, Type type, object? parameter, System.Globalization.CultureInfo culture) => (value as string) switch { "Timer" => "After a time", "Discovery" => "Discover an area", "BuildingCount" => "Own a number of buildings", _ => value! }; public object ConvertBack(object? value, Type type, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException(); }
}
