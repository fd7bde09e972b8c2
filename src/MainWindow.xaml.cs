/*
 * Runs the main window of a list-driven folder copy tool. Copy_Click checks the source,
 * destination and item list, builds a file plan on a worker thread and copies each file through
 * CopyEngine, sending progress back to the UI thread. Files reported as copied are added to a
 * saved modified-files list, which can be copied to the clipboard, trimmed, reset or sent to
 * another folder using the same per-file copy call. The _busy flag and SetControlsEnabled together
 * stop a copy and a send from overlapping. _busy must be set before SetControlsEnabled runs,
 * because that method refreshes the modified-list buttons from the flag. Settings and the modified
 * list are loaded when the window is built, and the update check runs without being awaited.
 */
using ElviDor.Services;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ElviDor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Read once when the window is constructed, and replaced only when the settings dialog returns
    /// true.
    /// </summary>
    private AppSettings _settings = SettingsService.Load();
    /// <summary>
    /// Measures the current copy or send run; the timer below only redraws its reading once per
    /// second while a run is active.
    /// </summary>
    private readonly Stopwatch _activityWatch = new();
    private readonly DispatcherTimer _activityTimer;
    /// <summary>
    /// True while a copy or send runs; besides blocking a second start, RefreshModifiedList reads
    /// it to decide which list buttons are enabled.
    /// </summary>
    private bool _busy;
    private readonly UpdateService _updateService = new();
    /// <summary>
    /// Set only by a successful silent check; while null, the update button does nothing.
    /// </summary>
    private UpdateService.UpdateInfo? _pendingUpdate;
    /// <summary>
    /// In-memory state of the modified-files list; each change is followed by SaveModified so the
    /// stored copy keeps up with it.
    /// </summary>
    private ModifiedLogData _modified = ModifiedLogService.Load();

    public MainWindow()
    {
        InitializeComponent();

        _activityTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // The mm\:ss format shows only the minutes and seconds parts of the TimeSpan, so 1 h 02
        // min 03 s displays as 02:03.
        _activityTimer.Tick += (_, _) =>
        {
            ActivityTimeText.Text = $"ACTIF  {_activityWatch.Elapsed:mm\\:ss}";
        };

        // Deferred to SourceInitialized, the first event raised once the window's native handle
        // exists.
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);

        RefreshBackupRootDisplay();
        RefreshModifiedList();

        // The task is discarded, so the constructor returns at once; the banner appears later only
        // if the check returns a non-null result.
        _ = CheckForUpdateSilentlyAsync();
    }

    private void RefreshBackupRootDisplay()
    {
        BackupRootText.Text = string.IsNullOrWhiteSpace(_settings.BackupRoot)
            ? "non configuré"
            : _settings.BackupRoot;
    }

    private async Task CheckForUpdateSilentlyAsync()
    {
        UpdateService.UpdateInfo? info = await _updateService.CheckForUpdateAsync();
        if (info == null)
        {
            return;
        }

        _pendingUpdate = info;
        UpdateBannerText.Text = "Une mise à jour est disponible (v" + info.LatestVersion + ").";
        UpdateBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The button stays disabled during the download so a second click cannot start another one; on
    /// success the application shuts down, and on an exception the message goes into the banner and
    /// the button is re-enabled for a retry.
    /// </summary>
    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingUpdate == null)
        {
            return;
        }

        BtnUpdateNow.IsEnabled = false;
        UpdateBannerText.Text = "Téléchargement de la mise à jour...";
        try
        {
            await _updateService.DownloadAndApplyUpdateAsync(_pendingUpdate);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            UpdateBannerText.Text = "Échec de la mise à jour : " + ex.Message;
            BtnUpdateNow.IsEnabled = true;
        }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        AboutWindow w = new() { Owner = this };
        w.ShowDialog();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        SettingsWindow w = new(_settings) { Owner = this };
        if (w.ShowDialog() == true)
        {
            // Cancelling the dialog keeps the previous settings object and display.
            _settings = w.ResultSettings;
            RefreshBackupRootDisplay();
        }
    }

    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Choisir le dossier source"
        };
        // The dialog opens in the typed folder only if that folder exists; cancelling leaves the
        // text box unchanged.
        if (Directory.Exists(SourceBox.Text))
        {
            dialog.InitialDirectory = SourceBox.Text;
        }

        if (dialog.ShowDialog() == true)
        {
            SourceBox.Text = dialog.FolderName;
        }
    }

    private void BrowseDestination_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Choisir le dossier destination"
        };
        // Same pattern as the source picker, applied to the destination box.
        if (Directory.Exists(DestinationBox.Text))
        {
            dialog.InitialDirectory = DestinationBox.Text;
        }

        if (dialog.ShowDialog() == true)
        {
            DestinationBox.Text = dialog.FolderName;
        }
    }

    private void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        // Resets only the display; _busy, the stopwatch and the timer are left as they are.
        LogBox.Clear();
        Progress.Value = 0;
        Progress.IsIndeterminate = false;
        CurrentFileText.Text = "En attente d’un transfert";
        ActivityTimeText.Text = "";
        ProgressCountText.Text = "";
    }

    private void SaveList_Click(object sender, RoutedEventArgs e)
    {
        SaveFileDialog dialog = new()
        {
            Filter = "Fichier texte (*.txt)|*.txt|Tous les fichiers (*.*)|*.*",
            FileName = "liste-copie.txt"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
        File.WriteAllText(dialog.FileName, ListBox.Text, new UTF8Encoding(false));
        Log("Liste sauvegardée : " + dialog.FileName);
    }

    private void LoadList_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Filter = "Fichier texte (*.txt)|*.txt|Tous les fichiers (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Replaces the whole list text; the content is parsed only when Copy is clicked.
        ListBox.Text = File.ReadAllText(dialog.FileName);
        Log("Liste chargée : " + dialog.FileName);
    }

    private void Log(string message)
    {
        // Must run on the UI thread because it touches LogBox; worker code reaches it through
        // Progress<string>, which posts to the context captured when it was created on the UI
        // thread.
        LogBox.AppendText($"{DateTime.Now:HH:mm:ss}  {message}\r\n");
        LogBox.ScrollToEnd();
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Whitespace and trailing backslashes are stripped, so "  D:\Projets\  " becomes
        // "D:\Projets".
        string sourceRoot = SourceBox.Text.Trim().TrimEnd('\\');
        string destRoot = DestinationBox.Text.Trim().TrimEnd('\\');

        if (!Directory.Exists(sourceRoot))
        {
            MessageBox.Show(this, "Source introuvable : " + sourceRoot, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (!Directory.Exists(destRoot))
        {
            // A missing destination is created only after the user confirms; a creation failure
            // ends the click with nothing disabled.
            if (MessageBox.Show(this, "Destination introuvable. La créer ?\n" + destRoot, "Destination", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(destRoot);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Impossible de créer la destination : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        // An empty parse result stops here, before any control is disabled.
        List<string> items = CopyEngine.ParseListItems(ListBox.Text);
        if (items.Count == 0)
        {
            MessageBox.Show(this, "La liste est vide.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // IsChecked is a nullable bool, so comparing it with true treats an indeterminate box as
        // unchecked.
        bool overwrite = OverwriteCheck.IsChecked == true;
        bool onlyNewer = OnlyNewerCheck.IsChecked == true;
        bool dryRun = DryRunCheck.IsChecked == true;
        // A blank or whitespace-only setting counts as having no backup folder.
        string? backupRoot = string.IsNullOrWhiteSpace(_settings.BackupRoot) ? null : _settings.BackupRoot;

        // Without a backup folder, a real copy is refused if it would overwrite any existing file.
        // Dry runs and runs with a backup folder skip this scan. Controls are disabled during the
        // scan, but _busy stays false.
        if (!dryRun && backupRoot == null)
        {
            SetControlsEnabled(false);
            StatusText.Text = "Vérification...";
            bool wouldOverwrite;
            try
            {
                // The scan runs off the UI thread so a large tree does not freeze the window.
                wouldOverwrite = await Task.Run(() => CopyEngine.WouldOverwriteAnyFile(items, sourceRoot, destRoot, overwrite, onlyNewer));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Vérification impossible : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                // The finally block below still re-enables the controls and resets the status
                // before this return completes.
                return;
            }
            finally
            {
                SetControlsEnabled(true);
                StatusText.Text = "Prêt.";
            }

            if (wouldOverwrite)
            {
                MessageBox.Show(
                    this,
                    "Cette copie écraserait au moins un fichier déjà présent dans la destination, mais aucun dossier de backup n'est configuré.\n\n" +
                    "Configure d'abord un dossier de backup dans Paramètres, ou active « Simulation seulement » pour prévisualiser sans rien écrire.",
                    "Dossier de backup requis",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
        }

        // _busy is set before SetControlsEnabled(false) so that the refresh inside it disables the
        // list buttons that change data.
        _busy = true;
        SetControlsEnabled(false);
        LogBox.Clear();
        Progress.Value = 0;
        Progress.IsIndeterminate = true;
        StatusText.Text = "Analyse des fichiers...";
        CurrentFileText.Text = "Préparation de la liste de transfert";
        ProgressCountText.Text = "Analyse...";
        // One stamp per run, passed unchanged to every CopyOneItem call of this run.
        string runTimestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        // Created here on the UI thread so that Report calls made from the worker run Log back on
        // the UI thread.
        IProgress<string> progressLog = new Progress<string>(Log);

        try
        {
            // The plan is built off the UI thread, and the bar stays indeterminate until the file
            // count is known.
            List<string> filePlan = await Task.Run(() => CopyEngine.BuildFilePlan(items, sourceRoot));
            Progress.IsIndeterminate = false;
            // Math.Max keeps Maximum at least 1, so an empty plan shows a 0 / 1 bar rather than a
            // zero maximum.
            Progress.Maximum = Math.Max(filePlan.Count, 1);
            StatusText.Text = dryRun ? "Simulation en cours..." : "Copie en cours...";
            ProgressCountText.Text = $"0 / {filePlan.Count} fichier(s)";
            Log($"Début {(dryRun ? "simulation" : "copie")} — {filePlan.Count} fichier(s) à traiter.");
            _activityWatch.Restart();
            _activityTimer.Start();

            // Filled by the onCopied callback inside the worker loop, so each Add runs under a
            // lock on the list; it is read only after the awaited task has finished.
            List<string> copiedFiles = new();
            await Task.Run(() =>
            {
                int current = 0;
                foreach (string relative in filePlan)
                {
                    // Dispatcher.Invoke blocks the worker until the UI thread has applied the
                    // update, so the label shows the file actually being processed.
                    Dispatcher.Invoke(() => CurrentFileText.Text = relative);
                    try
                    {
                        // A per-file exception is caught and logged, and the loop moves on to the
                        // next file.
                        CopyEngine.CopyOneItem(relative, sourceRoot, destRoot, backupRoot, runTimestamp, overwrite, onlyNewer, dryRun, progressLog,
                            onCopied: rel =>
                            {
                                lock (copiedFiles)
                                {
                                    copiedFiles.Add(rel);
                                }
                            });
                    }
                    catch (Exception ex)
                    {
                        progressLog.Report("ERREUR : " + relative + " — " + ex.Message);
                    }

                    current++;
                    // The closure reads current, which the worker changes; the synchronous Invoke
                    // lets the UI read this iteration's value before the next increment.
                    Dispatcher.Invoke(() =>
                    {
                        Progress.Value = current;
                        ProgressCountText.Text = $"{current} / {filePlan.Count} fichier(s)";
                    });
                }
            });

            // Only files reported through onCopied reach the modified list, and nothing is
            // recorded when none were.
            if (copiedFiles.Count > 0)
            {
                RecordModified(destRoot, copiedFiles);
            }

            Log(dryRun ? "Terminé (simulation)." : "Terminé. Comme dans Robocop: dead or alive, you're copied with me.");
            StatusText.Text = "Terminé.";
            CurrentFileText.Text = dryRun ? "Simulation terminée" : "Tous les fichiers ont été traités";
        }
        catch (Exception ex)
        {
            // Failures outside the per-file catch, such as one thrown while building the plan, end
            // up here.
            Log("--- ÉCHEC : " + ex.Message + " ---");
            StatusText.Text = "Échec — voir le journal.";
            CurrentFileText.Text = ex.Message;
        }
        finally
        {
            _busy = false;
            Progress.IsIndeterminate = false;
            _activityTimer.Stop();
            _activityWatch.Stop();
            // The status text serves as the success flag: only the success path sets "Terminé.",
            // so a failed run keeps its last ACTIF reading.
            if (StatusText.Text == "Terminé.")
            {
                ActivityTimeText.Text = $"TERMINÉ  {_activityWatch.Elapsed:mm\\:ss}";
            }
            // Runs after _busy is cleared so the modified-list buttons can be re-enabled.
            SetControlsEnabled(true);
        }
    }

    // ------------------------------------------------------------------
    // V1.3.2 — Fichiers modifiés : accumulation + envoi + reset
    // ------------------------------------------------------------------

    private void RecordModified(string destRoot, List<string> copiedFiles)
    {
        // AddCopied returns the number of new entries, and the rest count as already listed; for
        // example, 5 copied with 3 added logs 3 new and 2 updated.
        int added = ModifiedLogService.AddCopied(_modified, destRoot, copiedFiles, DateTime.Now);
        SaveModified();
        RefreshModifiedList();
        Log($"Fichiers modifiés : {added} nouveau(x), {copiedFiles.Count - added} déjà dans la liste (mis à jour).");
    }

    /// <summary>
    /// A save failure is logged rather than thrown, so the in-memory list can differ from the saved
    /// one until the next successful save.
    /// </summary>
    private void SaveModified()
    {
        try
        {
            ModifiedLogService.Save(_modified);
        }
        catch (Exception ex)
        {
            Log("ERREUR sauvegarde liste des fichiers modifiés : " + ex.Message);
        }
    }

    private void RefreshModifiedList()
    {
        // Clearing ItemsSource first forces the list to re-read the collection; assigning the same
        // instance again would not refresh it.
        ModifiedList.ItemsSource = null;
        ModifiedList.ItemsSource = _modified.Entries;
        int count = _modified.Entries.Count;
        ModifiedCountText.Text = count.ToString();
        ModifiedEmptyText.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Buttons that change the list are disabled while busy; clipboard copy only reads the
        // list, so it depends on the count alone.
        SendModifiedButton.IsEnabled = !_busy && count > 0;
        ResetModifiedButton.IsEnabled = !_busy && count > 0;
        RemoveModifiedButton.IsEnabled = !_busy && count > 0;
        CopyModifiedButton.IsEnabled = count > 0;
    }

    private void ModifiedList_KeyDown(object sender, KeyEventArgs e)
    {
        // Delete goes to the remove handler, which does its own _busy and selection checks.
        if (e.Key == Key.Delete)
        {
            RemoveModified_Click(sender, e);
        }
        else if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            CopyModifiedToClipboard(fullPaths: false);
            e.Handled = true;
        }
    }

    private void CopyModifiedRelative_Click(object sender, RoutedEventArgs e) => CopyModifiedToClipboard(fullPaths: false);

    private void CopyModifiedFull_Click(object sender, RoutedEventArgs e) => CopyModifiedToClipboard(fullPaths: true);

    private void CopyModifiedToClipboard(bool fullPaths)
    {
        // An empty selection falls back to the whole list, and the scope wording in the status
        // message changes to match.
        List<ModifiedEntry> targets = ModifiedList.SelectedItems.Cast<ModifiedEntry>().ToList();
        string scope = "sélectionné(s)";
        if (targets.Count == 0)
        {
            targets = _modified.Entries.ToList();
            scope = "de la liste";
        }
        if (targets.Count == 0)
        {
            return;
        }

        // SelectedItems follows the order in which items were selected, so targets are re-sorted
        // by list position; selecting the third entry and then the first copies the first, then
        // the third.
        targets = targets.OrderBy(en => _modified.Entries.IndexOf(en)).ToList();
        string text = string.Join(Environment.NewLine,
            targets.Select(en => fullPaths ? en.FullPath : en.RelativePath));
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard; that case is
            // shown as a warning instead of propagating.
            Clipboard.SetText(text);
            StatusText.Text = $"{targets.Count} chemin(s) {scope} copié(s) dans le presse-papiers.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Impossible d'accéder au presse-papiers : " + ex.Message, "Copier", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RemoveModified_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // The selection is copied to a new list before removal, because removing entries changes
        // the selection being enumerated.
        List<ModifiedEntry> selected = ModifiedList.SelectedItems.Cast<ModifiedEntry>().ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "Sélectionne d'abord un ou plusieurs fichiers dans la liste.", "Retirer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        foreach (ModifiedEntry en in selected)
        {
            _modified.Entries.Remove(en);
        }

        SaveModified();
        RefreshModifiedList();
        Log($"{selected.Count} fichier(s) retiré(s) de la liste des fichiers modifiés.");
    }

    private void ResetModified_Click(object sender, RoutedEventArgs e)
    {
        // Requires confirmation; ResetModifiedNow skips it and is also called after a fully
        // successful send.
        if (_busy || _modified.Entries.Count == 0)
        {
            return;
        }

        if (MessageBox.Show(
            this,
            $"Vider la liste des {_modified.Entries.Count} fichier(s) modifié(s) ?\n\n" +
            "Seule la liste est effacée : aucun fichier n'est supprimé du disque.",
            "Réinitialiser",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        ResetModifiedNow();
    }

    private void ResetModifiedNow()
    {
        _modified.Entries.Clear();
        SaveModified();
        RefreshModifiedList();
        Log("Liste des fichiers modifiés réinitialisée.");
    }

    private async void SendModified_Click(object sender, RoutedEventArgs e)
    {
        // Sends every listed file from the folder it was copied into to a second folder, keeping
        // relative paths.
        if (_busy || _modified.Entries.Count == 0)
        {
            return;
        }

        OpenFolderDialog dialog = new()
        {
            Title = "Envoyer les fichiers modifiés vers…"
        };
        if (Directory.Exists(_modified.LastSendTarget))
        {
            dialog.InitialDirectory = _modified.LastSendTarget;
        }

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        string target = dialog.FolderName.TrimEnd('\\');
        // Choosing "d:\Sortie\" gives "d:\Sortie", and the case-insensitive comparison below
        // treats an entry whose DestRoot is "D:\SORTIE" as the same folder.
        string targetFull = Path.GetFullPath(target).TrimEnd('\\');

        bool sameAsSource = _modified.Entries.Any(en =>
            string.Equals(Path.GetFullPath(en.DestRoot).TrimEnd('\\'), targetFull, StringComparison.OrdinalIgnoreCase));
        if (sameAsSource)
        {
            MessageBox.Show(
                this,
                "Ce dossier est celui où les fichiers ont été copiés : choisis un AUTRE dossier pour l'envoi.",
                "Dossier invalide",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // ToList takes a snapshot, so the worker iterates a fixed list even if Entries changes
        // during the send.
        List<ModifiedEntry> entries = _modified.Entries.ToList();
        string? backupRoot = string.IsNullOrWhiteSpace(_settings.BackupRoot) ? null : _settings.BackupRoot;

        // Un fichier déjà présent à la cible serait écrasé sans backup s'il n'y a pas de dossier
        // de backup configuré — on bloque plutôt que de perdre des données (même garde que le mode Copier).
        if (backupRoot == null && entries.Any(en => File.Exists(Path.Combine(target, en.RelativePath))))
        {
            MessageBox.Show(
                this,
                "L'envoi écraserait au moins un fichier déjà présent dans ce dossier, mais aucun dossier de backup n'est configuré.\n\n" +
                "Configure d'abord un dossier de backup dans Paramètres.",
                "Dossier de backup requis",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show(
            this,
            $"Envoyer {entries.Count} fichier(s) modifié(s) vers :\n{target}\n\n(les sous-dossiers sont conservés)",
            "Envoyer les fichiers modifiés",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        // The target is stored and saved once the user confirms, before any file is sent, so it is
        // kept even if the send fails.
        _modified.LastSendTarget = target;
        SaveModified();

        _busy = true;
        SetControlsEnabled(false);
        LogBox.Clear();
        Progress.IsIndeterminate = false;
        Progress.Maximum = Math.Max(entries.Count, 1);
        Progress.Value = 0;
        StatusText.Text = "Envoi des fichiers modifiés...";
        ProgressCountText.Text = $"0 / {entries.Count} fichier(s)";
        Log($"Début envoi — {entries.Count} fichier(s) modifié(s) vers {target}");
        _activityWatch.Restart();
        _activityTimer.Start();

        // The "_envoi" suffix keeps send stamps apart from copy stamps taken in the same second.
        string runTimestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_envoi";
        IProgress<string> progressLog = new Progress<string>(Log);
        // sent and errors are changed only by the worker and read after the awaited task, which
        // makes the worker's writes visible here.
        int sent = 0;
        int errors = 0;

        try
        {
            await Task.Run(() =>
            {
                int current = 0;
                foreach (ModifiedEntry entry in entries)
                {
                    Dispatcher.Invoke(() => CurrentFileText.Text = entry.RelativePath);
                    try
                    {
                        bool copied = false;
                        // Overwrite is forced on and onlyNewer off, so a file already at the
                        // target is replaced regardless of its date; a call that returns without
                        // invoking onCopied counts as a problem.
                        CopyEngine.CopyOneItem(
                            entry.RelativePath,
                            entry.DestRoot,
                            target,
                            backupRoot,
                            runTimestamp,
                            overwrite: true,
                            onlyNewer: false,
                            dryRun: false,
                            progressLog,
                            onCopied: _ => copied = true);
                        if (copied)
                        {
                            sent++;
                        }
                        else
                        {
                            errors++;
                        }
                    }
                    catch (Exception ex)
                    {
                        errors++;
                        progressLog.Report("ERREUR : " + entry.RelativePath + " — " + ex.Message);
                    }

                    current++;
                    Dispatcher.Invoke(() =>
                    {
                        Progress.Value = current;
                        ProgressCountText.Text = $"{current} / {entries.Count} fichier(s)";
                    });
                }
            });

            Log($"Envoi terminé : {sent} envoyé(s), {errors} problème(s).");
            StatusText.Text = errors == 0 ? "Envoi terminé." : "Envoi terminé avec des problèmes — voir le journal.";
            CurrentFileText.Text = $"{sent} fichier(s) envoyé(s) vers {target}";
        }
        catch (Exception ex)
        {
            Log("--- ÉCHEC ENVOI : " + ex.Message + " ---");
            StatusText.Text = "Échec — voir le journal.";
        }
        finally
        {
            _busy = false;
            _activityTimer.Stop();
            _activityWatch.Stop();
            SetControlsEnabled(true);
        }

        // These prompts run after the finally block, so the controls are usable again. Full
        // success offers a reset, any problem keeps the list and shows a warning, and with nothing
        // sent and no errors no dialog appears.
        if (errors == 0 && sent > 0)
        {
            if (MessageBox.Show(
                this,
                $"{sent} fichier(s) envoyé(s) avec succès.\n\nRéinitialiser la liste des fichiers modifiés maintenant ?",
                "Envoi terminé",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                ResetModifiedNow();
            }
        }
        else if (errors > 0)
        {
            MessageBox.Show(
                this,
                $"{sent} fichier(s) envoyé(s), {errors} problème(s) (fichier manquant ou erreur).\nLa liste est conservée — voir le journal.",
                "Envoi terminé",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void SetControlsEnabled(bool enabled)
    {
        // The refresh runs first so the modified-list buttons are derived again from the current
        // _busy value and entry count.
        RefreshModifiedList();
        CopyButton.IsEnabled = enabled;
        OverwriteCheck.IsEnabled = enabled;
        OnlyNewerCheck.IsEnabled = enabled;
        DryRunCheck.IsEnabled = enabled;
    }
}
