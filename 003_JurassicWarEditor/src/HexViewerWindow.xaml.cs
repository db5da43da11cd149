/*
 * Shows a map's text hex dump in a rich text box and lets the user jump between sections, search
 * for byte sequences, attach persisted notes to selected ranges, export the dump or raw chunks,
 * and patch bytes of a GI block. SetContent drives the pipeline: it rebuilds the document, which
 * fixes _docText and the byte search index, then indexes sections, loads notes for the key set by
 * SetContext, and paints highlights. Because of this, SetContext must run before SetContent for
 * notes to appear. Search hits, section starts and note ranges are all character offsets into
 * _docText, turned into TextPointers by walking the document's runs. Notes for every context live
 * in one JSON file and carry a section plus byte range, so their character offsets can be
 * recomputed when the dump text changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using JurassicWar.Editor.Localization;
using Fix166R = JurassicWar.Core.Maps.Fix166Robust;

namespace JurassicWar.Editor
{
    public partial class HexViewerWindow : Window
    {
        // Hardened notes path: under the shared settings folder.
        // Falls back to the legacy editor folder when the robust settings store is off.
        private static string NotesFilePath => Fix166R.SettingsStore
            ? Path.Combine(StudioFolders.SettingsFolder, "hexnotes.json")
            : LegacyNotesFilePath;

        /// <summary>
        /// Per-user roaming AppData location. It is the write target when Fix166R.SettingsStore is
        /// off, and the read fallback in NotesReadPath when the newer file does not exist yet.
        /// </summary>
        private static readonly string LegacyNotesFilePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "JurassicWarEditor", "hexnotes.json");

        /// <summary>
        /// Prefer the hardened file; if it has not been created yet but the legacy
        /// one exists, read the legacy one so annotations are never lost.
        /// </summary>
        private static string NotesReadPath => Fix166R.SettingsStore
            && !File.Exists(NotesFilePath)
            && File.Exists(LegacyNotesFilePath)
            ? LegacyNotesFilePath
            : NotesFilePath;

        /// <summary>
        /// Holds one entry per byte cell found in dump rows, in document order.
        /// RebuildHexSearchIndex fills it again after every document rebuild, and
        /// FindHexByteMatches scans it.
        /// </summary>
        private readonly List<SearchByte> _hexSearchBytes = new();

        /// <summary>
        /// Value is the parsed byte and Character is the offset in _docText of its first hex digit.
        /// Address is the row base plus the column index, and Segment numbers each run of rows
        /// whose addresses continue one another.
        /// </summary>
        private readonly record struct SearchByte(byte Value, int Character, long Address, int Segment);

        /// <summary>
        /// The text exactly as given to SetContent. SaveHex_Click writes it when no raw chunks are
        /// set.
        /// </summary>
        private string _fullText = string.Empty;
        /// <summary>
        /// The text read back from the FlowDocument. All character offsets used by search, section
        /// jumps and notes refer to this copy, so they line up with positions counted through the
        /// document.
        /// </summary>
        private string _docText = string.Empty;
        /// <summary>
        /// Maps a section name to the offset of the "=== " that starts its first header. It drives
        /// the dropdown and anchors the byte-to-character mapping for notes.
        /// </summary>
        private readonly Dictionary<string, int> _sectionCharIndex = new();
        /// <summary>
        /// Chunks that SaveHex_Click turns into a plain hex listing in place of the displayed text.
        /// It is null when no non-empty chunk was given.
        /// </summary>
        private List<byte[]>? _rawSections;
        /// <summary>
        /// Only SetRawSectionsNamed sets this list. SaveChunks_Click needs it, and it is what
        /// enables the save-chunks button.
        /// </summary>
        private List<(string Name, byte[] Bytes)>? _rawSectionsNamed;

        /// <summary>
        /// A note persisted with System.Text.Json. Start and Length are character offsets into the
        /// current _docText. Section, ByteOffset and ByteLength form the address anchor that
        /// LoadNotes uses to recompute Start and Length. Preview is derived text, but as a public
        /// property it is serialized as well.
        /// </summary>
        private class HexNote
        {
            /// <summary>
            /// Each newly built note gets a fresh GUID in "N" form (32 hex digits, no hyphens).
            /// Deserialized notes take the stored value when one is present.
            /// </summary>
            public string Id { get; set; } = Guid.NewGuid().ToString("N");
            public string Section { get; set; } = string.Empty;
            public long ByteOffset { get; set; }
            public int ByteLength { get; set; }
            public int Start { get; set; }
            public int Length { get; set; }
            public string Text { get; set; } = string.Empty;
            public string Category { get; set; } = string.Empty;
            public string Preview { get; set; } = string.Empty;
        }

        /// <summary>
        /// Root object of the notes file. Keys are context keys built by SetContext, for example
        /// "maps.zip|GAME|3", and each maps to that map's notes.
        /// </summary>
        private class NotesFileModel
        {
            public Dictionary<string, List<HexNote>> Notes { get; set; } = new();
        }

        /// <summary>
        /// Bound to NotesList. ApplyNoteSort sets its order by clearing it and re-adding the items.
        /// </summary>
        private readonly ObservableCollection<HexNote> _notes = new();
        /// <summary>
        /// The caller's array, kept by reference: GiApplyButton_Click writes into it in place
        /// before invoking the callback.
        /// </summary>
        private byte[]? _giBytes;
        private Action<byte[]>? _giApplyCallback;

        /// <summary>
        /// Bound to SearchResultsList. Only SearchAllHex_Click fills it.
        /// </summary>
        private readonly ObservableCollection<HexSearchHit> _searchHits = new();
        /// <summary>
        /// Character offset from which the next SearchHex_Click looks for a hit. SetContent resets
        /// it to 0, and so does a search that finds nothing.
        /// </summary>
        private int _lastSearchIndex;

        /// <summary>
        /// Start and Length cover from the first digit of the first matched byte to the second
        /// digit of the last one. When a match crosses rows, this range includes the line break and
        /// the next row's address prefix.
        /// </summary>
        private class HexSearchHit
        {
            public int Start { get; set; }
            public int Length { get; set; }
            public string Preview { get; set; } = string.Empty;
        }

        /// <summary>
        /// Stays empty until SetContext runs. While it is empty, LoadNotes and SaveNotes return at
        /// once, so notes are neither shown nor stored.
        /// </summary>
        private string _contextKey = string.Empty;
        /// <summary>
        /// Re-entrancy guard. While it is set, selection and text-box change handlers return
        /// without copying values between boxes and notes or saving.
        /// </summary>
        private bool _suppressNoteTextChanged;

        public HexViewerWindow()
        {
            InitializeComponent();
            // Marks the hex box and its document with EditorLocalization's preserve-text setting,
            // applied to both the control and its document.
            EditorLocalization.SetPreserveText(HexTextBox, true);
            EditorLocalization.SetPreserveText(HexTextBox.Document, true);
            NotesList.ItemsSource = _notes;
            SearchResultsList.ItemsSource = _searchHits;
            // Saving individual chunks stays off until SetRawSectionsNamed provides named chunks.
            if (SaveChunksButton != null) SaveChunksButton.IsEnabled = false;
        }

        public void SetHeader(string header)
        {
            // A null header becomes empty. GetDefaultHexFileName uses this text when no context
            // key is set.
            HeaderText.Text = header ?? string.Empty;
        }

        /// <summary>
        /// Associate this viewer with a specific GAME map so that per-map notes
        /// can be saved and restored between sessions.
        /// </summary>
        /// <param name="zipPath">Full path to the GAME zip or the saved map (may be empty for NEWGAME).</param>
        /// <param name="mapSourceLabel">Label used in the UI, e.g. GAME / DEFAULT.</param>
        /// <param name="mapNum">Map number within the selection.</param>
        public void SetContext(string zipPath, string mapSourceLabel, int mapNum)
        {
            // Only the file name of the zip is kept, so the key does not depend on the folder. For
            // example, a path ending in "game.zip" with label "GAME" and map 2 gives
            // "game.zip|GAME|2". An empty path gives "NOZIP|…".
            string zipKey = string.IsNullOrEmpty(zipPath) ? "NOZIP" : System.IO.Path.GetFileName(zipPath);
            _contextKey = $"{zipKey}|{mapSourceLabel}|{mapNum}";
        }

        /// <summary>
        /// The order matters: RebuildDocument sets _docText, which BuildSectionIndex, LoadNotes
        /// (through TryMapByteRangeToCharRange) and ApplyNoteHighlights all read. Search state is
        /// reset because old hit offsets point into the previous text.
        /// </summary>
        public void SetContent(string text)
        {
            _fullText = text ?? string.Empty;
            RebuildDocument();
            BuildSectionIndex();
            _lastSearchIndex = 0;
            LoadNotes();
            ApplyNoteHighlights();
            _searchHits.Clear();
            SearchResultsHeader.Text = "Search results (0)";
        }

        /// <summary>
        /// Optionally provide raw section bytes (e.g. COL, EVT, IA8 blocks) for this map so the user
        /// can export actual files rather than just the hex dump. Only used for UI; does not affect
        /// how content is displayed or parsed.
        /// </summary>
        public void SetRawSections(params byte[][] sections)
        {
            // Clearing the named list means SaveChunks_Click has nothing to write. The button ends
            // up disabled on every path here, because only named chunks can be saved one by one.
            _rawSectionsNamed = null;
            if (sections == null || sections.Length == 0)
            {
                _rawSections = null;
                if (SaveChunksButton != null) SaveChunksButton.IsEnabled = false;
                return;
            }

            // Null and empty chunks are dropped. If none are left, _rawSections becomes null and
            // SaveHex_Click falls back to the displayed text.
            var list = new List<byte[]>();
            foreach (var s in sections)
            {
                if (s != null && s.Length > 0)
                    list.Add(s);
            }
            _rawSections = list.Count > 0 ? list : null;
            if (SaveChunksButton != null) SaveChunksButton.IsEnabled = false;
        }

        /// <summary>
        /// Like <see cref="SetRawSections"/> but supplies a section name (e.g. COL, EVT) for each chunk so
        /// individual files can be saved.
        /// </summary>
        public void SetRawSectionsNamed(params (string name, byte[] bytes)[] sections)
        {
            // Both lists are reset first, so each call replaces whatever an earlier SetRawSections
            // or SetRawSectionsNamed call provided.
            _rawSectionsNamed = null;
            _rawSections = null;
            if (sections == null || sections.Length == 0)
            {
                if (SaveChunksButton != null) SaveChunksButton.IsEnabled = false;
                return;
            }

            var named = new List<(string Name, byte[] Bytes)>();
            var raw = new List<byte[]>();
            foreach (var s in sections)
            {
                // Null or empty chunks are skipped entirely and do not appear in either list.
                if (s.bytes == null || s.bytes.Length <= 0) continue;
                // Blank names become "chunk". Names are not deduplicated: in SaveChunks_Click,
                // equal names map to the same .bin path, and the later chunk's bytes are what
                // stays on disk.
                string nameNorm = string.IsNullOrWhiteSpace(s.name) ? "chunk" : s.name.Trim();
                named.Add((nameNorm, s.bytes));
                raw.Add(s.bytes);
            }

            _rawSectionsNamed = named.Count > 0 ? named : null;
            _rawSections = raw.Count > 0 ? raw : null;
            // The button is enabled only when at least one named chunk survived the filtering.
            if (SaveChunksButton != null) SaveChunksButton.IsEnabled = _rawSectionsNamed != null;
        }

        private void RebuildDocument()
        {
            // Without a document nothing changes, and _docText and the search index keep their
            // previous contents.
            if (HexTextBox.Document == null) return;
            HexTextBox.Document.Blocks.Clear();

            // The whole dump goes into one Run inside one zero-margin paragraph.
            // GetTextPointerAtOffset relies on this single-run layout to turn offsets into
            // positions.
            var paragraph = new Paragraph { Margin = new Thickness(0) };
            paragraph.Inlines.Add(new Run(_fullText ?? string.Empty));
            HexTextBox.Document.Blocks.Add(paragraph);

            var tr = new TextRange(HexTextBox.Document.ContentStart, HexTextBox.Document.ContentEnd);
            // The text is read back through a TextRange so later offsets are measured on the
            // document's own text, the same way GetOffsetFromPosition measures them.
            _docText = tr.Text ?? string.Empty;
            // Must follow the update of _docText, because the index stores offsets into it.
            RebuildHexSearchIndex();
        }

        /// <summary>
        /// Records every byte shown in the dump rows ("XXXXXXXX: .." or "+XX: ..") together with its
        /// character position and address. The segment number increases whenever the addresses of
        /// consecutive rows are not contiguous, so matches never span unrelated blocks.
        /// </summary>
        private void RebuildHexSearchIndex()
        {
            // The index is rebuilt from nothing. Segments restart at 0 and increase from there.
            _hexSearchBytes.Clear();
            int lineStart = 0;
            int segment = 0;

            while (lineStart < _docText.Length)
            {
                int newline = _docText.IndexOf('\n', lineStart);
                int lineEnd = newline < 0 ? _docText.Length : newline;
                // Lines are split on '\n' and a trailing '\r' is trimmed, so both LF and CRLF text
                // parse. Character positions are still counted on _docText as it stands.
                ReadOnlySpan<char> line = _docText.AsSpan(lineStart, lineEnd - lineStart).TrimEnd('\r');

                int colon = line.IndexOf(':');
                if (colon >= 0)
                {
                    ReadOnlySpan<char> offsetToken = line.Slice(0, colon).Trim();
                    // A '+' prefix marks a relative row such as "+1F: …". It allows 2 to 8 hex
                    // digits, while absolute rows need exactly 8 digits.
                    bool relative = offsetToken.Length > 0 && offsetToken[0] == '+';
                    if (relative)
                        offsetToken = offsetToken.Slice(1);

                    bool validToken = relative
                        ? offsetToken.Length >= 2 && offsetToken.Length <= 8
                        : offsetToken.Length == 8;

                    // A row counts only if its token parses as hex and the colon is followed by a
                    // space. Section headers and other text lines add nothing.
                    if (validToken
                        && long.TryParse(offsetToken, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long rowBase)
                        && colon + 1 < line.Length && line[colon + 1] == ' ')
                    {
                        // A new segment starts whenever this row does not continue the previous
                        // byte's address. For example, a row ending at 0x1F followed by a row at
                        // 0x20 stays in the same segment, while a new block restarting at 0x00, or
                        // any row after a short row, starts a new one.
                        if (_hexSearchBytes.Count > 0 && rowBase != _hexSearchBytes[_hexSearchBytes.Count - 1].Address + 1)
                            segment++;

                        // Byte cells begin two characters after the colon and sit three characters
                        // apart: two digits, then a separator.
                        int bytesStart = colon + 2;
                        // A row yields at most 16 cells. Reading stops at the first cell that is
                        // not two hex digits followed by whitespace or the end of the line.
                        for (int i = 0; i < 16; i++)
                        {
                            int col = bytesStart + i * 3;
                            if (col + 2 > line.Length)
                                break;
                            if (col + 2 < line.Length && !char.IsWhiteSpace(line[col + 2]))
                                break;
                            if (!byte.TryParse(line.Slice(col, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out byte value))
                                break;

                            // Example: in "00000010: 4A 00 FF", the cells sit at columns 10, 13
                            // and 16 and get addresses 0x10, 0x11 and 0x12. At column 19 the line
                            // has ended, so reading stops.
                            _hexSearchBytes.Add(new SearchByte(value, lineStart + col, rowBase + i, segment));
                        }
                    }
                }

                if (newline < 0)
                    break;
                lineStart = newline + 1;
            }
        }

        /// <summary>
        /// Finds every occurrence of the normalized byte pattern among the indexed bytes.
        /// A match must consist of consecutive addresses within a single segment.
        /// </summary>
        private List<HexSearchHit> FindHexByteMatches(string normalized)
        {
            // The normalized needle looks like "0A 1B". After the spaces are removed it decodes to
            // bytes. TryGetNormalizedSearchPattern only produces an even count of hex digits,
            // which FromHexString accepts.
            byte[] pattern = Convert.FromHexString(normalized.Replace(" ", "", StringComparison.Ordinal));
            var hits = new List<HexSearchHit>();
            if (pattern.Length == 0)
                return hits;

            // A plain scan from every start position, so overlapping matches are each reported.
            // The cost is proportional to the number of indexed bytes times the pattern length.
            for (int i = 0; i <= _hexSearchBytes.Count - pattern.Length; i++)
            {
                var first = _hexSearchBytes[i];
                bool match = true;
                for (int j = 0; j < pattern.Length; j++)
                {
                    var candidate = _hexSearchBytes[i + j];
                    // Each pattern byte must equal the indexed value, stay in the first byte's
                    // segment, and sit exactly j addresses after it. This keeps matches from
                    // joining bytes of unrelated blocks that happen to be adjacent in the list.
                    if (candidate.Value != pattern[j] || candidate.Segment != first.Segment || candidate.Address != first.Address + j)
                    {
                        match = false;
                        break;
                    }
                }

                if (!match)
                    continue;

                // The hit length runs to the end of the last byte's two digits. For example, a
                // first byte at char 100 and a last byte at char 160 give a length of 62.
                var last = _hexSearchBytes[i + pattern.Length - 1];
                hits.Add(new HexSearchHit
                {
                    Start = first.Character,
                    Length = last.Character + 2 - first.Character,
                    Preview = $"L{GetLineNumberForOffset(first.Character)}: {normalized}"
                });
            }

            return hits;
        }

        /// <summary>
        /// Builds a default file name for hex dumps based on the current context
        /// (zip / mapSet / mapNum) or header text.
        /// </summary>
        private string GetDefaultHexFileName()
        {
            // The context key wins over the header. An empty or blank result falls back to
            // "hex_dump".
            string baseName = string.Empty;
            if (!string.IsNullOrWhiteSpace(_contextKey))
                baseName = _contextKey;
            else if (!string.IsNullOrWhiteSpace(HeaderText?.Text))
                baseName = HeaderText.Text ?? string.Empty;

            // Characters that Windows rejects in file names become '_'. For example,
            // "game.zip|GAME|2" becomes "game.zip_GAME_2".
            baseName = SanitizeFileName(baseName);
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "hex_dump";

            // Default to .hex so users do not have to rename the file afterwards.
            return baseName + ".hex";
        }

        /// <summary>
        /// Sanitize a string so it can be used as a file name pattern in the dialog.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            // Each invalid character is replaced with '_' rather than removed, then the result is
            // trimmed. A blank input can come back empty, and callers substitute their own default
            // in that case.
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (var ch in name)
                sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            return sb.ToString().Trim();
        }

        private void SaveHex_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string content;

                // When raw chunks are present, the saved text is rebuilt from them and the
                // displayed dump is ignored. It has no address column, just space-separated
                // uppercase byte pairs.
                if (_rawSections != null && _rawSections.Count > 0)
                {
                    // Build HEX from raw sections (COL, EVT, IA8) with one row per 16 bytes.
                    var sb = new StringBuilder();
                    for (int si = 0; si < _rawSections.Count; si++)
                    {
                        var sec = _rawSections[si];
                        if (sec.Length == 0) continue;

                        for (int i = 0; i < sec.Length; i++)
                        {
                            // The separator goes before every byte except the first of a chunk, so
                            // every row of a chunk after its first begins with a space.
                            if (i > 0) sb.Append(' ');
                            sb.Append(sec[i].ToString("X2"));

                            // One row = 16 bytes
                            if ((i + 1) % 16 == 0)
                                sb.AppendLine();
                        }

                        // If the last row is not exactly 16 bytes, close it with a newline.
                        if (sec.Length % 16 != 0)
                            sb.AppendLine();

                        // A blank line goes between chunks, but none after the last one.
                        if (si < _rawSections.Count - 1)
                            sb.AppendLine(); // separate sections for readability
                    }
                    content = sb.ToString();
                }
                else
                {
                    // Fallback: use the currently displayed hex (possibly edited in the UI).
                    content = _fullText ?? string.Empty;
                    if (string.IsNullOrEmpty(content) && HexTextBox?.Document != null)
                    {
                        var tr = new TextRange(HexTextBox.Document.ContentStart, HexTextBox.Document.ContentEnd);
                        content = tr.Text ?? string.Empty;
                    }
                }

                // Nothing is written and no dialog opens when neither source yields text.
                if (string.IsNullOrEmpty(content))
                {
                    MessageBox.Show(this, "Nothing to save. Load a map HEX view first.",
                        "Save hex", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dlg = new SaveFileDialog
                {
                    Title = "Save HEX dump",
                    FileName = GetDefaultHexFileName(),
                    Filter = "Hex text (*.hex)|*.hex|Text (*.txt)|*.txt|All files (*.*)|*.*"
                };

                if (dlg.ShowDialog(this) != true)
                    return;

                // Writes the text with the default UTF-8 encoding. Any failure from the dialog or
                // the write reaches the catch below and is shown in a message box.
                File.WriteAllText(dlg.FileName, content);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to save HEX: " + ex.Message,
                    "Save hex", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveChunks_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_rawSectionsNamed == null || _rawSectionsNamed.Count == 0)
                {
                    MessageBox.Show(this, "No raw map sections are available for this view.",
                        "Save map files", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Folder picking uses the Windows Forms dialog, and the using block below disposes
                // it.
                var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = EditorLocalization.Translate("Select folder to save map files"),
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = true
                };

                using (dlg)
                {
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath))
                        return;

                    foreach (var (namePart, bytes) in _rawSectionsNamed)
                    {
                        // Each chunk is written as its upper-cased, sanitized name plus ".bin", so
                        // "col" becomes "COL.bin". Existing files are overwritten without asking.
                        var safeName = SanitizeFileName(namePart.ToUpperInvariant());
                        if (string.IsNullOrWhiteSpace(safeName)) safeName = "chunk";
                        var outPath = System.IO.Path.Combine(dlg.SelectedPath, safeName + ".bin");
                        File.WriteAllBytes(outPath, bytes);
                    }

                    // The count is the number of named entries, not of distinct files written.
                    MessageBox.Show(this, $"Saved {_rawSectionsNamed.Count} file(s) to:\n{dlg.SelectedPath}",
                        "Save map files", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to save map files: " + ex.Message,
                    "Save map files", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Scans the hex output for section headers of the form
        /// "=== name (0x...) ... ===" and builds a dropdown index.
        /// </summary>
        private void BuildSectionIndex()
        {
            // Clearing the combo can raise SelectionChanged with no selected item, which
            // JumpToSelectedSection ignores.
            _sectionCharIndex.Clear();
            SectionCombo.Items.Clear();

            if (string.IsNullOrEmpty(_docText))
                return;

            int idx = 0;
            while (idx < _docText.Length)
            {
                // "=== " is searched anywhere in the text, not only at line starts. The search
                // resumes after the end of each header line.
                int start = _docText.IndexOf("=== ", idx, StringComparison.Ordinal);
                if (start < 0) break;

                // Header lines end at Environment.NewLine. A header in the last line runs to the
                // end of the text.
                int lineEnd = _docText.IndexOf(Environment.NewLine, start, StringComparison.Ordinal);
                string headerLine;
                if (lineEnd >= 0)
                {
                    headerLine = _docText.Substring(start, lineEnd - start);
                    idx = lineEnd + Environment.NewLine.Length;
                }
                else
                {
                    headerLine = _docText.Substring(start);
                    idx = _docText.Length;
                }

                string? sectionName = null;
                // The section name is the second whitespace-separated token. For example, "===
                // HEADER (0x0000) ===" gives "HEADER".
                var parts = headerLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                    sectionName = parts[1]; // e.g. "HEADER" from "=== HEADER (0x...)"

                // Only the first header with a given name is indexed. Later headers with the same
                // name cannot be reached from the dropdown, and notes map against the first one.
                if (!string.IsNullOrEmpty(sectionName) && !_sectionCharIndex.ContainsKey(sectionName))
                {
                    _sectionCharIndex[sectionName] = start;

                    var item = new ComboBoxItem { Content = sectionName };
                    SectionCombo.Items.Add(item);
                }
            }

            // Selecting the first item raises SelectionChanged, so loading content also moves the
            // caret to the first section and focuses the text box.
            if (SectionCombo.Items.Count > 0)
                SectionCombo.SelectedIndex = 0;
        }

        private void SectionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            JumpToSelectedSection();
        }

        private void JumpToSelectedSection()
        {
            if (SectionCombo.SelectedItem is not ComboBoxItem item)
                return;

            if (item.Content is not string sectionName)
                return;

            if (!_sectionCharIndex.TryGetValue(sectionName, out var charIndex))
                return;

            if (HexTextBox.Document == null) return;

            // The stored offset is clamped into the text before it is turned into a document
            // position.
            int clampedOffset = Math.Max(0, Math.Min(_docText.Length, charIndex));
            var pointer = GetTextPointerAtOffset(clampedOffset);

            // Place caret at section start without selecting the rest of the document
            HexTextBox.CaretPosition = pointer;
            HexTextBox.Selection.Select(pointer, pointer);
            HexTextBox.Focus();

            var rect = pointer.GetCharacterRect(LogicalDirection.Forward);
            // Scrolls so the section's first line sits near the vertical middle of the viewport.
            // rect.Top is measured from the top of the visible area.
            HexTextBox.ScrollToVerticalOffset(HexTextBox.VerticalOffset + rect.Top - HexTextBox.ActualHeight / 2.0);
        }

        /// <summary>
        /// Parse the current search text as a sequence of byte values and normalize it to a space-separated
        /// hex pattern that matches the hex dump format, e.g. "fafee1db000000e81750bd57e017ddda".
        /// </summary>
        private bool TryGetNormalizedSearchPattern(out string needle)
        {
            needle = string.Empty;
            var raw = SearchBox.Text ?? string.Empty;
            raw = raw.Trim();
            if (string.IsNullOrEmpty(raw))
                return false;

            // Every character that is not a hex digit is dropped. For example, "fa fe:e1" becomes
            // "FAFEE1" and then "FA FE E1". "0x0A" keeps its leading 0 and loses the x, which
            // leaves three digits.
            var hex = new StringBuilder();
            foreach (var ch in raw)
            {
                if (Uri.IsHexDigit(ch))
                    hex.Append(char.ToUpperInvariant(ch));
            }

            // An empty or odd-length digit run is rejected with a message, so FindHexByteMatches
            // always receives whole bytes.
            if (hex.Length == 0 || (hex.Length % 2) != 0)
            {
                MessageBox.Show(this, "Please enter a valid HEX pattern (e.g. '0A 1B 2C').", "Search HEX",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            var sb = new StringBuilder();
            for (int i = 0; i < hex.Length; i += 2)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(hex[i]);
                sb.Append(hex[i + 1]);
            }

            needle = sb.ToString();
            return needle.Length > 0;
        }

        private void SearchHex_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_docText))
                return;

            if (!TryGetNormalizedSearchPattern(out var needle))
                return;

            var matches = FindHexByteMatches(needle);
            // All matches are computed again on every click. The first hit at or after
            // _lastSearchIndex is taken, and the search wraps to the first hit when none is left.
            var hit = matches.Find(h => h.Start >= _lastSearchIndex) ?? (matches.Count > 0 ? matches[0] : null);

            if (hit == null)
            {
                MessageBox.Show(this, "Pattern not found.", "Search HEX",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                _lastSearchIndex = 0;
                return;
            }

            SelectRange(hit.Start, hit.Length);
            // Moving one past the hit start makes the next click go on to the following hit. For
            // example, with hits at 10 and 40, three clicks select 10, 40 and then 10 again.
            _lastSearchIndex = hit.Start + 1;
        }

        private void SearchAllHex_Click(object sender, RoutedEventArgs e)
        {
            // The list is cleared first, so an empty document or a rejected pattern leaves an
            // empty list with a zero count.
            _searchHits.Clear();
            SearchResultsHeader.Text = "Search results (0)";

            if (string.IsNullOrWhiteSpace(_docText))
                return;

            if (!TryGetNormalizedSearchPattern(out var needle))
                return;

            foreach (var hit in FindHexByteMatches(needle))
                _searchHits.Add(hit);

            SearchResultsHeader.Text = $"Search results ({_searchHits.Count})";

            // Selecting the first hit raises SearchResultsList_SelectionChanged, which selects and
            // scrolls to it.
            if (_searchHits.Count > 0)
                SearchResultsList.SelectedIndex = 0;
        }

        private void SearchResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SearchResultsList.SelectedItem is HexSearchHit hit)
            {
                SelectRange(hit.Start, hit.Length);
            }
        }

        private void SelectRange(int start, int length)
        {
            if (HexTextBox.Document == null) return;
            // Both ends are clamped into _docText, so stale or too-long ranges select up to the
            // end of the text.
            int clampedStart = Math.Max(0, Math.Min(_docText.Length, start));
            int clampedEnd = Math.Max(0, Math.Min(_docText.Length, start + length));

            var startPtr = GetTextPointerAtOffset(clampedStart);
            var endPtr = GetTextPointerAtOffset(clampedEnd);

            // Focus comes first so the selection is drawn as active. The view is then scrolled to
            // center the start of the range.
            HexTextBox.Focus();
            HexTextBox.Selection.Select(startPtr, endPtr);

            var rect = startPtr.GetCharacterRect(LogicalDirection.Forward);
            HexTextBox.ScrollToVerticalOffset(HexTextBox.VerticalOffset + rect.Top - HexTextBox.ActualHeight / 2.0);
        }

        /// <summary>
        /// Walks the document symbol by symbol, counting only characters in text runs and skipping
        /// element boundaries. With the single run that RebuildDocument builds, the offset lands
        /// inside that run.
        /// </summary>
        private TextPointer GetTextPointerAtOffset(int charOffset)
        {
            TextPointer pointer = HexTextBox.Document.ContentStart;
            int currentOffset = 0;

            while (pointer != null && pointer.CompareTo(HexTextBox.Document.ContentEnd) < 0)
            {
                if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    int run = pointer.GetTextInRun(LogicalDirection.Forward).Length;
                    // The test uses >=, so an offset equal to a run's end returns the position at
                    // the end of that run. Offsets beyond all text return ContentEnd.
                    if (currentOffset + run >= charOffset)
                    {
                        int remainder = charOffset - currentOffset;
                        return pointer.GetPositionAtOffset(remainder);
                    }
                    currentOffset += run;
                    pointer = pointer.GetPositionAtOffset(run);
                }
                else
                {
                    pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                }
            }

            return HexTextBox.Document.ContentEnd;
        }

        /// <summary>
        /// The inverse of GetTextPointerAtOffset for this document: it measures the length of the
        /// text from the start to the position.
        /// </summary>
        private int GetOffsetFromPosition(TextPointer position)
        {
            var range = new TextRange(HexTextBox.Document.ContentStart, position);
            return range.Text.Length;
        }

        private void AddNote_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_docText))
                return;

            var selection = HexTextBox.Selection;
            if (selection == null || selection.IsEmpty)
            {
                MessageBox.Show(this, "Select the HEX region you want to annotate first.",
                    "Add Note", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var startPtr = selection.Start;
            var endPtr = selection.End;

            int start = GetOffsetFromPosition(startPtr);
            int end = GetOffsetFromPosition(endPtr);
            // The two ends are ordered in case the selection reports them in reverse.
            if (end < start)
            {
                int tmp = end;
                end = start;
                start = tmp;
            }

            int length = end - start;
            if (length <= 0)
            {
                MessageBox.Show(this, "Select the HEX region you want to annotate first.",
                    "Add Note", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string sectionName = string.Empty;
            long byteOffset = 0;
            int byteLength = 0;
            // The result is ignored. If no section precedes the selection, the note keeps an empty
            // Section and zero bytes. If a section is found but no byte cell overlaps, the note
            // keeps the section name with ByteLength 0. Either way LoadNotes later leaves it at
            // its stored character offsets.
            TryMapSelectionToByteRange(start, length, out sectionName, out byteOffset, out byteLength);

            var note = new HexNote
            {
                Start = start,
                Length = length,
                Section = sectionName,
                ByteOffset = byteOffset,
                ByteLength = byteLength,
                Text = string.Empty
            };
            note.Preview = BuildNotePreview(note);

            // The sort rebuilds _notes and drops the selection, so the note is selected again
            // afterwards. That selection fills the edit boxes and selects its range before the
            // highlights are repainted and the file is saved.
            _notes.Add(note);
            ApplyNoteSort();
            NotesList.SelectedItem = note;
            ApplyNoteHighlights();
            SaveNotes();
        }

        private void DeleteNote_Click(object sender, RoutedEventArgs e)
        {
            if (NotesList.SelectedItem is HexNote note)
            {
                // After removal the highlights are repainted from the remaining notes and the
                // notes file is rewritten.
                _notes.Remove(note);
                ApplyNoteHighlights();
                SaveNotes();
            }
        }

        private void NotesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A re-sort while a category is typed sets the flag: its selection changes leave the
            // boxes and the focus alone.
            if (_suppressNoteTextChanged)
                return;

            // Set while the boxes are filled so their TextChanged handlers do not copy values back
            // into the note or save the file.
            _suppressNoteTextChanged = true;
            try
            {
                if (NotesList.SelectedItem is HexNote note)
                {
                    NoteTextBox.Text = note.Text ?? string.Empty;
                    CategoryTextBox.Text = note.Category ?? string.Empty;
                    // Selecting a note also selects its character range and scrolls to it in the
                    // dump.
                    SelectRange(note.Start, note.Length);
                }
                else
                {
                    NoteTextBox.Text = string.Empty;
                    CategoryTextBox.Text = string.Empty;
                }
            }
            finally
            {
                _suppressNoteTextChanged = false;
            }
        }

        private void NoteTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressNoteTextChanged)
                return;

            if (NotesList.SelectedItem is HexNote note)
            {
                // Every keystroke updates the note and rewrites the whole notes file.
                note.Text = NoteTextBox.Text ?? string.Empty;
                note.Preview = BuildNotePreview(note);
                // HexNote raises no change notifications, so the list is refreshed to show the new
                // preview.
                NotesList.Items.Refresh();
                SaveNotes();
            }
        }

        private void CategoryTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressNoteTextChanged)
                return;

            if (NotesList.SelectedItem is HexNote note)
            {
                note.Category = CategoryTextBox.Text ?? string.Empty;
                note.Preview = BuildNotePreview(note);
                NotesList.Items.Refresh();
                // Sorting rebuilds _notes and drops the selection, so the note is selected again.
                _suppressNoteTextChanged = true;
                try
                {
                    // The flag makes NotesList_SelectionChanged ignore the selection changes
                    // caused by clearing and refilling _notes, so the boxes keep their text and
                    // the category box keeps focus.
                    ApplyNoteSort();
                    NotesList.SelectedItem = note;
                }
                finally
                {
                    _suppressNoteTextChanged = false;
                }
                SaveNotes();
            }
        }

        /// <summary>
        /// Chooses the section whose header starts last at or before startChar, then collects the
        /// addresses of byte cells in that section's rows that overlap the character range. The
        /// lowest and highest of these addresses give the byte range.
        /// </summary>
        private bool TryMapSelectionToByteRange(int startChar, int length, out string sectionName, out long byteOffset, out int byteLength)
        {
            sectionName = string.Empty;
            byteOffset = 0;
            byteLength = 0;

            if (string.IsNullOrEmpty(_docText) || length <= 0)
                return false;

            int endChar = startChar + length;

            // Find section that contains this character range
            int bestStart = -1;
            string bestSection = string.Empty;
            foreach (var kv in _sectionCharIndex)
            {
                int s = kv.Value;
                // Picks the header with the greatest start that is still at or before the
                // selection start, which is the section the selection begins in.
                if (s <= startChar && s > bestStart)
                {
                    bestStart = s;
                    bestSection = kv.Key;
                }
            }

            if (bestStart < 0)
                return false;

            // The section name is set before the row scan. It is still returned when the scan
            // finds no overlapping byte and the method returns false.
            sectionName = bestSection;
            int newlineLen = Environment.NewLine.Length;

            // Find header line end
            int headerLineEnd = _docText.IndexOf(Environment.NewLine, bestStart, StringComparison.Ordinal);
            if (headerLineEnd < 0)
                return false;

            int cursor = headerLineEnd + newlineLen;

            bool found = false;
            long minAddr = 0;
            long maxAddr = 0;

            // Walk rows in this section
            while (cursor < _docText.Length)
            {
                int lineEnd = _docText.IndexOf(Environment.NewLine, cursor, StringComparison.Ordinal);
                if (lineEnd < 0)
                    lineEnd = _docText.Length;

                string fullLine = _docText.Substring(cursor, lineEnd - cursor);

                // Section ends when a new header appears
                if (fullLine.StartsWith("=== "))
                    break;

                if (string.IsNullOrWhiteSpace(fullLine))
                {
                    cursor = lineEnd + newlineLen;
                    continue;
                }

                int colon = fullLine.IndexOf(':');
                if (colon < 0 || colon < 8)
                {
                    cursor = lineEnd + newlineLen;
                    continue;
                }

                // Rows need 8 hex digits at the very start of the line. A "+XX:" row fails the
                // conversion here and is skipped.
                string offsetToken = fullLine.Substring(0, 8);
                long rowBase;
                try
                {
                    rowBase = Convert.ToInt64(offsetToken, 16);
                }
                catch
                {
                    cursor = lineEnd + newlineLen;
                    continue;
                }

                int lineStartChar = cursor;
                const int bytesStartIndex = 10;      // "XXXXXXXX: "
                const int hexSectionFixedLength = 16 * 3 + 1; // 16 bytes * 3 + spacer

                // Only lines of at least 59 characters (10 for the prefix plus 49 for the byte
                // area) are considered.
                if (fullLine.Length < bytesStartIndex + hexSectionFixedLength)
                {
                    cursor = lineEnd + newlineLen;
                    continue;
                }

                // The number of columns examined is the line length minus 59, kept between 0 and
                // 16. For example, a 75-character line gives 16 columns and a 65-character line
                // gives 6.
                int availableBytes = fullLine.Length - (bytesStartIndex + hexSectionFixedLength);
                if (availableBytes < 0) availableBytes = 0;
                if (availableBytes > 16) availableBytes = 16;

                for (int i = 0; i < availableBytes; i++)
                {
                    int colStart = bytesStartIndex + i * 3;
                    int absStart = lineStartChar + colStart;
                    int absEnd = absStart + 2;

                    // A cell counts if its two digits overlap the range [startChar, endChar). For
                    // example, on a row at char 100 with base 0x20, a selection over chars 110–116
                    // takes the cells at 110 and 113 but not 116, which gives offset 0x20 and
                    // length 2.
                    if (absEnd <= startChar || absStart >= endChar)
                        continue;

                    long botOffset = rowBase + i;
                    if (!found)
                    {
                        found = true;
                        minAddr = botOffset;
                        maxAddr = botOffset;
                    }
                    else
                    {
                        if (botOffset < minAddr) minAddr = botOffset;
                        if (botOffset > maxAddr) maxAddr = botOffset;
                    }
                }

                cursor = lineEnd + newlineLen;
            }

            if (!found)
                return false;

            byteOffset = minAddr;
            // The length spans from the lowest to the highest address, including any addresses in
            // between that were not selected.
            byteLength = (int)(maxAddr - minAddr + 1);
            if (byteLength <= 0)
                byteLength = 1;

            return true;
        }

        /// <summary>
        /// The inverse of TryMapSelectionToByteRange. Within the named section it finds the cells
        /// whose addresses fall in the inclusive range and returns the character span from the
        /// first cell's start to the last cell's end. Rows are accepted under the same rules.
        /// </summary>
        private bool TryMapByteRangeToCharRange(string sectionName, long byteOffset, int byteLength, out int startChar, out int length)
        {
            startChar = 0;
            length = 0;
            if (string.IsNullOrEmpty(_docText) || byteLength <= 0)
                return false;

            if (!_sectionCharIndex.TryGetValue(sectionName, out int headerCharIndex))
                return false;

            int newlineLen = Environment.NewLine.Length;
            int headerLineEnd = _docText.IndexOf(Environment.NewLine, headerCharIndex, StringComparison.Ordinal);
            if (headerLineEnd < 0)
                return false;

            int cursor = headerLineEnd + newlineLen;
            long targetStart = byteOffset;
            // The end is inclusive: an offset of 0x20 with length 2 covers 0x20 and 0x21.
            long targetEnd = byteOffset + byteLength - 1;

            bool found = false;
            int minCharStart = 0;
            int maxCharEnd = 0;

            while (cursor < _docText.Length)
            {
                int lineEnd = _docText.IndexOf(Environment.NewLine, cursor, StringComparison.Ordinal);
                if (lineEnd < 0) lineEnd = _docText.Length;
                string fullLine = _docText.Substring(cursor, lineEnd - cursor);

                if (fullLine.StartsWith("=== "))
                    break;

                if (string.IsNullOrWhiteSpace(fullLine))
                {
                    cursor = lineEnd + newlineLen;
                    continue;
                }

                int colon = fullLine.IndexOf(':');
                if (colon < 0 || colon < 8)
                {
                    cursor = lineEnd + newlineLen;
                    continue;
                }

                string offsetToken = fullLine.Substring(0, 8);
                long rowBase;
                try
                {
                    rowBase = Convert.ToInt64(offsetToken, 16);
                }
                catch
                {
                    cursor = lineEnd + newlineLen;
                    continue;
                }

                int lineStartChar = cursor;
                const int bytesStartIndex = 10;
                const int hexSectionFixedLength = 16 * 3 + 1;

                if (fullLine.Length < bytesStartIndex + hexSectionFixedLength)
                {
                    cursor = lineEnd + newlineLen;
                    continue;
                }

                int availableBytes = fullLine.Length - (bytesStartIndex + hexSectionFixedLength);
                if (availableBytes < 0) availableBytes = 0;
                if (availableBytes > 16) availableBytes = 16;

                for (int i = 0; i < availableBytes; i++)
                {
                    // On a row at char 100 with base 0x20, addresses 0x20 and 0x21 fall at chars
                    // 110–112 and 113–115, which gives start 110 and length 5.
                    long addr = rowBase + i;
                    if (addr < targetStart || addr > targetEnd)
                        continue;

                    int colStart = bytesStartIndex + i * 3;
                    int absStart = lineStartChar + colStart;
                    int absEnd = absStart + 2;

                    if (!found)
                    {
                        found = true;
                        minCharStart = absStart;
                        maxCharEnd = absEnd;
                    }
                    else
                    {
                        if (absStart < minCharStart) minCharStart = absStart;
                        if (absEnd > maxCharEnd) maxCharEnd = absEnd;
                    }
                }

                cursor = lineEnd + newlineLen;
            }

            if (!found)
                return false;

            startChar = minCharStart;
            // The length is at least 1. When the range crosses rows, the span includes the line
            // breaks and address prefixes between them.
            length = Math.Max(1, maxCharEnd - minCharStart);
            return true;
        }

        private string BuildNotePreview(HexNote note)
        {
            int lineNo = GetLineNumberForOffset(note.Start);
            string locPart = $"L{lineNo}";
            string snippet = GetSnippet(note.Start, note.Length);
            // Line breaks in the note text become spaces. The text is cut to 40 characters plus
            // "..." so the list entry stays on one line.
            string textPart = (note.Text ?? string.Empty).Replace(Environment.NewLine, " ");
            if (textPart.Length > 40)
                textPart = textPart.Substring(0, 40) + "...";

            string catPart = string.IsNullOrWhiteSpace(note.Category) ? string.Empty : "[" + note.Category + "] ";

            // Gives strings such as "[flags] L12: 4A 00 FF — spawn". The category part is left out
            // when the category is blank.
            return $"{catPart}{locPart}: {snippet} — {textPart}";
        }

        /// <summary>
        /// Builds "L{line}: snippet" from a character range, using the same line count and snippet
        /// rules as the note previews.
        /// </summary>
        private string BuildSearchPreview(int start, int length)
        {
            int lineNo = GetLineNumberForOffset(start);
            string locPart = $"L{lineNo}";
            string snippet = GetSnippet(start, length);
            return locPart + ": " + snippet;
        }

        private int GetLineNumberForOffset(int charIndex)
        {
            if (string.IsNullOrEmpty(_docText) || charIndex <= 0)
                return 1;

            int line = 1;
            int idx = 0;
            while (true)
            {
                int next = _docText.IndexOf(Environment.NewLine, idx, StringComparison.Ordinal);
                if (next < 0 || next >= charIndex)
                    break;
                line++;
                idx = next + Environment.NewLine.Length;
            }
            return line;
        }

        private string GetSnippet(int start, int length)
        {
            // The range is clipped to the text, cut at the first line break, trimmed, and capped
            // at 40 characters plus "...". A start past the end gives an empty snippet.
            if (string.IsNullOrEmpty(_docText) || start >= _docText.Length)
                return string.Empty;

            int safeStart = Math.Max(0, start);
            int available = Math.Min(length, _docText.Length - safeStart);
            if (available <= 0)
                return string.Empty;

            string snippet = _docText.Substring(safeStart, available);
            int lineEnd = snippet.IndexOf(Environment.NewLine, StringComparison.Ordinal);
            if (lineEnd >= 0)
                snippet = snippet.Substring(0, lineEnd);

            snippet = snippet.Trim();
            if (snippet.Length > 40)
                snippet = snippet.Substring(0, 40) + "...";

            return snippet;
        }

        private void LoadNotes()
        {
            // Cleared before any check, so the previous context's notes never remain, even when
            // the key is empty or the file is missing.
            _notes.Clear();
            if (string.IsNullOrEmpty(_contextKey))
                return;

            try
            {
                string notesPath = NotesReadPath;
                if (!File.Exists(notesPath))
                    return;

                string json = File.ReadAllText(notesPath);
                if (string.IsNullOrWhiteSpace(json))
                    return;

                // Uses default serializer options, the same property naming that SaveNotes writes.
                var model = JsonSerializer.Deserialize<NotesFileModel>(json);
                if (model?.Notes == null)
                    return;

                if (!model.Notes.TryGetValue(_contextKey, out var list) || list == null)
                    return;

                foreach (var n in list)
                {
                    // Notes anchored to a section and byte range get their character offsets
                    // recomputed against the current dump. If mapping fails, or the note has no
                    // anchor, the stored offsets are kept.
                    if (!string.IsNullOrWhiteSpace(n.Section) && n.ByteLength > 0)
                    {
                        if (TryMapByteRangeToCharRange(n.Section, n.ByteOffset, n.ByteLength, out int start, out int length))
                        {
                            n.Start = start;
                            n.Length = length;
                        }
                    }

                    n.Preview = BuildNotePreview(n);
                    _notes.Add(n);
                }

                ApplyNoteSort();
            }
            catch
            {
                // Ignore load errors; notes are optional.
            }
        }

        private void SaveNotes()
        {
            if (string.IsNullOrEmpty(_contextKey))
                return;

            try
            {
                // Read, change, write: the entries of other contexts in the file are kept. Reading
                // through NotesReadPath means the first save under the settings store copies the
                // older file's entries into the new one.
                NotesFileModel model;
                string readPath = NotesReadPath;
                if (File.Exists(readPath))
                {
                    string json = File.ReadAllText(readPath);
                    model = JsonSerializer.Deserialize<NotesFileModel>(json) ?? new NotesFileModel();
                }
                else
                {
                    model = new NotesFileModel();
                }

                if (model.Notes == null)
                    model.Notes = new Dictionary<string, List<HexNote>>();

                // The entry for this context is replaced by a copy of the current notes. Deleting
                // the last note stores an empty list rather than removing the key.
                model.Notes[_contextKey] = new List<HexNote>(_notes);

                var dir = Path.GetDirectoryName(NotesFilePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                var options = new JsonSerializerOptions { WriteIndented = true };
                string newJson = JsonSerializer.Serialize(model, options);
                // With Fix166R.SettingsStore on, the JSON goes through AtomicFile.WriteAllBytes as
                // UTF-8 without a byte-order mark. Otherwise File.WriteAllText writes it. Failures
                // are swallowed, so an unsaved change is silent.
                if (Fix166R.SettingsStore)
                    AtomicFile.WriteAllBytes(NotesFilePath, new UTF8Encoding(false).GetBytes(newJson));
                else
                    File.WriteAllText(NotesFilePath, newJson);
            }
            catch
            {
                // Ignore save errors; notes are optional.
            }
        }

        private void ApplyNoteSort()
        {
            // With zero or one note there is nothing to reorder, and the list is left untouched.
            if (_notes == null || _notes.Count <= 1)
                return;

            bool byCategory = false;
            // Item 1 of the combo selects category order. Every other index, including none, sorts
            // by section.
            if (NoteSortModeCombo != null && NoteSortModeCombo.SelectedIndex == 1)
                byCategory = true;

            var list = new List<HexNote>(_notes);
            if (byCategory)
            {
                list.Sort((a, b) =>
                {
                    // Category order compares category, then section, then byte offset, all
                    // ignoring case. Notes with empty categories sort first because the empty
                    // string compares lowest.
                    int c = string.Compare(a.Category, b.Category, StringComparison.OrdinalIgnoreCase);
                    if (c == 0)
                    {
                        c = string.Compare(a.Section, b.Section, StringComparison.OrdinalIgnoreCase);
                        if (c == 0)
                            c = a.ByteOffset.CompareTo(b.ByteOffset);
                    }
                    return c;
                });
            }
            else
            {
                list.Sort((a, b) =>
                {
                    // Default order compares section, ignoring case, then byte offset, then
                    // character start. For example, "COL" at 0x10 and "col" at 0x04 compare equal
                    // by section, so the 0x04 note goes first.
                    int c = string.Compare(a.Section, b.Section, StringComparison.OrdinalIgnoreCase);
                    if (c == 0)
                    {
                        c = a.ByteOffset.CompareTo(b.ByteOffset);
                        if (c == 0)
                            c = a.Start.CompareTo(b.Start);
                    }
                    return c;
                });
            }

            if (list.Count != _notes.Count)
                return;

            // Refilling the bound collection clears the list's selection. Callers that need a note
            // kept selected select it again afterwards.
            _notes.Clear();
            foreach (var n in list)
                _notes.Add(n);
        }

        private void NoteSortModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyNoteSort();
        }

        private void ApplyNoteHighlights()
        {
            if (HexTextBox.Document == null)
                return;

            // Clear any previous highlighting by resetting whole-document character formatting
            var fullRange = new TextRange(HexTextBox.Document.ContentStart, HexTextBox.Document.ContentEnd);
            // This strips all character formatting from the whole document, not only earlier
            // highlights, before every current note is painted again.
            fullRange.ClearAllProperties();

            foreach (var note in _notes)
            {
                if (note.Length <= 0)
                    continue;

                // Stored offsets are clamped, so notes from a longer, earlier text are painted
                // only up to the end of the current text.
                int start = Math.Max(0, Math.Min(_docText.Length, note.Start));
                int end = Math.Max(0, Math.Min(_docText.Length, note.Start + note.Length));

                var startPtr = GetTextPointerAtOffset(start);
                var endPtr = GetTextPointerAtOffset(end);

                var range = new TextRange(startPtr, endPtr);
                // The brush has alpha 60 out of 255. Overlapping notes get the same brush, so an
                // overlap looks the same as a single note.
                range.ApplyPropertyValue(TextElement.BackgroundProperty,
                    new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(60, 255, 255, 0))); // light yellow
            }
        }

        /// <summary>
        /// Enables GI editing in this viewer, letting the user change individual bytes
        /// in the current map's GI block. The provided callback is invoked after
        /// successfully applying any changes to the in-memory GI bytes.
        /// </summary>
        public void EnableGiEditing(byte[] giBytes, Action<byte[]> applyCallback)
        {
            // Both arguments are required and a null throws. The array is kept, not copied, so
            // applied edits change the caller's array directly.
            _giBytes = giBytes ?? throw new ArgumentNullException(nameof(giBytes));
            _giApplyCallback = applyCallback ?? throw new ArgumentNullException(nameof(applyCallback));

            if (GiEditPanel != null)
                GiEditPanel.Visibility = Visibility.Visible;
        }

        private void GiApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_giBytes == null || _giApplyCallback == null)
            {
                MessageBox.Show(this, "GI editing is not enabled for this view.",
                    "GI edit", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var offsetText = GiOffsetTextBox.Text.Trim();
            // Every "0x" is removed, then the text is read as hex: "0xC2" becomes 194. Eight-digit
            // values with the top bit set parse as negative and fail the range check below.
            if (!int.TryParse(offsetText.Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int offset))
            {
                MessageBox.Show(this, "Invalid GI offset. Please enter a hexadecimal value like C2.",
                    "GI edit", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var valueText = GiValueTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(valueText))
            {
                MessageBox.Show(this, "Please enter one or more hex bytes (e.g. 40 0B).",
                    "GI edit", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Bytes may be separated by spaces, tabs or commas. "40 0B" gives 0x40, 0x0B, while a
            // part such as "400" does not fit in a byte and is rejected.
            var parts = valueText.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var bytes = new List<byte>();
            foreach (var part in parts)
            {
                if (!byte.TryParse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
                {
                    MessageBox.Show(this, $"Invalid byte '{part}'. Use hexadecimal like 40 or 0B.",
                        "GI edit", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                bytes.Add(b);
            }

            // The whole run must fit in the block. For example, in a 16-byte block, offset 0x0F
            // with two bytes reaches 17 and is refused.
            if (offset < 0 || offset + bytes.Count > _giBytes.Length)
            {
                MessageBox.Show(this, "The range you entered is outside the GI block.",
                    "GI edit", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(this,
                "Apply these changes to the map GI? This will be written into the current GAME ZIP.",
                "Confirm GI edit",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            // The bytes are written into the shared array before the callback. If the callback
            // throws, the array keeps the new values and only the error is shown.
            for (int i = 0; i < bytes.Count; i++)
                _giBytes[offset + i] = bytes[i];

            try
            {
                _giApplyCallback(_giBytes);
                MessageBox.Show(this, "GI bytes updated. Restart the editor or reload the map to see the new values.",
                    "GI edit", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to apply GI edit: " + ex.Message,
                    "GI edit", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenGuide_Click(object sender, RoutedEventArgs e)
        {
            // GuideWindow is an empty page; the guides' TRC page explains the map sections shown here.
            var win = new GuidesWindow("TRC maps & blocks")
            {
                Owner = this
            };
            // Opens without blocking. With this window as Owner, the guide stays above the viewer
            // and closes when the viewer closes.
            win.Show();
        }
    }
}
