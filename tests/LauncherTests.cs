/*
 * The launcher's jobs end to end: the stand-in launcher runs as a process with its own HOME
 * against the stand-in update server and program; the tests read its output and state.json.
 */
using System.Text;
using System.Text.Json;
using Xunit;

/// <summary>
/// The launcher collection shares one UpdateServer fixture, and xunit runs a collection's tests one
/// at a time, as their shared port and Releases need.
/// </summary>
[Collection("launcher")]
public class LauncherTests : IDisposable
{
    readonly UpdateServer server;
    /// <summary>
    /// xunit makes a new instance for each test, so every test gets an empty temporary HOME,
    /// deleted by Dispose.
    /// </summary>
    readonly string home = Signing.Folder();
    /// <summary>
    /// Start removes XDG_DATA_HOME and XDG_CONFIG_HOME, so .NET resolves LocalApplicationData to
    /// HOME/.local/share and ApplicationData to HOME/.config.
    /// </summary>
    string Managed => Path.Combine(home, ".local", "share", "CellPrintCommercialHttpsTest", "Managed");
    JsonElement State => JsonDocument.Parse(File.ReadAllText(Path.Combine(Managed, "state.json"))).RootElement;
    string Slot => Path.Combine(Managed, "versions", State.GetProperty("Current").GetProperty("Directory").GetString()!);

    public LauncherTests(UpdateServer server)
    {
        this.server = server;
        // Releases outlives each test, so it is emptied; a release left by an earlier test would
        // otherwise be what /latest serves.
        foreach (var file in Directory.GetFiles(server.Releases)) File.Delete(file);
        foreach (var folder in new[] { ".local/share", ".config", "Desktop" }) Directory.CreateDirectory(Path.Combine(home, folder));
    }

