namespace CaptainsDeck.Core.Sorting;

/// <summary>One contiguous run of entries that belong together by date, size or kind.</summary>
/// <param name="Start">Index into the sorted entry list.</param>
public readonly record struct ItemGroup(int Start, int Count, string Title);
