/*
 * Declares data-only types nested in the editor window: a map edit snapshot kept in undo and redo
 * lists, unit and object placement records, a tileset paste remap, a selectable item option, and
 * item and list summary records; none of them holds logic of its own.
 */
using JurassicWar.Core;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    // ---------- Edit snapshots / undo-redo ----------
    sealed record MapEditSnapshot(
        string MapKey,
        byte[] Ob,
        byte[] Oi,
        byte[] Om,
        byte[] Bi,
        byte[] Bg,
        byte[] Mo,
        byte[]? Gi,
        string Metadata,
        string Project,
        byte[]? Si = null,
        byte[]? Ev = null);

    /// <summary>
    /// Both lists are readonly fields, so the list instances are never replaced; only their
    /// contents change.
    /// </summary>
    sealed class UndoRedoState
    {
        public readonly System.Collections.Generic.List<MapEditSnapshot> Undo = new();
        public readonly System.Collections.Generic.List<MapEditSnapshot> Redo = new();
    }

    /// <summary>
    /// When omitted, AssetId is Guid.Empty and ExplicitOriginal is false; pixel coordinates are
    /// limited to 0..65535 by ushort.
    /// </summary>
    record UnitInfo(byte Id, byte Tribe, ushort Xpx, ushort Ypx, Guid AssetId = default, bool ExplicitOriginal = false);
    record ObInfo(int Index, byte Id, byte Tribe, byte SpawnFlag, int XTile, int YTile);

    sealed record TilesetPasteRemap(int[] BaseBySource, ushort[] FlipXorBySource);

    // ---------- Items ----------
    sealed class ItemOption
    {
        public bool IsAuthoredName { get; init; }

        public string Name { get; init; } = "";

        public int Id { get; init; }

        public Func<ImageSource?>? LoadImage { get; init; }

        /// <summary>
        /// Each read calls LoadImage again, with no caching, and yields null when no loader is set.
        /// </summary>
        public ImageSource? Image => LoadImage?.Invoke();
    }
    /// <summary>
    /// X and Y are bytes, so they range over 0..255, and Amount tops out at 65535.
    /// </summary>
    sealed record GItem(byte Id, byte X, byte Y, ushort Amount, int OiOffset);
    sealed record OiListSummary(
        int HeadOffset,
        int TailOffset,
        int NodeCount,
        int ZeroCount,
        int NonZeroCount,
        int ValidItemCount);
}
