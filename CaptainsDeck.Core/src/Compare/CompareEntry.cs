/*
 * Pairs a name's optional left and right items with their comparison state.
 */
using CaptainsDeck.Core.Models;

namespace CaptainsDeck.Core.Compare;

public sealed record CompareEntry(string Name, bool IsDirectory, FileItem? Left, FileItem? Right,
                                  CompareState State);
