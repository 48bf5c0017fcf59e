/*
 * Stand-in update server at the stand-in profile's Server, https://localhost:8443.
 * "serve RELEASES CERT" serves the folder RELEASES: the newest release's signed envelope at
 * /api/print-updates/v1/latest (204 when there is none) and its zip at
 * /api/print-updates/v1/packages/{version} (404 when absent). It makes a self-signed certificate
 * for localhost at start and writes it to CERT as PEM, for clients to trust through SSL_CERT_FILE.
 * "publish FOLDER VERSION RELEASES" zips FOLDER as RELEASES/VERSION.zip and writes its signed
 * envelope, RELEASES/VERSION.json, which is also an installer's release.json.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

using var signing = RSA.Create();
signing.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "signing-key.pem")));
if (args[0] == "publish")
{
    var (folder, version, releases) = (args[1], args[2], args[3]);
    var package = Path.Combine(Directory.CreateDirectory(releases).FullName, version + ".zip");
    File.Delete(package);
    ZipFile.CreateFromDirectory(folder, package);
    // The payload and signature that UpdateProtocol.Verify reads.
    var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { purpose = "cell-print-commercial-update-v1", version,
        sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(package))), size = new FileInfo(package).Length }));
    File.WriteAllText(Path.Combine(releases, version + ".json"), JsonSerializer.Serialize(new Dictionary<string, string> {
        ["payload"] = Convert.ToBase64String(payload), ["public_key"] = signing.ExportSubjectPublicKeyInfoPem(),
        ["signature"] = Convert.ToBase64String(signing.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) }));
    Console.WriteLine("Published " + version + " to " + releases);
    return;
}

var (served, certFile) = (Directory.CreateDirectory(args[1]).FullName, args[2]);
using var tlsKey = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", tlsKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(certFile, created.ExportCertificatePem());
var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(8443, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.MapGet("/api/print-updates/v1/latest", () =>
    Directory.EnumerateFiles(served, "*.json").MaxBy(f => Version.Parse(Path.GetFileNameWithoutExtension(f))) is { } newest
        ? Results.Text(File.ReadAllText(newest), "application/json") : Results.NoContent());
app.MapGet("/api/print-updates/v1/packages/{version}", (string version) =>
    File.Exists(Path.Combine(served, version + ".zip")) ? Results.File(Path.Combine(served, version + ".zip"), "application/zip") : Results.NotFound());
app.Run();
