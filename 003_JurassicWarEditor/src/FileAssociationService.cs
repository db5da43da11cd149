using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace JurassicWar.Editor;

/// <summary>
/// Per-user double-click opening of the studio's documents, kept under HKEY_CURRENT_USER so no
/// administrator rights are needed. Windows reserves the final default choice (UserChoice) for the
/// user, so registration offers the studio and Windows settings confirm it.
/// </summary>
internal static class FileAssociationService
{
    private const string ProgIdPrefix = "JurassicWar.WorldStudio.";
    private const string ApplicationKey = @"Software\Classes\Applications\JurassicWar.Editor.exe";
    private const string FileExtsKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\";

    /// <summary>Windows settings page where the user picks default apps.</summary>
    internal static Uri DefaultAppsUri { get; } = new("ms-settings:defaultapps");

    /// <summary>What Windows holds for one extension, read back for the setup window.</summary>
    internal sealed record AssociationState(string Extension, string? UserChoice, string? DefaultProgram, bool OfferedByStudio);

    private static string ProgId(StudioDocumentType type) => ProgIdPrefix + type.Extension.TrimStart('.');

    private static string OpenCommand(string executable) => "\"" + Path.GetFullPath(executable) + "\" \"%1\"";

    internal static void Register(string executable)
    {
        string command = OpenCommand(executable);
        foreach (var type in DocumentShell.Types)
        {
            string progId = ProgId(type);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId))
            {
                key.SetValue("", type.Name);
                using var icon = key.CreateSubKey("DefaultIcon");
                icon.SetValue("", "\"" + Path.GetFullPath(executable) + "\",0");
                using var open = key.CreateSubKey(@"shell\open\command");
                open.SetValue("", command);
            }
            using (var extension = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + type.Extension))
            {
                extension.SetValue("", progId);
                using var offers = extension.CreateSubKey("OpenWithProgids");
                offers.SetValue(progId, Array.Empty<byte>(), RegistryValueKind.None);
            }
        }
        // The Applications key makes the studio appear in "Open with" for exactly these types.
        using (var application = Registry.CurrentUser.CreateSubKey(ApplicationKey))
        {
            application.SetValue("FriendlyAppName", "Jurassic War World Studio");
            using var open = application.CreateSubKey(@"shell\open\command");
            open.SetValue("", command);
            using var supported = application.CreateSubKey("SupportedTypes");
            foreach (var type in DocumentShell.Types) supported.SetValue(type.Extension, "");
        }
        NotifyShell();
    }

    /// <summary>Removes only what Register wrote; an extension default pointing elsewhere is left alone.</summary>
    internal static void Unregister()
    {
        foreach (var type in DocumentShell.Types)
        {
            string progId = ProgId(type);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + progId, false);
            using var extension = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + type.Extension, true);
            if (extension is null) continue;
            if (string.Equals(extension.GetValue("") as string, progId, StringComparison.OrdinalIgnoreCase))
                extension.DeleteValue("", false);
            using var offers = extension.OpenSubKey("OpenWithProgids", true);
            offers?.DeleteValue(progId, false);
        }
        Registry.CurrentUser.DeleteSubKeyTree(ApplicationKey, false);
        NotifyShell();
    }

    /// <summary>The open command of the first registered type, or null when the studio is not registered.</summary>
    internal static string? RegisteredCommand()
    {
        foreach (var type in DocumentShell.Types)
        {
            using var open = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ProgId(type) + @"\shell\open\command");
            if (open?.GetValue("") is string command && command.Length > 0) return command;
        }
        return null;
    }

    /// <summary>True when the registered command starts another executable than this studio's.</summary>
    internal static bool IsStale(string executable, string registeredCommand) =>
        !string.Equals(registeredCommand, OpenCommand(executable), StringComparison.OrdinalIgnoreCase);

    internal static IReadOnlyList<AssociationState> Inspect()
    {
        var states = new List<AssociationState>();
        foreach (var type in DocumentShell.Types)
        {
            using var choice = Registry.CurrentUser.OpenSubKey(FileExtsKey + type.Extension + @"\UserChoice");
            using var extension = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + type.Extension);
            using var offers = extension?.OpenSubKey("OpenWithProgids");
            states.Add(new AssociationState(
                type.Extension,
                choice?.GetValue("ProgId") as string,
                extension?.GetValue("") as string,
                offers?.GetValueNames().Contains(ProgId(type), StringComparer.OrdinalIgnoreCase) == true));
        }
        return states;
    }

    // SHCNE_ASSOCCHANGED: Explorer re-reads associations without a sign-out.
    private static void NotifyShell() => SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
