/*
 * Stand-in for the shell's COM object WScript.Shell, which the launcher reaches through
 * Type.GetTypeFromProgID and releases through Marshal.FinalReleaseComObject. A saved shortcut is
 * a text file of its target, working folder and icon.
 */
/// <summary>Answers the stand-in class for WScript.Shell; Program.cs's Type resolves here.</summary>
static class Type
{
    public static System.Type? GetTypeFromProgID(string progID) => progID == "WScript.Shell" ? typeof(WScriptShell) : null;
}

public sealed class WScriptShell
{
    public Shortcut CreateShortcut(string pathLink) => new(pathLink);
}

public sealed class Shortcut(string path)
{
    public string TargetPath { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string IconLocation { get; set; } = "";
    public void Save() => File.WriteAllLines(path, ["TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation]);
}

namespace System.Runtime.InteropServices
{
    public static class Marshal
    {
        public static int FinalReleaseComObject(object o) => 0;
    }
}
