/*
 * Declares PackFormat with Zip as its zero default, then Tar, TarGz and SevenZip.
 */
namespace CaptainsDeck.Core.Packing;

public enum PackFormat { Zip, Tar, TarGz, SevenZip }
