/* InstalledIntegrity.Verify: an installed folder must match its package file for file. */
using PrintUpdates;
using Xunit;

/// <summary>
/// A null touched keeps the extracted files; other cases overwrite a packaged file or add a .dll in
/// plugins, which exists because the package carries plugins/readme.txt.
/// </summary>
public class InstalledIntegrityTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("CellPrintCommercial.dll")]
    [InlineData("plugins/foreign.dll")]
    public void VerifyAcceptsOnlyTheUnchangedFolder(string? touched)
    {
        var folder = Signing.Folder();
        var (package, release) = Signing.Application(folder, "plugins/readme.txt");
        var installed = Path.Combine(folder, "slot");
        UpdateProtocol.Extract(package, installed, release);
        // Written in every case, so the passing case shows that an extra text file does not fail
        // Verify.
        File.WriteAllText(Path.Combine(installed, "notes.txt"), "not executable, so allowed");
        if (touched is null) { InstalledIntegrity.Verify(installed, package, release); return; }
        File.WriteAllText(Path.Combine(installed, touched), "changed");
        Assert.Throws<InvalidDataException>(() => InstalledIntegrity.Verify(installed, package, release));
    }
}
