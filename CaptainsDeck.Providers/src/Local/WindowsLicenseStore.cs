using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CaptainsDeck.Core;
using CaptainsDeck.Core.Licensing;
using Microsoft.Win32;

namespace CaptainsDeck.Providers.Local;

/// <summary>
/// Where the Windows app keeps its licence and trial (<see cref="ILicenseStore"/>). The licence record
/// lives in a file encrypted for this Windows user (DPAPI), so a copied file is no use elsewhere; the
/// trial record lives under the app's HKCU registry key, apart from the app data a reinstall clears.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsLicenseStore : ILicenseStore
{
    private const string TrialValue = "Trial";
    // Ties the encrypted bytes to this use, so another program's DPAPI blob isn't read as a licence.
    private static readonly byte[] s_entropy = Encoding.UTF8.GetBytes("CaptainsDeck/license");

    private readonly string _path;
    private readonly string _registryKey;

    /// <param name="path">The encrypted licence file; null for %LOCALAPPDATA%\CaptainsDeck\license.dat.</param>
    /// <param name="registryKey">The HKCU key the trial is kept under.</param>
    public WindowsLicenseStore(string? path, string registryKey)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CaptainsDeck", "license.dat");
        _registryKey = registryKey;
    }

    /// <summary>
    /// This Windows installation's id: a hash of the MachineGuid Windows sets up at install, so the raw
    /// id never leaves the machine. The machine name stands in when the value can't be read.
    /// </summary>
    public static string MachineId()
    {
        string? guid = null;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(guid ?? Environment.MachineName)));
    }

    /// <summary>An unreadable, damaged or foreign file is no licence.</summary>
    public LicenseRecord? LoadLicense()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), s_entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize(plain, CoreJson.Default.LicenseRecord);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null removes the licence (deactivation). A failed write throws: unlike a lost read, it must not
    /// pass for a stored licence or trial.
    /// </summary>
    public void SaveLicense(LicenseRecord? record)
    {
        if (record is null) { File.Delete(_path); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(record, CoreJson.Default.LicenseRecord);
        File.WriteAllBytes(_path, ProtectedData.Protect(plain, s_entropy, DataProtectionScope.CurrentUser));
    }

    public TrialRecord? LoadTrial()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_registryKey);
            return key?.GetValue(TrialValue) is string json ? JsonSerializer.Deserialize(json, CoreJson.Default.TrialRecord) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or JsonException)
        {
            return null;
        }
    }

    public void SaveTrial(TrialRecord record)
    {
        using var key = Registry.CurrentUser.CreateSubKey(_registryKey);
        key.SetValue(TrialValue, JsonSerializer.Serialize(record, CoreJson.Default.TrialRecord));
    }
}
