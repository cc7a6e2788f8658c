/*
 * Checks the server for a newer agent version and, if one exists, downloads a ZIP, extracts it
 * into a fresh temp folder, and hands installation to a separate PowerShell script. That script
 * stops the LandevioAgent service, copies the new files over this process's base directory and
 * starts the service again. The method returns true only once that script has been launched. Every
 * other outcome, including any exception, is logged and returns false.
 */
using System.IO.Compression;
using System.Net.Http;
using Landevio.Agent.Config;
using Microsoft.Extensions.Logging;

namespace Landevio.Agent.Engine;

/// <summary>
/// Agent in kendi kendine güncellenmesini sağlar.
/// Sunucudan yeni versiyon bilgisi alır → ZIP indirir → Service'i durdurur → dosyaları yazar → yeniden başlatır.
/// </summary>
public static class AutoUpdater
{
    public static async Task<bool> CheckAndApplyAsync(CloudClient cloud, ILogger logger)
    {
        try
        {
            var update = await cloud.CheckForUpdateAsync();
            if (update == null)
            {
                logger.LogDebug("Update check: no response from server.");
                return false;
            }

            // A malformed configured version throws here, so the catch block turns it into false.
            var current = new System.Version(AgentConfig.AgentVersion);
            if (!System.Version.TryParse(update.Version, out var latest))
            {
                logger.LogWarning("Update check: invalid version format '{V}'", update.Version);
                return false;
            }

            // Version compares component by component, so 1.10.0 counts as newer than 1.9.2. An
            // equal version never triggers a reinstall.
            if (latest <= current)
            {
                logger.LogInformation("Agent güncel — v{V}", AgentConfig.AgentVersion);
                return false;
            }

            logger.LogWarning("Yeni versiyon mevcut: {Current} → {Latest}", current, latest);

            if (string.IsNullOrWhiteSpace(update.DownloadUrl))
            {
                logger.LogWarning("Güncelleme URL'si henüz tanımlanmamış, atlanıyor.");
                return false;
            }

            // İndir
            logger.LogInformation("İndiriliyor: {Url}", update.DownloadUrl);
            // A new folder with a random name, so no other user can have placed or swapped its files
            var tempDir = Directory.CreateTempSubdirectory("LandevioAgent-Update").FullName;
            var tempZip = Path.Combine(tempDir, "LandevioAgent-Update.zip");
            var tempExtract = Path.Combine(tempDir, "LandevioAgent-Update");

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // The whole archive is held in memory. A non-success status code throws and ends in
            // the catch block.
            var bytes = await http.GetByteArrayAsync(update.DownloadUrl);
            await File.WriteAllBytesAsync(tempZip, bytes);
            logger.LogInformation("İndirildi ({Size} KB).", bytes.Length / 1024);

            // Aç (tempDir yeni, temizlenecek bir şey yok)
            ZipFile.ExtractToDirectory(tempZip, tempExtract);

            // Publish dizinini bul
            var publishDir = Path.Combine(tempExtract, "publish", "agent-v2");
            // Falls back to the extraction root when the archive lacks the publish/agent-v2
            // folder.
            if (!Directory.Exists(publishDir))
                publishDir = tempExtract; // belki doğrudan extract edilmiş

            // Kurulum dizini
            var installDir = AppContext.BaseDirectory;

            // Service'i durdur, dosyaları kopyala, service'i başlat
            // Bu işlem arka planda PowerShell ile yapılır (process kapanacağı için)
            var psScript = $@"Start-Sleep -Seconds 3
Stop-Service -Name ""LandevioAgent"" -Force -ErrorAction SilentlyContinue
Start-Sleep -Seconds 3
$src = '{publishDir.Replace("'", "''")}'
$dst = '{installDir.TrimEnd('\\').Replace("'", "''")}'
Copy-Item ""$src\*"" ""$dst\"" -Recurse -Force -ErrorAction SilentlyContinue
Start-Service -Name ""LandevioAgent"" -ErrorAction SilentlyContinue";

            // In the script, single quotes are doubled so paths containing apostrophes stay valid
            // PowerShell literals. The trailing backslash is trimmed so "$dst\" does not end in a
            // double separator.
            var psPath = Path.Combine(tempDir, "LandevioAgent-Update.ps1");
            await File.WriteAllTextAsync(psPath, psScript);

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File \"{psPath}\"",
                UseShellExecute = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            };
            // The script is started but not awaited, so it keeps running after the service stop
            // ends this process.
            System.Diagnostics.Process.Start(psi);

            logger.LogInformation("Güncelleme scripti başlatıldı. Agent yeniden başlatılacak.");
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            logger.LogWarning("Auto-update başarısız: {Error}", ex.Message);
            return false;
        }
    }
}

/// <summary>
/// MinVersion and ReleaseNotes are carried here but not read by CheckAndApplyAsync.
/// </summary>
public record AgentUpdateInfo(
    string Version,
    string DownloadUrl,
    string? ReleaseNotes,
    string MinVersion);
