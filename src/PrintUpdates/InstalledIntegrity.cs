/*
 * Checks an installed application folder against a signed release. VerifyApplication reads and
 * verifies release.json, then makes sure the reference zip for that version is in a per-user
 * packages folder, downloading it through a temporary name if it is absent. Verify checks the
 * zip's hash, compares every installed file with its zip entry, and then lets Inspect walk the
 * whole folder. Inspect rejects reparse points and any .dll or .exe that the zip does not list.
 * Every failure surfaces as an exception, and nothing is returned.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using CellPrint;

namespace PrintUpdates;

public static class InstalledIntegrity
{
    /// <summary>
    /// The package hash is checked before its entries serve as the reference, and links are
    /// rejected on the root before any path is resolved under it.
    /// </summary>
    public static void Verify(string directory, string package, Release release)
    {
        UpdateProtocol.VerifyPackage(package, release);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        RejectLinks(root);
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var archive = ZipFile.OpenRead(package))
        {
            foreach (var entry in archive.Entries)
            {
                if (entry.FullName.EndsWith('/')) continue;
                var path = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                // Requiring the root plus a separator as the prefix excludes results such as
                // "../x" or a sibling folder like "rootX". The set rejects two entries that map to
                // one file case-insensitively, such as "A.dll" and "a.dll".
                if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !expected.Add(path)) throw new InvalidDataException("Unsafe signed file path");
                RejectLinks(path);
                using var file = File.OpenRead(path);
                using var packaged = entry.Open();
                // If the lengths differ, the check fails without hashing. A missing installed file
                // makes File.OpenRead throw.
                if (file.Length != entry.Length || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(file), SHA256.HashData(packaged))) throw new InvalidDataException("Изменён файл программы: " + entry.FullName);
            }
            // Inspect runs only after every entry has been added, because it needs the complete
            // expected set.
            Inspect(root, expected);
        }
    }

    /// <summary>
    /// Non-executable extra files pass this check. Paths go through GetFullPath so they match the
    /// strings stored in Verify.
    /// </summary>
    private static void Inspect(string directory, HashSet<string> expected)
    {
        foreach (var path in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Ссылки в папке программы запрещены.");
            if ((attributes & FileAttributes.Directory) != 0) Inspect(path, expected);
            else if ((Path.GetExtension(path).Equals(".dll", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase)) && !expected.Contains(Path.GetFullPath(path))) throw new InvalidDataException("Посторонний исполняемый файл: " + Path.GetFileName(path));
        }
    }

    /// <summary>
    /// Checks the path and every ancestor up to the drive root, so a junction higher up is also
    /// caught. The path must exist, or GetAttributes throws.
    /// </summary>
    private static void RejectLinks(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Недопустимая ссылка.");
        for (var parent = Directory.GetParent(path); parent is not null; parent = parent.Parent)
            if ((parent.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Недопустимая ссылка.");
    }

    public static void VerifyApplication(string directory)
    {
        CommercialProfile.RequireConfigured();
        var release = UpdateProtocol.Verify(File.ReadAllText(Path.Combine(directory, "release.json")), CommercialProfile.UpdateFingerprint);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CommercialProfile.StorageName, "Managed", "packages");
        Directory.CreateDirectory(folder);
        RejectLinks(folder);
        var package = Path.Combine(folder, release.Version + ".zip");
        // A cached package is reused, and Verify hashes it against the release again.
        if (!File.Exists(package)) DownloadReference(package, release);
        Verify(directory, package, release);
    }

    private static void DownloadReference(string package, Release release)
    {
        // A unique temporary name keeps an unverified or partial download from appearing under the
        // final package name.
        var candidate = package + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Redirects are refused, and the response buffer is capped at MaxPackage, so an
            // oversized body fails while it is being read.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5), MaxResponseContentBufferSize = UpdateProtocol.MaxPackage };
            CommercialProfile.RequireConfigured();
            using var response = client.GetAsync(CommercialProfile.Server + "/api/print-updates/v1/packages/" + release.Version).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            if (bytes.Length != release.Size || bytes.Length > UpdateProtocol.MaxPackage) throw new IOException("Неверный размер архива.");
            File.WriteAllBytes(candidate, bytes);
            UpdateProtocol.VerifyPackage(candidate, release);
            // With overwrite set to false, Move throws if the package name already exists instead
            // of replacing it.
            File.Move(candidate, package, false);
        }
        finally
        {
            // This also runs on success, but after Move the temporary name no longer exists.
            if (File.Exists(candidate)) File.Delete(candidate);
        }
    }
}
