/*
 * Builds the editor's read-only help pages as WPF FlowDocuments. Each public builder starts from
 * DocBase, which sets the font, size, line height and shared foreground brush. It then appends
 * blocks in reading order through the small factories H2, H3, P, Bullets and TwoColTable, so every
 * page shares one look. All text is literal, and nothing here reads map or game data. TwoColTable
 * is the one block that is not native flow content: it hosts a bordered WPF Grid inside a
 * BlockUIContainer. Every builder call returns a newly created document.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace JurassicWar.Editor
{
    internal static class GuideDocs
    {
        /// <summary>
        /// Text colours shared by every document and table built here. P switches to Muted when
        /// asked; everything else uses Fore.
        /// </summary>
        static readonly Brush Fore = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CBD5E1"));
        static readonly Brush Muted = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

        /// <summary>
        /// Starting document for every page. A PageWidth of NaN leaves the page width automatic, so
        /// text flows to the host's width. Zero page padding leaves outer spacing to whatever hosts
        /// the document.
        /// </summary>
        static FlowDocument DocBase()
        {
            return new FlowDocument
            {
                PageWidth = double.NaN,
                PagePadding = new Thickness(0),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                Foreground = Fore,
                LineHeight = 18,
            };
        }

        /// <summary>
        /// Page title: bigger than H3, with a smaller top margin (8 against 10) because it normally
        /// opens the page rather than following body text.
        /// </summary>
        static Paragraph H2(string text)
        {
            return new Paragraph(new Run(text))
            {
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 6),
                Foreground = Fore,
            };
        }

        /// <summary>
        /// Section heading inside a page. The 10-unit top margin separates it from the previous
        /// section's body text, and the 4-unit bottom margin keeps it close to its own content.
        /// </summary>
        static Paragraph H3(string text)
        {
            return new Paragraph(new Run(text))
            {
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 4),
                Foreground = Fore,
            };
        }

        /// <summary>
        /// Body paragraph with an 8-unit gap below it. The muted flag only swaps the foreground to
        /// the Muted brush; size and weight stay those inherited from the document.
        /// </summary>
        static Paragraph P(string text, bool muted = false)
        {
            return new Paragraph(new Run(text))
            {
                Margin = new Thickness(0, 0, 0, 8),
                Foreground = muted ? Muted : Fore,
            };
        }

        /// <summary>
        /// Disc-marked list with one item per string, in the order given. Each item's paragraph has
        /// zero margin so items sit tight, and the 18-unit left margin leaves room for the markers.
        /// Calling it with no strings yields an empty list.
        /// </summary>
        static List Bullets(params string[] items)
        {
            var list = new List { MarkerStyle = TextMarkerStyle.Disc, Margin = new Thickness(18, 0, 0, 10) };
            foreach (var item in items)
            {
                list.ListItems.Add(new ListItem(new Paragraph(new Run(item)) { Margin = new Thickness(0) }));
            }

            return list;
        }

        /// <summary>
        /// Draws a two-column table as a rounded, bordered Grid wrapped in a BlockUIContainer so it
        /// can sit among the document's blocks. The header row always reads "Attack type" / "How it
        /// works", so the helper suits attack comparisons only. Each tuple becomes one data row
        /// below the header, in array order.
        /// </summary>
        static Block TwoColTable((string Left, string Right)[] rows)
        {
            // Brushes are created on each call and shared by every cell of this one table.
            var border = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2B2F33"));
            var headerBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2226"));

            var container = new System.Windows.Controls.Border
            {
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 6, 0, 10),
                Padding = new Thickness(0),
                SnapsToDevicePixels = true,
            };
            var grid = new System.Windows.Controls.Grid { HorizontalAlignment = HorizontalAlignment.Stretch };

            // Local function that fills one grid row with two bordered, padded cells. It captures
            // grid, border and headerBg, so it must run after those exist. Example: row 0 (the
            // header) gets the header background and no top border, while row 2 gets a transparent
            // background and a 1-unit top border as the divider above it.
            void AddRow(int row, string left, string right, bool isHeader)
            {
                var background = isHeader ? headerBg : Brushes.Transparent;
                var leftWeight = FontWeights.SemiBold;
                // The left column is semi-bold in every row; on the right, only the header cell is
                // semi-bold.
                var rightWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal;

                var leftCell = new System.Windows.Controls.Border
                {
                    Background = background,
                    BorderBrush = border,
                    BorderThickness = new Thickness(0, row != 0 ? 1 : 0, 1, 0),
                    Padding = new Thickness(10, 7, 10, 7),
                };
                var rightCell = new System.Windows.Controls.Border
                {
                    Background = background,
                    BorderBrush = border,
                    BorderThickness = new Thickness(0, row != 0 ? 1 : 0, 0, 0),
                    Padding = new Thickness(10, 7, 10, 7),
                };

                // TextWrapping lets long text raise the row height (rows are Auto) instead of
                // running past the cell.
                var leftText = new System.Windows.Controls.TextBlock
                {
                    Text = left,
                    FontWeight = leftWeight,
                    Foreground = Fore,
                    TextWrapping = TextWrapping.Wrap,
                };
                var rightText = new System.Windows.Controls.TextBlock
                {
                    Text = right,
                    FontWeight = rightWeight,
                    Foreground = Fore,
                    TextWrapping = TextWrapping.Wrap,
                };

                leftCell.Child = leftText;
                rightCell.Child = rightText;

                // Placement is by attached Grid properties, so cells can be added in any order
                // once row and column definitions exist.
                System.Windows.Controls.Grid.SetRow(leftCell, row);
                System.Windows.Controls.Grid.SetColumn(leftCell, 0);
                System.Windows.Controls.Grid.SetRow(rightCell, row);
                System.Windows.Controls.Grid.SetColumn(rightCell, 1);

                grid.Children.Add(leftCell);
                grid.Children.Add(rightCell);
            }

            // Columns
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(180) });
            // The first column is fixed at 180 units; the star column takes whatever width remains
            // inside the container.
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Rows
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto }); // header
            // One Auto row per data row, in addition to the header row above. These definitions
            // must exist for the row indices to mean anything, because Grid clamps an out-of-range
            // row index to the last defined row and the cells would pile up there. Example: three
            // tuples give four definitions, indices 0 to 3.
            for (var i = 0; i < rows.Length; i++)
            {
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            }

            // Add header
            AddRow(0, "Attack type", "How it works", isHeader: true);
            for (var i = 0; i < rows.Length; i++)
            {
                // Data rows are offset by one because row 0 is the header.
                AddRow(i + 1, rows[i].Left, rows[i].Right, isHeader: false);
            }

            container.Child = grid;
            // The container holds the grid; BlockUIContainer lets that element tree take a place
            // in the document's Blocks collection.
            return new BlockUIContainer(container);
        }

        /// <summary>
        /// Stats reference page. Each stat gets an H3 heading followed by body text or bullets, and
        /// blocks appear in the order they are added.
        /// </summary>
        public static FlowDocument StatsGuide()
        {
            var doc = DocBase();

            doc.Blocks.Add(H2("Statistics (stats) used in Jurassic War"));

            // HP
            doc.Blocks.Add(H3("HP · Health"));
            doc.Blocks.Add(P("HP is a unit's health. Current HP is the amount remaining; maximum HP is its recovery limit."));
            doc.Blocks.Add(Bullets(
                "Damage reduces current HP. A unit dies when its current HP reaches zero.",
                "Healing and supplies restore current HP up to the unit's maximum. They do not increase maximum HP."));

            // OP
            doc.Blocks.Add(H3("OP · Attack"));
            // The formula exists only as display text; nothing here evaluates it.
            doc.Blocks.Add(P("OP contributes to base physical damage. The original formula is 1 + OP / 32 + max(OP − DP, 0) / 16, using integer division."));

            // DP
            doc.Blocks.Add(H3("DP · Defence"));
            doc.Blocks.Add(P("The target's DP reduces the OP − DP part of base physical damage. Weapon/target bonuses and shield reduction are calculated separately."));

            // MP
            doc.Blocks.Add(H3("MP · Magic"));
            doc.Blocks.Add(P("Current MP is spent on abilities and cannot exceed maximum MP. Ability unlock thresholds, costs and effects depend on the unit's ability records."));
            doc.Blocks.Add(P("Use Combat Studio → Game database to inspect original ability records. Custom spell values are authored in World rules."));

            // VP
            doc.Blocks.Add(H3("VP · Movement, sight and ranged reach"));
            doc.Blocks.Add(P("VP affects movement delay and the sight footprint. The original movement delay is 1 + floor((255 − VP) / 32) ticks; sight uses the footprint indexed by floor(VP / 16). VP also affects ranged acquisition reach for several unit and weapon families."));

            // Levels
            doc.Blocks.Add(H3("Levels and training"));
            doc.Blocks.Add(P("Original units can have level bonuses and tribe-specific training caps. Check the Game database before comparing base stats with a trained unit in play."));

            return doc;
        }

        /// <summary>
        /// Reach-attack page: an intro paragraph and bullets, then a table comparing attack types,
        /// then Combat Studio pointers.
        /// </summary>
        public static FlowDocument BuildReachGuide()
        {
            var doc = DocBase();

            doc.Blocks.Add(H2("Reach attacks in Jurassic War"));
            doc.Blocks.Add(P("The Dilophosaurus attack can also hit bystanders through wave contacts. Its original target's terminal hit and bystander contacts use different calculations."));

            doc.Blocks.Add(Bullets(
                "The terminal direct hit uses base physical damage.",
                "Bystander contacts apply target bonuses, shield reduction and wave-step falloff, with a minimum of one damage.",
                "A bystander hit is not added to the original target's terminal hit."));

            doc.Blocks.Add(H3("How it differs from other attacks"));
            // Three tuples become three data rows under the fixed header, giving a four-row grid.
            doc.Blocks.Add(TwoColTable(new[]
            {
                ("Physical attack", "Damage uses the weapon/target and weapon/shield tables."),
                ("Innate projectile", "The unit family uses its own attack tables rather than equipped-weapon tables."),
                ("Reach (Wave)", "The Dilophosaurus bystander contact includes wave-step falloff."),
            }));

            doc.Blocks.Add(H3("Compare attacks in Combat Studio"));
            doc.Blocks.Add(P("Use the wave-contact and falloff choices to inspect bystander damage. The preview calculates complete hits; use a live playtest to check movement, geometry and targets."));
            doc.Blocks.Add(P("Use a live playtest to check battle performance on the target map."));

            return doc;
        }

        /// <summary>
        /// Items page: a title, a one-line summary and a bullet list, with no section headings.
        /// </summary>
        public static FlowDocument BuildItemsGuide()
        {
            var doc = DocBase();

            doc.Blocks.Add(H2("Items & stacking"));
            doc.Blocks.Add(P("In Jurassic War, most items do not stack. Food-type items are the main exception."));

            doc.Blocks.Add(Bullets(
                "Most items: do NOT stack. Carrying duplicates uses separate inventory slots.",
                "Food items: can stack (some food counters can exceed 255, stored as 2 bytes in saves).",
                "Consumables (e.g., water pail / apple / herb-like items): used once, then the slot is cleared.",
                "Weapons/shields can exist in inventory without being equipped; equip state is stored separately."));

            return doc;
        }

        /// <summary>
        /// Object-record page: a title, a paragraph and bullets describing the block that holds
        /// placed units and buildings.
        /// </summary>
        public static FlowDocument BuildObGuide()
        {
            var doc = DocBase();

            doc.Blocks.Add(H2("Units & buildings (OB block)"));
            doc.Blocks.Add(P("Map unit/building instances are stored in the OB block. The editor reads these entries to show placed objects."));

            doc.Blocks.Add(Bullets(
                "OB entries are fixed-size records (known to be 96 bytes per unit).",
                "Fields include: unit/building ID, tribe, core stats, coordinates, orders/targets, and inventory/equipment slots.",
                "Use the inspector for decoded fields. The raw view shows original bytes; changing unknown fields can produce invalid maps."));

            return doc;
        }

        /// <summary>
        /// Map-file page: one paragraph on tagged blocks, then bullets naming the block tags and a
        /// validation tip.
        /// </summary>
        public static FlowDocument BuildTrcGuide()
        {
            var doc = DocBase();

            doc.Blocks.Add(H2("TRC maps & blocks"));
            doc.Blocks.Add(P(".TRC files contain maps stored as a sequence of tagged blocks. The editor locates and parses blocks by header tags and expected sizes."));

            doc.Blocks.Add(Bullets(
                "GI stores map dimensions and scenario metadata. OB stores objects, OI stores ground items, and BG stores terrain tiles and scenery IDs.",
                "Difficulty variants can store different default stats and placements.",
                "When reverse engineering: always validate block sizes against known map dimensions."));

            return doc;
        }

        /// <summary>
        /// Saved-game import page. The title and steps come first as bullets, then an H3 section on
        /// saving the imported document.
        /// </summary>
        public static FlowDocument SavegamesGuide()
        {
            var doc = DocBase();

            doc.Blocks.Add(H2("Importing a saved-game map"));
            doc.Blocks.Add(Bullets(
                "Choose File → Game asset folder… and select the original GAME folder if it is not already configured.",
                "Choose File → Import savegame map… to extract the saved map into a new editable document.",
                "Save the imported document as a .jwmap. This does not overwrite or resume the original saved game."));

            doc.Blocks.Add(H3("Save your document"));
            doc.Blocks.Add(P("Recovery snapshots do not replace saving the document. Use File → Save or Save map as… to keep your edits."));
            doc.Blocks.Add(P("Use Install in game or Test in game when you are ready to try the saved document in the native game."));

            return doc;
        }

        /// <summary>
        /// General tips page: a title followed by a single bullet list.
        /// </summary>
        public static FlowDocument BuildEditorTipsGuide()
        {
            var doc = DocBase();

            doc.Blocks.Add(H2("Editor tips"));
            doc.Blocks.Add(Bullets(
                "When testing map edits: compare in-game behavior against editor values (especially for stats and food).",
                "If a map looks correct but behaves differently, check difficulty-specific data.",
                "Save a separate version before large changes and check the map before sharing it.",
                "Keep original archives backed up before batch edits."));

            return doc;
        }
    }
}
