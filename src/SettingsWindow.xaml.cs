/*
 * Dialog for editing the backup folder setting. It starts from the given settings and stores a new
 * settings object on Save. When cancelled, ResultSettings stays the instance that was passed in.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ElviDor.Services;

namespace ElviDor;

public partial class SettingsWindow : Window
{
    public AppSettings ResultSettings { get; private set; }

    public SettingsWindow(AppSettings current)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        ResultSettings = current;
        BackupRootBox.Text = current.BackupRoot;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choisir le dossier de backup" };
        // The current text seeds the picker only if it names an existing folder.
        if (Directory.Exists(BackupRootBox.Text)) dlg.InitialDirectory = BackupRootBox.Text;
        if (dlg.ShowDialog() == true)
        {
            BackupRootBox.Text = dlg.FolderName;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var settings = new AppSettings
        {
            BackupRoot = BackupRootBox.Text.Trim()
        };
        // Settings are written to disk here, before the dialog closes, so they persist even if the
        // caller ignores ResultSettings.
        SettingsService.Save(settings);
        ResultSettings = settings;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
