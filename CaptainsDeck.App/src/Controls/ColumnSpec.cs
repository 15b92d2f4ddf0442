using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Sorting;
using Microsoft.UI.Xaml;

namespace CaptainsDeck.App.Controls;

/// <param name="Title">Header text; empty for the icon column.</param>
/// <param name="Width">Header/body column width; Snap() rounds pixel widths and grid-snaps character-cell sizes.</param>
public sealed record ColumnSpec(ColumnKind Kind, string Title, GridLength Width, TextAlignment Align, SortColumn? Sort)
{
    public const string FolderGlyph = "\uE8B7";
    public const string FileGlyph = "\uE7C3";
    public const string UpGlyph = "\uE74A";

    // Columns the user has hidden; the name columns can't be hidden.
    public static HashSet<ColumnKind> Hidden { get; } = new() {
        ColumnKind.Created, ColumnKind.Attributes };
    // Drag-resized widths, keyed by scope, family and column kind.
    public static Dictionary<string, double> CustomWidths { get; } = new(StringComparer.OrdinalIgnoreCase);
    // Saved column order (icon column excluded); empty means the shipped order.
    public static List<ColumnKind> Order { get; } = new();
    public static event Action? HiddenChanged;
    public static void SetHidden(ColumnKind kind, bool hidden)
    {
        if (kind is ColumnKind.Name or ColumnKind.BaseName)
            return;
        // Add and Remove return false when the set is unchanged, so listeners only hear about real
        // changes.
        if (hidden ? Hidden.Add(kind) : Hidden.Remove(kind))
            HiddenChanged?.Invoke();
    }

