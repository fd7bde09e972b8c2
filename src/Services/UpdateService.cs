/*
 * Checks a remote JSON manifest for a newer version and, if one is found, replaces the running
 * executable. CheckForUpdateAsync compares the manifest's version with the assembly version and
 * builds an absolute download URL. DownloadAndApplyUpdateAsync takes that result, saves the new
 * executable to a temp folder and launches a batch script that copies it over the current one.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Diagnostics;

namespace ElviDor.Services;

public class UpdateService
{
    /// <summary>
    /// When the environment variable is set, it replaces the built-in manifest address.
    /// </summary>
    private static string VersionUrl =>
        Environment.GetEnvironmentVariable("ELVIDOR_UPDATE_URL") ?? "https://updates.example/filecopytool/version.json";

    private static readonly HttpClient Http = new();

    public record UpdateInfo(string LatestVersion, string DownloadUrl);

    /// <summary>
    /// Stays null after a check that simply found no newer version. It is set when the manifest was
    /// invalid or the request failed, because both of those cases also return null.
    /// </summary>
    public string? LastError { get; private set; }

    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        LastError = null;
        try
        {
            // Cache-buster : évite de recevoir une version.json encore en cache
            // juste après un redéploiement.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{VersionUrl}?t={DateTime.UtcNow.Ticks}");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // GetProperty throws when a key is absent, which lands in the catch; the fallbacks
            // apply only to JSON null values.
            var latestVersion = root.GetProperty("version").GetString() ?? "0.0.0";
            var downloadPath = root.GetProperty("url").GetString() ?? "/filecopytool/ElviDor.exe";
            if (!Version.TryParse(latestVersion, out var serverVersion))
            {
                LastError = $"version invalide sur le serveur ({latestVersion})";
                return null;
            }
            if (serverVersion <= CurrentVersion) return null;
            // Resolved against the manifest address without the cache-buster. A path starting with
            // "/" keeps only its scheme and host, a bare file name replaces the manifest's last
            // segment, and an absolute URL is used as is.
            var downloadUrl = new Uri(new Uri(VersionUrl), downloadPath).ToString();
            return new UpdateInfo(latestVersion, downloadUrl);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return null;
        }
    }

    public async Task DownloadAndApplyUpdateAsync(UpdateInfo info)
    {
        var currentExePath = Process.GetCurrentProcess().MainModule!.FileName!;
        var tempDir = Path.Combine(Path.GetTempPath(), "ElviDorUpdate");
        Directory.CreateDirectory(tempDir);

        var newExePath = Path.Combine(tempDir, "ElviDor.new.exe");
        var scriptPath = Path.Combine(tempDir, "apply-update.bat");

        // 1. On télécharge le nouvel exe sur le disque pendant que l'app tourne encore.
        var bytes = await Http.GetByteArrayAsync(info.DownloadUrl);
        await File.WriteAllBytesAsync(newExePath, bytes);

        // 2. Plusieurs essais de copie, avec environ une seconde d'attente entre chaque :
        //    le process courant peut encore verrouiller l'exe un instant après sa fermeture.
        var maxAttempts = 8;

        // Script de secours si l'exe courant n'est pas accessible directement (écriture
        // protégée). Il n'est lancé, avec élévation, qu'en cas d'échec des copies normales.
        var elevatedCopyPath = Path.Combine(tempDir, "apply-update-elevated.bat");
        var elevatedCopyBatch = $"""
@echo off
copy /y "{newExePath}" "{currentExePath}"
""";
        await File.WriteAllTextAsync(elevatedCopyPath, elevatedCopyBatch);

        var batch = $$"""
@echo off
set retries=0
:retrycopy
ping 127.0.0.1 -n 2 > nul
copy /y "{{newExePath}}" "{{currentExePath}}" > nul 2>&1
if errorlevel 1 (
    set /a retries+=1
    if %retries% lss {{maxAttempts}} goto retrycopy
    powershell -NoProfile -WindowStyle Hidden -Command "Start-Process -FilePath '{{elevatedCopyPath}}' -Verb RunAs -Wait" >nul 2>&1
)
start "" "{{currentExePath}}"
del "{{newExePath}}"
del "{{elevatedCopyPath}}"
del "%~f0"
""";
        await File.WriteAllTextAsync(scriptPath, batch);

        // The script runs detached and hidden. It waits about a second before each try and retries
        // the copy while the executable is still locked, then falls back to the elevated copy
        // script. Finally it restarts the executable and deletes the download, the helper script
        // and itself.
        Process.Start(new ProcessStartInfo
        {
            FileName = scriptPath,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true
        });
    }
}
