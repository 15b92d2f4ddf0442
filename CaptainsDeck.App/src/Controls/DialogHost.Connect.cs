#nullable enable annotations
#nullable disable warnings
using Microsoft.Win32;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using CaptainsDeck.App.Input;
using ConnectionForm = CaptainsDeck.Providers.Remote.ConnectionForm;

namespace CaptainsDeck.App.Controls;

public sealed partial class DialogHost
{
    /// <summary>The connect form: a saved-connections dropdown, the spec's fields and a status line; Connect, Test
    /// and Cancel run through <see cref="Activate"/>; completes with true on a successful connect, false on cancel.</summary>
    public sealed partial class ConnectBox : BoxBase
    {
        /// <summary>Fills the saved-connections dropdown from the spec, selecting <paramref name="select"/>'s row
        /// (its <see cref="object.Equals(object, object)"/> match) if present and otherwise row 0 - the
        /// new-connection state - then refreshes the delete button; <see cref="_filling"/> is set while it fills.</summary>
        private void ReloadSaved(object? select)
        {
            // The finally below clears the flag even when Saved() throws.
            _filling = true;
            try
            {
                _savedItems = _spec.Saved().ToList();
                _saved.Items.Clear();
                _saved.Items.Add("New connection");
                foreach (var (name, _) in _savedItems) _saved.Items.Add(name);
                // A null select or a tag not found gives -1. The +1 below then selects row 0;
                // otherwise the result is shifted past the New-connection row.
                var match = select == null ? -1 : _savedItems.FindIndex(i => Equals(i.Tag, select));
                _saved.SelectedIndex = match + 1;
            }
            finally { _filling = false; }
            UpdateDelete();
        }

        /// <summary>
        /// Row 0 and any row beyond the cached list both give null.
        /// </summary>
        private object? SelectedTag => _saved.SelectedIndex > 0 && _saved.SelectedIndex - 1 < _savedItems.Count
            ? _savedItems[_saved.SelectedIndex - 1].Tag : null;

        /// <summary>Shows the delete button enabled only when a stored entry is selected and the spec's CanDelete
        /// allows it; greyed otherwise.</summary>
        private void UpdateDelete()
        {
            // With no CanDelete delegate the button stays disabled.
            var enabled = SelectedTag is { } tag && (_spec.CanDelete?.Invoke(tag) ?? false);
            _delete.Opacity = enabled ? 1 : 0.4;
            // The greyed button also stops taking clicks.
            _delete.IsHitTestVisible = enabled;
        }

        /// <summary>Loads the selected dropdown entry (index 1.. into <see cref="_savedItems"/>) or clears the form
        /// (index 0) through the provider's load delegate, and refreshes the delete button's enable state.</summary>
        private void PickSaved(int index)
        {
            UpdateDelete();
            Fill(_spec.Load(index > 0 && index - 1 < _savedItems.Count ? _savedItems[index - 1].Tag : null));
        }

        /// <summary>The dropdown selection's tag, or null for the New-connection row.</summary>
        public object? SelectedEntry => SelectedTag;

        /// <summary>Deletes the dropdown's selected entry through the spec, reloads the dropdown (row 0 selected),
        /// and loads the new-connection form; a false from the spec leaves it intact.</summary>
        private async Task DeleteSelectedAsync()
        {
            // Nothing is deleted while a probe is running.
            if (_running != null) return;

            // The delete rules are checked again here rather than trusting the button's look.
            if (SelectedTag is not { } tag || _spec.Delete == null || !(_spec.CanDelete?.Invoke(tag) ?? false)) return;
            if (!await _spec.Delete(tag)) return;

            // Reloading with null leaves row 0 selected, so the form is then cleared to the
            // new-connection state.
            ReloadSaved(null);
            Fill(_spec.Load(null));
        }