    // Drag-resize widths are kept per theme "family" (not per theme): "nc" (split name+extension), "modern" (pixel widths),
    // "mono" (monospaced font, character widths) and "mc" (retro).
    public static string Family(ThemeBrushes t) =>
        t.Def.SplitNameAndExtension ? "nc"
        : !t.IsRetro ? (!t.Def.UseMonospacedFont ? "modern" : "mono")
        : "mc";
    /// <summary>
    /// CustomWidths ignores case, so scopes differing only in case share widths.
    /// </summary>
    static string WidthKey(string scope, ThemeBrushes t, ColumnKind kind) => scope + ":" + Family(t) + ":" + kind;
    static string Prefix(string scope, ThemeBrushes t) => scope + ":" + Family(t) + ":";
    static bool CharGrid(ThemeBrushes t) => t.IsRetro || t.Def.UseMonospacedFont;
    // Pixel families round to whole pixels (at least 24); char-grid ones snap to whole font cells (at least 2).
    public static double Snap(ThemeBrushes t, double width) => !CharGrid(t) ? Math.Max(24, Math.Round(width))
        : Math.Ceiling(Math.Max(2, Math.Round((width - 10) / t.CharWidth)) * t.CharWidth + 10);
    public static event Action? WidthsChanged;
    /// <summary>Stores widths in pixels, or in character cells for char-grid families. Icon and name columns are skipped.</summary>
    public static void SetWidths(string scope, ThemeBrushes t, IEnumerable<(ColumnKind, double)> widths)
    {
        // Width lookups skip an empty scope, so widths stored under it would never be read.
        if (scope.Length == 0)
            return;
        var changed = false;
        foreach (var (k, w) in widths)
        {
            // Star or icon widths are never stored, so resizing those columns is not remembered.
            if (k is ColumnKind.Icon or ColumnKind.Name or ColumnKind.BaseName)
                continue;
            var px = Snap(t, w);
            CustomWidths[WidthKey(scope, t, k)] = CharGrid(t) ? Math.Round((px - 10) / t.CharWidth) : px;
            changed = true;
        }
        if (changed)
            WidthsChanged?.Invoke();
    }
    public static void SetWidth(string scope, ThemeBrushes t, ColumnKind kind, double width) => SetWidths(scope, t, new[] { (kind, width) });
    /// <summary>
    /// The trailing colon in the prefix keeps scope "a" from matching keys for scope "ab".
    /// </summary>
    public static bool HasCustomWidths(string scope, ThemeBrushes t) => CustomWidths.Keys.Any(k => k.StartsWith(Prefix(scope, t), StringComparison.OrdinalIgnoreCase));
    public static void ResetWidths(string scope, ThemeBrushes t)
    {
        // The keys are copied first, because removing from the dictionary while enumerating it
        // would throw.
        foreach (var k in CustomWidths.Keys.Where(k => k.StartsWith(Prefix(scope, t), StringComparison.OrdinalIgnoreCase)).ToList())
            CustomWidths.Remove(k);
        // This fires even when nothing was removed.
        WidthsChanged?.Invoke();
    }
    static List<ColumnSpec> WithCustomWidths(string scope, ThemeBrushes t, IEnumerable<ColumnSpec> cols) =>
        cols.Select(c => scope.Length > 0 && c.Width.IsAbsolute && c.Kind != ColumnKind.Icon && CustomWidths.TryGetValue(WidthKey(scope, t, c.Kind), out var w)
            // Stored widths are clamped to the same minimum Snap() applies.
            ? c with { Width = new GridLength(CharGrid(t) ? Math.Ceiling(Math.Max(2, w) * t.CharWidth + 10) : Math.Max(24, w)) }
            : c).ToList();
    /// <summary>The columns the user could show — the whole theme set (hidden ones included), in the saved order.</summary>
    public static IReadOnlyList<ColumnSpec> Available(ThemeBrushes t) => Ordered(For(t));
    // Applies the saved order; with no saved order, or a column the order doesn't know, the shipped order stays.
    static List<ColumnSpec> Ordered(IEnumerable<ColumnSpec> cols)
    {
        var l = cols.ToList();
        // A single shown kind missing from Order drops the whole saved order. Extra kinds in Order
        // are harmless, because IndexOf is only asked about kinds that are present.
        if (Order.Count == 0 || l.Any(c => c.Kind != ColumnKind.Icon && !Order.Contains(c.Kind)))
            return l;
        // The icon column sorts at -1, so it always stays first. OrderBy is stable, so equal keys
        // keep the shipped order.
        return l.OrderBy(c => c.Kind == ColumnKind.Icon ? -1 : Order.IndexOf(c.Kind)).ToList();
    }
    /// <summary>Moves a visible column one slot among the visible ones; the hidden ones are saved after them.</summary>
    public static void Move(ThemeBrushes t, ColumnKind kind, int delta)
    {
        // For(t, false) is already ordered and filtered, so the swap happens in display order. In
        // split themes this includes a hidden Extension column.
        var visible = For(t, false).Select(c => c.Kind).Where(k => k != ColumnKind.Icon).ToList();
        var i = visible.IndexOf(kind);
        var j = i + delta;
        // This is a no-op for a kind that isn't visible or when the move would leave either end.
        if (i < 0 || j < 0 || j >= visible.Count)
            return;
        (visible[i], visible[j]) = (visible[j], visible[i]);
        // Available() still reflects the previous Order, so hidden columns keep their saved
        // relative positions.
        var all = Available(t).Select(c => c.Kind).Where(k => k != ColumnKind.Icon).ToList();
        Order.Clear();
        Order.AddRange(visible);
        // Every available kind must be in Order, or Ordered() would discard the saved order on the
        // next build.
        Order.AddRange(all.Where(k => !visible.Contains(k)));
        // Order changes reuse HiddenChanged, so its listeners must rebuild the columns on either
        // kind of change.
        HiddenChanged?.Invoke();
    }
    /// <summary>The visible columns for the active theme, with custom widths applied for the given scope and,
    /// for git repositories, a Git column inserted after the name column.</summary>
    public static IReadOnlyList<ColumnSpec> For(ThemeBrushes t, bool git) => For(t, git, "");
    public static IReadOnlyList<ColumnSpec> For(ThemeBrushes t, bool git, string scope)
    {
        // Widths and order are applied before the Git column is added, so that column never takes
        // a custom width or a saved position.
        var cols = WithCustomWidths(scope, t, Ordered(For(t)))
            .Where(c => !Hidden.Contains(c.Kind) || (c.Kind == ColumnKind.Extension && t.Def.SplitNameAndExtension)).ToList();
        if (!git)
            return cols;
        // Anchor on the name column's kind rather than its position.
        var pos = cols.FindIndex(c => c.Kind is ColumnKind.Name or ColumnKind.BaseName) + 1;
        cols.Insert(pos, new ColumnSpec(ColumnKind.Git, t.IsRetro ? "G" : "Git",
            // Retro: room for two characters.
            new GridLength(t.IsRetro ? Math.Ceiling(t.CharWidth * 2 + 6) : 30), TextAlignment.Center, null));
        return cols;
    }
    public static IReadOnlyList<ColumnSpec> For(ThemeBrushes t)
    {
        // With CharWidth 7.2, Px(11) gives ceil(79.2 + 10) = 90px.
        var ch = t.CharWidth;
        GridLength Px(double chars) => new(Math.Ceiling(chars * ch + 10)); // char-cell column: N chars + 10px padding
        var star = new GridLength(1, GridUnitType.Star);
        if (t.Def.SplitNameAndExtension)
        {
            // Split name mode: Name, Ext, Size, Date and Time columns.
            return new[]
            {
                new ColumnSpec(ColumnKind.BaseName, "Name", star, TextAlignment.Left,   SortColumn.Name),
                new ColumnSpec(ColumnKind.Extension, "Ext", Px(4), TextAlignment.Left,  SortColumn.Extension),
                new ColumnSpec(ColumnKind.Size, "Size", Px(11), TextAlignment.Right,    SortColumn.Size),
                new ColumnSpec(ColumnKind.Date, "Date", Px(9), TextAlignment.Left,  SortColumn.Modified),
                new ColumnSpec(ColumnKind.Time, "Time", Px(6), TextAlignment.Left,  null),
            };
        }
        if (t.IsRetro)
        {
            // Retro: Name, an 8-char right-aligned Size and a 12-char ls -l style "Modify time" (Mar 02 18:46).
            return new[]
            {
                new ColumnSpec(ColumnKind.Name, "Name", star, TextAlignment.Left,   SortColumn.Name),
                new ColumnSpec(ColumnKind.McSize, "Size", Px(8), TextAlignment.Right,   SortColumn.Size),
                new ColumnSpec(ColumnKind.McTime, "Modify time", Px(12), TextAlignment.Left,  SortColumn.Modified),
            };
        }
        // Monospaced themes size columns in character cells; other themes use fixed pixel widths.
        var mono = t.Def.UseMonospacedFont;
        return new[]
        {
            new ColumnSpec(ColumnKind.Icon, "", new GridLength(26), TextAlignment.Center, null),
            new ColumnSpec(ColumnKind.Name, "Name", star, TextAlignment.Left, SortColumn.Name),
            new ColumnSpec(ColumnKind.Extension, "Type", mono ? Px(7) : new GridLength(70), TextAlignment.Left, SortColumn.Extension),
            new ColumnSpec(ColumnKind.Size, "Size", mono ? Px(9) : new GridLength(84), TextAlignment.Right, SortColumn.Size),
            new ColumnSpec(ColumnKind.Modified, "Modified", mono ? Px(17) : new GridLength(128), TextAlignment.Left, SortColumn.Modified),
            new ColumnSpec(ColumnKind.Created, "Created", mono ? Px(17) : new GridLength(128), TextAlignment.Left, SortColumn.Created),
            new ColumnSpec(ColumnKind.Attributes, "Attr", mono ? Px(5) : new GridLength(52), TextAlignment.Left, null),
        };
    }
    /// <summary>Retro sizes: plain digits up to 9999999, then whole K, then whole M ("713K" / "7M").</summary>
    public static string McSize(long b) => b <= 9_999_999 ? b.ToString(CultureInfo.InvariantCulture) : b / 1024 <= 999_999 ? (b / 1024) + "K" : (b / (1024 * 1024)) + "M";
    /// <summary>12-char ls -l style modify time: "Mar 02 18:46" in the current year, "Mar 02  2025" for other years.</summary>
    public static string McTime(DateTime t) => t.Year != DateTime.Now.Year
        ? t.ToString("MMM dd  yyyy", CultureInfo.InvariantCulture) : t.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Attributes column text — one position per flag in a fixed 4-char mask: lowercase letter = set, "-" = clear:
    /// r read-only, h hidden, s system, a archive.
    /// </summary>
    public static string AttrText(FileAttributes a) => new(new[] {
        (a & FileAttributes.ReadOnly) != 0 ? 'r' : '-', (a & FileAttributes.Hidden) != 0 ? 'h' : '-',
        (a & FileAttributes.System) != 0 ? 's' : '-', (a & FileAttributes.Archive) != 0 ? 'a' : '-' });

