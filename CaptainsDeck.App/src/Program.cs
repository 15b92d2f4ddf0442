using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using Microsoft.UI.Xaml;
using WinRT;
using CaptainsDeck.Providers.Admin;
using CaptainsDeck.Providers.Local;
using Velopack;

namespace CaptainsDeck.App;

public static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Elevated helper mode: serve file ops for the app over a named pipe.
        if (args.Length > 0 && args[0] == "--admin-helper")
        {
            // The helper's result becomes the exit code; no Velopack, single-instance or UI setup
            // runs in this mode.
            Environment.Exit(AdminServer.MainAsync(args).GetAwaiter().GetResult());
            return;
        }

        // Finds the installed Windows App SDK runtime; without it nothing below can run. A missing
        // runtime offers its download and ends here with the failure's code.
        if (!Bootstrap.TryInitialize(Microsoft.WindowsAppSDK.Release.MajorMinor, Microsoft.WindowsAppSDK.Release.VersionTag,
                new PackageVersion(Microsoft.WindowsAppSDK.Runtime.Version.UInt64), Bootstrap.InitializeOptions.OnNoMatch_ShowUI, out int hr))
        {
            Environment.Exit(hr);
        }

        // Velopack must init early so install/update/uninstall hooks run.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback((_) =>
            {
                // Each step is caught separately so one failure neither skips the other nor aborts
                // the uninstall.
                try { ExplorerIntegration.Remove(); } catch (Exception) { }
                try { StartWithWindows.Set(false); } catch (Exception) { }
            })
            .Run();

        // Must precede the first WinRT call, the AppInstance lookup below. Setting
        // CD_SINGLE_INSTANCE to 0 lets several copies run.
        ComWrappersSupport.InitializeComWrappers();
        // Single-instance: a second launch just tells the running one to appear.
        if (Environment.GetEnvironmentVariable("CD_SINGLE_INSTANCE") != "0" && SingleInstance.RedirectIfRunning()) return;

        // Opt the process into dark popup menus; must run before any window or menu exists.
        Interop.ShellContextMenu.AllowDarkMenus();

        Application.Start(p =>
        {
            // Window creation etc. crashes without a SynchronizationContext that pumps the DispatcherQueue.
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
