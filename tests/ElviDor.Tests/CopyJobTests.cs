/*
 * These tests drive CopyEngine the same way the copy loop does: ParseListItems turns a text list
 * into items, BuildFilePlan expands them into source-relative file paths, and CopyOneItem copies
 * each one, sharing a log and a callback that collects what was written. Each test works in its
 * own temporary root, with src, dest and backup folders under it that Write fills. The fixed run
 * timestamp names the backup subfolder, so tests can predict where replaced files go.
 * WouldOverwriteAnyFile and the send path, which replays ModifiedLogData entries, are checked
 * against the same folders.
 */
using ElviDor.Services;
using Xunit;

namespace ElviDor.Tests;

public class CopyJobTests
{
    private const string RunTimestamp = "2026-12-13_10-00-00";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh root and no files are
    /// shared between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("elvidor-").FullName;

    private string Source => Path.Combine(_root, "src");
    private string Dest => Path.Combine(_root, "dest");
    private string Backup => Path.Combine(_root, "backup");

    /// <summary>
    /// Report adds the line at once, unlike Progress&lt;T&gt;, which would post to a captured
    /// context, so the assertions can read Lines as soon as a run returns.
    /// </summary>
    private sealed class ListLog : IProgress<string>
    {
        public List<string> Lines { get; } = new();
        public void Report(string value) => Lines.Add(value);
    }

    /// <summary>
    /// Missing parent folders are created first, and the full path is returned so a caller can set
    /// its write time or pass it as an absolute item.
    /// </summary>
    private string Write(string folder, string relative, string content)
    {
        var path = Path.Combine(_root, folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    // The loop of Copy_Click: parse the list, build the plan, copy each file of it.
    private List<string> Run(string list, ListLog log, string? backupRoot, bool overwrite, bool onlyNewer = false, bool dryRun = false)
    {
        var copied = new List<string>();
        foreach (var relative in CopyEngine.BuildFilePlan(CopyEngine.ParseListItems(list), Source))
            CopyEngine.CopyOneItem(relative, Source, Dest, backupRoot!, RunTimestamp, overwrite, onlyNewer, dryRun, log, copied.Add);
        return copied;
    }

    [Fact]
    public void CopyExpandsFoldersCopiesFilesReportsMissingAndSkipsExisting()
    {
        Write("src", Path.Combine("docs", "a.txt"), "a");
        Write("src", Path.Combine("docs", "sub", "b.txt"), "b");
        Write("src", "c.txt", "c");
        // The list mixes CRLF and LF with a # line and a blank line; only docs, c.txt and
        // absent.txt count as items, and docs expands recursively to a.txt and sub/b.txt.
        var list = "# commentaire\r\n\r\ndocs\nc.txt\nabsent.txt\n";

        var log = new ListLog();
        var copied = Run(list, log, null, overwrite: false);

        string[] expected = [Path.Combine("docs", "a.txt"), Path.Combine("docs", "sub", "b.txt"), "c.txt"];
        // Both sides are sorted because the order of the plan is not what is being tested.
        Assert.Equal(expected.Order(), copied.Order());
        Assert.Equal("b", File.ReadAllText(Path.Combine(Dest, "docs", "sub", "b.txt")));
        Assert.Equal("c", File.ReadAllText(Path.Combine(Dest, "c.txt")));
        var missing = Assert.Single(log.Lines, l => l.StartsWith("MANQUE"));
        Assert.EndsWith("absent.txt", missing);

        // On the second run all three files already exist in dest and overwrite is off, so each
        // logs SKIP existe déjà and nothing is copied.
        var second = new ListLog();
        Assert.Empty(Run(list, second, null, overwrite: false));
        Assert.Equal(3, second.Lines.Count(l => l.StartsWith("SKIP existe déjà")));
    }

    [Fact]
    public void OverwriteSavesTheOldFileUnderBackupRootAndRunTimestampFirst()
    {
        Write("src", Path.Combine("docs", "a.txt"), "new");
        Write("dest", Path.Combine("docs", "a.txt"), "old");

        var copied = Run("docs", new ListLog(), Backup, overwrite: true);

        Assert.Equal([Path.Combine("docs", "a.txt")], copied);
        Assert.Equal("new", File.ReadAllText(Path.Combine(Dest, "docs", "a.txt")));
        // The replaced file keeps its relative path under Backup/RunTimestamp, so docs/a.txt is
        // saved as backup/<timestamp>/docs/a.txt.
        Assert.Equal("old", File.ReadAllText(Path.Combine(Backup, RunTimestamp, "docs", "a.txt")));

        Write("dest", Path.Combine("docs", "a.txt"), "kept");
        var log = new ListLog();
        // Overwrite without a backup root is refused: the dest file stays untouched and a single
        // ERREUR line is logged.
        Assert.Empty(Run("docs", log, null, overwrite: true));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(Dest, "docs", "a.txt")));
        Assert.Single(log.Lines, l => l.StartsWith("ERREUR : dossier de backup non configuré"));
    }

