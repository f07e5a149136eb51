/*
 * Shows the license, third-party notices and content attributions in three tabs, read from files
 * whose paths come from AppInfoService, and copies the visible tab's text to the clipboard.
 */
using System.IO;
using System.Windows;
using DesktopStream.Services;

namespace DesktopStream;

public partial class LegalWindow : Window
{
    public LegalWindow(bool showThirdParty = false, bool showContentAttributions = false)
    {
        InitializeComponent();
        LocalizationService.ApplyToWindow(this, LocalizationService.CurrentLanguage);

        LicenseTextBox.Text = ReadText(AppInfoService.GetLicensePath(LocalizationService.CurrentLanguage), LocalizationService.T("No se encontró el archivo de licencia."));
        ThirdPartyTextBox.Text = ReadText(AppInfoService.ThirdPartyPath, LocalizationService.T("No se encontró el archivo de avisos de terceros."));
        ContentAttributionsTextBox.Text = ReadText(AppInfoService.ContentAttributionsPath, LocalizationService.T("No se encontró el archivo de atribuciones de contenido."));
        // Content attributions win when both flags are set; with neither, the license tab opens.
        LegalTabs.SelectedIndex = showContentAttributions ? 2 : showThirdParty ? 1 : 0;
    }

    /// <summary>
    /// A missing file yields the fallback; a read failure yields the fallback followed by the
    /// exception message, so the constructor does not throw from here.
    /// </summary>
    private static string ReadText(string path, string fallback)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : fallback;
        }
        catch (Exception ex)
        {
            return fallback + "\n\n" + ex.Message;
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var text = LegalTabs.SelectedIndex switch
        {
            1 => ThirdPartyTextBox.Text,
            2 => ContentAttributionsTextBox.Text,
            _ => LicenseTextBox.Text
        };
        // Blank text is not copied, and clipboard failures are logged instead of raised.
        if (!string.IsNullOrWhiteSpace(text))
        {
            try { Clipboard.SetText(text); }
            catch (Exception ex) { LoggingService.Error("No se pudo copiar el texto legal", ex); }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
