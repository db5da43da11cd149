/*
 * Declares nested record types the editor window uses as plain data: a value-equal asset key, a
 * selection item with relative X/Y and an optional payload, a unit record of stats and equipment
 * lists, and a field-offset description.
 */
using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using JurassicWar.Core;
using JurassicWar.Render;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Path = System.IO.Path;

namespace JurassicWar.Editor;

// ——————————————————————————————————————————————————————————————————————
// JURASSIC WAR — Asset Editor
// ——————————————————————————————————————————————————————————————————————
public partial class MainWindow : Window
{
    /// <summary>
    /// As a record struct it compares by all five members, so two keys match only when kind, id,
    /// tribe, GUID and variant all agree.
    /// </summary>
    private readonly record struct AssetKey(AssetKind Kind, int Id, int Tribe = -1, Guid AssetId = default, int Variant = 0)
    {
        /// <summary>
        /// A three-argument call resolves here rather than to the primary constructor, giving
        /// Guid.Empty and variant 0, the same as the defaults.
        /// </summary>
        public AssetKey(AssetKind kind, int id, int tribe)
            : this(kind, id, tribe, Guid.Empty, 0)
        {
        }
    }

    private sealed record AssetSelectionItem(
        AssetKind Kind,
        int Id,
        int Tribe,
        int RelX,
        int RelY,
        byte[]? Payload = null,
        Guid AssetId = default)
    {
        /// <summary>
        /// Not positional, so it is set through an initializer, but it still takes part in equality
        /// and is copied by with-expressions.
        /// </summary>
        public bool ExplicitOriginal { get; init; }
    }

    // ---- Record --------------------------------------------------------
    public record UnitEntry(
        byte[] Payload, byte Id, byte TribeO, byte Tribe, ushort Xpx, ushort Ypx,
        byte HP, byte HPa, byte OP, byte DP, byte MP, byte MPa, byte VP,
        uint AbilityMask, ushort Food, List<int> Weapons, List<int> Shields, List<int> Consumables, List<int> Items)
    {
        /// <summary>
        /// These redeclarations replace the generated positional properties while keeping them
        /// init-only; the lists are stored by reference, not copied.
        /// </summary>
        public uint AbilityMask { get; init; } = AbilityMask;
        public byte MPa { get; init; } = MPa;
        public byte VP { get; init; } = VP;
        public ushort Food { get; init; } = Food;
        public List<int> Weapons { get; init; } = Weapons;
        public List<int> Shields { get; init; } = Shields;
        public List<int> Consumables { get; init; } = Consumables;
        public List<int> Items { get; init; } = Items;
        public Guid AssetId { get; init; } = Guid.Empty;
        /// <summary>
        /// Not in the constructor; stays -1 unless an initializer sets it.
        /// </summary>
        public int Offset { get; init; } = -1;
    }

    // OB field-offset map (byte position -> field meaning)
    private sealed record ObFieldDef(int Offset, int Size, string Name, string Notes);
}
