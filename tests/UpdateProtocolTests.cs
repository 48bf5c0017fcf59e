/* UpdateProtocol: which envelopes Verify trusts, VerifyPackage's checks, and what Extract refuses. */
using System.Text;
using System.Text.Json;
using PrintUpdates;
using Xunit;

public class UpdateProtocolTests
{
    /// <summary>
    /// A new instance per test, so each test has its own temporary folder.
    /// </summary>
    readonly string folder = Signing.Folder();

    [Fact]
    public void VerifyTrustsOnlyThePinnedKeyAndAValidPayload()
    {
        var package = Signing.Zip(Path.Combine(folder, "p.zip"), 0, "a.txt");
        var payload = Signing.Payload("1.2.3", package);
        var trusted = Signing.Fingerprint(Signing.Key);

        var release = UpdateProtocol.Verify(Signing.Envelope(payload), trusted);
        // The hash is taken from the result itself, so this checks that version and size come from
        // the signed payload.
        Assert.Equal(new Release("1.2.3", new FileInfo(package).Length, release.Sha256), release);
        UpdateProtocol.VerifyPackage(package, release);

        using var other = System.Security.Cryptography.RSA.Create(2048);
        // Signed by another key, this envelope carries that key's public half and so checks out on
        // its own; only the pinned fingerprint refuses it.
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(Signing.Envelope(payload, other), trusted));
        var changed = JsonSerializer.Deserialize<Dictionary<string, string>>(Signing.Envelope(payload))!;
        // The payload is swapped after signing, so the signature no longer fits it.
        changed["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Signing.Payload("9.9.9", package)));
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(JsonSerializer.Serialize(changed), trusted));
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(Signing.Envelope(Signing.Payload("1.2.3", package, "license")), trusted));
        // A version of two parts and, below, an upper-case hash are refused even though signed.
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(Signing.Envelope(Signing.Payload("1.2", package)), trusted));
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(Signing.Envelope(payload.Replace(release.Sha256, release.Sha256.ToUpperInvariant())), trusted));
    }

    [Fact]
    public void VerifyPackageRefusesAnotherSizeOrHash()
    {
        var (package, release) = Signing.Application(folder);
        // One byte more than the file's size, then a hash of zeros: either must fail.
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.VerifyPackage(package, release with { Size = release.Size + 1 }));
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.VerifyPackage(package, release with { Sha256 = new string('0', 64) }));
    }

    [Fact]
    public void ExtractUnpacksAGoodPackageIntoANewFolderOnly()
    {
        var (package, release) = Signing.Application(folder, "data/labels.txt");
        var destination = Path.Combine(folder, "slot");
        UpdateProtocol.Extract(package, destination, release);
        Assert.Equal("content of data/labels.txt", File.ReadAllText(Path.Combine(destination, "data", "labels.txt")));
        Assert.True(File.Exists(Path.Combine(destination, "CellPrintCommercial.exe")));
        // A second extraction into the same, now existing, destination must fail with IOException.
        Assert.Throws<IOException>(() => UpdateProtocol.Extract(package, destination, release));
    }

    /// <summary>
    /// Cases: an entry path that climbs out with ../, entries that all carry the attributes 0xA1FF
    /// &lt;&lt; 16, and a package without CellPrintCommercial.dll.
    /// </summary>
    [Theory]
    [InlineData(0, "CellPrintCommercial.exe", "CellPrintCommercial.dll", "../evil.txt")]
    [InlineData(0xA1FF << 16, "CellPrintCommercial.exe", "CellPrintCommercial.dll")]
    [InlineData(0, "CellPrintCommercial.exe", "readme.txt")]
    public void ExtractRefusesUnsafePackagesBeforeWritingAnything(int attributes, params string[] names)
    {
        var package = Signing.Zip(Path.Combine(folder, "bad.zip"), attributes, names);
        // Each package is signed and verified, so the refusal comes from Extract alone, and the
        // destination must not have been created.
        var release = UpdateProtocol.Verify(Signing.Envelope(Signing.Payload("1.0.0", package)), Signing.Fingerprint(Signing.Key));
        var destination = Path.Combine(folder, "slot");
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Extract(package, destination, release));
        Assert.False(Directory.Exists(destination));
    }
}