        /// <summary>Shows the form's status line coloured by kind; an error that names a field focuses that field;
        /// the line hides with no text.</summary>
        public void SetStatus(string text, ConnectStatus kind)
        {
            _status.Text = text;
            _status.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            _status.Foreground = kind switch
            {
                ConnectStatus.Ok => new SolidColorBrush(T.IsRetro ? C(0, 0x55, 0) : Light ? C(0x2E, 0x7D, 0x32) : C(0x7C, 0xD9, 0x92)),
                ConnectStatus.Error => new SolidColorBrush(T.IsRetro ? C(0xAA, 0, 0) : Light ? C(0xB0, 0x2A, 0x1E) : C(0xFF, 0x6B, 0x6B)),
                _ => Muted,
            };
            // Only an error whose text ProblemField maps to a field moves the focus.
            if (kind == ConnectStatus.Error && ConnectionForm.ProblemField(text) is { } key)
            {
                // At low priority, so the focus lands after the current pass has settled.
                Root.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => FocusField(key));
            }
        }

        /// <summary>Focuses and selects the first visible text field bound to <paramref name="key"/>.</summary>
        private void FocusField(string key)
        {
            // Hidden rows and rows without a TextBox, such as password rows, are never focused.
            var tb = _rows.FirstOrDefault(x => x.Def.Key == key && x.Root.Visibility == Visibility.Visible && x.Text != null)?.Text;
            if (tb == null) return;
            tb.Focus(FocusState.Programmatic);
            tb.SelectAll();
        }

        /// <summary>Locks or unlocks the form during a connection probe: the field controls, the saved dropdown,
        /// and the first two buttons (a running probe could otherwise race a test or a second connect).</summary>
        private void SetBusy(bool busy)
        {
            foreach (var r in _rows)
            {
                if (r.Text != null) r.Text.IsEnabled = !busy;
                if (r.Pwd != null) r.Pwd.IsEnabled = !busy;
                if (r.Check != null) r.Check.IsEnabled = !busy;
                if (r.Choice != null) r.Choice.IsEnabled = !busy;
            }
            _saved.IsEnabled = !busy;
            // Only Connect and Test are dimmed; Cancel stays live so it can stop the probe. This
            // assumes at least two buttons. RunAsync's own guard, not the dimming, blocks a second
            // run.
            for (var i = 0; i < 2; i++) Buttons[i].Border.Opacity = busy ? 0.45 : 1;
        }

        private async Task RunAsync(bool test)
        {
            // A second Connect or Test while one runs, or after the dialog has completed, is
            // ignored.
            if (_running != null || Completion.Task.IsCompleted) return;
            _running = new CancellationTokenSource();
            SetBusy(true);
            var done = false;
            // SetStatus is the progress callback, and the token is cancelled by Esc, Cancel or
            // Dismiss.
            try { done = await _spec.Run(Values(), test, SetStatus, _running.Token); }
            catch (OperationCanceledException) { SetStatus("Cancelled.", ConnectStatus.Info); }
            finally
            {
                _running.Dispose();
                // Cleared so a later Connect or Test can start.
                _running = null;
                // A dialog that has already completed stays locked.
                if (!Completion.Task.IsCompleted) SetBusy(false);
            }
            // Only a successful connect closes the dialog; a successful test leaves it open. The
            // completion check covers a Dismiss during the probe.
            if (done && !test && !Completion.Task.IsCompleted)
            {
                Host.Pop(this);
                Completion.TrySetResult(true);
            }
        }

        protected override void Activate(int index)
        {
            // Once completed, the dialog ignores every activation.
            if (Completion.Task.IsCompleted) return;
            switch (index)
            {
                case 0: _ = RunAsync(false); break;
                case 1: _ = RunAsync(true); break;
                default:
                    // While a probe runs, Cancel only stops it and the dialog stays open; RunAsync
                    // then shows "Cancelled.".
                    if (_running != null) _running.Cancel();
                    else { Host.Pop(this); Completion.TrySetResult(false); }
                    break;
            }
        }

        public override void Dismiss()
        {
            // The probe is cancelled even if the dialog has already completed.
            _running?.Cancel();
            if (Completion.Task.IsCompleted) return;
            Host.Pop(this);
            Completion.TrySetResult(false);
        }

