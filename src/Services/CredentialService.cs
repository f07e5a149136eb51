using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DesktopStream.Models;

namespace DesktopStream.Services;

/// <summary>
/// Keeps stream passwords encrypted with Windows DPAPI for the current user, and builds the URI
/// that carries them to LibVLC.
/// </summary>
public static class CredentialService
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DesktopStream.Credentials");

    private static readonly Regex SecretQuery = new(
        @"(?<=[?&](?:pass|password|pwd|passwd|token|access_token|auth|key|apikey|api_key|secret|sig|signature)=)[^&#]*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string Protect(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return "";
        byte[] plain = Encoding.UTF8.GetBytes(plainText);
        try
        {
            return Convert.ToBase64String(ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
        }
        finally
        {
            Array.Clear(plain, 0, plain.Length);
        }
    }

    /// <summary>
    /// An empty value, or one written by another user or machine, reads as no password.
    /// </summary>
    public static string Unprotect(string protectedText)
    {
        if (string.IsNullOrWhiteSpace(protectedText)) return "";
        try
        {
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.CurrentUser);
            try { return Encoding.UTF8.GetString(plain); }
            finally { Array.Clear(plain, 0, plain.Length); }
        }
        catch (Exception ex)
        {
            LoggingService.Warn("No se pudo descifrar la contraseña guardada: " + ex.GetType().Name);
            return "";
        }
    }

    /// <summary>
    /// A Uri, so that LibVLC opens it as a location (a plain string would be read as a file path).
    /// LibVLC takes the login from the URI's user info for HTTP, HTTPS and RTSP alike.
    /// </summary>
    public static Uri BuildRuntimeUri(StreamSource stream)
    {
        var uri = new Uri(stream.Url.Trim(), UriKind.Absolute);
        if (!stream.UsesCredentials || string.IsNullOrWhiteSpace(stream.Username) || uri.IsFile)
            return uri;

        string password = Unprotect(stream.ProtectedPassword);
        var builder = new UriBuilder(uri)
        {
            UserName = Uri.EscapeDataString(stream.Username),
            Password = Uri.EscapeDataString(password)
        };
        return builder.Uri;
    }

    public static string SanitizeUrlForLog(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        string result = url.Trim();
        if (Uri.TryCreate(result, UriKind.Absolute, out Uri? uri) && !string.IsNullOrEmpty(uri.UserInfo))
        {
            int at = result.IndexOf(uri.UserInfo + "@", StringComparison.Ordinal);
            if (at >= 0) result = result.Remove(at, uri.UserInfo.Length).Insert(at, "***");
        }
        return SecretQuery.Replace(result, "***");
    }
}
