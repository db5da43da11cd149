/*
 * Sets up and runs the editor application. The static constructor registers code-page encodings
 * and initializes window layout and localization before any instance exists. OnStartup installs
 * crash handling, then takes one of two paths. With the registration flag, it registers file
 * associations and exits with code 0 or 1. Otherwise it configures localization from the
 * arguments, shows the main window, and may attach a one-time file-opening setup offer for after
 * the first render.
 */
using JurassicWar.Editor.Localization;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Runtime.ExceptionServices;
using SkiaSharp;

namespace JurassicWar.Editor;

public partial class App : Application
{
    static App()
    {
        // Legacy code-page encodings are not available in .NET Core until this provider is
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        StudioWindowLayout.Initialize();
        EditorLocalization.Initialize();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        CrashSafety.Install(this);
        // Registration mode skips localization configuration and window creation entirely and
        // returns without showing any UI.
        if (e.Args.Contains("--register-file-associations"))
        {
            try
            {
                FileAssociationService.Register(Path.Combine(AppContext.BaseDirectory, "JurassicWar.Editor.exe"));
                Shutdown();
            }
            catch (Exception ex)
            {
                CrashSafety.WriteLog("Document registration failed", ex);
                Shutdown(1);
            }

            return;
        }
        EditorLocalization.Configure(e.Args);
        base.OnStartup(e);
        MainWindow = new MainWindow();
        // The assembly check limits the offer to when this editor is itself the entry executable,
        // not when App is hosted by another assembly.
        if (ShouldOfferFileOpeningSetup(e.Args, System.Reflection.Assembly.GetEntryAssembly() == typeof(App).Assembly))
            MainWindow.ContentRendered += OfferFileOpeningSetup;
        MainWindow.Show();
    }

    internal static bool ShouldOfferFileOpeningSetup(string[] arguments, bool editorExecutable)
        => editorExecutable
            && !arguments.Any(arg => arg is "--register-file-associations"
                or "--creation-guides" or "--campaign-guide")
            && SafeOpenedFileOwner(arguments);

    private static bool SafeOpenedFileOwner(string[] arguments)
    {
        try
        {
            // A null result means no document was named on the command line; a parse exception
            // suppresses the offer instead of failing startup.
            return DocumentShell.ParseArguments(arguments) is null;
        }
        catch
        {
            return false;
        }
    }

    private void OfferFileOpeningSetup(object? sender, EventArgs e)
    {
        if (sender is not Window owner)
            return;
        // Unsubscribing first makes the offer a one-shot, even if the window renders again.
        owner.ContentRendered -= OfferFileOpeningSetup;
        try
        {
            if (FileOpeningSetup.ShouldOffer())
                new FileOpeningSetupWindow(owner, offeredAfterInstall: true).ShowDialog();
        }
        catch (Exception ex)
        {
            // Setup errors are logged and swallowed so the already-shown editor keeps running.
            CrashSafety.WriteLog("File opening setup offer failed", ex);
        }
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        // Treat any unresolved document prompt as cancellation rather than losing it.
        foreach (var window in Windows.OfType<MainWindow>().ToArray())
            if (!window.QuerySessionEnd()) e.Cancel = true;
    }
}
