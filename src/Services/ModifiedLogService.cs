/*
 * Keeps a JSON journal of files copied to destinations, stored in the user's roaming application
 * data folder. Load reads the journal or starts an empty one, and AddCopied merges one run's
 * copied relative paths into the in-memory data. Nothing is persisted until Save is called
 * afterwards, which rewrites the whole file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ElviDor.Services;

/// <summary>
/// One journal row per destination file. FirstCopied is set once, while LastCopied and CopyCount
/// change on each later merge.
/// </summary>
public class ModifiedEntry
{
    public string DestRoot { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public DateTime FirstCopied { get; set; }
    public DateTime LastCopied { get; set; }
    public int CopyCount { get; set; }

    /// <summary>Chemin complet côté destination (ce qui a été copié).</summary>
    public string FullPath => Path.Combine(DestRoot, RelativePath);
    public string LastCopiedText => LastCopied.ToString("yyyy-MM-dd HH:mm");
    /// <summary>
    /// Empty for a single copy, so only repeated files show a count such as "×3".
    /// </summary>
    public string CountText => CopyCount > 1 ? $"×{CopyCount}" : "";
}

public class ModifiedLogData
{
    public List<ModifiedEntry> Entries { get; set; } = new();

    public string LastSendTarget { get; set; } = "";
}

public static class ModifiedLogService
{
    private static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ElviDor", "modified-log.json");

    /// <summary>
    /// A missing file, a read or parse failure, or a JSON null document all yield a fresh empty
    /// journal, so callers never get null.
    /// </summary>
    public static ModifiedLogData Load()
    {
        try
        {
            if (File.Exists(LogPath))
            {
                var loaded = JsonSerializer.Deserialize<ModifiedLogData>(File.ReadAllText(LogPath));
                if (loaded != null) return loaded;
            }
        }
        catch
        {
            // fichier illisible -> journal vide
        }
        return new ModifiedLogData();
    }

    public static void Save(ModifiedLogData data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(LogPath, json);
    }

    /// <summary>Fusionne les fichiers copiés du run dans le journal : un fichier déjà connu voit
    /// juste sa dernière date (et un compteur de copies) se mettre à jour. Renvoie le nombre de
    /// fichiers réellement NOUVEAUX au journal.</summary>
    public static int AddCopied(ModifiedLogData data, string destRoot, IEnumerable<string> relativePaths, DateTime when)
    {
        // Entries are matched on the normalized full destination path, ignoring case, so "C:\Dest"
        // + "a.txt" and "c:\dest\" + "A.TXT" count as the same file.
        var index = data.Entries.ToDictionary(e => Key(e.DestRoot, e.RelativePath), StringComparer.OrdinalIgnoreCase);
        var newCount = 0;
        foreach (var rel in relativePaths)
        {
            var key = Key(destRoot, rel);
            if (index.TryGetValue(key, out var existing))
            {
                existing.LastCopied = when;
                existing.CopyCount++;
            }
            else
            {
                var entry = new ModifiedEntry { DestRoot = destRoot, RelativePath = rel, FirstCopied = when, LastCopied = when, CopyCount = 1 };
                data.Entries.Add(entry);
                // Registering the entry here lets a path repeated in the same batch count as a
                // recopy: ["b.txt","b.txt"] adds one entry with CopyCount 2 and returns 1.
                index[key] = entry;
                newCount++;
            }
        }
        // Sorting ignores DestRoot, so files from different destinations interleave by relative
        // path.
        data.Entries.Sort((a, b) => string.Compare(a.RelativePath, b.RelativePath, StringComparison.OrdinalIgnoreCase));
        return newCount;
    }

    private static string Key(string destRoot, string relative) =>
        Path.GetFullPath(Path.Combine(destRoot, relative)).TrimEnd('\\');
}