        public override void OnShown()
        {
            // The first visible editable that is still empty, else the first visible editable; focused now and
            // again once it has loaded.
            var focus = _rows.FirstOrDefault(r => r.Root.Visibility == Visibility.Visible
                && ((r.Text is { Text.Length: 0 }) || r.Pwd is { Password.Length: 0 }));
            focus ??= _rows.FirstOrDefault(r => r.Root.Visibility == Visibility.Visible && (r.Text != null || r.Pwd != null));
            Control? control = (Control?)focus?.Text ?? focus?.Pwd;
            if (control == null) return;
            // The first Focus can fail before the control is in the tree, so focus is set again on
            // Loaded.
            control.Loaded += (_, _) => control.Focus(FocusState.Programmatic);
            control.Focus(FocusState.Programmatic);
        }

        public override bool HandleKey(VirtualKey key, KeyMods mods)
        {
            // While a dropdown is open every key is left to it (Enter accepts its highlighted row, Esc closes it).
            if (Root.XamlRoot != null && FocusManager.GetFocusedElement(Root.XamlRoot) is ComboBox { IsDropDownOpen: true })
                return false;
            // Esc cancels, or stops a running probe.
            if (key == VirtualKey.Escape) { Activate(2); return true; }

            // Enter connects - except on a focused link button, which opens on its own Enter.
            if (key == VirtualKey.Enter && !mods.Ctrl && !mods.Alt)
            {
                if (Root.XamlRoot != null && FocusManager.GetFocusedElement(Root.XamlRoot) is HyperlinkButton) return false;
                Activate(0);
                return true;
            }

            // Ctrl+T runs the connection test.
            if (key == VirtualKey.T && mods.Ctrl && !mods.Alt) { Activate(1); return true; }

            // Alt+1-9 selects the dropdown's row n while no probe runs.
            if (mods.Alt && !mods.Ctrl && key >= VirtualKey.Number1 && key <= VirtualKey.Number9
                && _running == null)
            {
                // n runs 1-9, so row 0 (New connection) is never reachable this way; e.g. Alt+3
                // picks the third saved entry.
                var n = key - VirtualKey.Number1 + 1;
                if (n < _saved.Items.Count) _saved.SelectedIndex = n;
                // The key is consumed even when that row does not exist.
                return true;
            }
            return false;
        }

        public bool SetField(string key, string value)
        {
            if (key == "saved")
            {
                // A number is a dropdown row where 0 is New connection; other text is matched
                // against the row captions.
                var index = int.TryParse(value, out var n) ? n : _saved.Items.IndexOf(value);
                if (index < 0 || index >= _saved.Items.Count) return false;
                _saved.SelectedIndex = index;
                return true;
            }
            if (key == "section") { ToggleSection(value); return true; }
            if (key is "connect" or "test") { Activate(key == "connect" ? 0 : 1); return true; }
            // An unknown key changes nothing and reports false.
            if (!_rows.Any(r => r.Def.Key == key)) return false;
            SetValue(key, value);
            OnChanged(key);
            return true;
        }

        public override string Describe()
        {
            // Section headers and hidden rows are left out. Passwords appear only as "(set)" or
            // empty, never as text.
            var fields = string.Join(" | ", _rows.Where(r => r.Def.Type != ConnectFieldType.Section && r.Root.Visibility == Visibility.Visible)
                .Select(r => r.Def.Key + "=" + (r.Pwd != null ? (r.Pwd.Password.Length > 0 ? "(set)" : "") : RowValue(r))));
            return $"{_spec.Title} (connect form): saved={_saved.SelectedItem} | {fields} | sections=[{string.Join(",", _openSections)}]"
                + (_status.Text.Length > 0 ? " | status: " + _status.Text : "") + (_running != null ? " | busy" : "");
        }

        /// <summary>
        /// One field row: the controls a row does not use stay null.
        /// </summary>
        private sealed class Row
        {
            public required ConnectFieldDef Def;
            public required FrameworkElement Root;
            public TextBox? Text;
            public PasswordBox? Pwd;
            public CheckBox? Check;
            public ComboBox? Choice;
            public TextBlock? Header;
        }
    }
}