    [Fact]
    public void AnAbsoluteItemOutsideTheSourceIsLookedForUnderTheSource()
    {
        var outside = Write("outside", "x.txt", "x");
        var log = new ListLog();

        // The absolute path is resolved under Source, where no such file exists, so nothing would
        // be overwritten, the run logs MANQUE with a path that starts with Source, and the outside
        // file is left unchanged.
        Assert.False(CopyEngine.WouldOverwriteAnyFile([outside], Source, Dest, overwrite: true, onlyNewer: false));
        Assert.Empty(Run(outside, log, Backup, overwrite: true));
        Assert.StartsWith("MANQUE : " + Source, Assert.Single(log.Lines));
        Assert.Equal("x", File.ReadAllText(outside));
    }

    [Fact]
    public void OnlyNewerSkipsAnOlderOrIdenticalSource()
    {
        // Source files are 1 hour older, the same age and 1 hour newer than their dest copies;
        // onlyNewer copies only the strictly newer one, so an equal time counts as a skip.
        var time = new DateTime(2026, 12, 1, 12, 0, 0);
        foreach (var (name, hours) in new[] { ("older.txt", -1), ("same.txt", 0), ("newer.txt", 1) })
        {
            File.SetLastWriteTime(Write("src", name, "src"), time.AddHours(hours));
            File.SetLastWriteTime(Write("dest", name, "dest"), time);
        }

        var log = new ListLog();
        var copied = Run("older.txt\nsame.txt\nnewer.txt", log, Backup, overwrite: true, onlyNewer: true);

        Assert.Equal(["newer.txt"], copied);
        Assert.Equal(2, log.Lines.Count(l => l.StartsWith("SKIP plus vieux/identique")));
        Assert.Equal("dest", File.ReadAllText(Path.Combine(Dest, "older.txt")));
    }

    [Fact]
    public void DryRunWritesNothing()
    {
        Write("src", Path.Combine("docs", "a.txt"), "new");
        Write("src", "c.txt", "new");
        Write("dest", "c.txt", "old");

        // Even with overwrite on and a backup root set, a dry run reports no copies and creates
        // neither the docs folder in dest nor the backup folder.
        var copied = Run("docs\nc.txt", new ListLog(), Backup, overwrite: true, dryRun: true);

        Assert.Empty(copied);
        Assert.False(Directory.Exists(Path.Combine(Dest, "docs")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(Dest, "c.txt")));
        Assert.False(Directory.Exists(Backup));
    }

    [Fact]
    public void WouldOverwriteAnyFileTellsWhetherARunWouldReplaceAFile()
    {
        // The dest a.txt is one hour newer than the source, and c.txt has no dest copy, so only
        // a.txt could ever be replaced.
        var time = new DateTime(2026, 12, 1, 12, 0, 0);
        File.SetLastWriteTime(Write("src", Path.Combine("docs", "a.txt"), "new"), time);
        File.SetLastWriteTime(Write("dest", Path.Combine("docs", "a.txt"), "old"), time.AddHours(1));
        Write("src", "c.txt", "new");
        var items = CopyEngine.ParseListItems("docs\nc.txt");

        Assert.True(CopyEngine.WouldOverwriteAnyFile(items, Source, Dest, overwrite: true, onlyNewer: false));
        Assert.False(CopyEngine.WouldOverwriteAnyFile(items, Source, Dest, overwrite: false, onlyNewer: false));
        // With onlyNewer the older source a.txt would be skipped, and copying the new c.txt does
        // not count as overwriting, so the result is false.
        Assert.False(CopyEngine.WouldOverwriteAnyFile(items, Source, Dest, overwrite: true, onlyNewer: true));
    }

    [Fact]
    public void SendCopiesEachEntryFromItsDestRootAndBacksUpTheTargetFile()
    {
        // Entries are recorded with Dest as their root, then gone.txt is deleted, so copying from
        // entry.DestRoot into target skips it and sent holds only the first two paths.
        string[] relatives = [Path.Combine("docs", "a.txt"), Path.Combine("docs", "sub", "b.txt"), "gone.txt"];
        foreach (var relative in relatives) Write("dest", relative, "copied");
        Write("target", relatives[0], "previous");
        var data = new ModifiedLogData();
        ModifiedLogService.AddCopied(data, Dest, relatives, DateTime.Now);
        File.Delete(Path.Combine(Dest, "gone.txt"));
        var target = Path.Combine(_root, "target");
        // The suffix keeps the backups of a send in their own folder, apart from those of a copy
        // run.
        var runTimestamp = RunTimestamp + "_envoi";

        var sent = new List<string>();
        foreach (var entry in data.Entries)
            CopyEngine.CopyOneItem(entry.RelativePath, entry.DestRoot, target, Backup, runTimestamp,
                overwrite: true, onlyNewer: false, dryRun: false, new ListLog(), onCopied: sent.Add);

        Assert.Equal(relatives[..2], sent);
        Assert.Equal("copied", File.ReadAllText(Path.Combine(target, "docs", "sub", "b.txt")));
        Assert.Equal("copied", File.ReadAllText(Path.Combine(target, "docs", "a.txt")));
        Assert.Equal("previous", File.ReadAllText(Path.Combine(Backup, runTimestamp, "docs", "a.txt")));
    }
}
