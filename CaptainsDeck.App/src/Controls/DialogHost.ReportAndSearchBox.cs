/*
 * Holds the keyboard handling and closing of the picker box, a read-only report box with Copy,
 * Save and Close, a search form that checks its fields and turns them into SearchOptions, and the
 * fields and sizing of the settings box. The picker, report and search boxes take keys through
 * HandleKey, which returns true when it used the key. Escape and Dismiss go to each box's cancel
 * or close path. When one of these three boxes leaves, it first calls Host.Pop(this) and then
 * completes its TaskCompletionSource, so the awaiting caller resumes only after the box is off the
 * stack.
 */
using System.Runtime.InteropServices;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Search;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// The app's own dialogs, drawn in the app's theme.
///
/// A dialog is a box on a stack. The top box owns the keyboard, and Escape (or its Cancel control) pops it
/// and completes what was waiting on it.
/// </summary>
public sealed partial class DialogHost : Grid
{
    // ───────────────────────────────── picker ─────────────────────────────────

    /// <summary>A list of items with an editable filter line above it: the app's own completion dropdown.</summary>
    public sealed partial class PickerBox : BoxBase
    {
        /// <summary>
        /// Returns true for each key it acts on and false otherwise, so unused keys are not
        /// consumed here. Selection moves go through Select, and leaving goes through Finish or
        /// FinishWith.
        /// </summary>
        public override bool HandleKey(VirtualKey key, KeyMods mods)
        {
            switch (key)
            {
                case VirtualKey.Escape: Finish(PickerAction.Cancel); return true;
                case VirtualKey.Enter:
                    // the filter line is an input: read the item source now rather than waiting
                    // for the typing debounce; on failure the list is emptied.
                    if (_lastText != _input.Text && _spec.Source != null)
                    {
                        // Bumping the sequence number and cancelling the pending token mark any
                        // debounced query started earlier as out of date before the list is read
                        // synchronously.
                        _querySeq++;
                        _queryCts?.Cancel();
                        IReadOnlyList<PickerItem> fresh;
                        // The source runs with CancellationToken.None on the key handler's thread,
                        // so Enter waits until it returns.
                        try { fresh = _spec.Source(_input.Text, CancellationToken.None); }
                        catch (Exception) { fresh = Array.Empty<PickerItem>(); }
                        SetItems(fresh, _input.Text);
                    }
                    // A selected row gives Pick. With no selection, a spec that allows free text
                    // gives Free, and any other spec gives Cancel.
                    Finish(_selected >= 0 ? PickerAction.Pick : _spec.FreeText
                        ? PickerAction.Free : PickerAction.Cancel);
                    return true;
                // Down and PageDown pass the raw target to Select, while Up and PageUp clamp it at
                // 0. PageDown moves by the number of row views, so from row 3 with 12 views it
                // asks for row 15.
                case VirtualKey.Down: Select(_selected + 1); return true;
                case VirtualKey.Up: Select(Math.Max(0, _selected - 1)); return true;
                case VirtualKey.PageDown: Select(_selected + _rowViews.Count); return true;
                case VirtualKey.PageUp: Select(Math.Max(0, _selected - _rowViews.Count)); return true;
                // With a Complete function, Tab writes the completion of the selected row, or of
                // row 0 when nothing is selected, into the filter and keeps the box open. Without
                // one, Tab and Shift+Tab step the selection.
                case VirtualKey.Tab:
                    if (_spec.Complete != null)
                    {                                        // Tab fills the text in, Enter decides
                        if (_selected < 0 && _items.Count > 0) _selected = 0;
                        if (_selected >= 0) SetText(_spec.Complete(_items[_selected]));
                        return true;
                    }
                    Select(_selected + (mods.Shift ? -1 : 1)); return true;
                // Delete acts only with Shift or Ctrl held and a row selected. Plain Delete fails
                // the guard and falls through to return false.
                case VirtualKey.Delete when _spec.AllowDelete && (mods.Shift || mods.Ctrl) && _selected >= 0:
                    Finish(PickerAction.Delete); return true;
                case VirtualKey.F2 when _spec.AllowRename && _selected >= 0:
                    Finish(PickerAction.Rename); return true;
                case VirtualKey.T when _spec.AllowExtra && mods.Ctrl && !mods.Alt && _selected >= 0:
                    Finish(PickerAction.Extra); return true;
            }
            // Alt+1..9, on the top row or the keypad, picks the row stamped with that number - and leaves, as Enter does.
            if (mods.Alt && !mods.Ctrl && _spec.NumberPick != null)
            {
                // Enum subtraction turns the key into its digit: Number5 gives 5 - 1 + 1 = 5, and
                // NumberPad5 gives 5 as well. Any other key gives 0.
                var digit = key >= VirtualKey.Number1 && key <= VirtualKey.Number9 ? key - VirtualKey.Number1 + 1
                          : key >= VirtualKey.NumberPad1 && key <= VirtualKey.NumberPad9 ? key - VirtualKey.NumberPad1 + 1 : 0;
                if (digit > 0)
                {
                    // NumberPick maps a digit to an item, which need not be in the current list. A
                    // null result leaves the key unconsumed.
                    var nth = _spec.NumberPick(digit);
                    if (nth != null) { FinishWith(nth); return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Closes with Pick and the given item rather than the selected row. The completed-task
        /// check makes a second call do nothing.
        /// </summary>
        private void FinishWith(PickerItem item)
        {
            if (Completion.Task.IsCompleted) return;
            _queryCts?.Cancel();
            Host.Pop(this);
            Completion.TrySetResult(new PickerResult(PickerAction.Pick, item, _input.Text));
        }

        /// <summary>
        /// Pick, Delete, Rename and Extra carry the selected row. Free and Cancel carry no item but
        /// still pass the typed text.
        /// </summary>
        private void Finish(PickerAction action)
        {
            if (Completion.Task.IsCompleted) return;
            _queryCts?.Cancel();
            var marked = action == PickerAction.Pick || action == PickerAction.Delete
                      || action == PickerAction.Rename
                      || action == PickerAction.Extra ? _selected : -1;
            var item = marked >= 0 && marked < _items.Count ? _items[marked] : null;
            // Pick with no valid row, such as a stale index past the end of the list, is turned
            // into Cancel, so a Pick result always has an item.
            if (action == PickerAction.Pick && item == null) action = PickerAction.Cancel;
            Host.Pop(this);
            Completion.TrySetResult(new PickerResult(action, item, _input.Text));
        }

        /// <summary>
        /// Activating a row or button from the base class always means Pick on the current
        /// selection.
        /// </summary>
        protected override void Activate(int index) => Finish(PickerAction.Pick);
        /// <summary>
        /// The summary shows the title, the filter text, the item count, up to six labels (each
        /// with its detail in parentheses), and the selected label or "-".
        /// </summary>
        public override string Describe()
            => $"{_spec.Title} (picker): text={_input.Text} | {_items.Count} items: {string.Join(" / ", _items.Take(6).Select(i => i.Label + (i.Detail != null ? " (" + i.Detail + ")" : "")))} | selected={(_selected >= 0 && _selected < _items.Count ? _items[_selected].Label : "-")}";
    }

    // ─────────────────────────────── report ───────────────────────────────

    /// <summary>Read-only text in a monospace box, with Copy and Save… beside Close.</summary>
    public sealed class ReportBox : BoxBase
    {
        private readonly ReportSpec _spec;
        private readonly TextBox _text;
        private readonly TextBlock _status;

        /// <summary>
        /// The body stacks the optional note, then the read-only text with no wrapping and scroll
        /// bars on both axes, then a status line that stays collapsed until Say first shows it. The
        /// retro theme keeps its own font, and the other themes use a monospace font at size 13.
        /// </summary>
        public ReportBox(DialogHost host, ReportSpec spec, ThemeBrushes t, double width, double height)
            : base(host, spec.Title, new[] { "Copy", "Save…", "Close" }, 2, danger: false, t: t, width: width, letterKeys: true)
        {
            _spec = spec;
            if (spec.Note != null) Body.Children.Add(Text(spec.Note, wrap: true));
            _text = new TextBox
            {
                Text = spec.Text, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
                FontFamily = t.IsRetro ? t.Font : new FontFamily("Cascadia Mono, Consolas"),
                FontSize = t.IsRetro ? t.FontSize : 13, Height = height,
                IsSpellCheckEnabled = false
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(_text, ScrollBarVisibility.Auto);
            ScrollViewer.SetVerticalScrollBarVisibility(_text, ScrollBarVisibility.Auto);
            Body.Children.Add(_text);
            _status = Text("", wrap: true);
            _status.Visibility = Visibility.Collapsed;
            Body.Children.Add(_status);
        }
        /// <summary>
        /// Only the Close path sets this, and it always sets true.
        /// </summary>
        public TaskCompletionSource<bool> Completion { get; } = new();

        public override void OnShown() => _text.Focus(FocusState.Programmatic);

        /// <summary>
        /// The line count is the number of '\n'-separated pieces, so "a\nb" counts 2. The text is
        /// cut at 700 characters with an ellipsis, and its line endings are shown as ⏎.
        /// </summary>
        public override string Describe()
            => $"{_spec.Title} (report): {_spec.Text.Split('\n').Length} lines: {(_spec.Text.Length > 700 ? _spec.Text[..700] + "…" : _spec.Text).ReplaceLineEndings(" ⏎ ")}" +
               (_status.Visibility == Visibility.Visible ? " | " + _status.Text : "") +
               " | buttons=[" + string.Join(", ", Buttons.Select(b => b.Text)) + "]";

        private void Say(string s) { _status.Text = s; _status.Visibility = Visibility.Visible; }
        /// <summary>
        /// Index 0 is Copy and 1 is Save…; every other index closes. Copy and Save leave the box
        /// open and report through the status line.
        /// </summary>
        protected override async void Activate(int index)
        {
            switch (index)
            {
                case 0:
                    // A caller's own copy (a plugin report through the shell clipboard) wins over
                    // the WinRT clipboard.
                    if (_spec.Copy is { } copy) await copy(_spec.Text);
                    else Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(new Windows.ApplicationModel.DataTransfer.DataPackage { RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy }
                        .With(p => p.SetText(_spec.Text)));
                    Say("Copied.");
                    break;
                case 1:
                    try
                    {
                        // A caller's own save asks where; null from it means the picker was
                        // cancelled and nothing is said.
                        if (_spec.Save is { } save)
                        {
                            // The break skips the built-in save below, whether or not a location
                            // came back.
                            if (await save(_spec.Text) is { } chosen) Say("Saved to " + chosen);
                            break;
                        }
                        // The built-in save writes into the folder that holds the settings file
                        // and creates that folder when it is missing.
                        var dir = Path.GetDirectoryName(CaptainsDeck.Core.Settings.SettingsStore.DefaultPath)!;
                        Directory.CreateDirectory(dir);
                        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                        // Letters and digits are lower-cased and every other character becomes
                        // '-', and then dashes are trimmed from both ends. "Disk Usage: C" becomes
                        // "disk-usage--c", and a title such as "???" leaves nothing, which falls
                        // back to "report".
                        var safe = string.Concat(_spec.Title.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-')).Trim('-');
                        var path = Path.Combine(dir, $"{(safe.Length > 0 ? safe : "report")}-{stamp}.txt");
                        File.WriteAllText(path, _spec.Text);
                        // The profile folder is shown as ~ so the line stays short.
                        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                        // The profile check ignores case, so a path under the profile folder is
                        // shown as "~" followed by the rest of the path.
                        Say("Saved to " + (home.Length > 0 && path.StartsWith(home, StringComparison.OrdinalIgnoreCase) ? "~" + path[home.Length..] : path));
                        // Explorer opens with the new file selected. A failure here, in the write,
                        // or in the caller's save lands in the catch below and is shown in the
                        // status line.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false });
                    }
                    catch (Exception ex) { Say($"Could not save: {ex.Message}"); }
                    break;
                // Pops before completing, like the other boxes, and then completes with true.
                default: Host.Pop(this); Completion.TrySetResult(true); break;
            }
        }
        /// <summary>
        /// Dismiss takes the same path as the Close button.
        /// </summary>
        public override void Dismiss() => Activate(2);
        /// <summary>
        /// Escape closes. Alt plus a letter finds that letter in Hot, marks the matching button,
        /// and activates it.
        /// </summary>
        public override bool HandleKey(VirtualKey key, KeyMods mods)
        {
            if (key == VirtualKey.Escape) { Activate(2); return true; }
            if (mods.Alt && !mods.Ctrl)
            {
                // VirtualKey values A to Z are the same as the uppercase ASCII codes, so the cast
                // gives 'A' to 'Z'. The range check below keeps any other key from matching.
                var nth = Hot.IndexOf((char)key);
                if (key >= VirtualKey.A && key <= VirtualKey.Z && nth >= 0)
                {
                    Selected = nth;
                    RefreshButtons();
                    Activate(nth);
                    return true;
                }
            }
            // Of the remaining keys, only Tab goes to the base handler. All the others return
            // false.
            return key == VirtualKey.Tab && base.HandleKey(key, mods);
        }
    }

    // ─────────────────────────────── search ───────────────────────────────

    /// <summary>Where to search and for what. Completes with the options, or null when cancelled.</summary>
    public sealed class SearchBox : BoxBase
    {
        /// <summary>
        /// The key that HandleKey compares against for Ctrl+/.
        /// </summary>
        private const VirtualKey Slash = (VirtualKey)191;
        private readonly TextBox _root, _names, _text, _min, _max, _days;
        private readonly CheckBox _case, _regex, _archives, _hidden, _ignore;
        private readonly TextBlock _problem;

        /// <summary>
        /// Every field is filled from the given options. The letterKeys flag is off, so letters
        /// typed into the fields stay text.
        /// </summary>
        public SearchBox(DialogHost host, SearchOptions o, ThemeBrushes t)
            : base(host, "Find files", new[] { "Search", "Cancel" }, 0, danger: false, t: t,
                   width: t.IsRetro ? 900 : 760, letterKeys: false)
        {
            _root = Input(o.Root);
            _names = Input(o.Names);
            _text = Input(o.Text);
            _text.PlaceholderText = "also inside PDF, Word, Excel, PowerPoint, OpenDocument";
            // Sizes are formatted with their spaces removed, so they read like the hint's examples
            // such as 10MB.
            _min = Input(o.MinSize == null ? "" : Formatting.FormatSize(o.MinSize.Value).Replace(" ", ""));
            _max = Input(o.MaxSize == null ? "" : Formatting.FormatSize(o.MaxSize.Value).Replace(" ", ""));
            // Turns the stored cutoff back into whole days, rounded up and never below 1. A cutoff
            // 2.3 days ago shows 3, and a cutoff in the future shows 1.
            _days = Input(o.ModifiedAfterUtc == null ? "" : Math.Max(1, (int)Math.Ceiling((DateTime.UtcNow - o.ModifiedAfterUtc.Value).TotalDays)).ToString());
            _case = Check("Match case", o.MatchCase);
            _regex = Check("Regular expression", o.Regex);
            _archives = Check("Look inside archives (names)", o.InsideArchives);
            _hidden = Check("Hidden and system files", o.IncludeHidden);
            _ignore = Check("Skip what .gitignore / .cdignore leave out", o.RespectIgnoreFiles);
            // The tooltips name the shortcuts that HandleKey handles for these two boxes.
            ToolTipService.SetToolTip(_case, "Ctrl+/");
            ToolTipService.SetToolTip(_regex, "Ctrl+E");

            // Labels go in an auto-width column and fields in a star column. The six rows hold, in
            // order, the folder, names, text, the case and regex checks, the other three checks,
            // and the size and date line.
            var grid = new Grid { ColumnSpacing = 10, RowSpacing = 6 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 6; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            void Add(FrameworkElement e, int row, int col, int span = 1)
            { Grid.SetRow(e, row); Grid.SetColumn(e, col); Grid.SetColumnSpan(e, span); grid.Children.Add(e); }
            Add(Label("Search in"), 0, 0); Add(_root, 0, 1);
            Add(Label("File names"), 1, 0); Add(_names, 1, 1);
            Add(Label("Containing text"), 2, 0); Add(_text, 2, 1);
            Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { _case, _regex } }, 3, 1);
            Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { _archives, _hidden, _ignore } }, 4, 1);
            var sizes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            sizes.Children.Add(Label("Larger than")); sizes.Children.Add(Small(_min));
            sizes.Children.Add(Label("smaller than")); sizes.Children.Add(Small(_max));
            sizes.Children.Add(Label("changed in the last")); sizes.Children.Add(Small(_days));
            sizes.Children.Add(Label("days"));
            Add(Label("Size / date"), 5, 0); Add(sizes, 5, 1);
            Body.Children.Add(grid);
            Body.Children.Add(Text("Names: *.cs;*.txt (wildcards), a plain word matches part of the name, !*.tmp leaves out. " +
                "Sizes: 500KB, 10MB, 2GB. Results appear in this pane as they're found (Ctrl+Enter: in the other pane); " +
                "Esc there stops the search. Ctrl+E regular expression, Ctrl+/ match case.", wrap: true));
            // Stays empty until Read writes the first failed check into it. It is red, or yellow
            // in the retro theme.
            _problem = Text("", wrap: false);
            _problem.Foreground = new SolidColorBrush(T.IsRetro ? C(255, 255, 85) : C(255, 107, 107));
            Body.Children.Add(_problem);
        }

        private TextBox Input(string text)
        {
            var tb = new TextBox { Text = text, FontFamily = T.IsRetro ? T.Font : new FontFamily("Cascadia Mono, Consolas"),
                FontSize = T.IsRetro ? T.FontSize : 13 };
            // Overriding the normal, focused and pointer-over resource keys keeps the field cyan
            // with black text in all three states.
            if (T.IsRetro)   // retro: black on a cyan field, square corners
            {
                var field = new SolidColorBrush(C(0, 170, 170));
                foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundFocused", "TextControlBackgroundPointerOver" })
                    tb.Resources[key] = field;
                foreach (var key in new[] { "TextControlForeground", "TextControlForegroundFocused", "TextControlForegroundPointerOver" })
                    tb.Resources[key] = new SolidColorBrush(Colors.Black);
                tb.CornerRadius = new CornerRadius(0);
            }
            return tb;
        }
        private CheckBox Check(string label, bool on)
            => new() { Content = Text(label), IsChecked = on, IsTabStop = true };
        /// <summary>
        /// Returns the same box so it can be narrowed and added in one call.
        /// </summary>
        private static TextBox Small(TextBox tb) { tb.Width = 80; return tb; }
        private TextBlock Label(string s) { var l = Text(s); l.VerticalAlignment = VerticalAlignment.Center; return l; }

        /// <summary>
        /// Checks the fields in order and stops at the first failure, writing one message and
        /// returning null so the box stays open. Empty size and day fields mean no limit.
        /// </summary>
        private SearchOptions Read()
        {
            var root = _root.Text.Trim().Trim('"');
            // A root containing "://" skips the folder check. Any other root must be a fully
            // qualified path to a folder that exists, and surrounding quotes are trimmed first.
            if (!root.Contains("://", StringComparison.Ordinal))
            { if (!Path.IsPathFullyQualified(root) || !Directory.Exists(root)) { _problem.Text = "\"Search in\" must be an existing folder."; return null; } }
            var min = CaptainsDeck.Core.Search.FileSearch.ParseSize(_min.Text);
            var max = CaptainsDeck.Core.Search.FileSearch.ParseSize(_max.Text);
            if (((_min.Text.Trim().Length > 0 && min == null) || (_max.Text.Trim().Length > 0 && max == null)))
            { _problem.Text = "Sizes look like 500KB, 10MB or 2GB."; return null; }
            DateTime? modified = null;
            if (_days.Text.Trim().Length > 0)
            {
                // Only a positive whole number passes, so "0", "-3" and "1.5" each fail. Three
                // days becomes UtcNow minus 3 days.
                if (!int.TryParse(_days.Text.Trim(), out var days) || days <= 0)
                { _problem.Text = "Days must be a whole number."; return null; }
                modified = DateTime.UtcNow.AddDays(-days);
            }
            // The pattern is compiled with default options only to check it. An empty text skips
            // the check.
            if (_regex.IsChecked == true && _text.Text.Length > 0)
                try { _ = new System.Text.RegularExpressions.Regex(_text.Text); }
                catch (ArgumentException ex) { _problem.Text = "Regular expression: " + ex.Message; return null; }
            // Names are trimmed, but Text is kept as typed, so leading and trailing spaces stay
            // part of the search.
            return new SearchOptions { Root = root, Names = _names.Text.Trim(), Text = _text.Text,
                MatchCase = _case.IsChecked == true, Regex = _regex.IsChecked == true, InsideArchives = _archives.IsChecked == true,
                IncludeHidden = _hidden.IsChecked == true, RespectIgnoreFiles = _ignore.IsChecked == true, MinSize = min, MaxSize = max, ModifiedAfterUtc = modified };
        }

        /// <summary>
        /// Completes with the checked options, or with null on cancel.
        /// </summary>
        public TaskCompletionSource<SearchOptions?> Completion { get; } = new();
        /// <summary>Ctrl+Enter asks for the results to open in the other pane.</summary>
        public bool ToOtherPane { get; private set; }

        /// <summary>
        /// The folder field gets focus when it is empty. Otherwise focus goes to the text field
        /// when it has text, or else to the names field.
        /// </summary>
        public override void OnShown()
        {
            // with a root given: the text line when it is filled, else the names; without one, the root
            var first = _root.Text.Length > 0 ? _text.Text.Length > 0 ? _text : _names : _root;
            // Focus and select-all are done now and again when the field's Loaded event fires.
            first.Loaded += (_, _) => { first.Focus(FocusState.Programmatic); first.SelectAll(); };
            first.Focus(FocusState.Programmatic);
            first.SelectAll();
        }
        public override string Describe()
            => $"Find: in={_root.Text} names={_names.Text} text={_text.Text} case={_case.IsChecked} regex={_regex.IsChecked} archives={_archives.IsChecked} hidden={_hidden.IsChecked} min={_min.Text} max={_max.Text} days={_days.Text} problem={_problem.Text}";
        /// <summary>
        /// Sets a field by name, and unknown names are ignored. A check box is turned on only by
        /// exactly "on", and any other value turns it off.
        /// </summary>
        public void SetField(string field, string value)
        {
            switch (field)
            {
                case "root": _root.Text = value; break;
                case "names": _names.Text = value; break;
                case "text": _text.Text = value; break;
                case "min": _min.Text = value; break;
                case "max": _max.Text = value; break;
                case "days": _days.Text = value; break;
                case "case": _case.IsChecked = value == "on"; break;
                case "regex": _regex.IsChecked = value == "on"; break;
                case "archives": _archives.IsChecked = value == "on"; break;
                case "hidden": _hidden.IsChecked = value == "on"; break;
                case "ignore": _ignore.IsChecked = value == "on"; break;
            }
        }
        /// <summary>
        /// Search stays open while Read finds a problem. Every other index cancels with null.
        /// </summary>
        protected override void Activate(int index)
        {
            if (index == 0)
            {
                var options = Read();
                if (options == null) return;
                Host.Pop(this);
                Completion.TrySetResult(options);
            }
            else
            {
                Host.Pop(this);
                Completion.TrySetResult(null);
            }
        }
        public override void Dismiss() => Activate(1);
        public override bool HandleKey(VirtualKey key, KeyMods mods)
        {
            if (key == VirtualKey.Escape) { Activate(1); return true; }
            // Plain Enter resets the flag to false, and Ctrl+Enter sets it to true before the
            // search is read.
            if (key == VirtualKey.Enter) { ToOtherPane = mods.Ctrl; Activate(0); return true; }  // Ctrl+Enter: other pane
            // An unset (null) check box counts as off, so the toggle turns it on. Combinations
            // with Shift or Alt are not handled.
            if (key == VirtualKey.E && mods.Ctrl && !mods.Shift && !mods.Alt) { _regex.IsChecked = !(_regex.IsChecked == true); return true; }
            if (key == Slash && mods.Ctrl && !mods.Shift && !mods.Alt) { _case.IsChecked = !(_case.IsChecked == true); return true; }
            return false;
        }
    }

    // ─────────────────────────────── settings ───────────────────────────────

    /// <summary>
    /// Every setting, one page at a time, behind a navigation list on the left - an app-modal Settings panel for
    /// the app and its plugins. A box with a single page has no navigation list.
    /// </summary>
    public sealed partial class SettingsBox : BoxBase
    {
        // the navigation list on the left, the page beside it
        private const int HelpLines = 3;
        /// <summary>
        /// Widths for a check column and for the navigation list on the left.
        /// </summary>
        private const double CheckWidth = 26;
        private const double NavWidth = 206;
        private readonly SettingsSpec _spec;
        private readonly SettingsHandle _handle;
        private readonly TextBlock _pageTitle, _help;
        private readonly Border _close;    // the box's close control
        private readonly TextBlock _closeText;
        /// <summary>
        /// Holds each page with its elements, for use by the settings search.
        /// </summary>
        private List<(SettingsPage Page, IReadOnlyList<SettingsElement> Items)> _searchCache;

        /// <summary>
        /// _page indexes the pages in _spec.Pages, and _stop marks the focused control on that
        /// page.
        /// </summary>
        private int _page = 0;           // current page index
        private int _stop = 0;           // the control that is marked
        private bool _navFocusWanted = false;
        private bool _busy;
        /// <summary>
        /// A search is active only with more than one page and a search text that is not blank.
        /// </summary>
        private bool Searching => !Single && _search.Text.Trim().Length > 0;
        /// <summary>
        /// The wish for navigation focus is stored even on a single page, but the getter reports
        /// false there.
        /// </summary>
        private bool NavFocus
        {
            get => _navFocusWanted && !Single;
            set => _navFocusWanted = value;
        }   // a single page has no nav list

        /// <summary>True when the box holds only one page.</summary>
        private bool Single => _spec.Pages.Count == 1;
        /// <summary>
        /// The width is capped per theme and per page count and tracks the host width minus a
        /// margin, with a floor of 440. An unmeasured host counts as 1200 wide, so a single
        /// non-retro page gets min(820, 1160) = 820. A multi-page box in a host 1000 wide gets
        /// min(1080, 920) = 920, and a host 400 wide gets 440.
        /// </summary>
        private static double BoxWidth(DialogHost host, ThemeBrushes t, bool single)
            => Math.Min(single ? (t.IsRetro ? 760 : 820) : (t.IsRetro ? 1020 : 1080),
                        Math.Max(440, (host.ActualWidth > 0 ? host.ActualWidth : 1200) - (single ? 40 : 80)));


        /// <summary>
        /// The retro theme uses its own row height, and the other themes use 30.
        /// </summary>
        private double RowHeight => T.IsRetro ? T.RowHeight : 30;
    }


}
