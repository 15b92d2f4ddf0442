using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using CaptainsDeck.App.Diagnostics;

namespace CaptainsDeck.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Has a default value, so reads before OnLaunched see empty options rather than null.
        /// </summary>
        public static AppOptions Options { get; private set; } = new AppOptions();

        private MainWindow? _window;
        private readonly List<DateTime> _failures = new();

        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            // Pin the WebView2 user-data folder to LocalAppData up front, which
            // is writable for every user and survives updates. Must be set before
            // any WebView2 is created.
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptainsDeck", "WebView2"));

            UnhandledException += (_, e) =>
            {
                AppLog.Crash("xaml", e.Exception);
                // Repeated failures inside a short window mean something is wedged,
                // and handling every one would just spin. Past three in ten seconds
                // the crash is real.
                var now = DateTime.UtcNow;
                // Prune before adding, so the count covers only the ten seconds up to now and the
                // list stays small.
                _failures.RemoveAll(t => now - t > TimeSpan.FromSeconds(10));
                _failures.Add(now);

                var window = _window;
                // Before the window exists or has started, the error is logged but left unhandled.
                // On the fourth failure within ten seconds, it also falls through unhandled: for
                // example, failures at 0, 2, 4 and 6 seconds.
                if (window is null || !window.IsStarted || _failures.Count > 3) return;

                // Report the problem and carry on rather than killing a working session.
                e.Handled = true;
                window.ReportProblem(e.Exception);
            };
            // This handler can only log, and an exception object that is not an Exception is not
            // logged.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            { if (e.ExceptionObject is Exception ex) AppLog.Crash("domain", ex); };
            // Logged and then marked observed, so it is treated as handled.
            TaskScheduler.UnobservedTaskException += (_, e) =>
            { AppLog.Crash("task", e.Exception); e.SetObserved(); };

            InitializeComponent();
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            // Skip(1) drops the executable path, which is the first element.
            Options = AppOptions.Parse(Environment.GetCommandLineArgs().Skip(1).ToArray());
            AppLog.Info($"launch pid={Environment.ProcessId} args={string.Join(' ', Environment.GetCommandLineArgs().Skip(1))}");
            _window = new MainWindow(Options);
            _window.Activate();
            // Start minimized when asked to.
            if (Options.Minimized && _window.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter o)
                o.Minimize();

            // A second launch hands its command line here rather than starting
            // a second window.
            var window = _window;
            SingleInstance.Activated += args2 =>
                UiSafe.SafeEnqueue(window.DispatcherQueue, () => window.OnActivatedAgainAsync(AppOptions.Parse(args2)));
        }
    }
}
