/*
 * Shows the about window, with version labels taken from the running assembly. Its button asks the
 * update service for a newer release and reports whether the app is up to date or the check
 * failed. If the user confirms, it downloads and applies the update, then shuts the application
 * down.
 */
using System;
using System.Reflection;
using System.Windows;

namespace ElviDor;

public partial class AboutWindow : Window
{
    private readonly Services.UpdateService _updateService = new();
    private readonly string _versionString;       // e.g. "1.2.1"

    public AboutWindow()
    {
        InitializeComponent();
        // Apply finds no window handle before SourceInitialized and returns, so the dark title bar
        // is set only once this event fires.
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // Major.Minor.Build  — ignore Revision
        _versionString  = version is not null ? $"{version.Major}.{version.Minor}.{version.Build}" : "";
        VersionText.Text            = "Version " + _versionString;
        ChangelogTitleText.Text     = "NOUVEAUTÉS — VERSION " + _versionString;
    }

    // ── Vérifier mises à jour ─────────────────────────────────────────────────
    private async void CheckForUpdate_Click(object sender, RoutedEventArgs e)
    {
        BtnCheckUpdate.IsEnabled = false;
        UpdateStatusText.Text    = "Vérification en cours...";
        try
        {
            var info = await _updateService.CheckForUpdateAsync();

            if (info is null)
            {
                // A null result covers both "no newer version" and "check failed"; LastError tells
                // them apart.
                UpdateStatusText.Text = _updateService.LastError is null
                    ? $"Tu utilises déjà la dernière version (v{Services.UpdateService.CurrentVersion.ToString(3)})."
                    : "Impossible de vérifier les mises à jour : " + _updateService.LastError;
                return;
            }

            var result = MessageBox.Show(this,
                $"Une mise à jour est disponible (v{info.LatestVersion}).",
                "ElviDor", MessageBoxButton.YesNo, MessageBoxImage.Information);

            if (result != MessageBoxResult.Yes) return;

            UpdateStatusText.Text = "Téléchargement de la mise à jour...";
            await _updateService.DownloadAndApplyUpdateAsync(info);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = "Échec de la mise à jour : " + ex.Message;
        }
        finally
        {
            // Runs on every outcome, including the declined prompt and the early return.
            BtnCheckUpdate.IsEnabled = true;
        }
    }

    // ── Fermer ────────────────────────────────────────────────────────────────
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
