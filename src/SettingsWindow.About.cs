/*
 * Handlers for the settings window's About section, which opens folders and web pages through the
 * shell, shows legal text in modal dialogs and copies license or attribution text to the
 * clipboard. Folder failures are shown to the user, while link and clipboard failures are only
 * logged. Closing the window releases the resource timer, the sampler and the controller
 * subscription.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using DesktopStream.Services;
namespace DesktopStream;

public partial class SettingsWindow : Window
{
    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // CreateDirectory does nothing if the folder exists and ensures the shell is never
            // asked to open a missing path.
            Directory.CreateDirectory(_settingsService.DirectoryPath);
            Process.Start(new ProcessStartInfo { FileName = _settingsService.DirectoryPath, UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(L("No se pudo abrir la carpeta de datos.") + "\n\n" + ex.Message, "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void OpenInstallFolder_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo { FileName = AppContext.BaseDirectory, UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(L("No se pudo abrir la carpeta de instalación.") + "\n\n" + ex.Message, "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler; errors are logged without any
    /// message box.
    /// </summary>
    private static void OpenUrl(string url) { try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch (Exception ex) { LoggingService.Error("No se pudo abrir " + url, ex); } }
    private void OpenWebsite_Click(object sender, RoutedEventArgs e) => OpenUrl("https://www.author-site.example/");
    private void OpenLinkedIn_Click(object sender, RoutedEventArgs e) => OpenUrl("https://www.linkedin.com/in/example-author/");

    /// <summary>
    /// The three legal buttons differ only in the two flags passed to LegalWindow; Owner keeps the
    /// modal dialog above this window.
    /// </summary>
    private void ViewLicense_Click(object sender, RoutedEventArgs e) => new LegalWindow(false, false) { Owner = this }.ShowDialog();
    private void ViewThirdParty_Click(object sender, RoutedEventArgs e) => new LegalWindow(true, false) { Owner = this }.ShowDialog();
    private void ViewContentAttributions_Click(object sender, RoutedEventArgs e) => new LegalWindow(false, true) { Owner = this }.ShowDialog();

    private void CopyLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If no license file exists for the current language, a built-in summary string is
            // copied instead.
            Clipboard.SetText(File.Exists(AppInfoService.GetLicensePath(_working.Language)) ? File.ReadAllText(AppInfoService.GetLicensePath(_working.Language)) : "MIT (software) · CC BY-SA 4.0 (documentación y recursos gráficos originales)");
            // The confirmation appears only after SetText succeeds, because a throw skips straight
            // to the catch.
            DetailText.Text = L("Licencia copiada al portapapeles.");
        }
        catch (Exception ex) { LoggingService.Error("No se pudo copiar la licencia", ex); }
    }
    private void CopyAttribution_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(AppInfoService.GetAttribution(_working.Language));
            DetailText.Text = L("Atribución copiada al portapapeles.");
        }
        catch (Exception ex) { LoggingService.Error("No se pudo copiar la atribución", ex); }
    }
    /// <summary>
    /// Hide keeps the window instance alive, so OnClosed does not run here.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Hide();
    /// <summary>
    /// Unsubscribing stops the controller from holding a reference to the closed window and calling
    /// into it.
    /// </summary>
    protected override void OnClosed(EventArgs e) { _resourceTimer.Stop(); _resourceSampler.Dispose(); _controller.StateChanged -= Controller_StateChanged; base.OnClosed(e); }
}
