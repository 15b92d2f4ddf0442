/*
 * Drives keyboard control, a text status line and closing for a settings dialog nested in the
 * modal host, and builds the model for a folder-sync preview dialog. HandleKey dispatches first on
 * global shortcuts, then on the page header area when NavFocus is set or there are no stops, then
 * on the kind of focused stop: row, button group or table. Edits go through Guarded and table
 * actions through Run, and both are followed by AfterChange. Close saves the position into
 * _handle, unhooks resizing, pops the box and completes the task. The sync preview splits actions
 * into folder creations and file rows, each file row made relative to its source side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Compare;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;
using VK = Windows.System.VirtualKey;

namespace CaptainsDeck.App.Controls;

/// <summary>Modal UI over a Grid that already has content in it.</summary>
public sealed partial class DialogHost : Grid
{
    public sealed partial class SettingsBox : BoxBase
    {
        /// <summary>
        /// Refreshes only while Completion is unset, so an action that finishes after Close leaves
        /// the popped box alone.
        /// </summary>
        private void AfterChange()
        {
            if (!Completion.Task.IsCompleted)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Runs one async action at a time: a call made while _busy is set returns at once without
        /// running. Callers discard the returned task, so the catch here is where a failure
        /// surfaces. _busy is cleared in finally so a failed action does not lock the keys, and
        /// AfterChange runs after success and failure alike.
        /// </summary>
        private async Task Run(Func<Task> action)
        {
            if (_busy)
            {
                return;
            }
            _busy = true;
            try
            {
                await action();
            }
            catch (Exception e)
            {
                Diagnostics.AppLog.Crash("settings", e);
            }
            finally
            {
                _busy = false;
            }
            AfterChange();
        }

        /// <summary>
        /// Builds a one-line summary: the 1-based page number and title, what the keyboard is on,
        /// the box and page sizes, then every stop, with the current one marked "&gt;". Page index
        /// 1 of 3 titled "Colors", with the keyboard on a RowStop labelled "Theme", gives "page 2/3
        /// Colors, keyboard on row Theme".
        /// </summary>
        public override string Describe()
        {
            var page = _spec.Pages[_page];
            string focus;
            if (NavFocus)
            {
                focus = "pages";
            }
            else if (_stops.Count == 0)
            {
                focus = "empty";
            }
            else
            {
                // A button index past the end prints "?" instead of throwing. A table shows its
                // 1-based selection over its row count, plus the current row's cells and check
                // state, any search text and the number of row views.
                focus = _stops[_stop] switch
                {
                    RowStop r => $"row {r.Item.Label}",
                    ButtonsStop b => $"button {(b.Index < b.Items.Count ? b.Items[b.Index].Name : "?")}",
                    TableStop t => $"table row {t.Sel + 1}/{t.Rows.Count}" + (Current(t) is { } c ? $" [{string.Join(" | ", c.Cells)}]{(c.Checked is { } ck ? (ck ? " checked" : " unchecked") : "")}" : "") + (t.Filter is { } f ? $" search=\"{f.Text}\"" : "") + $" visible={t.Views.Count}",
                    _ => "?"
                };
            }
            // Each table stop lists its row count and only its first four rows.
            var rows = _stops.Select((s, i) => (i == _stop && !NavFocus ? ">" : "") + s switch
            {
                RowStop r => r.Item.Label + "=" + r.Item.Value(),
                ButtonsStop b => "[" + string.Join("] [", b.Items.Select(x => x.Name)) + "]",
                TableStop t => $"table({t.Rows.Count} rows: " + string.Join(" / ", t.Rows.Take(4).Select(x => string.Join(" | ", x.Cells))) + ")",
                _ => ""
            });
            return $"Settings: page {_page + 1}/{_spec.Pages.Count} {page.Title}, keyboard on {focus}, " +
                $"box {Root.ActualWidth:0}x{Root.ActualHeight:0}, page height {_content.ActualHeight:0} in {_scroll.ActualHeight:0}: " + string.Join(" | ", rows);
        }

        // Query is just filter text.
        public bool SetSearch(string text)
        {
            // With the page headers focused in a multi-page box, the text goes to the page search
            // box. Otherwise the first table that has a filter takes focus and the text, and false
            // means no table could take it.
            if (NavFocus && !Single)
            {
                _search.Text = text;
                return true;
            }
            var table = _stops.OfType<TableStop>().FirstOrDefault(x => x.Filter != null);
            if (table == null)
            {
                return false;
            }
            Focus(_stops.IndexOf(table));
            // Filter is known to be non-null from the FirstOrDefault predicate above.
            table.Filter!.Text = text;
            return true;
        }

        // Which is a page name or its number.
        public bool ShowPage(string which)
        {
            // A number is read as 1-based, so "2" becomes index 1. Any other text picks the first
            // page whose title starts with it, ignoring case. "0", "-3" and an unmatched name all
            // land outside 0..Count-1 and return false.
            int target = int.TryParse(which, out int idx) ? idx - 1 : _spec.Pages.ToList().FindIndex(p => p.Title.StartsWith(which, StringComparison.OrdinalIgnoreCase));
            if (target < 0 || target >= _spec.Pages.Count)
            {
                return false;
            }
            NavFocus = true;
            GoToPage(target);
            return true;
        }
        /// <summary>
        /// Activating any button index closes the box without a reopen request.
        /// </summary>
        protected override void Activate(int index) => Close(false);
        public override void SetEnabled(bool enabled)
        {
            // Busy isn't an edit; the keyboard stills guard themselves on _busy too.
        }
        public override void Dismiss() => Close(false);
        private void Close(bool reopen)
        {
            // A second call finds Completion already done and returns, so the handle, the event
            // and the host stack are touched only once.
            if (Completion.Task.IsCompleted)
            {
                return;
            }
            // The position is saved into _handle so a reopened box can restore it. Search text is kept
            // only when reopening.
            _handle.Page = _page;
            _handle.Stop = _stop;
            _handle.NavFocus = NavFocus;
            _handle.Search = reopen ? _search.Text : "";
            // The handle keeps no delegates into this closed instance.
            _handle.ReopenImpl = null;
            _handle.RefreshImpl = _handle.RebuildImpl = null;
            Host.SizeChanged -= OnHostSizeChanged;
            Host.Pop(this);
            // The awaiting caller receives true only when the box asked to be reopened.
            Completion.TrySetResult(reopen);
        }
        /// <summary>
        /// Returns true when the key is consumed. The order matters: the busy guard first, then
        /// page shortcuts, Alt hotkeys, Escape, Ctrl+F and F6, and only then the handling for the
        /// focused stop kind. The false returns in a filtered table leave Home, End, Delete, Left
        /// and plain typing to the box being typed into.
        /// </summary>
        public override bool HandleKey(VirtualKey key, KeyMods mods)
        {
            // Editing the search box is live filtering; moving off it is committing it.
            void Enter()
            {
                // Page search text that differs from what is shown re-shows the page before focus
                // moves. Focus enters the list only when it has stops, and _stop is clamped
                // because the stop list may have shrunk.
                if (!Single && _search.Text != _searchShown)
                {
                    ShowPage(false);
                }
                if (_stops.Count > 0)
                {
                    NavFocus = false;
                    _stop = Math.Clamp(_stop, 0, _stops.Count - 1);
                    Paint();
                    Reveal();
                }
            }
            // Keys do nothing while an action is running.
            if (_busy)
            {
                return true;
            }
            // Ctrl+Tab and Ctrl+PageDown step one page forward; the Shift and PageUp forms step
            // one page back.
            if (key == VK.Tab && mods.Ctrl) { GoToPage(_page + (mods.Shift ? -1 : 1)); return true; }
            if (mods.Ctrl && !mods.Alt && key is VK.PageUp or VK.PageDown) { GoToPage(_page + (key == VK.PageDown ? 1 : -1)); return true; }
            // Alt+1..9 picks page index 0..8 only when that page exists. Alt+3 with two pages
            // fails this check and falls through to the later checks.
            if (mods.Alt && !mods.Ctrl && key >= VK.Number1 && key <= VK.Number9 && (key - VK.Number1) < _spec.Pages.Count) { GoToPage(key - VK.Number1); return true; }
            if (mods.Alt && !mods.Ctrl && key >= VK.A && key <= VK.Z)
            {
                // VK.A..VK.Z map by offset to 'A'..'Z', so Alt+C looks up 'C'. Alt+letter is
                // consumed even when no hotkey is registered for it.
                if (_hot.TryGetValue((char)('A' + (key - VK.A)), out var click)) { NavFocus = false; click(); }
                return true;
            }
            // stop is null while the headers have focus or the page has no stops, and that selects
            // the header branch below.
            var stop = !NavFocus && _stops.Count > 0 ? _stops[_stop] : null;
            // ESC: first out of the search box, then out of the box.
            if (key == VK.Escape)
            {
                // Escape backs out in layers: it first clears a non-empty table filter, then
                // leaves page search, and only then closes without a reopen.
                if (stop is TableStop ft && ft.Filter?.Text is { Length: > 0 })
                {
                    ft.Filter.Text = "";
                    return true;
                }
                if (Searching) { NavFocus = true; ClearSearch(true); return true; }
                Close(false);
                return true;
            }
            // ^F from anywhere in the box: there is no other key that means "search".
            if (key == VK.F && mods.Ctrl && !mods.Alt && !mods.Shift && !Single)
            {
                // Single-page boxes have no page search.
                NavFocus = true;
                Paint();
                _search.Focus(FocusState.Programmatic);
                _search.SelectAll();
                return true;
            }
            // F6 toggles between the headers and the list.
            if (key == VK.F6) { NavFocus = !NavFocus || _stops.Count == 0; Paint(); Reveal(); return true; }
            if (stop is null)
            {
                // With page search text typed into a multi-page box, Home, End, Space and Right
                // reach default and return false. This leaves those keys to the search text.
                var canPage = Single || _search.Text.Length == 0;
                switch (key)
                {
                    // Up is consumed but ignored while searching, and Down commits the search.
                    case VK.Up: if (!Searching) { GoToPage(_page - 1); } return true;
                    case VK.Down when Searching: Enter(); return true;
                    case VK.Down: GoToPage(_page + 1); return true;
                    case VK.Home when canPage: GoToPage(0); return true;
                    case VK.End when canPage: GoToPage(_spec.Pages.Count - 1); return true;
                    case VK.Space or VK.Right when canPage: Enter(); return true;
                    case VK.Enter: Enter(); return true;
                    // Shift+Tab in the headers is consumed with no move.
                    case VK.Tab: if (!mods.Shift) { Enter(); } return true; // Tab from the list will not leave the box.
                    default: return Single;
                }
            }
            if (key == VK.Tab)
            {
                // Shift+Tab on the first stop goes back to the headers; otherwise Tab steps one
                // stop in either direction.
                if (mods.Shift && _stop == 0) { NavFocus = true; Paint(); }
                else { MoveStop(mods.Shift ? -1 : 1); }
                return true;
            }
            if (stop is RowStop r)
            {
                switch (key)
                {
                    case VK.Up: MoveStop(-1); return true;
                    case VK.Down: MoveStop(1); return true;
                    case VK.PageUp: MoveStop(-8); return true;
                    case VK.PageDown: MoveStop(8); return true;
                    // ±_stops.Count is a step at least as long as the distance to either end.
                    case VK.Home: MoveStop(-_stops.Count); return true;
                    case VK.End: MoveStop(_stops.Count); return true;
                    // Rows with a Change handler use Left and Right as -1/+1 edits. On other rows
                    // Left returns to the headers, and Right falls through and is swallowed.
                    case VK.Left when r.Item.Change != null:
                        // An editing row's arrows are its edit. Disabled ones change nothing.
                        if (IsEnabled(r.Item))
                        {
                            Guarded(() => r.Item.Change!(-1));
                            AfterChange();
                        }
                        return true;
                    case VK.Right when r.Item.Change != null:
                        {
                            if (IsEnabled(r.Item))
                            {
                                Guarded(() => r.Item.Change!(1));
                                AfterChange();
                            }
                            return true;
                        }
                    case VK.Left: NavFocus = true; Paint(); return true;
                    // Any other key on a row is swallowed.
                    case VK.Enter or VK.Space: EditOrStep(r, 1); return true;
                }
                return true;
            }
            if (stop is ButtonsStop b)
            {
                switch (key)
                {
                    case VK.Up: MoveStop(-1); return true;
                    case VK.Down: MoveStop(1); return true;
                    // Left at the first button returns to the headers, and Right at the last
                    // button is swallowed. Every key is consumed here.
                    case VK.Left when b.Index > 0: b.Index--; Paint(); return true;
                    case VK.Left: NavFocus = true; Paint(); return true;
                    case VK.Right when b.Index < b.Items.Count - 1: b.Index++; Paint(); return true;
                    case VK.Home: b.Index = 0; Paint(); return true;
                    case VK.End: b.Index = b.Items.Count - 1; Paint(); return true;
                    case VK.Enter or VK.Space: Press(b, b.Index); return true;
                    default: return true;
                }
            }
            // An unknown stop kind swallows every key.
            if (stop is not TableStop t)
            {
                return true;
            }
            var hasFilter = t.Filter != null;
            // Typed filter text is queried before the key is handled, with selection and scroll
            // top reset to 0. Navigation therefore runs over the filtered rows.
            if (hasFilter && t.Queried != t.Filter!.Text) { Query(t); t.Sel = 0; t.Top = 0; RenderTable(t); }
            switch (key)
            {
                // Up at the top goes back to the page; Down at the bottom goes past the grid.
                case VK.Up when t.Sel > 0: Select(t, t.Sel - 1); return true;
                case VK.Up: MoveStop(-1); return true;
                case VK.Down when t.Sel < t.Rows.Count - 1: Select(t, t.Sel + 1); return true;
                case VK.Down: MoveStop(1); return true;
                // PageUp/Down move by the visible viewport. A page may have been scrolled past the header.
                case VK.PageUp: Select(t, t.Sel - Math.Max(1, t.Views.Count - 1)); return true;
                case VK.PageDown: Select(t, t.Sel + Math.Max(1, t.Views.Count - 1)); return true;
                // Home/End normally move in the box being typed into.
                case VK.Home when hasFilter && !mods.Ctrl: return false;
                case VK.Home: Select(t, 0); return true;
                case VK.End when hasFilter && !mods.Ctrl: return false;
                case VK.End: Select(t, t.Rows.Count - 1); return true;
                // Toggling is keyboard-only: clicking a table row just selects it.
                case VK.Enter:
                    // The action goes through Run, so a failure is logged and a second action
                    // started while it runs is dropped.
                    if (Current(t) is { } ar && t.Table.Activate != null)
                    {
                        _ = Run(() => t.Table.Activate(ar));
                    }
                    return true;
                // A filtered table does not toggle on Space; the key reaches default and returns
                // false, for the text being typed.
                case VK.Space when !hasFilter && Current(t) is { } br && t.Table.Toggle != null:
                    _ = Run(() => t.Table.Toggle(br));
                    return true;
                // Shift+Delete or Ctrl+Delete removes the row even in a filtered table.
                case VK.Delete when hasFilter && !mods.Shift && !mods.Ctrl: return false;
                case VK.Delete:
                    if (Current(t) is { } dr && t.Table.Delete != null)
                    {
                        _ = Run(() => t.Table.Delete(dr));
                    }
                    return true;
                // Left moves back to the header row. Inside the search box it is just the caret.
                case VK.Left when hasFilter: return false;
                case VK.Left: NavFocus = true; Paint(); return true;
                default: return !hasFilter;
            }
        }
        // One addressable row from the flattened section tree. A button group owns its focus state.
        private abstract class Stop { public FrameworkElement? Anchor; }
        private sealed class RowStop : Stop
        {
            public required SettingItem Item;
            public required Border Chrome;
            public required TextBlock Label;
            public TextBlock? Value;
            public Border? Track;
            public Ellipse? Knob;
            public List<FrameworkElement> Parts = new();
        }
        private sealed class ButtonsStop : Stop
        {
            public int Index;
            /// <summary>
            /// Index selects the focused entry in Items.
            /// </summary>
            public List<(Border Row, TextBlock Label, string Name, int Hot, Func<Task> Run, Func<bool>? Enabled, string? Help)> Items = new();
        }
        private sealed class RowView { public required Border Chrome; public FontIcon? Check; public TextBlock? CheckText; public List<TextBlock> Cells = new(); }
        private sealed class TableStop : Stop
        {
            public required SettingsTable Table;
            public TextBox? Filter;
            public bool HasChecks;
            public IReadOnlyList<SettingsTableRow> Rows = Array.Empty<SettingsTableRow>();
            /// <summary>
            /// Sel indexes Rows.
            /// </summary>
            public int Sel, Top;
            public TextBlock? Count, Empty;
            /// <summary>
            /// Queried is compared with the filter text before each key to decide whether to
            /// re-query.
            /// </summary>
            public string Queried = "";
            public Grid? HeadGrid;
            public StackPanel RowsPanel = new();
            public List<RowView> Views = new();
        }
    }

    // The file-sync preview: what will be copied or deleted between two folders.
    public sealed partial class SyncPreviewBox : BoxBase
    {
        // The list viewport height in rows.
        private const int VisibleRows = 16;
        /// <summary>
        /// Both roots end in exactly one backslash, so "C:\a" and "C:\a\" both become "C:\a\". This
        /// keeps the prefix test from matching a sibling like "C:\ab\f".
        /// </summary>
        private readonly string _left, _right;
        private readonly List<Row> _rows;
        private readonly List<SyncAction> _folders;
        private readonly IReadOnlyList<string> _conflicts;
        private readonly TextBlock _header;
        private Filter _filter;
        private int _sel, _top;
        private readonly StackPanel _rowsPanel = new StackPanel { Spacing = 0 };
        private List<Row> _shown = new List<Row>();
        public TaskCompletionSource<List<SyncAction>?> Completion { get; } = new TaskCompletionSource<List<SyncAction>?>();
        /// <summary>
        /// Returns the last-write time as "yyyy-MM-dd HH:mm", or "" on an IO or access error.
        /// </summary>
        private static string SafeTime(string path)
        {
            try
            {
                return File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return "";
            }
        }
        public SyncPreviewBox(DialogHost host, string left, string right, IReadOnlyList<SyncAction> actions, IReadOnlyList<string> conflicts, ThemeBrushes t) : base(host, "Synchronize folders", new[] { "Synchronize", "Cancel" }, 0, false, t, width: 900)
        {
            _left = left.TrimEnd('\\') + "\\";
            _right = right.TrimEnd('\\') + "\\";
            _conflicts = conflicts;
            // Folder creations are kept apart from the file rows shown in the list.
            _folders = actions.Where(a => a.CreatesFolder).ToList();
            _rows = actions.Where(a => !a.CreatesFolder).Select(a =>
            {
                // The direction comes from whether Source lies under the left root, ignoring case.
                // With left "C:\a", the source "C:\a\x\f.txt" goes right with the relative path
                // "x\f.txt".
                bool toRight = a.Source.StartsWith(_left, StringComparison.OrdinalIgnoreCase);
                return new Row(a, a.Source[(toRight ? _left : _right).Length..], toRight);
            }).ToList();
            _header = Text("");
            Body.Children.Add(Text("Left:   " + left + "\nRight:  " + right, true));
            Body.Children.Add(_header); Body.Children.Add(_rowsPanel);
            Body.Children.Add(Text("Space tick / untick · a all shown · n none shown · 1 all · 2 → · 3 ← · 4 new · 5 newer · 6 need a look · Enter synchronize · Esc cancel", true));
            // Nothing to copy, but conflicts to look at: show them rather than a bare dialog.
            _filter = _rows.Count == 0 && conflicts.Count > 0 ? Filter.Conflicts : Filter.All;
            Apply();
        }
    }
}
