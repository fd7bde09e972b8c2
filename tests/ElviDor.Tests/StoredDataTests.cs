/*
 * These tests check that the modified-file log and the settings survive a save and a load in a
 * temporary config folder. The constructor points XDG_CONFIG_HOME at that folder before each test.
 * Because environment variables are shared by the whole process, the class joins the Environment
 * collection, which turns off parallel runs for every test that sets them.
 */
using ElviDor.Services;
using Xunit;

namespace ElviDor.Tests;

// Tests that set environment variables share this collection, so they never run side by side.
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection;

[Collection("Environment")]
public class StoredDataTests
{
    // ApplicationData is $XDG_CONFIG_HOME on Linux, and only once that folder exists.
    private readonly string _config = Directory.CreateTempSubdirectory("elvidor-config-").FullName;

    /// <summary>
    /// This runs before each test, so Save and Load resolve their files under _config, in an
    /// ElviDor subfolder.
    /// </summary>
    public StoredDataTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);

    [Fact]
    public void AddCopiedMergesKnownFilesAndTheListSurvivesSaveAndLoad()
    {
        var dest = Path.Combine(_config, "dest");
        var first = new DateTime(2026, 12, 1, 9, 0, 0);
        var second = first.AddDays(1);
        var data = new ModifiedLogData();

        // AddCopied returns how many entries it added: the first call adds 2, and the second adds
        // only c.txt because b.txt is already known.
        Assert.Equal(2, ModifiedLogService.AddCopied(data, dest, ["b.txt", Path.Combine("a", "x.txt")], first));
        Assert.Equal(1, ModifiedLogService.AddCopied(data, dest, ["b.txt", "c.txt"], second));

        // Entries come back ordered by relative path, so a/x.txt comes before b.txt, and entry 1
        // is b.txt with a count of 2, its first time and its second time.
        Assert.Equal([Path.Combine("a", "x.txt"), "b.txt", "c.txt"], data.Entries.Select(e => e.RelativePath));
        var known = data.Entries[1];
        Assert.Equal((2, first, second), (known.CopyCount, known.FirstCopied, known.LastCopied));

        ModifiedLogService.Save(data);
        var loaded = ModifiedLogService.Load();
        Assert.Equal(
            data.Entries.Select(e => (e.DestRoot, e.RelativePath, e.FirstCopied, e.LastCopied, e.CopyCount)),
            loaded.Entries.Select(e => (e.DestRoot, e.RelativePath, e.FirstCopied, e.LastCopied, e.CopyCount)));
    }

    [Fact]
    public void SettingsSurviveSaveAndLoadAndAnUnreadableFileLoadsEmpty()
    {
        SettingsService.Save(new AppSettings { BackupRoot = Path.Combine(_config, "backup") });
        Assert.Equal(Path.Combine(_config, "backup"), SettingsService.Load().BackupRoot);

        // Invalid JSON does not make Load throw; it returns settings whose BackupRoot is empty.
        File.WriteAllText(Path.Combine(_config, "ElviDor", "settings.json"), "{ pas du json");
        Assert.Equal("", SettingsService.Load().BackupRoot);
    }
}
