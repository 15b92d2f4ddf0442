namespace CaptainsDeck.App;

/// <summary>
/// The retro themes' "bleeps and boops": short PC-speaker style tunes after an operation, played
/// through the system beep off the UI thread. Off unless the setting turns it on.
/// </summary>
public static class RetroSounds
{
    public enum Kind { Copied, Error, Move, Delete, Copy }

    public static bool Enabled { get; set; }

    public static void Play(Kind kind)
    {
        if (!Enabled || !OperatingSystem.IsWindows()) return;
        // Frequency in Hz and length in ms of each note.
        (int Hz, int Ms)[] tune = kind switch
        {
            Kind.Error => [(220, 160), (165, 260)],
            Kind.Delete => [(660, 60), (440, 60), (220, 90)],
            Kind.Move => [(523, 60), (784, 90)],
            Kind.Copy => [(784, 60), (1046, 90)],
            _ => [(880, 50), (1175, 50), (1568, 80)],
        };
        _ = Task.Run(() =>
        {
            foreach (var (hz, ms) in tune) Console.Beep(hz, ms);
        });
    }
}
