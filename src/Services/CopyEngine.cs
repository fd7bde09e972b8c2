using System.Collections.Generic;
using System.IO;

namespace ElviDor.Services;

public static class CopyEngine
{
    /// <summary>Chemins relatifs FICHIER à traiter pour une liste mixte : un dossier devient
    /// tous les fichiers dessous, un fichier exact reste tel quel — y compris s'il
    /// N'EXISTE PAS côté source (sera rapporté "MANQUE" sans créer de dossier vide côté destination).</summary>
    public static List<string> BuildFilePlan(IEnumerable<string> rawItems, string sourceRoot)
    {
        var result = new List<string>();
        // Case-insensitive, so a file reached both through its folder and as an exact path, or
        // written in different case, is planned once, at its first position.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in rawItems)
        {
            var relative = GetRelativePathFromSource(raw, sourceRoot);
            var expanded = ExpandFileRelativePaths(relative, sourceRoot).ToList();
            // Nothing expanded means a missing item or an empty folder; the path is still kept so
            // the copy step can report "MANQUE" for it.
            if (expanded.Count == 0)
            {
                if (seen.Add(relative)) result.Add(relative);
            }
            else
            {
                foreach (var f in expanded)
                    if (seen.Add(f)) result.Add(f);
            }
        }
        return result;
    }

    /// <summary>Chemin relatif vis-à-vis de la racine source : un chemin déjà relatif reste tel quel, un chemin
    /// absolu strictement sous la racine source est ramené à la partie relative, un autre chemin absolu perd sa racine
    /// et reste ainsi sous la racine source.</summary>
    public static string GetRelativePathFromSource(string path, string sourceRoot)
    {
        // Spaces are trimmed before quotes, so pasted entries like "C:\x\a.txt" work, but spaces
        // inside the quotes stay.
        var trimmed = path.Trim().Trim('"');
        if (Path.IsPathRooted(trimmed))
        {
            // The appended backslash keeps a sibling such as C:\Src2 from matching root C:\Src.
            // Example: C:\Src\a\b.txt gives a\b.txt.
            var fullRoot = Path.GetFullPath(sourceRoot).TrimEnd('\\') + @"\";
            var full = Path.GetFullPath(trimmed);
            if (full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
                return full.Substring(fullRoot.Length);
            // An absolute path outside the root loses only its drive or share root, e.g.
            // D:\x\y.txt gives x\y.txt.
            trimmed = trimmed.Substring(Path.GetPathRoot(trimmed)!.Length);
        }
        // No leading backslash may remain, or Path.Combine would treat the result as rooted and
        // ignore the source root.
        return trimmed.TrimStart('\\');
    }

    public static List<string> ParseListItems(string text)
    {
        var items = new List<string>();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            // Lines are trimmed first, so blank lines and indented "#" lines are skipped too.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            items.Add(line);
        }
        return items;
    }

