using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using JurassicWar.Core.Maps;
using Wpf = System.Windows;

namespace JurassicWar.Editor;

/// <summary>Paste and remove with the same care an imported map deserves: what can no
/// longer point at the right tile is named when it is cleared.</summary>
public partial class MainWindow
{
    // The event editor's own handlers: members of its one class, reaching the window through host.
    private sealed partial class EventEditor
    {
        /// <summary>Remove the selected entry from the event library.</summary>
        private void RemoveFromLibrary_Click(object sender, Wpf.RoutedEventArgs e)
        {
            int index = LibraryTemplateIndex();
            if (index < 0 || index >= library.Count)
            {
                feedback.Text = ChooseLibraryTemplate;
                return;
            }
            // Removal goes by name, so every library entry with the same name goes with it.
            string removedName = library[index].Name;
            try
            {
                // On a file error the assignment never happens, and the library keeps its previous
                // contents.
                library = UpdateEventLibrary(l => l.RemoveAll(o => o.Name == removedName), library);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                feedback.Text = ex.Message;
                return;
            }
            RefreshTemplates(0);
            feedback.Text = RemovedFromLibrary;
        }

        /// <summary>Paste events copied in this editor. Events from another map lose the
        /// references that would point at the wrong buildings, and the feedback says so.</summary>
        private void PasteEvents_Click(object sender, Wpf.RoutedEventArgs e)
        {
            if (dirty && !ApplyDraft(false))
                return;

            List<CustomMapFile.TriggerBox>? sources = null;
            string? originId = null;
            try
            {
                // Only the editor's own format is read; plain JSON text on the clipboard is ignored.
                if (Wpf.Clipboard.GetData(EventClipboardFormat) is string json)
                {
                    sources = JsonSerializer.Deserialize<List<CustomMapFile.TriggerBox>>(json);
                    // The map id is read only together with the events. When it is absent, originId
                    // stays null.
                    originId = Wpf.Clipboard.GetData(EventClipboardMapFormat) as string;
                }
            }
            catch (Exception ex) when (ex is JsonException or COMException or ExternalException or NotSupportedException)
            {
                // Any read or parse failure is reported the same as an empty clipboard.
                sources = null;
            }
            // A single null entry, or one without events, refuses the whole paste.
            if (sources is null || sources.Count <= 0 || sources.Any(t => t?.Events is null))
            {
                feedback.Text = NothingToPaste;
                return;
            }
            // The whole batch must fit under the cap; nothing is pasted partly.
            if ((host._customMapInfo?.Triggers?.Count ?? 0) + sources.Count > MaxEvents())
            {
                feedback.Text = "This map already has 64 events. Remove an event before adding another.";
                return;
            }

            List<CustomMapFile.TriggerBox> pasted = host.InstantiateEvents(sources, host.EventsAreForeign(originId));
            host.RecordUndoSnapshot(host._currentMapKey);
            (host._customMapInfo ??= new()).Triggers ??= [];
            host._customMapInfo.Triggers.AddRange(pasted);
            // The version is raised to the newest format the events now need, with 5 as the floor, and
            // never lowered. The rules then follow that version.
            host._customMapInfo.Version = Math.Max(host._customMapInfo.Version,
                CustomMapFile.UsesFormat16(host._customMapInfo) ? 16
                : CustomMapFile.UsesFormat15(host._customMapInfo) ? 15
                : CustomMapFile.UsesFormat14(host._customMapInfo) ? 14
                : CustomMapFile.UsesFormat13(host._customMapInfo) ? 13
                : CustomMapFile.UsesFormat12(host._customMapInfo) ? 12
                : CustomMapFile.UsesFormat11(host._customMapInfo) ? 11
                : 5);
            host._customMapInfo.Rules = CustomMapFile.RulesFor(host._customMapInfo.Version);
            search.Clear();
            RefreshEvents(pasted[0].Id, true);
            host.RenderTriggerBoxes();
            host.UpdateDocumentStatus();
            feedback.Text = (pasted.Count == 1 ? PastedOne : string.Format(CultureInfo.InvariantCulture, PastedMany, pasted.Count)) +
                host.ForeignClearedText();
        }
    }
}
