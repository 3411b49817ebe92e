// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled in only
// where the build is not on Windows. Each key is a folder and each value a file holding its text,
// under <data home>/windows-stand-in/registry/<hive>, so keys and values survive between runs.
// HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, which Windows writes once per PC, comes from
// /etc/machine-id unless the store holds a value of its own (an empty file is a blank one).
using System;
using System.IO;

namespace Microsoft.Win32;

internal static class Registry
{
    public static RegistryKey CurrentUser => Hive("HKEY_CURRENT_USER");

    public static RegistryKey LocalMachine => Hive("HKEY_LOCAL_MACHINE");

    // Read on every use, so a changed data home takes effect at once.
    private static RegistryKey Hive(string name) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "windows-stand-in", "registry", name), writable: true);
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _folder;
    private readonly bool _writable;

    internal RegistryKey(string folder, bool writable)
    {
        _folder = folder;
        _writable = writable;
    }

    private bool IsCryptographyKey => _folder.EndsWith(
        Path.Combine("HKEY_LOCAL_MACHINE", "SOFTWARE", "Microsoft", "Cryptography"), StringComparison.Ordinal);

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, writable: false);

    /// <summary>Null when the key does not exist.</summary>
    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var key = new RegistryKey(SubFolder(name), writable);
        return Directory.Exists(key._folder) || key.IsCryptographyKey ? key : null;
    }

    /// <summary>Opens the key, creating it and the keys above it when missing.</summary>
    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        var key = new RegistryKey(SubFolder(subkey), writable);
        Directory.CreateDirectory(key._folder);
        return key;
    }

    /// <summary>The stored text, or null when the value does not exist.</summary>
    public object? GetValue(string name)
    {
        var file = Path.Combine(_folder, name);
        if (File.Exists(file)) return File.ReadAllText(file);
        if (IsCryptographyKey && name == "MachineGuid" && File.Exists("/etc/machine-id"))
            return File.ReadAllText("/etc/machine-id").Trim();
        return null;
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        CheckWritable();
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, name), Convert.ToString(value));
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        CheckWritable();
        var file = Path.Combine(_folder, name);
        if (File.Exists(file))
            File.Delete(file);
        else if (throwOnMissingValue)
            throw new ArgumentException($"No value named '{name}' exists.", nameof(name));
    }

    public void Dispose()
    {
    }

    private string SubFolder(string name)
        => Path.Combine(_folder, Path.Combine(name.Split('\\', StringSplitOptions.RemoveEmptyEntries)));

    private void CheckWritable()
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
    }
}
