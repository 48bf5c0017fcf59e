/*
 * Keeps a managed copy of the label program under the user's local application data, with
 * versioned slot folders, downloaded packages, health markers and a copy of this launcher. Each
 * run takes a per-root mutex and loads the saved State, then either installs from the files next
 * to the executable (--install) or starts the current slot. Before starting, it restores the
 * previous slot after an unconfirmed trial and unpacks any pending package as a new trial. The
 * started program must create a nonce-named health marker, and only then is the trial cleared and
 * a background loop started that records newer verified packages as Pending. All steps share the
 * static state, which Save writes atomically.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using CellPrint;
using Microsoft.Win32;
using PrintUpdates;

/// <summary>
/// Directory is a single folder name under versions, built as version plus a fresh GUID, so
/// reinstalling the same version never reuses a folder.
/// </summary>
sealed record Slot(string Version, string Directory);
/// <summary>
/// Saved as state.json. Previous is the rollback target while Trial is true, Pending names a
/// verified package waiting to be unpacked at the next launch, and the update loop never downloads
/// the version named by Failed again.
/// </summary>
sealed class State
{
    public Slot? Current { get; set; }
    public Slot? Previous { get; set; }
    public string? Pending { get; set; }
    public string? Failed { get; set; }
    public bool Trial { get; set; }
}

static class Program
{
    /// <summary>
    /// Root's full path also seeds the mutex name, so each storage name gets its own lock.
    /// </summary>
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        CommercialProfile.StorageName, "Managed");
    static readonly string StateFile = Path.Combine(Root, "state.json");
    /// <summary>
    /// With redirects disabled, requests go only to the configured server, and the five-minute
    /// timeout leaves room for large package downloads.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
    const string Server = CommercialProfile.Server;
    static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(2);
    static State state = new();

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try { CommercialProfile.RequireConfigured(); }
        catch (InvalidOperationException ex) { MessageBox.Show(ex.Message, "Печать ячеек Commercial"); return; }

        // Hashing Root gives a name with no path separators that is unique per installation root.
        using var single = new Mutex(false, "Local\\CellPrintCommercialUpdater-" +
            Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Root))));
        bool owner;
        // An abandoned mutex is still acquired by this thread, so it counts as ownership.
        try { owner = single.WaitOne(0); }
        catch (AbandonedMutexException) { owner = true; }
        if (!owner) { MessageBox.Show("Программа печати уже работает. Закройте её перед обновлением.", "Печать ячеек"); return; }

        try
        {
            // IMPORTANT: keep CellPrintCommercialLauncher.exe's file identity unchanged.
            // Desktop shortcuts and the autostart entry point to this exact path; replacing
            // this file through an ordinary updater can also require the running process to
            // stop before Windows will allow the replacement. CellPrintCommercial.exe is the replaceable
            // application slot; this launcher only records its version and starts that slot.
            Directory.CreateDirectory(Root);
            // Each folder is checked along with all of its ancestors before anything is written
            // beneath it.
            RejectLinks(Root);
            foreach (var d in new[] { "packages", "versions", "health", "launcher" })
            { Directory.CreateDirectory(Path.Combine(Root, d)); RejectLinks(Path.Combine(Root, d)); }
            Atomic(Path.Combine(Root, "device-id.txt"), Device());
            // Only during --install is an unreadable state file set aside under a unique name and
            // replaced by empty state. In a normal launch, Load's exception reaches the outer
            // handler and nothing is started.
            try { state = Load(); }
            // A failed reinstall must not erase the last known path to a still-working release.
            catch when (args.Contains("--install"))
            { File.Copy(StateFile, StateFile + ".corrupt-" + Guid.NewGuid().ToString("N"), true); state = new State(); }

            if (args.Contains("--install"))
            {
                // Install replaces slot files, so it refuses while any process with the
                // application's name is running.
                if (Process.GetProcessesByName("CellPrintCommercial").Length > 0)
                    throw new InvalidOperationException("Сначала закройте прежнюю программу печати.");
                Install(); return;
            }
            if (state.Current is null)
                throw new InvalidOperationException("Сначала установите программу отдельным установщиком печати.");
            // A Trial still set here means the last start never confirmed health, so the prior
            // slot is restored before a pending update is applied.
            if (state.Trial) Rollback();
            ApplyPending();
            RunApplication();
        }
        catch (Exception ex)
        {
            Log(ex); MessageBox.Show("Не удалось запустить программу: " + ex.Message, "Печать ячеек");
        }
        finally { single.ReleaseMutex(); }
    }

    /// <summary>
    /// Walks from the folder up through every parent to the drive root, so a junction anywhere on
    /// the path stops the launcher, not only one at the leaf.
    /// </summary>
    static void RejectLinks(string path) { for (var d = new DirectoryInfo(path); d is not null; d = d.Parent) if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка обновления не должна быть ссылкой."); }
    /// <summary>
    /// The text is written to a sibling .tmp file that then replaces the target, so a crash leaves
    /// either the old content or the new, never a half-written file.
    /// </summary>
    static void Atomic(string file, string text) { var temp = file + ".tmp"; File.WriteAllText(temp, text, System.Text.Encoding.UTF8); File.Move(temp, file, true); }
    static State Load()
    {
        // A missing file means a fresh installation. A null result or any parse error is reported
        // as corruption.
        if (!File.Exists(StateFile)) return new State();
        try { return JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile)) ?? throw new IOException("Empty state"); }
        catch { throw new IOException("Состояние обновления повреждено. Повторите установку отдельным установщиком печати."); }
    }
    static void Save() => Atomic(StateFile, JsonSerializer.Serialize(state));
    static string LocalVersion(string version)
    {
        // Only three dot-separated groups of one to four digits are accepted, e.g. "1.20.3", which
        // keeps versions safe as file names and parseable by Version.Parse.
        if (!System.Text.RegularExpressions.Regex.IsMatch(version, @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z"))
            throw new IOException("Invalid local version");
        return version;
    }
    static string Package(string version) => Path.Combine(Root, "packages", LocalVersion(version) + ".zip");
    static string Manifest(string version) => Path.Combine(Root, "packages", LocalVersion(version) + ".json");

    static Slot Unpack(string envelope, string package)
    {
        // The envelope is verified before extraction, and the folder gets a fresh GUID suffix, so
        // unpacking never overwrites a slot that is running or kept for rollback.
        var release = UpdateProtocol.Verify(envelope, CommercialProfile.UpdateFingerprint);
        var directory = release.Version + "-" + Guid.NewGuid().ToString("N");
        UpdateProtocol.Extract(package, Path.Combine(Root, "versions", directory), release);
        // Without the signed manifest a restart cannot distinguish an intentional update from
        // corruption and therefore could not establish a new last-known-good baseline.
        Atomic(Path.Combine(Root, "versions", directory, "release.json"), envelope);
        return new Slot(release.Version, directory);
    }

    static void Install()
    {
        var baseDirectory = AppContext.BaseDirectory;
        var envelope = File.ReadAllText(Path.Combine(baseDirectory, "release.json"));
        var release = UpdateProtocol.Verify(envelope, CommercialProfile.UpdateFingerprint);
        // A lower version is refused, while an equal version reinstalls that release into a new
        // slot.
        if (state.Current is not null && Version.Parse(release.Version) < Version.Parse(state.Current.Version))
            throw new InvalidOperationException("Этот установщик старее установленной программы.");
        var slot = Unpack(envelope, Path.Combine(baseDirectory, "application.zip"));
        // Keep a rollback source for an automatic update that appears immediately, but DO NOT
        // promote it before this user confirms a healthy launch. Rollback targets must be healthy.
        File.Copy(Path.Combine(baseDirectory, "application.zip"), Package(release.Version), true);
        Atomic(Manifest(release.Version), envelope);
        var launchHome = Path.Combine(Root, "launcher");
        foreach (var name in new[] { "CellPrintCommercialLauncher.exe", "CellPrintCommercialLauncher.dll",
                                     "CellPrintCommercialLauncher.deps.json", "CellPrintCommercialLauncher.runtimeconfig.json" })
            File.Copy(Path.Combine(baseDirectory, name), Path.Combine(launchHome, name), true);
        // There are three cases. With no current slot, the new slot is used at once. If the
        // release is newer, e.g. 1.3.0 over 1.2.0, Pending becomes "1.3.0", Current stays 1.2.0,
        // and the next launch unpacks it as a trial. Otherwise (the same version), the new slot
        // replaces Current directly.
        if (state.Current is null) { state.Current = slot; state.Trial = false; }
        else if (Version.Parse(release.Version) > Version.Parse(state.Current.Version))
        { File.Copy(Path.Combine(baseDirectory, "application.zip"), Package(release.Version), true); Atomic(Manifest(release.Version), envelope); state.Pending = release.Version; }
        else { state.Current = slot; state.Trial = false; }
        Save();

        var target = Path.Combine(launchHome, "CellPrintCommercialLauncher.exe");
        // Autostart and the shortcut point at the copy under Root, not at the installer's own
        // location.
        using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            run?.SetValue(CommercialProfile.StorageName, "\"" + target + "\"");
        // Both COM objects are released in finally even if creating or saving the shortcut throws.
        dynamic? shell = null;
        dynamic? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
            shortcut = shell!.CreateShortcut(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), CommercialProfile.ShortcutName));
            shortcut.TargetPath = target;
            shortcut.WorkingDirectory = launchHome;
            shortcut.IconLocation = target + ",0";
            shortcut.Save();
        }
        finally
        {
            if (shortcut is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            if (shell is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
        MessageBox.Show("Установлено. Настройки и лицензия сохранены. Запустите «Печать ячеек Commercial» с рабочего стола.", "Печать ячеек");
    }

    static string SlotPath(Slot slot)
    {
        // Only a bare folder name is accepted, so a value such as "a\b" or ".." in state.json
        // cannot lead outside the versions folder.
        if (Path.GetFileName(slot.Directory) != slot.Directory || slot.Directory is "." or "..")
            throw new IOException("Unsafe version path");
        var path = Path.Combine(Root, "versions", slot.Directory);
        RejectLinks(path);
        // Runs before every start: the slot's signed release.json must verify and match the
        // recorded version, and the files are then checked against the stored package.
        var release = UpdateProtocol.Verify(File.ReadAllText(Path.Combine(path, "release.json")), CommercialProfile.UpdateFingerprint);
        if (release.Version != slot.Version) throw new IOException("Wrong installed version");
        InstalledIntegrity.Verify(path, Package(release.Version), release);
        return path;
    }

    static void ApplyPending()
    {
        if (state.Pending is null) return;
        try
        {
            // Also check the manifest once more even when the download verified its size; a
            // user-controlled local manifest must not carry a different version or fingerprint.
            var release = UpdateProtocol.Verify(File.ReadAllText(Manifest(state.Pending)), CommercialProfile.UpdateFingerprint);
            // The signed version must equal Pending and exceed Current. For example, a pending
            // 1.3.0 over a current 1.3.0 is refused and recorded as Failed.
            if (release.Version != state.Pending || state.Current is null || Version.Parse(release.Version) <= Version.Parse(state.Current.Version)) throw new IOException("Non-increasing update");
            var next = Unpack(File.ReadAllText(Manifest(release.Version)), Package(release.Version));
            // The old slot becomes Previous, and Trial makes the next launch roll back unless this
            // start confirms health. Pending is cleared whether or not this succeeds, so each
            // package is tried only once.
            state.Previous = state.Current; state.Current = next; state.Trial = true;
        }
        catch (Exception ex) { state.Failed = state.Pending; Log(ex); }
        // `current` is never changed to an unhealthy release. Keep the signed manifest and
        // package so that a newer server update can restore recoverable package corruption.
        state.Pending = null; Save();
    }

    static void Rollback()
    {
        // Without a Previous slot, only Trial is cleared and Current keeps running.
        if (state.Previous is not null) { state.Failed = state.Current?.Version; state.Current = state.Previous; state.Previous = null; }
        state.Trial = false; Save();
    }

    static void RunApplication()
    {
        // Held outside the try so the catch filter can tell whether the program is still running.
        // A failure after the program has exited, during a trial with a Previous slot, rolls back
        // and starts the previous slot.
        Process? process = null;
        try
        {
            var directory = SlotPath(state.Current!);
            // A fresh nonce per start means a marker left over from an earlier run cannot confirm
            // this one.
            var nonce = Guid.NewGuid().ToString("N");
            var healthMarker = Path.Combine(Root, "health", nonce);
            process = Process.Start(new ProcessStartInfo(Path.Combine(directory,
                "CellPrintCommercial.exe"))
            { UseShellExecute = false, WorkingDirectory = directory,
              ArgumentList = { "--managed-launch", "--update-health", nonce } }) ??
                throw new IOException("Application did not start");
            var healthy = false;
            // ~90 seconds has two margins for a slow start, while a process that renders but never
            // writes its health marker cannot spin forever and consume later updates.
            for (var attempt = 0; attempt < 180 && !process.HasExited; attempt++)
            {
                // Polls 180 times at 500 ms, at most about 90 seconds, and stops early if the
                // process exits.
                if (File.Exists(healthMarker)) { healthy = true; break; }
                Thread.Sleep(500);
            }
            // Deleting a marker that was never created does nothing, so this runs on both
            // outcomes.
            File.Delete(healthMarker);
            if (!healthy)
            {
                // Rolling back makes sense only when this start was a trial that has a previous
                // slot.
                var rollback = state.Trial && state.Previous is not null;
                if (rollback) Rollback();
                // A program that is running but unconfirmed is left open. Any rollback is already
                // saved, so the next launch starts the previous slot.
                if (!process.HasExited)
                {
                    MessageBox.Show("Запуск не подтверждён. Программа не будет принудительно закрыта." +
                        (rollback ? " При следующем запуске вернётся предыдущая версия." : " Проверьте окно программы."),
                        "Печать ячеек");
                    process.WaitForExit(); return;
                }
                // Rollback has already cleared Trial, so the restart of the previous slot cannot
                // roll back again, which limits the recursion to one extra start.
                if (rollback) { process.Dispose(); process = null; RunApplication(); return; }
                throw new IOException("Программа не смогла открыть окно. Повторите запуск или установку.");
            }
            // The update loop starts only after health is confirmed, so a trial release never
            // fetches the next update.
            state.Trial = false; Save();
            using var cancellation = new CancellationTokenSource();
            var background = Task.Run(() => CheckLoop(cancellation.Token));
            // Waiting for the loop to end keeps its saves from overlapping the mutex release in
            // Main.
            process.WaitForExit(); cancellation.Cancel();
            try { background.GetAwaiter().GetResult(); } catch (OperationCanceledException) { }
        }
        catch (Exception ex) when ((process is null || process.HasExited) &&
            state.Trial && state.Previous is not null) { Log(ex); Rollback(); RunApplication(); }
        finally { process?.Dispose(); }
    }

    static string Device()
    {
        // Reads MachineGuid from the 64-bit registry view and returns a lowercase SHA-256 hex
        // string. If the value is absent, "unknown" is hashed instead.
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key?.GetValue("MachineGuid")?.ToString() ?? "unknown"))).ToLowerInvariant();
    }

    static async Task CheckLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // A 204 response means nothing newer is available. The loop waits here and
                // continues, skipping the delay at the end.
                using var response = await Http.GetAsync(Server + "/api/print-updates/v1/latest?device=" + Device(), HttpCompletionOption.ResponseHeadersRead, token);
                if (response.StatusCode == HttpStatusCode.NoContent) { await Task.Delay(CheckInterval, token); continue; }
                response.EnsureSuccessStatusCode();
                await using var stream = await response.Content.ReadAsStreamAsync(token);
                // The signed envelope is capped at 32 KiB before it is parsed.
                using var memory = new MemoryStream(); await CopyLimited(stream, memory, 32 * 1024, token);
                var envelope = System.Text.Encoding.UTF8.GetString(memory.ToArray());
                var release = UpdateProtocol.Verify(envelope, CommercialProfile.UpdateFingerprint);
                // A version is downloaded only if it is newer than Current and is neither the
                // failed nor the already pending one.
                if (state.Current is not null && Version.Parse(release.Version) > Version.Parse(state.Current.Version)
                    && release.Version != state.Failed && release.Version != state.Pending)
                {
                    var temporary = Package(release.Version) + ".download";
                    try
                    {
                        using var packageResponse = await Http.GetAsync(Server + "/api/print-updates/v1/packages/" + release.Version, HttpCompletionOption.ResponseHeadersRead, token);
                        packageResponse.EnsureSuccessStatusCode();
                        await using (var input = await packageResponse.Content.ReadAsStreamAsync(token))
                        await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                            await CopyLimited(input, output, release.Size, token);
                        UpdateProtocol.VerifyPackage(temporary, release);
                        // Pending is saved last, so ApplyPending only sees a version whose package
                        // and manifest are both in place. After the move, the Delete in finally
                        // finds no file.
                        File.Move(temporary, Package(release.Version), true); Atomic(Manifest(release.Version), envelope);
                        state.Pending = release.Version; Save();
                    }
                    finally { File.Delete(temporary); }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex) { Log(ex); }
            // Cancelling during this delay throws OperationCanceledException out of CheckLoop,
            // which RunApplication expects.
            await Task.Delay(CheckInterval, token);
        }
    }

    static async Task CopyLimited(Stream input, Stream output, long limit, CancellationToken token)
    {
        // The running total is checked before each write, so output never exceeds the limit. For a
        // limit of 32768, a 40000-byte read throws without writing anything, while shorter streams
        // pass.
        var buffer = new byte[65536]; long total = 0; int n;
        while ((n = await input.ReadAsync(buffer, token)) != 0) { total += n;
            if (total > limit) throw new IOException("Download exceeds signed size"); await output.WriteAsync(buffer.AsMemory(0, n), token); }
    }

    static void Log(Exception ex)
    {
        // Only the latest error is kept, and failures while logging are swallowed so they never
        // replace the original exception.
        try { Atomic(Path.Combine(Root, "last-update-error.txt"), DateTime.UtcNow.ToString("O") + " " + ex.GetType().Name + ": " + ex.Message); }
        catch { }
    }
}
