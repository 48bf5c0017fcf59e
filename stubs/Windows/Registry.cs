/*
 * Stand-in for the Windows registry members that the launcher calls: a key is a folder and a
 * value a file holding its text, under <ApplicationData>/Registry/<hive>.
 */
namespace Microsoft.Win32;

public enum RegistryHive { CurrentUser, LocalMachine }
public enum RegistryView { Registry64 }

public static class Registry
{
    public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
}

public sealed class RegistryKey : IDisposable
{
    readonly string folder;
    RegistryKey(string folder) => this.folder = folder;

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Registry", hKey.ToString()));
    /// <summary>Null when the key does not exist, as in the registry.</summary>
    public RegistryKey? OpenSubKey(string name) => Directory.Exists(Sub(name)) ? new(Sub(name)) : null;
    public RegistryKey CreateSubKey(string subkey) => new(Directory.CreateDirectory(Sub(subkey)).FullName);
    public object? GetValue(string name) => File.Exists(Path.Combine(folder, name)) ? File.ReadAllText(Path.Combine(folder, name)) : null;
    public void SetValue(string name, object value) => File.WriteAllText(Path.Combine(folder, name), value.ToString());
    public void Dispose() { }

    string Sub(string name) => Path.Combine([folder, .. name.Split('\\')]);
}