    /// <summary>Body-cell text for this column.</summary>
    /// <param name="retro"><c>t.IsRetro</c> resolved by the caller; only the Extension and Size columns read it.</param>
    public string TextFor(FileItem it, bool retro) => Kind switch
    {
        ColumnKind.Icon => it.IsParentEntry ? UpGlyph : it.IsDirectory ? FolderGlyph : FileGlyph,
        ColumnKind.Name => it.Name,
        ColumnKind.BaseName => it.IsDirectory ? it.Name : it.BaseName,
        // Folders show "Folder" as their type, except in retro themes
        ColumnKind.Extension => it.IsDirectory ? (retro ? "" : "Folder") : it.Extension,
        // Retro themes mark the parent entry and sizeless folders; other themes leave those cells empty
        ColumnKind.Size => it.IsParentEntry ? (retro ? "►UP--DIR◄" : "")
            : it.IsDirectory && !it.HasFolderSize ? (retro ? "►SUB-DIR◄" : "")
            : retro ? it.SizeCompactBytesText : it.SizeText,
        ColumnKind.Date => it.DateText,
        ColumnKind.Time => it.TimeText,
        ColumnKind.Modified => it.IsParentEntry ? "" : it.ModifiedText,
        ColumnKind.McSize => it.IsParentEntry ? "UP--DIR" : it.IsDirectory && !it.HasFolderSize ? "SUB-DIR" : McSize(it.Size),
        ColumnKind.McTime => it.IsParentEntry ? "" : McTime(it.ModifiedLocal),
        ColumnKind.Created => it.IsParentEntry || it.CreatedUtc == DateTime.MinValue ? "" : it.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
        ColumnKind.Attributes => it.IsParentEntry ? "" : AttrText(it.Attributes),
        _ => "",
    };
}
