/*
 * Holds the core library's name as a compile-time constant string.
 */
namespace CaptainsDeck.Core;

public static class CoreInfo
{
    public const string Name = "CaptainsDeck.Core";
}
