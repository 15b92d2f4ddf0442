using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;

namespace CaptainsDeck.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Sequential layout keeps fields in native GUITHREADINFO order; cbSize must be set to the
    /// struct size before use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        public int cbSize;
        public uint flags;
        public nint hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
        public int left, top, right, bottom;
    }

    /// <summary>Background loop: check for updates shortly after launch, then every 6 h while enabled.</summary>
    private async Task UpdateLoopAsync()
    {
        await CheckForUpdatesAsync(TimeSpan.FromSeconds(3));
        while (true)
        {
            // The setting is re-read each cycle, so switching checks on or off takes effect
            // without a restart.
            await Task.Delay(TimeSpan.FromHours(6));
            // Skip while an update is already known to be available.
            if (_settings.Current.CheckForUpdates && _updates.AvailableVersion == null)
                await CheckForUpdatesAsync();
        }
    }
}
