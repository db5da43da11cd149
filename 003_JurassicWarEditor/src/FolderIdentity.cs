using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace JurassicWar.Editor;

/// <summary>
/// An open handle on a document's folder. Windows keeps the handle on the same folder when it is
/// renamed or moved, so the handle's final path tells where the folder went. The handle shares read,
/// write and delete, so it never stops the author from moving or removing the folder.
/// </summary>
internal sealed class FolderIdentity : IDisposable
{
    private const uint FileShareAll = 0x1 | 0x2 | 0x4, OpenExisting = 3, BackupSemantics = 0x02000000;
    private readonly SafeFileHandle _handle;

    private FolderIdentity(SafeFileHandle handle, string path) => (_handle, Path) = (handle, path);

    /// <summary>The folder's path when it was opened or last followed.</summary>
    internal string Path { get; private set; }

    /// <summary>Null where the folder cannot be opened, or off Windows, where nothing is followed.</summary>
    internal static FolderIdentity? Open(string folder)
    {
        if (!OperatingSystem.IsWindows() || !Directory.Exists(folder)) return null;
        // A folder opens only with backup semantics; no access right is asked for.
        var handle = CreateFileW(System.IO.Path.GetFullPath(folder), 0, FileShareAll, 0, OpenExisting, BackupSemantics, 0);
        if (handle.IsInvalid) { handle.Dispose(); return null; }
        return new(handle, System.IO.Path.GetFullPath(folder));
    }

    /// <summary>
    /// The folder's path now, or null when it can no longer be read (for example it was deleted or its
    /// drive removed). A path that changed is remembered as the new Path.
    /// </summary>
    internal string? Follow()
    {
        if (_handle.IsClosed) return null;
        var buffer = new StringBuilder(1024);
        int length = GetFinalPathNameByHandleW(_handle, buffer, buffer.Capacity, 0);
        if (length <= 0 || length >= buffer.Capacity) return null;
        var path = buffer.ToString();
        // The final path carries the \\?\ prefix (\\?\UNC\ for a share); the document paths do not.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) path = @"\\" + path[8..];
        else if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) path = path[4..];
        // A folder deleted while its handle is open still has a final path, but no longer opens by it.
        if (!Directory.Exists(path)) return null;
        return Path = path;
    }

    public void Dispose() => _handle.Dispose();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security,
        uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, int length, uint flags);
}
