/*
 * Collects an IP camera address, port, path and credentials, turns them into a URL and a
 * StreamSource, and can probe that source before handing it back. Every input change reruns
 * BuildUrl without validation to refresh the preview, so bad input shows a hint rather than an
 * error. Test, Save and Save-and-play all go through BuildCandidate, which validates fully and
 * throws InvalidOperationException with a localized message that the caller shows as a warning.
 * After a true DialogResult, the caller reads ResultSource and PlayAfterSave.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DesktopStream.Models;
using DesktopStream.Services;

namespace DesktopStream;

public partial class IpCameraWizardWindow : Window
{
    private readonly AppSettings _settings;
    private readonly AppLanguage _language;
    /// <summary>
    /// Set while a probe runs so a second Test click returns at once instead of starting another
    /// probe.
    /// </summary>
    private bool _testing;

    public StreamSource? ResultSource { get; private set; }
    public bool PlayAfterSave { get; private set; }

    private string L(string source) => Services.LocalizationService.T(_language, source);

    public IpCameraWizardWindow(AppSettings settings, AppLanguage language)
    {
        InitializeComponent();
        _settings = settings.Clone();
        _language = language;
        Services.LocalizationService.ApplyToWindow(this, language);
        NameBox.Text = L("Cámara IP");
        // Runs after InitializeComponent so the named controls exist; it sets the credential
        // boxes' state and the first preview.
        UpdateAuthState();
        UpdatePreview();
    }

    private void ProtocolCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still building the tree, before
        // PortBox is assigned; returning here avoids touching unset controls.
        if (!IsLoaded && PortBox is null)
        {
            return;
        }

        var protocol = SelectedProtocol();
        if (PortBox is not null)
        {
            // The port is replaced only when it is empty or still holds another protocol's
            // default, so a custom port such as 8554 survives. Example: switching to http with 554
            // in the box writes 80.
            if (protocol == "rtsp" && (string.IsNullOrWhiteSpace(PortBox.Text) || PortBox.Text is "80" or "443"))
            {
                PortBox.Text = "554";
            }
            else if (protocol == "http" && (string.IsNullOrWhiteSpace(PortBox.Text) || PortBox.Text is "554" or "443"))
            {
                PortBox.Text = "80";
            }
            else if (protocol == "https" && (string.IsNullOrWhiteSpace(PortBox.Text) || PortBox.Text is "554" or "80"))
            {
                PortBox.Text = "443";
            }
        }

        UpdatePreview();
    }

    private void AddressBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void AuthModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateAuthState();
    }

    private void UpdateAuthState()
    {
        if (UserBox is null || PasswordBox is null || AuthModeCombo is null)
        {
            return;
        }

        // Index 0 means no authentication; any higher index enables the credential boxes, matching
        // SelectedAuthMode.
        var enabled = AuthModeCombo.SelectedIndex > 0;
        UserBox.IsEnabled = enabled;
        PasswordBox.IsEnabled = enabled;
    }

    private string SelectedProtocol()
    {
        return (ProtocolCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "rtsp";
    }

    private void UpdatePreview()
    {
        if (PreviewUrlText is null)
        {
            return;
        }

        try
        {
            // validate: false only makes an empty address return an empty string; malformed input
            // still throws and is caught below, so the preview never raises.
            var url = BuildUrl(validate: false);
            PreviewUrlText.Text = string.IsNullOrWhiteSpace(url)
                ? L("URL resultante: —")
                : L("URL resultante") + ": " + Services.CredentialService.SanitizeUrlForLog(url);
        }
        catch
        {
            PreviewUrlText.Text = L("URL resultante: revisa los datos");
        }
    }

    /// <summary>
    /// Returns an absolute URL, either from a full URL typed in the address box or by combining the
    /// selected protocol, host, port box and path box.
    /// </summary>
    private string BuildUrl(bool validate)
    {
        var raw = AddressBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            if (validate)
            {
                throw new InvalidOperationException(L("Introduce la IP o URL de la cámara."));
            }

            return "";
        }

        // A typed scheme wins: the protocol combo, port box and path box are ignored, and only the
        // scheme and embedded credentials are checked.
        if (raw.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var absolute) || absolute.Scheme is not ("http" or "https" or "rtsp"))
            {
                throw new InvalidOperationException(L("La dirección no tiene un formato compatible. Usa RTSP, HTTP o HTTPS."));
            }

            if (!string.IsNullOrEmpty(absolute.UserInfo))
            {
                throw new InvalidOperationException(L("No incluyas usuario y contraseña dentro de la URL. Usa los campos de autenticación para protegerlos con Windows DPAPI."));
            }

            return absolute.ToString();
        }

        var protocol = SelectedProtocol();
        var hostAndPath = raw.Trim().Trim('/');
        if (!Uri.TryCreate($"{protocol}://{hostAndPath}", UriKind.Absolute, out var parsed))
        {
            throw new InvalidOperationException(L("La IP o nombre de host no es válido."));
        }

        var builder = new UriBuilder(parsed);
        var slashIndex = hostAndPath.IndexOf('/');
        var authority = slashIndex >= 0 ? hostAndPath[..slashIndex] : hostAndPath;
        // These two flags let a port or path typed in the address box take priority over the
        // boxes. Example: cam.local:8080/video has one colon in its authority and a slash before
        // the end, so both boxes are ignored.
        var pathWasInBase = slashIndex >= 0 && slashIndex < hostAndPath.Length - 1;
        // A bracketed IPv6 authority has a port only when "]:" appears; otherwise exactly one
        // colon means host:port, and zero or several colons count as no port.
        var authorityHasPort = authority.StartsWith("[", StringComparison.Ordinal)
            ? authority.Contains("]:", StringComparison.Ordinal)
            : authority.Count(c => c == ':') == 1;

        var portText = PortBox.Text?.Trim() ?? "";
        if (!authorityHasPort && !string.IsNullOrWhiteSpace(portText))
        {
            if (!int.TryParse(portText, out var port) || port is < 1 or > 65535)
            {
                throw new InvalidOperationException(L("El puerto debe estar entre 1 y 65535."));
            }

            builder.Port = port;
        }

        var pathText = PathBox.Text?.Trim() ?? "";
        if (!pathWasInBase && !string.IsNullOrWhiteSpace(pathText))
        {
            // Example: "live" becomes "/live". A query such as "snapshot.cgi?chn=1" stays a query.
            var queryIndex = pathText.IndexOf('?');
            if (queryIndex >= 0) { builder.Query = pathText[(queryIndex + 1)..]; pathText = pathText[..queryIndex]; }
            builder.Path = pathText.StartsWith('/') ? pathText : "/" + pathText;
        }

        return builder.Uri.ToString();
    }

    /// <summary>
    /// Index 0 and any index outside 1 to 3, including -1 for no selection, map to None.
    /// </summary>
    private StreamAuthenticationMode SelectedAuthMode()
    {
        return AuthModeCombo.SelectedIndex switch
        {
            1 => StreamAuthenticationMode.UserPassword,
            2 => StreamAuthenticationMode.HttpBasic,
            3 => StreamAuthenticationMode.HttpDigest,
            _ => StreamAuthenticationMode.None
        };
    }

    private StreamSource BuildCandidate()
    {
        // Validating here makes Test or Save with an empty address throw instead of producing an
        // empty URL.
        var url = BuildUrl(validate: true);
        var authMode = SelectedAuthMode();
        var user = UserBox.Text?.Trim() ?? "";
        var password = PasswordBox.Password ?? "";
        // Any mode but None needs a non-blank user and a non-empty password; the password is not
        // trimmed, so spaces count.
        if (authMode != StreamAuthenticationMode.None &&
            (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password)))
        {
            throw new InvalidOperationException(L("La autenticación está activada. Introduce usuario y contraseña."));
        }

        var parsed = new Uri(url);
        // Only the scheme and the path's extension decide the type; AbsolutePath excludes the
        // query, so snapshot.cgi?x=.jpg stays HTTP.
        var sourceType = parsed.Scheme.Equals("rtsp", StringComparison.OrdinalIgnoreCase)
            ? "RTSP · Cámara IP"
            : parsed.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)
                ? "HLS · Cámara IP"
                : parsed.AbsolutePath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                  parsed.AbsolutePath.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                  parsed.AbsolutePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                  parsed.AbsolutePath.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)
                    ? "IMAGE · Cámara IP"
                    : "HTTP · Cámara IP";

        // Only the output of CredentialService.Protect is stored, never the plain password, and
        // both credentials are blanked when the mode is None. RTSP gets low latency and a caching
        // override of 900, all others 1500.
        return new StreamSource
        {
            Name = string.IsNullOrWhiteSpace(NameBox.Text) ? L("Cámara IP") : NameBox.Text.Trim(),
            Url = url,
            Group = L("Cámaras privadas"),
            Collection = L("Mis cámaras"),
            Category = L("Cámara IP privada"),
            Provider = L("Usuario"),
            SourceType = sourceType,
            Notes = L("Cámara añadida manualmente por el usuario."),
            Enabled = true,
            Favorite = true,
            RtspOverTcp = RtspTcpCheck.IsChecked == true,
            LowLatency = parsed.Scheme.Equals("rtsp", StringComparison.OrdinalIgnoreCase),
            ForceMute = true,
            DurationSeconds = 120,
            AuthenticationMode = authMode,
            Username = authMode == StreamAuthenticationMode.None ? "" : user,
            ProtectedPassword = authMode == StreamAuthenticationMode.None ? "" : CredentialService.Protect(password),
            NetworkCachingMsOverride = parsed.Scheme.Equals("rtsp", StringComparison.OrdinalIgnoreCase) ? 900 : 1500
        };
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        if (_testing)
        {
            return;
        }

        StreamSource candidate;
        try
        {
            // Input errors are shown as a warning and the probe never starts, so _testing is not
            // set for them.
            candidate = BuildCandidate();
        }
        catch (Exception ex)
        {
            SetTestState(false, ex.Message, warningOnly: true);
            return;
        }

        _testing = true;
        TestButton.IsEnabled = false;
        TestStatusText.Text = L("Probando conexión…");
        TestStatusText.Foreground = (Brush)FindResource("Accent2Brush");

        try
        {
            var result = await StreamProbeService.ProbeAsync(candidate, _settings, 12);
            if (result.Success)
            {
                var suffix = string.IsNullOrWhiteSpace(result.Resolution) ? L(result.Message) : $"{L(result.Message)} · {result.Resolution}";
                SetTestState(true, suffix);
            }
            else
            {
                var auth = string.IsNullOrWhiteSpace(result.Authentication) ? "" : $" · {result.Authentication}";
                SetTestState(false, $"{L(result.Message)}{auth}");
            }
        }
        catch (Exception ex)
        {
            SetTestState(false, ex.Message);
        }
        finally
        {
            _testing = false;
            TestButton.IsEnabled = true;
        }
    }

    private void SetTestState(bool success, string message, bool warningOnly = false)
    {
        // warningOnly marks input problems found before any network call, shown with an info mark
        // and the warning brush instead of the danger brush used for probe failures.
        TestStatusText.Text = success
            ? $"✓ {L("Conexión correcta")} · {message}"
            : (warningOnly ? "ℹ" : "⚠") + $" {message}";
        TestStatusText.Foreground = (Brush)FindResource(success ? "SuccessBrush" : warningOnly ? "WarningBrush" : "DangerBrush");
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Finish(play: false);
    }

    private void SaveAndPlay_Click(object sender, RoutedEventArgs e)
    {
        Finish(play: true);
    }

    private void Finish(bool play)
    {
        try
        {
            // Rebuilds the source from the current fields instead of reusing a tested one, so
            // edits made after a test are what gets saved. Setting DialogResult closes the dialog;
            // on failure it stays open with the message shown.
            ResultSource = BuildCandidate();
            PlayAfterSave = play;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            SetTestState(false, ex.Message, warningOnly: true);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
