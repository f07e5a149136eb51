/*
 * Credential schemes; None makes StreamSource.UsesCredentials false, and any other value makes it
 * true.
 */
namespace DesktopStream.Models;

public enum StreamAuthenticationMode
{
    None,
    UserPassword,
    HttpBasic,
    HttpDigest
}
