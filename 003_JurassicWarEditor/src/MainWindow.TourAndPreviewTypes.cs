/*
 * Nested helper types for the main window: an adorner that highlights a control during a tour,
 * records that carry prepared map data and preview data, a natural-order string comparer, and a
 * cross-process lock around the prefab library. The types do not call each other.
 * PreparedMapDocument and PrefabLibraryLock167 must be disposed once their work is done, so that
 * the pins or the mutex they hold are released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Models;

#nullable enable
namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Draws a gold rounded outline with a faint warm fill over the whole render size of the
    /// adorned element.
    /// </summary>
    private sealed class TourHighlight : Adorner
    {
        public TourHighlight(UIElement element) : base(element)
        {
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(25, 255, 212, 166)), new Pen(Brushes.Gold, 3), new Rect(base.AdornedElement.RenderSize), 4, 4);
        }
    }
    /// <summary>
    /// Dispose releases only RecoveryPins; the file, project, packs and sprites are left untouched.
    /// </summary>
    private sealed record PreparedMapDocument(CustomMapFile File, ProjectData Project, CustomAssetPack[] Packs, TrsSheet Sprites, IDisposable RecoveryPins) : IDisposable
    {
        public void Dispose()
        {
            RecoveryPins.Dispose();
        }
    }
    internal sealed record PortraitAnimationImport(List<byte[]> Frames, int FrameWidth, int FrameHeight, int FrameMs, bool Loop, string Name);
    private sealed class NaturalOrder169 : IComparer<string>
    {
        internal static readonly NaturalOrder169 Instance = new NaturalOrder169();
        /// <summary>
        /// Null is treated as an empty string. Runs of digits compare by numeric value, so "map2"
        /// sorts before "map10". Other characters compare case-insensitively by their
        /// upper-invariant form.
        /// </summary>
        public int Compare(string? a, string? b)
        {
            if (a is null)
            {
                a = "";
            }
            if (b is null)
            {
                b = "";
            }
            int num = 0;
            int num2 = 0;
            while (num < a.Length && num2 < b.Length)
            {
                if (char.IsDigit(a[num]) && char.IsDigit(b[num2]))
                {
                    int num3 = num;
                    int num4 = num2;
                    while (num < a.Length && char.IsDigit(a[num]))
                    {
                        num++;
                    }
                    while (num2 < b.Length && char.IsDigit(b[num2]))
                    {
                        num2++;
                    }
                    // Leading zeros are trimmed, so "007" and "7" count as equal and the
                    // comparison moves on to the characters after them.
                    string text = a[num3..num].TrimStart('0');
                    string text2 = b[num4..num2].TrimStart('0');
                    // Comparing length first, then ordinal text, orders runs of any length without
                    // parsing them, so long digit runs cannot overflow.
                    int ordinal = ((text.Length != text2.Length) ? text.Length.CompareTo(text2.Length) : string.CompareOrdinal(text, text2));
                    if (ordinal != 0)
                    {
                        return ordinal;
                    }
                    continue;
                }
                int num5 = char.ToUpperInvariant(a[num]).CompareTo(char.ToUpperInvariant(b[num2]));
                if (num5 != 0)
                {
                    return num5;
                }
                num++;
                num2++;
            }
            // When one string runs out first, the one with fewer characters left sorts first, so
            // "map" comes before "map1".
            return (a.Length - num).CompareTo(b.Length - num2);
        }
    }
    private sealed partial class PreviewLibrary
    {
        private readonly TrcArchive _tiles;
        private readonly PwarPalette _palette;
        public string Folder { get; }
    }
    private sealed class PrefabLibraryLock167 : IDisposable
    {
        private readonly Mutex _mutex;
        public PrefabLibraryLock167(string path)
        {
            // The mutex name is a hash of the upper-cased full path, so different spellings of the
            // same folder map to one machine-wide mutex.
            string value = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));
            _mutex = new Mutex(initiallyOwned: false, "Global\\JurassicWarEditor-Prefabs-" + value);
            bool flag;
            try
            {
                // Waits at most five seconds. An abandoned mutex counts as acquired because
                // ownership passes to this thread.
                flag = _mutex.WaitOne(TimeSpan.FromSeconds(5.0));
            }
            catch (AbandonedMutexException)
            {
                flag = true;
            }
            catch
            {
                // Any other failure disposes the mutex before rethrowing, so no handle leaks from
                // a failed constructor.
                _mutex.Dispose();
                throw;
            }
            if (!flag)
            {
                _mutex.Dispose();
                throw new IOException("Another World Studio window is still saving the prefab library. Try again shortly.");
            }
        }

        public void Dispose()
        {
            // ReleaseMutex must run on the thread that acquired the mutex in the constructor.
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
    private sealed record RecentWorldPreview(string Title, string Detail, BitmapSource Image, string Status);
    private sealed record RecentWorldCardView(string Path, Image Image, TextBlock Detail, TextBlock Status, TextBlock Placeholder, MenuItem Open, MenuItem Folder);
}
