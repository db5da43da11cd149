/*
 * Deletes per-playtest snapshot folders under a temp root, and the editor profile files a playtest
 * leaves in a game's Profiles folder. When a removal cannot finish, it leaves a small receipt file
 * behind. Removals run on the thread pool and report success as a bool. The two retry methods scan
 * for receipts and run the same removal again for each id a receipt names. A receipt counts only
 * if its name holds a 32-hex-digit GUID and its bytes equal the matching content string exactly;
 * paths that are reparse points are never deleted.
 */
using System.IO;

namespace JurassicWar.Editor;

internal static class PlaytestSnapshotCleanup
{
    private const string ReceiptPrefix = ".retired-";
    private const string ReceiptSuffix = ".jwsnapshot";
    private const string ReceiptContent = "JurassicWar.MapStudio.RetiredPlaytest.v1";
    private const string ProfileReceiptPrefix = ".retired-editor-";
    private const string ProfileReceiptSuffix = ".jwsnapshot";
    private const string ProfileReceiptContent = "JurassicWar.MapStudio.RetiredPlaytestProfile.v1";
    /// <summary>
    /// Recomputed on each read, so it follows the current temp path.
    /// </summary>
    private static string Root => Path.GetFullPath(Path.Combine(Path.GetTempPath(), "JWStudioPlaytests"));
    private static bool Owned(string folder, out string full, out string receipt)
    {
        full = Path.GetFullPath(folder); receipt = "";
        // Only a direct child of Root named by a GUID in "N" form (32 hex digits, no dashes)
        // qualifies, so deeper or otherwise named folders are refused before anything is touched.
        if (!string.Equals(Path.GetDirectoryName(full), Root, StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(Path.GetFileName(full), "N", out _)) return false;
        receipt = Path.Combine(Root, ReceiptPrefix + Path.GetFileName(full) + ReceiptSuffix);
        // Also true when Root is absent, so Retire then finds neither folder nor receipt and
        // reports success.
        return !Directory.Exists(Root) || (File.GetAttributes(Root) & FileAttributes.ReparsePoint) == 0;
    }
    /// <summary>
    /// The task's result is false when the folder is not owned or could not be fully deleted.
    /// </summary>
    internal static Task<bool> RetireAsync(string folder) => Task.Run(() => Retire(folder));
    private static bool Retire(string folder)
    {
        string full, receipt;
        try { if (!Owned(folder, out full, out receipt)) return false;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        // The folder goes before its receipt, so if the folder delete throws, the receipt stays or
        // is created below for RetryDeferredAsync to find.
        try { if (Directory.Exists(full)) { if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) return false; Directory.Delete(full, true); } if (File.Exists(receipt) && (File.GetAttributes(receipt) & FileAttributes.ReparsePoint) == 0) File.Delete(receipt); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // CreateNew leaves an existing receipt untouched; a failed receipt write is swallowed
            // and the call still returns false.
            try { if (File.Exists(receipt)) { if ((File.GetAttributes(receipt) & FileAttributes.ReparsePoint) != 0) return false; } else { using var s = new FileStream(receipt, FileMode.CreateNew, FileAccess.Write, FileShare.Read); s.Write(System.Text.Encoding.UTF8.GetBytes(ReceiptContent)); } } catch (Exception ignored) when (ignored is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    /// <summary>
    /// Nine retries allow up to ten delete attempts on the receipt with 500 ms between them, about
    /// 4.5 seconds, before the result is false.
    /// </summary>
    internal static Task<bool> RemoveProfileAsync(string game, string id) => Task.Run(() => RemoveProfileCoreAsync(game, id, 9));
    /// <summary>
    /// The length is compared first so a large file is never read; the text must then match
    /// exactly.
    /// </summary>
    private static bool IsProfileReceipt(string receipt) => (File.GetAttributes(receipt) & FileAttributes.ReparsePoint) == 0 && new FileInfo(receipt).Length == System.Text.Encoding.UTF8.GetByteCount(ProfileReceiptContent) && File.ReadAllText(receipt) == ProfileReceiptContent;
    private static async Task<bool> RemoveProfileCoreAsync(string game, string id, int retries)
    {
        // The playtest starts the game with --profile editor-<id>, so that is the profile file's name (as the receipt's).
        string full = Path.GetFullPath(game), folder = Path.Combine(full, "Profiles"), live = Path.Combine(folder, "editor-" + id + ".jwstudio")
            , receipt = Path.Combine(folder, ProfileReceiptPrefix + id + ProfileReceiptSuffix);
        try { if (!Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return false;
            // The exclusive open only tests for a lock: a profile held open elsewhere is left
            // alone and gets no receipt. The receipt is written before the delete so an
            // interrupted or failed removal stays marked (the loop below would remove the mark).
            if (File.Exists(live)) { var attrs = File.GetAttributes(live); if ((attrs & FileAttributes.ReparsePoint) != 0) return false; try { var fs = new FileStream(live, FileMode.Open, FileAccess.ReadWrite, FileShare.None); fs.Dispose(); } catch (IOException) { return false; } try { File.WriteAllText(receipt, ProfileReceiptContent); File.Delete(live); } catch (IOException) { return false; } }
            // A receipt whose content does not match is left in place and the call returns false.
            if (!File.Exists(live) && !File.Exists(receipt)) File.WriteAllText(receipt, ProfileReceiptContent);
            else if (File.Exists(receipt) && !IsProfileReceipt(receipt)) return false;
            // An IOException while attempt is below retries is swallowed and followed by a wait;
            // at retries it escapes to the outer catch. With retries 0, one failed delete ends the
            // call.
            for (int attempt = 0; File.Exists(receipt); attempt++) { try { File.Delete(receipt); return true; } catch (IOException) when (attempt < retries) { } catch (UnauthorizedAccessException) { return false; } await Task.Delay(500); } return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    internal static Task RetryRetiredProfilesAsync(string game) => Task.Run(async () => {
        try { string folder = Path.Combine(Path.GetFullPath(game), "Profiles"); if (!Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return;
            // ToArray takes the list before any receipt is deleted. The slice drops the
            // 16-character prefix and 11-character suffix, leaving the 32 hex digits that must
            // parse as a GUID.
            foreach (string receipt in Directory.EnumerateFiles(folder, ProfileReceiptPrefix + "*" + ProfileReceiptSuffix).ToArray()) { string id = Path.GetFileName(receipt)[ProfileReceiptPrefix.Length..^ProfileReceiptSuffix.Length]; if (!Guid.TryParseExact(id, "N", out _)) continue;
            // A failure on one receipt is swallowed so the rest are still tried.
            try { if (!IsProfileReceipt(receipt)) continue; await RemoveProfileCoreAsync(game, id, 0); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
    });
    internal static Task RetryDeferredAsync() => Task.Run(() => {
        try { if (!Directory.Exists(Root) || (File.GetAttributes(Root) & FileAttributes.ReparsePoint) != 0) return;
            // The 9-character prefix and 11-character suffix are cut off to recover the folder
            // name.
            foreach (string receipt in Directory.EnumerateFiles(Root, ReceiptPrefix + "*" + ReceiptSuffix).ToArray()) { string id = Path.GetFileName(receipt)[ReceiptPrefix.Length..^ReceiptSuffix.Length]; if (!Guid.TryParseExact(id, "N", out _) || (File.GetAttributes(receipt) & FileAttributes.ReparsePoint) != 0) continue;
                // Retire's result is ignored; a retry that fails again leaves the receipt for the
                // next run.
                try { if (new FileInfo(receipt).Length != System.Text.Encoding.UTF8.GetByteCount(ReceiptContent) || File.ReadAllText(receipt) != ReceiptContent) continue; Retire(Path.Combine(Root, id)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    });
}
