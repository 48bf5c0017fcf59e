/*
 * Validates signed update metadata and zip packages. Verify takes an envelope holding a base64
 * payload, a PEM public key and a signature. It accepts the envelope only when the key's SHA-256
 * matches a pinned fingerprint and the RSA signature over the payload holds, then returns the
 * version, size and hash as a Release. VerifyPackage checks a file against that Release. Extract
 * calls VerifyPackage first, then checks every entry's name, link flags and size before it writes
 * anything into a new folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrintUpdates;

/// <summary>
/// Size is the exact package length in bytes, and Sha256 is the lowercase hex digest of the package
/// bytes.
/// </summary>
public sealed record Release(string Version, long Size, string Sha256);

public static class UpdateProtocol
{
    public const string Fingerprint = "40c4431b1a89c0527d033abed05722541120cf8bd1ffdcea574a657d9c944e6e";
    /// <summary>
    /// The package limit is 104857600 bytes. The expanded limit multiplies before dividing, giving
    /// 104857600 * 35 / 10 = 367001600 bytes.
    /// </summary>
    public const long MaxPackage = 100L * 1024 * 1024, MaxExpanded = MaxPackage * 35 / 10;

    public static Release Verify(string envelope, string trustedFingerprint = Fingerprint)
    {
        if (!Regex.IsMatch(trustedFingerprint, @"\A[a-fA-F0-9]{64}\z")) throw new InvalidDataException("Update trust is not configured");
        if (envelope.Length > 32 * 1024) throw new InvalidDataException("Manifest too large");
        using var root = JsonDocument.Parse(envelope);
        var payload = Convert.FromBase64String(root.RootElement.GetProperty("payload").GetString()!);
        using var key = RSA.Create();
        key.ImportFromPem(root.RootElement.GetProperty("public_key").GetString()!);
        // The fingerprint covers the DER SubjectPublicKeyInfo, so one key with different PEM
        // formatting still matches.
        var keyHash = SHA256.HashData(key.ExportSubjectPublicKeyInfo());
        // A valid signature made by any key other than the pinned one is rejected.
        if (!CryptographicOperations.FixedTimeEquals(keyHash, Convert.FromHexString(trustedFingerprint)) || !key.VerifyData(payload, Convert.FromBase64String(root.RootElement.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("Untrusted update signature");
        using var manifest = JsonDocument.Parse(payload);
        var values = manifest.RootElement;
        // The purpose string stops a payload signed for another use from being taken as an update.
        if (values.GetProperty("purpose").GetString() != "cell-print-commercial-update-v1") throw new InvalidDataException("Wrong signature purpose");
        var version = values.GetProperty("version").GetString()!;
        var hash = values.GetProperty("sha256").GetString()!;
        var size = values.GetProperty("size").GetInt64();
        // Each version part has one to four digits, so "2.10.0" passes while "2.10" fails. The
        // hash must be lowercase hex.
        if (!Regex.IsMatch(version, @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z") || !Version.TryParse(version, out _) || !Regex.IsMatch(hash, @"\A[a-f0-9]{64}\z") || size <= 0 || size > MaxPackage) throw new InvalidDataException("Invalid update metadata");
        return new Release(version, size, hash);
    }

    public static void VerifyPackage(string path, Release release)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length != release.Size || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(release.Sha256))) throw new InvalidDataException("Package hash/size mismatch");
    }

    public static void Extract(string package, string destination, Release release)
    {
        VerifyPackage(package, release);
        // Requiring a new destination means no existing files are overwritten or merged.
        if (Directory.Exists(destination)) throw new IOException("Destination already exists");
        using var archive = ZipFile.OpenRead(package);
        if (archive.Entries.Count > 2000) throw new InvalidDataException("Too many files");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName;
            var parts = name.TrimEnd('/').Split('/');
            // Rejects rooted or backslash names, empty, "." or ".." segments, and trailing dots or
            // spaces, which Windows strips. It also rejects reserved characters and device names
            // such as "NUL" or "com1.txt".
            if (string.IsNullOrEmpty(name) || name.Contains('\\') || name.StartsWith('/') || parts.Any(p => string.IsNullOrEmpty(p) || p is "." or ".." || p.EndsWith('.') || p.EndsWith(' ') || p.IndexOfAny(['<', '>', ':', '"', '|', '?', '*', '\0']) >= 0 || Regex.IsMatch(p, @"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase))) throw new InvalidDataException("Unsafe archive path");
            // The high 16 bits of ExternalAttributes hold a Unix mode, where type 0xA000 marks a
            // symlink, and 0x400 is the DOS reparse-point flag. Trimming the slash makes "bin/"
            // and "bin" collide.
            if (!seen.Add(name.TrimEnd('/')) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Duplicate path or link");
            // The checked sum throws on overflow instead of wrapping, and it adds the declared
            // uncompressed sizes.
            total = checked(total + entry.Length);
            if (total > MaxExpanded) throw new InvalidDataException("Expanded package too large");
        }
        // Both application files must be entries at the archive root.
        if (!seen.Contains("CellPrintCommercial.exe") || !seen.Contains("CellPrintCommercial.dll")) throw new InvalidDataException("Missing application");
        // Nothing is created on disk until every entry has passed the checks above.
        Directory.CreateDirectory(destination);
        foreach (var entry in archive.Entries)
        {
            var path = Path.Combine(destination, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
            // Parent folders are created for every file because an archive may omit directory
            // entries. ExtractToFile with overwrite set to false throws on an existing file.
            if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(path);
            else { Directory.CreateDirectory(Path.GetDirectoryName(path)!); entry.ExtractToFile(path, false); }
        }
    }
}
