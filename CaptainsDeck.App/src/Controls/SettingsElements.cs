/*
 * Immutable records describing settings-page content: SettingsElement subtypes, plus buttons,
 * columns and table rows that are not elements themselves.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CaptainsDeck.App.Controls;

/// <summary>One entry of a settings page; the box draws each kind its own way.</summary>
public abstract record SettingsElement;

/// <summary>
/// Value, IsOn, Options and Enabled are delegates, so each read gives current state, not a
/// snapshot.
/// </summary>
public sealed record SettingItem(string Label, Func<string> Value, Action<int>? Change = null, Func<Task>? Edit = null,
	string? Help = null, Func<bool>? IsOn = null, Func<IReadOnlyList<string>>? Options = null, string? EditLabel = null,
	Func<bool>? Enabled = null) : SettingsElement;

public sealed record SettingsSection(string Title) : SettingsElement;

public sealed record SettingsNote(string Text) : SettingsElement;

public sealed record SettingsButton(string Label, Func<Task> Run, string? Help = null, Func<bool>? Enabled = null);

/// <summary>
/// SettingsButton is no element, so buttons reach a page only grouped here.
/// </summary>
public sealed record SettingsButtons(params SettingsButton[] Buttons) : SettingsElement;

public sealed record SettingsColumn(string Title, double Width = 0, double Star = 1);

/// <summary>
/// Nullable Checked lets a row have no check state, distinct from unchecked.
/// </summary>
public sealed record SettingsTableRow(IReadOnlyList<string> Cells, object? Tag = null, bool? Checked = null, bool Dim = false, string? Help = null);
