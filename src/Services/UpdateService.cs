/*
 * Compares a server-supplied version with this assembly's version. When an update is taken, it
 * downloads the new executable beside the running one as a .update file and checks its SHA-256
 * hash. It then writes an update.bat and starts it through cmd, after which the caller should
 * exit. The script waits for this process ID to end, renames the current exe to .old, moves the
 * download into place and restarts it. CleanupOldFiles removes the files such a cycle leaves
 * behind and copies the script's log into the app log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using aldeZa.Models;

namespace aldeZa.Services;

/// <summary>
/// Handles checking for and applying client updates via batch-script self-replacement:
/// writes an update.bat that waits for the process to exit, swaps the exe,
/// restarts it, then cleans up.
/// </summary>
public class UpdateService
{
    /// <summary>
    /// One shared client whose 10-minute timeout covers the whole streamed download. Hitting the
    /// timeout raises an exception that the general catch in DownloadAndApplyAsync reports.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Reset to null at the start of each DownloadAndApplyAsync call and set to a user-facing
    /// message on every false return. It stays null after a successful launch.
    /// </summary>
    public static string? LastError { get; private set; }

    /// <summary>Current executable path — resolves the real on-disk location.</summary>
    private static string GetExePath()
    {
        // Process.ProcessPath gives the actual path of the running exe,
        // works even when launched from a different directory (SendTo, shortcuts, etc.)
        return Environment.ProcessPath
               ?? Path.Combine(AppContext.BaseDirectory, "aldeZa.exe");
    }

    /// <summary>App directory — derived from process, not BaseDirectory.</summary>
    private static string GetAppDir()
    {
        // Every file of the update cycle lives in this directory next to the running exe: the
        // .update download, the .old backup, update.bat and update.log.
        return Path.GetDirectoryName(GetExePath()) ?? AppContext.BaseDirectory;
    }

    /// <summary>Current version from assembly.</summary>
    public static string CurrentVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v?.ToString(3) ?? "1.0.0";
        }
    }

    /// <summary>
    /// Check if a newer version is available.
    /// Returns the version info if an update exists, null otherwise.
    /// </summary>
    public static ClientVersionInfo? CheckUpdate(ClientVersionInfo? remote)
    {
        if (remote == null || string.IsNullOrWhiteSpace(remote.Version)) return null;

        try
        {
            // System.Version compares each component as a number, so "2.4.10" is newer than
            // "2.4.9". A malformed string such as "v2.5" throws, is logged and yields null, as do
            // equal or older versions and a missing download URL.
            var current = new Version(CurrentVersion);
            var latest = new Version(remote.Version);
            if (latest > current && !string.IsNullOrWhiteSpace(remote.DownloadUrl))
                return remote;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Version comparison failed");
        }

        return null;
    }

    /// <summary>
    /// Download the update and apply it via an update.bat script.
    /// The batch script waits for this process to exit, replaces the exe,
    /// then restarts the application.
    /// Returns true if the script was launched successfully (caller should exit).
    /// </summary>
    public static async Task<bool> DownloadAndApplyAsync(string downloadUrl, Action<int>? onProgress = null, string? expectedSha256 = null)
    {
        LastError = null;
        try
        {
            // Validate URL — HTTPS only
            if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri) || uri.Scheme != "https")
            {
                // Only absolute https URLs pass. A relative, http or malformed URL is rejected
                // before anything is written to disk.
                LastError = "URL non valido (richiesto HTTPS)";
                Serilog.Log.Error("Update rejected: download URL is not HTTPS: {Url}", downloadUrl);
                return false;
            }

            var exePath = GetExePath();
            var exeName = Path.GetFileName(exePath);
            var appDir = GetAppDir();
            // For C:\App\x.exe the download goes to C:\App\x.exe.update, the same name
            // CleanupOldFiles looks for.
            var newExePath = Path.Combine(appDir, exeName + ".update");

            Serilog.Log.Information("Downloading update from {Url}", downloadUrl);

            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk in
            // 81920-byte chunks, which lets progress be reported. EnsureSuccessStatusCode turns a
            // non-2xx reply into an HttpRequestException.
            using var response = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            var totalBytes = response.Content.Headers.ContentLength ?? -1;
            long downloaded = 0;
            await using (var contentStream = await response.Content.ReadAsStreamAsync())
            await using (var fileStream = new FileStream(newExePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, read);
                    downloaded += read;
                    // Progress is reported only when Content-Length is known. The product is
                    // computed in long, so 40,000,000 of 80,000,000 bytes gives 50.
                    if (totalBytes > 0)
                        onProgress?.Invoke((int)(downloaded * 100 / totalBytes));
                }
            }

            Serilog.Log.Information("Download complete: {Bytes} bytes", downloaded);

            // Verify SHA-256 — mandatory for downloaded updates
            if (string.IsNullOrWhiteSpace(expectedSha256))
            {
                LastError = "Aggiornamento rifiutato: hash SHA256 mancante dal server";
                Serilog.Log.Error("Update rejected: no SHA256 hash provided by server");
                // The downloaded file is deleted on this path and on the hash-mismatch path, so a
                // rejected binary is not left beside the exe.
                File.Delete(newExePath);
                return false;
            }

            string actualHash;
            await using (var verifyStream = new FileStream(newExePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                actualHash = Convert.ToHexString(await SHA256.HashDataAsync(verifyStream));
            // Convert.ToHexString yields uppercase hex, so the ignore-case comparison also accepts
            // a lowercase expected hash.
            if (!actualHash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                LastError = "Verifica integrità fallita (hash SHA256 non corrispondente)";
                Serilog.Log.Error("Update hash mismatch! Expected={Expected}, Actual={Actual}", expectedSha256, actualHash);
                File.Delete(newExePath);
                return false;
            }
            Serilog.Log.Information("SHA256 verified: {Hash}", actualHash);

            // Write the update batch script
            var myPid = Environment.ProcessId;
            var batPath = Path.Combine(appDir, "update.bat");
            var logPath = Path.Combine(appDir, "update.log");
            var oldPath = Path.Combine(appDir, exeName + ".old");
            // The script checks tasklist once a second for this PID and applies the update anyway
            // after 120 tries. Each move is retried once after 3 seconds. If the rename still
            // fails, the old exe is restarted; if the second move fails, .old is first restored.
            // Every step is appended to update.log, which the first echo overwrites, and the
            // script deletes itself through %~f0. ReplaceLineEndings gives the file CRLF line
            // endings.
            var script = $@"@echo off
echo [%date% %time%] Update script started > ""{logPath}""
echo Waiting for fenreRix to close...
set /a TRIES=0
:wait
set /a TRIES+=1
if %TRIES% GTR 120 (
    echo [%date% %time%] Timeout waiting for process to exit >> ""{logPath}""
    goto apply
)
tasklist /FI ""PID eq {myPid}"" 2>NUL | find /I ""{myPid}"" >NUL
if not errorlevel 1 (
    timeout /t 1 /nobreak >NUL
    goto wait
)
:apply
echo [%date% %time%] Process exited, applying update >> ""{logPath}""
timeout /t 2 /nobreak >NUL
if exist ""{oldPath}"" del /f ""{oldPath}""
move /y ""{exePath}"" ""{oldPath}""
if errorlevel 1 (
    echo [%date% %time%] First move failed, retrying... >> ""{logPath}""
    timeout /t 3 /nobreak >NUL
    move /y ""{exePath}"" ""{oldPath}""
    if errorlevel 1 (
        echo [%date% %time%] FATAL: Cannot rename current exe >> ""{logPath}""
        start """" ""{exePath}""
        goto end
    )
)
move /y ""{newExePath}"" ""{exePath}""
if errorlevel 1 (
    echo [%date% %time%] Second move failed, retrying... >> ""{logPath}""
    timeout /t 3 /nobreak >NUL
    move /y ""{newExePath}"" ""{exePath}""
    if errorlevel 1 (
        echo [%date% %time%] FATAL: Cannot move update file, restoring >> ""{logPath}""
        move /y ""{oldPath}"" ""{exePath}""
        start """" ""{exePath}""
        goto end
    )
)
echo [%date% %time%] Update applied successfully >> ""{logPath}""
start """" ""{exePath}""
:end
del /f ""%~f0""".ReplaceLineEndings("\r\n");

            File.WriteAllText(batPath, script);
            Serilog.Log.Information("Update script created, launching updater and exiting");

            // cmd /c runs the script with no console window, in the app directory. The script
            // keeps running after this process ends.
            var startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{batPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = appDir
            };
            // A null result counts as a failure; update.bat and the verified .update file stay on
            // disk for CleanupOldFiles.
            if (Process.Start(startInfo) == null)
            {
                LastError = "Impossibile avviare lo script di aggiornamento";
                Serilog.Log.Error("Failed to start update batch script");
                return false;
            }

            // Give the batch script a moment to boot before the caller exits
            await Task.Delay(500);
            return true;
        }
        catch (HttpRequestException ex)
        {
            // Network failures, including a non-success status from EnsureSuccessStatusCode, land
            // here. The catches run from specific to general, so any other exception type reaches
            // the last one.
            LastError = $"Errore di rete: {ex.Message}";
            Serilog.Log.Error(ex, "Update download failed (network)");
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            LastError = "Permessi insufficienti — prova ad eseguire come amministratore";
            Serilog.Log.Error(ex, "Update failed (permissions)");
            return false;
        }
        catch (IOException ex)
        {
            LastError = $"Errore file: {ex.Message}";
            Serilog.Log.Error(ex, "Update failed (IO)");
            return false;
        }
        catch (Exception ex)
        {
            LastError = $"Errore imprevisto: {ex.Message}";
            Serilog.Log.Error(ex, "Update failed");
            return false;
        }
    }

    /// <summary>Clean up leftover files from a previous update cycle.</summary>
    public static void CleanupOldFiles()
    {
        // Every error is swallowed and never reaches the caller. A failure part way through skips
        // the remaining steps.
        try
        {
            var appDir = GetAppDir();
            var exePath = GetExePath();

            // Check for stale .update file — batch script may have crashed mid-way
            var updatePath = exePath + ".update";
            // A leftover .update file means a swap did not finish. It is deleted together with any
            // .old file, and a failure here is logged without stopping the steps below.
            if (File.Exists(updatePath))
            {
                Serilog.Log.Warning("Found leftover .update file — batch script likely failed, applying now");
                try
                {
                    var oldPath = exePath + ".old";
                    if (File.Exists(oldPath)) File.Delete(oldPath);
                    File.Delete(updatePath);
                    Serilog.Log.Information("Cleaned up stale .update file");
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Failed to clean up .update file");
                }
            }

            // Remove .old backup from previous update
            var oldFile = exePath + ".old";
            // After a successful swap, the script leaves the previous exe here as the .old backup.
            if (File.Exists(oldFile))
            {
                File.Delete(oldFile);
                Serilog.Log.Debug("Cleaned up old update file");
            }

            // Remove update script
            var batPath = Path.Combine(appDir, "update.bat");
            if (File.Exists(batPath))
            {
                File.Delete(batPath);
                Serilog.Log.Debug("Cleaned up update script");
            }

            // Read and log the previous update log, then remove it
            var logPath = Path.Combine(appDir, "update.log");
            if (File.Exists(logPath))
            {
                // The script's log is copied into the application log before deletion, so its
                // steps, including any FATAL lines, stay visible afterwards.
                var log = File.ReadAllText(logPath);
                Serilog.Log.Information("Previous update log:\n{Log}", log);
                File.Delete(logPath);
            }
        }
        catch { /* non-fatal */ }
    }
}
