/*
 * Holds the fixed server address, signing fingerprints and local names that the launcher builds
 * its paths, registry value and shortcut from. RequireConfigured stops the launcher before any
 * files are touched unless these values are well-formed.
 */
using System.Text.RegularExpressions;

namespace CellPrint;

/// <summary>
/// Non-secret commercial identity that is intentionally built into this application.
/// </summary>
public static class CommercialProfile
{
    public const string Server = "https://print-updates.example";
    public const string LicenseFingerprint = "47256996c8486f2168e6db62151571c35225b1c1ef11b67cf44837731267b93b";
    public const string UpdateFingerprint = "40c4431b1a89c0527d033abed05722541120cf8bd1ffdcea574a657d9c944e6e";
    public const bool TunnelTest = false;
    /// <summary>
    /// Names both the data folder under local application data and the autostart registry value.
    /// </summary>
    public const string StorageName = "CellPrintCommercialHttpsTest";
    public const string BuildLabel = "HTTPS TEST";
    public const string ShortcutName = "Печать ячеек HTTPS TEST.lnk";

    public static void RequireConfigured()
    {
        // Callers append API paths to Server directly, so it must be an absolute https address
        // with path "/" and no user info, query or fragment. A trailing "/api" would make
        // AbsolutePath "/api" and fail. Each fingerprint must be exactly 64 hex digits.
        if (!Uri.TryCreate(Server, UriKind.Absolute, out var server) ||
            server.Scheme != "https" || server.AbsolutePath != "/" || server.UserInfo.Length != 0 ||
            server.Query.Length != 0 || server.Fragment.Length != 0 ||
            !Regex.IsMatch(LicenseFingerprint, @"\A[a-fA-F0-9]{64}\z") ||
            !Regex.IsMatch(UpdateFingerprint, @"\A[a-fA-F0-9]{64}\z"))
            throw new InvalidOperationException("Коммерческий сервер ещё не настроен. " +
                "Это подготовительная сборка, установка и активация пока недоступны.");
    }
}
