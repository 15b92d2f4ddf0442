/*
 * Packs the local selection into an archive, or hands a remote pane to the server, through a chain
 * of dialogs where any cancel ends the operation. The archive's folder defaults to the inactive
 * pane's location, and its format comes from the typed extension. Non-zip formats also need a
 * licence, and .7z needs 7-Zip to be found. Compression and a .7z password are asked only when the
 * dialog's checkbox is ticked. After a successful write it logs the result, clears the marks and
 * refreshes the pane.
 */
using System.IO;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.Core.Packing;

namespace CaptainsDeck.App.Operations;

public sealed partial class FileOpsController
{
  /// <summary>Pack the active pane's selection (marks take priority) into a .zip, .tar, .tar.gz, or a .7z
  /// through 7-Zip when it's installed. When the active pane is remote, the server packs it on its own side.</summary>
  public async Task PackAsync()
  {
    if (IsRemote(_window.ActivePane)) { await PackOnServerAsync(_window.ActivePane!); return; }
    if (!TryGetSelection(out var pane, out var sources, out var sourceDir)) return;
    // Falls back to the source folder when the inactive pane has no tab or its provider yields no
    // local path.
    var dest = _window.InactivePane.ActiveTab?.Provider.GetLocalPath(_window.InactivePane.ActiveTab.Path) ?? sourceDir;

    // TrimEnd keeps a folder path with a trailing backslash from giving an empty name; several
    // items take their name from sourceDir instead.
    var baseName = sources.Count == 1
      ? Path.GetFileNameWithoutExtension(sources[0].TrimEnd('\\'))
      : Path.GetFileName(sourceDir.TrimEnd('\\'));
    // Keeps the suggestion usable when the path gives an empty name.
    if (string.IsNullOrEmpty(baseName)) baseName = "archive";
    var suggested = Path.Combine(dest, baseName + ".zip");

    var result = await _dialogs.ShowAsync(new DialogSpec("Pack",
      $"Pack {Describe(sources)} into (.zip, .tar, .tar.gz, or .7z with 7-Zip installed):")
    {
      Input = suggested,
      InputSelectLength = suggested.Length - 4, // select the base name, keep the extension
      Buttons = ["Pack", "Cancel"],
      CancelButton = 1,
      CheckBox = "Options: compression (" + s_packLevels[Math.Clamp(_window.Settings.Current.PackLevel, 0, 3)].ToLowerInvariant() + " now), password for .7z (Ctrl+Space)"
    });
    // Only button 0 (Pack) with a non-blank name goes on.
    if (result.Button != 0 || string.IsNullOrWhiteSpace(result.Input)) return;

    // Strips quotes from a pasted path, so "\"D:\\a.zip\"" becomes D:\a.zip.
    var target = result.Input.Trim().Trim('"');
    // A bare name is taken relative to dest, so "b.tar" becomes dest\b.tar.
    if (!Path.IsPathRooted(target)) target = Path.GetFullPath(Path.Combine(dest, target));

    // The extension decides the format
    var format = ArchiveWriter.FormatFor(target);
    if (format is null)
    {
      await Error("Give the archive a .zip, .tar, .tar.gz or .7z name.");
      return;
    }
    // .zip is free, and every other format stops here unless the licence allows archives.
    if (format != PackFormat.Zip && !_window.License.Require(ProFeature.Archives)) return;
    string? sevenZip = null;
    // The 7-Zip path is found only for .7z and stays null otherwise; the writer receives it either
    // way.
    if (format == PackFormat.SevenZip && (sevenZip = SevenZipCli.Find()) is null)
    {
      await Error(".7z archives are made with 7-Zip, which isn't installed (7-zip.org). .zip works without it.");
      return;
    }

    // The archive's folder must exist
    var parent = Path.GetDirectoryName(target);
    // parent is null when target is a drive root.
    if (parent is null || !Directory.Exists(parent))
    {
      await Error($"The folder '{parent}' doesn't exist.");
      return;
    }
    // Cancel is the default, and any answer other than Replace abandons the pack.
    if (File.Exists(target) && await _dialogs.ShowAsync(new DialogSpec("Pack",
      $"'{Path.GetFileName(target)}' already exists. Replace it?")
    {
      Buttons = ["Replace", "Cancel"],
      CancelButton = 1,
      DefaultButton = 1
    }) is { Button: not 0 }) return;

    // The options are asked only when the checkbox was ticked; otherwise the last chosen compression is used.
    var zipLevel = Math.Clamp(_window.Settings.Current.PackLevel, 0,
      3);
    string? password = null;
    if (result.Checked)
    {
      // Plain .tar doesn't compress, so it gets no level dialog.
      if (format != PackFormat.Tar)
      {
        var pick = await _dialogs.ShowAsync(new DialogSpec("Pack",
          "Compression (remembered for next time):")
        {
          Buttons = [..s_packLevels, "Cancel"],
          DefaultButton = zipLevel,
          CancelButton = 4
        });
        // Buttons 0-3 are the levels and 4 is Cancel, so anything outside 0-3 aborts.
        if (pick.Button is < 0 or > 3) return;
        zipLevel = pick.Button;
        // The pick is saved as the default for the next pack.
        _window.Settings.Current.PackLevel = zipLevel;
        _window.Settings.SaveSoon();
      }
      if (format == PackFormat.SevenZip)
      {
        var pwd = await _dialogs.ShowAsync(new DialogSpec("Pack",
          "Password for the archive (empty: none).\nThe contents and the file names are encrypted (AES-256); without the password nothing can be recovered.")
        {
          Input = "",
          Password = true,
          Buttons = ["OK", "Cancel"],
          CancelButton = 1
        });
        if (pwd.Button != 0) return;

        // An empty password means an unencrypted archive, so no confirmation is asked.
        if (!string.IsNullOrEmpty(pwd.Input))
        {
          var confirm = await _dialogs.ShowAsync(new DialogSpec("Pack", "The password once more:")
          {
            Input = "",
            Password = true,
            Buttons = ["OK", "Cancel"],
            CancelButton = 1
          });
          if (confirm.Button != 0) return;
          // A mismatch aborts rather than write an archive with a mistyped password.
          if (confirm.Input != pwd.Input)
          {
            await Error("The two passwords are different. Nothing was packed.");
            return;
          }
          password = pwd.Input;
        }
      }
    }
    // Compression level for .zip/.tar.gz; 7-Zip uses its own scale of 0-9.
    var zipLevelC = zipLevel switch { 0 => System.IO.Compression.CompressionLevel.NoCompression, 1 => System.IO.Compression.CompressionLevel.Fastest, 3 => System.IO.Compression.CompressionLevel.SmallestSize, _ => System.IO.Compression.CompressionLevel.Optimal };
    // Example: level 2 maps to Optimal for .zip/.tar.gz and to 5 for 7-Zip.
    var sevenLevel = zipLevel switch { 0 => 0, 1 => 1, 3 => 9, _ => 5 };
    // Everything after this runs only when the run returns non-null.
    if (await RunRemoteAsync("Packing",
      (report, ct) => ArchiveWriter.Write(format.Value, sources, target, zipLevelC, password,
        sevenZip, sevenLevel, cancellationToken: ct), false) is not null)
    {
      var bytes = new FileInfo(target).Length;
      AppLog.Info($"pack: {sources.Count} item(s) → {target} ({bytes} bytes)");
      OperationLog.Record("Pack", "Packed " + OperationLog.Describe(sources) + " → " + Path.GetFileName(target), sources, target, sources.Count, bytes);
      // Marks are cleared only after a successful pack, so a failed one keeps the selection.
      pane.Model?.ClearMarks();
      // Reopens the archive's folder with the new file shown.
      await RefreshPaneShowing(parent, Path.GetFileName(target));
    }
  }
}
