/*
 * Handles the studio window's pixel painting, price reading, workflow summaries, icon import and
 * recolour setup for the selected asset. PaintFrames commits the artwork draft, opens a
 * FramePainterWindow on the pose's clip or single frame, and hands the result to
 * StorePaintedFrames. That method either replaces the slot's clip and raises the pack version, or
 * stores one frame through PutFrame. Repainted rebuilds HD art only when the old HD art was the
 * automatic kind. UpdateWorkflowSummaries rewrites the workflow panel from the selected asset and
 * the form's draft text, and sets _workflowBinding while it runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text.Json;
using Microsoft.Win32;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Combat;
using JurassicWar.Render;
using Forms = System.Windows.Forms;

namespace JurassicWar.Editor;

/// <summary>Plain-custom asset pack collaboration studio (native .pwar or HD-first .jwar).</summary>
public sealed partial class AssetPackStudio : Window
{
	/// <summary>Animation clock for a pose preview: Pose-phase clips follow the pose
	/// timer (held on the last frame when played once), Unit-phase clips run offset
	/// from the game clock, and everything else uses the game clock.</summary>
	private int PhasedPreviewTicks(int gameTicks, int poseTicks)
	{
		// With Pack166 off or no clip selected, the game clock is used unchanged.
		if (!Fix166Assets.Pack166 || SelectedClip is not { } clip) return gameTicks;
		// Span is the clip's total ticks, at least 1 so an empty clip still gives valid numbers;
		// e.g. frames of 4, 6 and 10 ticks give 20, so a Unit clip is offset by 7 × 4 = 28 ticks
		// and a once-played Pose clip stops at tick 19.
		int span = Math.Max(1, clip.Frames.Sum(f => f.Ticks));
		return clip.Phase switch
		{
			"Unit" => gameTicks + 7 * Math.Max(1, span / 5),
			"Pose" when clip.Once == true => Math.Min(poseTicks, span - 1),
			"Pose" => poseTicks,
			_ => gameTicks,
		};
	}
	/// <summary>Copies a frame with new palette pixels, keeping its placement,
	/// mirroring and a copy of its HD art.</summary>
	internal static CustomAssetPack.Frame WithPixels(CustomAssetPack.Frame f, byte[] pixels) =>
		new() { Slot = f.Slot, Ticks = f.Ticks, Width = f.Width, Height = f.Height, X = f.X,
			Y = f.Y, FlippedX = f.FlippedX, FlippedY = f.FlippedY,
			LinkMirrorX = f.LinkMirrorX, LinkMirrorY = f.LinkMirrorY,
			Pixels = pixels, Hd = f.Hd?.Copy()
		};
	/// <summary>
	/// Instance form that uses the studio's current palette.
	/// </summary>
	private CustomAssetPack.Frame Repainted(CustomAssetPack.Frame f, byte[] pixels) => Repainted(_palette, f, pixels);
	internal static CustomAssetPack.Frame Repainted(PwarPalette palette, CustomAssetPack.Frame f, byte[] pixels)
	{
		var result = WithPixels(f, pixels);
		// New HD art is generated only when the frame had HD art, its pixels really changed, and
		// that HD art equals what the automatic generator makes from the old pixels, so hand-made
		// HD art is kept as copied.
		if (f.Hd is not null && !f.Pixels.AsSpan().SequenceEqual(pixels) &&
			AutoHdArt.IsAutomatic(f.Hd.Data, AutoHdArt.ForFrame(f, palette.Colors).Data))
			result.Hd = AutoHdArt.ForFrame(result, palette.Colors);
		return result;
	}
	private void PaintFrames()
	{
		// Needs a selected asset and a valid pose slot.
		if (Selected is null || SelectedSlot < 0) return;
		// The draft is committed before the frame is read: the commit replaces the frame with a
		// copy, so the painter gets the frame the pack keeps, with the offsets typed.
		CommitArtworkDraft();
		if (Frame() is not { } first) return;
		_play.IsChecked = false;
		// A pose with a clip is painted as the whole clip; without one, the single frame is
		// painted alone.
		var clip = Selected.Clips.FirstOrDefault(c => c.Slot == SelectedSlot);
		var source = clip?.Frames.ToList() ?? [first];
		// IndexOf gives -1 when the committed frame is not in the clip, and Max turns that into
		// the first frame.
		var current = clip is null ? 0 : Math.Max(0, clip.Frames.IndexOf(first));
		// A clip may not be cut below 2 frames in the painter, so it stays a clip; a lone frame
		// may grow up to 32 frames.
		var painter = new FramePainterWindow(_palette, source, current, PoseLabel(Selected.Template, SelectedSlot),
			minFrames: clip is not null ? 2 : 1, maxFrames: 32) { Owner = this };
		LinkFramePainter(painter, Selected, SelectedSlot);
		// Cancelling or getting no frames back leaves the pack untouched.
		if (painter.ShowDialog() != true || painter.ResultFrames is not { } painted) return;
		if (!painter.HasChanges) { _status.Text = "No pixels changed."; return; }
		StorePaintedFrames(Selected, SelectedSlot, clip, painted);
		RefreshFrames(SelectedSlot);
		_status.Text = painted.Count > 1 ? $"Painted frames stored in this pose's animation ({painted.Count} frames)." : "Painted frame stored.";
	}
	internal void StorePaintedFrames(CustomAssetPack.Definition selected, int slot,
		CustomAssetPack.Clip? existingClip, IReadOnlyList<CustomAssetPack.Frame> painted)
	{
		// Slots from 128 up hold death art, which only independent assets may carry.
		if (slot >= 128 && !selected.Independent) throw new InvalidDataException("Custom death art requires an independent asset.");
		// The painted frame objects are changed in place to carry the target slot before being
		// stored.
		var frames = painted.Select(f => { f.Slot = slot; return f; }).ToList();
		if (frames.Count >= 2) // Author and animate multi-frame clips directly.
		{
			var animated = Fix166Assets.KeepClipSettings(selected,
				new CustomAssetPack.Clip { Slot = slot, Frames = frames });
			// An existing clip is replaced at its own index so clip order is kept; otherwise any
			// clip already on the slot is removed before the new one is added, so the slot has at
			// most one clip.
			int existing = existingClip is null ? -1 : selected.Clips.IndexOf(existingClip);
			if (existing >= 0) selected.Clips[existing] = animated;
			else { selected.Clips.RemoveAll(c => c.Slot == slot); selected.Clips.Add(animated); }
			// Loose frames on the slot are dropped, so the clip alone represents the pose.
			selected.Frames.RemoveAll(f => f.Slot == slot);
			// The pack version is only raised: clips need 2, death art and scenery 3, and HD art
			// (painted with Paint HD…) 8, as the save checks.
			_pack.Version = Math.Max(_pack.Version, slot >= 128 || CustomAssetPack.IsScenery(selected.Template) ? 3 : 2);
			if (frames.Any(f => f.Hd is not null)) _pack.Version = Math.Max(_pack.Version, 8);
			Changed();
		}
		else
			PutFrame(frames[0]);
	}
	/// <summary>Optional carried food override. Blank inherits, 0–65535 is a
	/// custom value.</summary>
	private static int? ReadCarriedFood(string value)
	{
		// Blank means inherit; unlike food costs, 0 is a valid carried amount.
		if (string.IsNullOrWhiteSpace(value)) return null;
		if (!int.TryParse(value, out int food) || food is < 0 or > 65535)
			throw new InvalidDataException("Wildlife carried food must be 0–65535, or blank to inherit.");
		return food;
	}
	private static int? ReadFoodCost(string value)
	{
		// Same rules as carried food, except a cost of 0 is rejected.
		if (string.IsNullOrWhiteSpace(value)) return null;
		if (!int.TryParse(value, out var cost) || cost is < 1 or > 65535)
			throw new InvalidDataException("Food costs must be 1-65535, or blank to inherit.");
		return cost;
	}
	private void BindIcon()
	{
		// An asset without an icon clears the preview.
		var icon = Selected?.RepresentativeIcon;
		_iconPreview.Source = icon is null ? null : Image(icon);
		UpdateWorkflowSummaries();
	}

	/// <summary>Presents the selected asset's compatibility, production and combat context in words.</summary>
	private void UpdateWorkflowSummaries()
	{
		// Does nothing until _workflowReady is set.
		if (!_workflowReady) return;
		// _workflowBinding stays true while controls are written, and the finally block clears it
		// even if a step throws.
		var asset = Selected; _workflowBinding = true;
		try
		{
		var scenery = asset is not null && CustomAssetPack.IsScenery(asset.Template);
		if (_workflowAssetForm is not null) _workflowAssetForm.Visibility = asset is null ? Visibility.Collapsed : Visibility.Visible;
		if (_workflowEmptyPrompt is not null) _workflowEmptyPrompt.Visibility = asset is null ? Visibility.Visible : Visibility.Collapsed;
		if (_workflowAssetActions is not null) _workflowAssetActions.Visibility = asset is null ? Visibility.Collapsed : Visibility.Visible;
		if (_workflowStatsPanel is not null) _workflowStatsPanel.Visibility =
			asset is null || scenery ? Visibility.Collapsed : Visibility.Visible;
		foreach (var action in _workflowSelectionActions) action.IsEnabled = asset is not null;
		// The passive option is shown only for templates 14 to 23.
		_passive.Visibility = asset is { Template: >= 14 and <= 23 } ? Visibility.Visible : Visibility.Collapsed;
		UpdateWorkflowCasterAbilities(asset);
		// Scenery and replacing assets show the second scope choice; scenery cannot change scope
		// at all.
		_assetScope.SelectedIndex = scenery || _replace.IsChecked == true ? 1 : 0;
		_assetScope.IsEnabled = asset is not null && !scenery;
		// Scenery templates map to tree slots by subtracting 39, so template 40 is Tree slot 1.
		_scopeImpact.Text = asset is null ? "Choose New asset to select its family before authoring." :
			scenery ? $"Uses Tree slot {asset.Template - 39} · map-wide. Every matching scenery tile uses this artwork and ambience." :
			_replace.IsChecked == true ? $"Replaces every original {WorkflowFamilyName(asset.Template)} in attached maps. Costs, icons, private voices and custom production require an independent asset." :
			$"Independent {WorkflowFamilyName(asset.Template)} · coexists with originals. Private voices, prices, production and combat modifiers apply only to this asset.";
		_workflowTemplate.Text = asset is null ? "No asset selected" : WorkflowFamilyName(asset.Template) + " · " + WorkflowTemplateDetail(asset.Template);
		_workflowState.Text = _path is null ? "New pack · not saved" : _dirty ? "Unsaved pack · Save validates all authoring sections" : "Saved pack · local recovery keeps unfinished edits";
		if (asset is null)
		{
			foreach (var badge in _statSources) badge.Text = "";
			_costSource.Text = _producedCostSource.Text = _recipeSummary.Text = _combatSummary.Text = "";
			_recipeIcon.Source = null; return;
		}
		// Scenery has no original stats, so zeros fill the comparison.
		var values = scenery ? new[] { 0, 0, 0, 0, 0, 0 } : OriginalStats(asset.Template);
		var limits = CustomAssetPack.StatLimits(asset.Template);
		for (int abilityIndex = 0; abilityIndex < 6; abilityIndex++)
		{
			// A stat is valid when it parses and lies from 0 to its limit, and the first stat must
			// also be above 0; with a limit of 200, "0" in the first box shows "Enter 1–200".
			bool valid = int.TryParse(_stats[abilityIndex].Text, out var value) && value >= 0 && value <= limits[abilityIndex]
				&& (abilityIndex != 0 || value > 0);
			_statSources[abilityIndex].Text = scenery ? "Not used by scenery" :
				!valid ? $"Enter {(abilityIndex == 0 ? 1 : 0)}–{limits[abilityIndex]} · Original {values[abilityIndex]}" :
				value == values[abilityIndex] ? $"Original {values[abilityIndex]}" : $"Override {value} · Original {values[abilityIndex]}";
			// Invalid entries are drawn in a fixed warning colour, valid ones in the window's
			// normal foreground.
			_statSources[abilityIndex].Foreground = valid ? Foreground : new SolidColorBrush(Color.FromRgb(0xEB, 0x9E, 0x64));
		}
		_costSource.Text = WorkflowCostBadge(_cost.Text, OriginalWorkflowCost(asset.Template), "Original recipe");
		_producedCostSource.Text = string.IsNullOrWhiteSpace(_producedCost.Text)
			? "Inherit each output asset's recruit price, then its original recipe"
			: WorkflowCostBadge(_producedCost.Text, null, "Output recipe") + " · applies to this trainer's native recipes";
		var outputId = (_produces.SelectedItem as ProductChoice)?.Id;
		var directOutput = outputId is { } id ? _pack.Assets.FirstOrDefault(a => a.Id == id) : null;
		// Lists every original template from 1 to 39 that this asset's template is allowed to
		// produce.
		var compatible = Enumerable.Range(1, 39).Where(id => CustomAssetPack.CanProduce(asset.Template, id)).ToArray();
		// A chosen custom output takes precedence over the native recipe list.
		if (directOutput is not null)
		{
			_recipeSummary.Text = $"{_name.Text} → {directOutput.Name}\n{WorkflowEffectiveCost(asset, directOutput)}\nCompatible native recipe; construction/training duration is inherited.";
			_recipeIcon.Source = directOutput.RepresentativeIcon is { } icon ? Image(icon) : PoseThumbnail(directOutput, CustomAssetPack.RepresentativeSlot(directOutput.Template));
		}
		else if (compatible.Length != 0)
		{
			// Up to three compatible recipes are named with their prices; more are only counted.
			_recipeSummary.Text = _name.Text + " → Original output\n" + (compatible.Length <= 3
				? string.Join(" · ", compatible.Select(id => WorkflowFamilyName(id) + " · " + (OriginalWorkflowCost(id) is { } food ? food + " food" : "original recipe")))
				: $"{compatible.Length} compatible original recipes. Choose a custom output to link its name, artwork and price.");
			_recipeIcon.Source = null;
		}
		else
		{
			// No recipe at all: scenery, wildlife templates 14 to 25, or a plain recruitment
			// family priced from the cost draft.
			_recipeSummary.Text = scenery ? "Scenery is placed on terrain and has no production recipe."
				: asset.Template is >= 14 and <= 25 ? "Wildlife is placed directly; its native family cannot be recruited."
				: "Original recruitment family: " + WorkflowFamilyName(asset.Template) + " · " + WorkflowCostBadge(_cost.Text, OriginalWorkflowCost(asset.Template), "Original recipe");
			_recipeIcon.Source = null;
		}
		// Assets in the pack that produce this one are appended with their effective price.
		var incoming = _pack.Assets.Where(a => a.Produces == asset.Id).ToArray();
		if (incoming.Length != 0)
			_recipeSummary.Text += "\nIncoming: " + string.Join("; ", incoming.Select(a => a.Name + " → " + _name.Text + " · " + WorkflowEffectiveCost(a, asset)));
		else if (asset.Independent && asset.Template is >= 26 and < 40)
			_recipeSummary.Text += "\nRequired native chain: Sanctuary → Constructor → " + _name.Text + ". Add missing producer to make the custom link explicit.";
		if (Fix166Assets.PriceChain) RefreshTierHints();
		// Because && binds tighter than ||, a row counts when its received value is not 100, or,
		// for a non-passive draft with template below 26, when its dealt value is not 100.
		var replacements = _matchupRows.Count(r => !PassiveAssetDraft && asset.Template < 26 && r.Dealt != "100" || r.Received != "100");
		_combatSummary.Text = replacements == 0 ? "Combat modifiers: inherited · all families at original 100%" :
			$"Combat modifiers: {replacements} opponent families customized · compare with original 100%";
		}
		finally { _workflowBinding = false; }
	}

	private static string WorkflowCostBadge(string draft, int? original, string fallback)
	{
		// A non-blank draft is judged on its own; e.g. "0" or "abc" gives the invalid message
		// rather than falling back.
		if (!string.IsNullOrWhiteSpace(draft))
			return int.TryParse(draft, out int food) && food is >= 1 and <= 65535 ? $"Override {food} food" : "Invalid food price · use 1–65,535 or Inherit";
		// Blank inherits, showing the original price when one is known, else the fallback label.
		return original is null ? "Inherit · " + fallback : $"Inherit {original.Value} food · Original";
	}
	private string WorkflowEffectiveCost(CustomAssetPack.Definition producer, CustomAssetPack.Definition output)
	{
		// Price resolution order: the price-chain summary, then a producer override (only for
		// outputs below template 26), then the output's own cost, then the original recipe price.
		if (Fix166Assets.PriceChain && LevelPriceSummary(producer, output) is { } chain) return chain;
		// The selected asset's prices come from the unsaved form text, other assets' from their
		// stored values.
		int? producerCost = producer.Id == Selected?.Id ? ReadWorkflowPrice(_producedCost.Text) : producer.ProducedUnitCost;
		if (producerCost is { } overridden && output.Template < 26) return overridden + " food · producer override";
		int? outputCost = output.Id == Selected?.Id ? ReadWorkflowPrice(_cost.Text) : output.Cost;
		if (outputCost is { } food) return food + " food · output asset override";
		return OriginalWorkflowCost(output.Template) is { } original ? original + " food · Original recipe" : "Original recipe price · inherited in game";
	}
	/// <summary>
	/// Out-of-range or unparsable text counts as no price, the same as blank.
	/// </summary>
	private static int? ReadWorkflowPrice(string text) => int.TryParse(text, out int food) && food is >= 1 and <= 65535 ? food : null;

	private async void ImportIcon()
	{
		// Without a selected asset no dialog is opened.
		if (Selected is null) return;
		var dialog = new OpenFileDialog { Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp" };
		if (dialog.ShowDialog(this) != true) return;
		await ImportIconFileAsync(dialog.FileName);
	}

	/// <summary>Imports an already-chosen image as the selected asset's production
	/// icon, converted to the native palette through the shared image reader.</summary>
	private void ImportIconFile(string path)
	{
		var asset = Selected;
		if (asset is null) return;
		var import = AssetImageImporter.ReadDetailed(path);
		ApplyProperties();
		// Plain replacements cannot carry an icon; the throw comes after the image is read and the
		// properties applied.
		if (!asset.Independent) throw new InvalidDataException("Create an independent asset to customize its production icon.");
		// The image is fitted within 128 pixels before palette conversion.
		var icon = ConvertFrame(AssetImageImporter.Fit(import.Image, 128), 0);
		// Icons never keep HD data (PrepareIcon drops it too), whatever the auto-HD setting.
		icon.Hd = null;
		ValidatePreparedIcon(icon, asset);
		asset.Icon = icon;
		// Icons need pack version 6 or later; the version is never lowered.
		_pack.Version = Math.Max(_pack.Version, 6);
		Changed(); BindIcon();
		_status.Text = $"Production icon imported from {import.Format} at {icon.Width} × {icon.Height}, using the game palette. Save the pack and map to use it in the game.";
	}

	/// <summary>The HD roster from the studio's own install folder, opened once;
	/// HD sources are optional.</summary>
	internal HdArtPack? RecolourRosterPack()
	{
		// The roster is opened at most once; a failed open caches null and is not retried.
		if (_recolourRosterRead) return _recolourRoster;
		_recolourRosterRead = true;
		// Without a known studio path the folder is null and TryOpen is asked with no folder.
		var folder = _studioExePath is null ? null : System.IO.Path.GetDirectoryName(_studioExePath);
		_recolourRoster = HdArtPack.TryOpen(folder, out _);
		// The opened roster is disposed when this window closes.
		if (_recolourRoster is not null) Closed += (_, _) => _recolourRoster?.Dispose();
		return _recolourRoster;
	}

	/// <summary>The 0.84 whole-pack recolour section.</summary>
	private UIElement BuildRecolour084()
	{
		var panel = new StackPanel();
		var actions = new WrapPanel();
		panel.Children.Add(actions);
		AddButton(actions, "Tribe recolour…", OpenRecolour);
		// The tooltip goes on the button AddButton just appended; the pattern check skips it if
		// the last child is not a Button.
		if (actions.Children[^1] is Button rb)
			rb.ToolTip = "Makes a recoloured copy of the whole animation set (every pose and frame, Classic and HD) as a new asset; the source stays as it is.";
		panel.Children.Add(new TextBlock
		{
			Text = "Hue shift or ramp mapping with a live preview. Transparent, shadow and team colour pixels are never changed.",
			TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("StudioMuted"), Margin = new Thickness(0, 4, 0, 0)
		});
		return new Expander { Header = "Tribe recolour", Content = panel };
	}

	internal IReadOnlyList<RecolourSource> RecolourSources()
	{
		var output = new List<RecolourSource>();
		// The selected asset is offered only if it is not scenery or a spell animation template
		// and its template has frames.
		if (Selected is { } current && !CustomAssetPack.IsScenery(current.Template)
			&& !SpellAnimationCatalog.IsTemplate(current.Template) && CustomAssetPack.FrameCount(current.Template) > 0)
			output.Add(new(current.Name, current.Template, current.Id));
		// Originals from templates 1 to 39 with frames are offered with no asset id, which marks
		// them as not from the pack.
		foreach (var unit in _catalog.Units.Where(u => u.Id is >= 1 and <= 39 && CustomAssetPack.FrameCount(u.Id) > 0))
			output.Add(new("Original " + unit.Name, unit.Id, null));
		return output;
	}
	internal string RecolourDefaultName(RecolourSource source)
	{
		// A pack asset that no longer exists falls back to the source label; originals use their
		// family name.
		string baseName = source.Asset is { } id
			? (_pack.Assets.FirstOrDefault(a => a.Id == id)?.Name ?? source.Label)
			: WorkflowFamilyName(source.Template);
		const string Suffix = " (recoloured)";
		// Names are capped at 80 characters; the 13-character suffix leaves 67, so a 75-character
		// name is cut to 67 before the suffix is added.
		if (baseName.Length + Suffix.Length > 80)
		{
			baseName = baseName[..(80 - Suffix.Length)];
			// Cutting may split a surrogate pair, so a trailing high surrogate is removed.
			if (char.IsHighSurrogate(baseName[^1])) baseName = baseName[..^1];
		}
		return baseName + Suffix;
	}
}
