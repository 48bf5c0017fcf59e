/*
 * Makes what the tests feed to the update code: a signing key and its fingerprint, signed
 * envelopes in the layout that UpdateProtocol.Verify reads, and zip packages.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrintUpdates;

static class Signing
{
    public static readonly RSA Key = RSA.Create(2048);
    public static string Fingerprint(RSA key) => Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())).ToLowerInvariant();

    /// <summary>The payload that a release of the package at path carries; purpose can be changed.</summary>
    public static string Payload(string version, string path, string purpose = "cell-print-commercial-update-v1") =>
        JsonSerializer.Serialize(new { purpose, version, sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant(), size = new FileInfo(path).Length });

    /// <summary>Signs the payload with key and shows the same key's public half.</summary>
    public static string Envelope(string payload, RSA? key = null)
    {
        key ??= Key;
        var bytes = Encoding.UTF8.GetBytes(payload);
        return JsonSerializer.Serialize(new Dictionary<string, string> { ["payload"] = Convert.ToBase64String(bytes),
            ["public_key"] = key.ExportSubjectPublicKeyInfoPem(),
            ["signature"] = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
    }

    /// <summary>Writes a zip of the named text entries; attributes, when given, go to every entry.</summary>
    public static string Zip(string path, int attributes, params string[] names)
    {
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var name in names)
            {
                var entry = archive.CreateEntry(name);
                if (attributes != 0) entry.ExternalAttributes = attributes;
                using var writer = new StreamWriter(entry.Open()); writer.Write("content of " + name);
            }
        return path;
    }

    /// <summary>A package of the two application files that Extract requires, with its Release.</summary>
    public static (string Package, Release Release) Application(string folder, params string[] more)
    {
        var package = Zip(Path.Combine(folder, "application.zip"), 0, ["CellPrintCommercial.exe", "CellPrintCommercial.dll", .. more]);
        return (package, UpdateProtocol.Verify(Envelope(Payload("1.0.0", package)), Fingerprint(Key)));
    }

    public static string Folder() => Directory.CreateTempSubdirectory("cellprint-test-").FullName;
}
