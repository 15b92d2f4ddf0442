/*
 * Declares DiffKind and MergeChoice, whose zero defaults are Same and None.
 */
namespace CaptainsDeck.Core.Diff;

public enum DiffKind { Same, Changed, Removed, Added }

public enum MergeChoice { None, TakeLeft, TakeRight }