    /// <summary>
    /// Yields nothing for a missing path. Folder files come back relative to the source root, not
    /// to the folder.
    /// </summary>
    private static IEnumerable<string> ExpandFileRelativePaths(string relative, string sourceRoot)
    {
        var full = Path.Combine(sourceRoot, relative);
        if (Directory.Exists(full))
        {
            var fullSourceRoot = Path.GetFullPath(sourceRoot).TrimEnd('\\') + @"\";
            foreach (var file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                yield return Path.GetFullPath(file).Substring(fullSourceRoot.Length);
        }
        else if (File.Exists(full))
        {
            yield return relative;
        }
    }

    /// <summary>Prédit si AU MOINS UN fichier de la liste écraserait un fichier existant côté
    /// destination pour les réglages actuels : overwrite=on écrase tout, onlyNewer écrase seulement
    /// les fichiers de destination plus anciens ; sinon rien n'est écrit (donc pas d'alerte).</summary>
    public static bool WouldOverwriteAnyFile(IEnumerable<string> rawItems, string sourceRoot, string destRoot, bool overwrite, bool onlyNewer)
    {
        foreach (var raw in rawItems)
        {
            var relative = GetRelativePathFromSource(raw, sourceRoot);
            foreach (var rel in ExpandFileRelativePaths(relative, sourceRoot))
            {
                var destFile = Path.Combine(destRoot, rel);
                if (!File.Exists(destFile)) continue;
                var source = Path.Combine(sourceRoot, rel);
                // onlyNewer takes precedence over overwrite, as in CopyOneItem. An equal timestamp
                // never counts as an overwrite.
                if (onlyNewer ? File.GetLastWriteTime(source) > File.GetLastWriteTime(destFile) : overwrite)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// In dry run, nothing is created or copied, but the same steps are logged. onCopied fires only
    /// after a real copy.
    /// </summary>
    public static void CopyOneItem(string relative, string sourceRoot, string destRoot, string backupRoot, string runTimestamp, bool overwrite, bool onlyNewer, bool dryRun, IProgress<string> log, Action<string>? onCopied = null)
    {
        var source = Path.Combine(sourceRoot, relative);
        var dest = Path.Combine(destRoot, relative);

        if (!File.Exists(source) && !Directory.Exists(source))
        {
            log.Report($"MANQUE : {source}");
            return;
        }

        if (Directory.Exists(source))
        {
            // Item : dossier (entier, récursif)
            var fullSourceRoot = Path.GetFullPath(sourceRoot).TrimEnd('\\') + @"\";
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetFullPath(file).Substring(fullSourceRoot.Length);
                // Each file re-enters with its own relative path and takes the single-file branch.
                CopyOneItem(rel, sourceRoot, destRoot, backupRoot, runTimestamp, overwrite, onlyNewer, dryRun, log, onCopied);
            }
            return;
        }

        var destDir = Path.GetDirectoryName(dest)!;
        if (!Directory.Exists(destDir))
        {
            // Logged even in dry run, so the simulation shows the folders a real run would create.
            if (!dryRun) Directory.CreateDirectory(destDir);
            log.Report($"Dossier créé : {destDir}");
        }

        if (File.Exists(dest))
        {
            if (onlyNewer)
            {
                var src = File.GetLastWriteTime(source);
                var dst = File.GetLastWriteTime(dest);
                if (src <= dst)
                {
                    log.Report($"SKIP plus vieux/identique : {relative}");
                    return;
                }
            }
            else if (!overwrite)
            {
                log.Report($"SKIP existe déjà : {relative}");
                return;
            }

            // Backup de l'existant dans un dossier unique par run, miroir de l'arborescence
            if (string.IsNullOrWhiteSpace(backupRoot))
            {
                log.Report(dryRun
                    ? $"SIMULATION BACKUP : {dest} -> (dossier de backup non configuré)"
                    : $"ERREUR : dossier de backup non configuré, impossible de sauvegarder {dest}");
                // Without a backup folder, a real run refuses to overwrite. A dry run continues
                // and shows the copy it would make.
                if (!dryRun) return;
            }
            else
            {
                // All backups of one run share the runTimestamp folder and mirror the relative
                // tree beneath it.
                var backupPath = Path.Combine(backupRoot, runTimestamp, relative);
                if (dryRun)
                {
                    log.Report($"SIMULATION BACKUP : {dest} -> {backupPath}");
                }
                else
                {
                    var backupDir = Path.GetDirectoryName(backupPath)!;
                    Directory.CreateDirectory(backupDir);
                    File.Copy(dest, backupPath, overwrite: true);
                    log.Report($"BACKUP : {dest} -> {backupPath}");
                }
            }
        }

        if (dryRun)
        {
            log.Report($"SIMULATION : {source} -> {dest}");
            return;
        }

        // Reached only after any existing destination file was backed up, or in a run where the
        // file is new.
        File.Copy(source, dest, overwrite: true);
        log.Report($"COPIÉ : {relative}");
        onCopied?.Invoke(relative);
    }
}