    public void Dispose() => Directory.Delete(home, true);
    string Folder() => Directory.CreateDirectory(Path.Combine(home, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Runs file until it exits, or until the program that it starts runs with its health
    /// confirmed and until holds; then ends the program's input and waits for both.
    /// </summary>
    string Run(string file, Func<bool>? until = null, params string[] args)
    {
        var output = new StringBuilder();
        using var process = server.Start(file, home, output, args);
        try
        {
            // && binds tighter than ||, so an exit alone ends the wait; the health folder is
            // listed only after the runs-from line, and only an empty one counts as confirmed.
            UpdateServer.Until(() => process.HasExited || Text(output).Contains("runs from") &&
                Directory.GetFiles(Path.Combine(Managed, "health")).Length == 0 && (until?.Invoke() ?? true));
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(60_000));
            // The overload without a timeout also waits for the redirected output to be read to
            // its end, so the returned text is complete.
            process.WaitForExit();
        }
        finally { if (!process.HasExited) process.Kill(true); }
        return Text(output);
    }

    static string Text(StringBuilder output) { lock (output) return output.ToString(); }

    string Launch(Func<bool>? until = null) => Run(Path.Combine(Managed, "launcher", "CellPrintCommercialLauncher.exe"), until);

    /// <summary>Publishes the stand-in program as version and runs an installer of that release.</summary>
    string Install(string version)
    {
        server.Publish(UpdateServer.Build("CellPrintCommercial"), version);
        var installer = Folder();
        File.Copy(Path.Combine(server.Releases, version + ".zip"), Path.Combine(installer, "application.zip"));
        File.Copy(Path.Combine(server.Releases, version + ".json"), Path.Combine(installer, "release.json"));
        foreach (var file in Directory.GetFiles(UpdateServer.Build("Windows"), "CellPrintCommercialLauncher.*"))
            File.Copy(file, Path.Combine(installer, Path.GetFileName(file)));
        return Run(Path.Combine(installer, "CellPrintCommercialLauncher.exe"), null, "--install");
    }

    [Fact]
    public void InstallKeepsTheReleaseAndRefusesAnOlderOne()
    {
        Assert.Contains("Установлено.", Install("1.1.0"));
        Assert.Equal("1.1.0", State.GetProperty("Current").GetProperty("Version").GetString());
        Assert.True(File.Exists(Path.Combine(Managed, "packages", "1.1.0.zip")) && File.Exists(Path.Combine(Managed, "packages", "1.1.0.json")));
        var launcher = Path.Combine(Managed, "launcher", "CellPrintCommercialLauncher.exe");
        Assert.True(File.Exists(launcher));
        Assert.Contains(launcher, File.ReadAllText(Path.Combine(home, ".config", "Registry", "CurrentUser", "Software", "Microsoft", "Windows", "CurrentVersion", "Run", "CellPrintCommercialHttpsTest")));
        Assert.Contains("TargetPath=" + launcher, File.ReadAllText(Path.Combine(home, "Desktop", "Печать ячеек HTTPS TEST.lnk")));

        Assert.Contains("старее установленной", Install("1.0.0"));
        var slot = Slot;
        Assert.Contains("Установлено.", Install("1.1.0"));
        Assert.NotEqual(slot, Slot);
        // Installing 1.2.0 over 1.1.0 prints the same success text but leaves 1.2.0 as Pending,
        // not Current.
        Assert.Contains("Установлено.", Install("1.2.0"));
        Assert.Equal("1.2.0", State.GetProperty("Pending").GetString());
    }

    [Fact]
    public void StartRunsTheInstalledProgramOncePerRoot()
    {
        Assert.Contains("Сначала установите", Run(Path.Combine(UpdateServer.Build("Windows"), "CellPrintCommercialLauncher.exe")));
        Install("1.0.0");
        var second = "";
        // While the first start's program runs, until starts a second one; the assignment ends the
        // wait only after the second returns, whose output must say "уже работает".
        Assert.Contains("runs from 1.0.0-", Launch(() => (second = Launch()).Length > 0));
        Assert.Contains("уже работает", second);
        Assert.False(State.GetProperty("Trial").GetBoolean());
    }

    [Fact]
    public void StartRefusesAChangedSlotOrState()
    {
        Install("1.0.0");
        File.AppendAllText(Path.Combine(Slot, "CellPrintCommercial.dll"), "changed");
        var output = Launch();
        Assert.Contains("Изменён файл программы", output);
        Assert.DoesNotContain("runs from", output);

        // A truncated state.json must be reported; reinstalling then sets it aside as one
        // state.json.corrupt-* file and the next start runs 1.0.0.
        File.WriteAllText(Path.Combine(Managed, "state.json"), "{");
        Assert.Contains("Состояние обновления повреждено", Launch());
        Assert.Contains("Установлено.", Install("1.0.0"));
        Assert.Single(Directory.GetFiles(Managed, "state.json.corrupt-*"));
        Assert.Contains("runs from 1.0.0-", Launch());
    }

    [Fact]
    public void UpdateIsFetchedWhileTheProgramRunsAndAppliedAtTheNextStart()
    {
        Install("1.0.0");
        // Published after the install, so 1.1.0 is on the server while 1.0.0 runs; the wait lasts
        // until state names it Pending.
        server.Publish(UpdateServer.Build("CellPrintCommercial"), "1.1.0");
        Launch(() => State.GetProperty("Pending").GetString() == "1.1.0");
        Assert.True(File.Exists(Path.Combine(Managed, "packages", "1.1.0.zip")) && File.Exists(Path.Combine(Managed, "packages", "1.1.0.json")));

        // The next start switches to the fetched 1.1.0, keeping 1.0.0 as Previous, and Trial is
        // false once health is confirmed.
        Assert.Contains("runs from 1.1.0-", Launch());
        Assert.Equal("1.1.0", State.GetProperty("Current").GetProperty("Version").GetString());
        Assert.Equal("1.0.0", State.GetProperty("Previous").GetProperty("Version").GetString());
        Assert.False(State.GetProperty("Trial").GetBoolean());
    }

    [Fact]
    public void ATrialThatNeverConfirmsIsRolledBackAndNotFetchedAgain()
    {
        // The fixture's log spans earlier tests, so only requests past this length count.
        var logged = server.Log.Length;
        Install("1.0.0");
        var broken = Folder();
        foreach (var file in Directory.GetFiles(UpdateServer.Build("CellPrintCommercial")))
            File.Copy(file, Path.Combine(broken, Path.GetFileName(file)));
        // The broken release's program exits at once with status 1, so it never prints its line or
        // writes its health marker.
        File.WriteAllText(Path.Combine(broken, "CellPrintCommercial.exe"), "#!/bin/sh\nexit 1\n");
        server.Publish(broken, "1.1.0");
        Launch(() => State.GetProperty("Pending").GetString() == "1.1.0");

        // The rolled-back start asks the server again; wait for that answer and a moment beyond it.
        int Asked(string path) => server.Log[logged..].Split("Request finished HTTP/1.1 GET https://localhost:8443/api/print-updates/v1/" + path).Length - 1;
        var asked = Asked("latest");
        bool AskedAgain() { if (Asked("latest") == asked) return false; Thread.Sleep(1000); return true; }
        // This start tries the pending 1.1.0, which exits, and must fall back to 1.0.0.
        Assert.Contains("runs from 1.0.0-", Launch(AskedAgain));
        Assert.Equal("1.1.0", State.GetProperty("Failed").GetString());
        Assert.Equal("1.0.0", State.GetProperty("Current").GetProperty("Version").GetString());
        Assert.Equal(JsonValueKind.Null, State.GetProperty("Pending").ValueKind);
        // One download in all: the later answer from latest still offers 1.1.0, yet it must not be
        // fetched again.
        Assert.Equal(1, Asked("packages/1.1.0"));
    }

    [Fact]
    public void VerifyApplicationDownloadsAMissingReferencePackage()
    {
        Install("1.0.0");
        var package = Path.Combine(Managed, "packages", "1.0.0.zip");
        File.Delete(package);
        // The slot's program runs directly, without the launcher, and must bring the deleted
        // reference package back.
        Assert.Contains("runs from 1.0.0-", Run(Path.Combine(Slot, "CellPrintCommercial.exe")));
        Assert.True(File.Exists(package));
    }
}
