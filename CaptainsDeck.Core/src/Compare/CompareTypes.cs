/*
 * Declares the comparison results and sync directions that FolderCompare works with.
 */
namespace CaptainsDeck.Core.Compare;

public enum CompareState { Equal, OnlyLeft, OnlyRight, LeftNewer, RightNewer, SizeDiffers }

public enum SyncDirection { LeftToRight, RightToLeft, Both }
