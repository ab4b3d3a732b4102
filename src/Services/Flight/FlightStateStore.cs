using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using aldeZa.Models;

namespace aldeZa.Services.Flight;

/// <summary>
/// Persists flight state to %LocalAppData%\sicACARS\flight_state.json so a crash
/// or power loss doesn't destroy hours of flight.
///
/// A separate subdirectory holds "pending PIREP" submissions for the offline-retry
/// scenario where the submission could not be sent. These stay on disk until
/// deleted after a confirmed submission or a manual discard.
/// </summary>
public class FlightStateStore
{
    private static readonly string BaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenreRix");
    /// <summary>
    /// Static, so every instance in the process shares one lock; the state file's write, read,
    /// delete and exists checks are serialized.
    /// </summary>
    private static readonly object StateFileLock = new();
    private static readonly string StatePath = Path.Combine(BaseDir, "flight_state.json");
    private static readonly string PirepDir  = Path.Combine(BaseDir, "pending_pireps");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    // ── Flight state save / load ──

    public void SaveFlightState(FlightStateSnapshot snapshot)
    {
        try
        {
            lock (StateFileLock)
            {
                Directory.CreateDirectory(BaseDir);
                var json = JsonSerializer.Serialize(snapshot, JsonOpts);
                // Write to tmp file then rename — avoids a half-written file
                // if the process is killed mid-write.
                var tmp = StatePath + ".tmp";
                File.WriteAllText(tmp, json);
                // The replace with overwrite takes the place of an older file in one step; a
                // leftover .tmp from a killed write is overwritten on the next save.
                File.Move(tmp, StatePath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so the caller never learns that the save did not
            // happen.
            Serilog.Log.Warning(ex, "Failed to save flight state to disk");
        }
    }

    /// <summary>Returns null if no persisted state exists or the file is unreadable.</summary>
    public FlightStateSnapshot? LoadFlightState()
    {
        try
        {
            lock (StateFileLock)
            {
                if (!File.Exists(StatePath)) return null;
                var json = File.ReadAllText(StatePath);
                return JsonSerializer.Deserialize<FlightStateSnapshot>(json, JsonOpts);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to load flight state from disk — discarding");
            // An unreadable file is deleted, so one bad file cannot block later saves and loads.
            // The cost is that the flight is not recovered.
            ClearFlightState();
            return null;
        }
    }

    /// <summary>Delete the persisted state — call after PIREP is definitively handled.</summary>
    public void ClearFlightState()
    {
        try
        {
            lock (StateFileLock)
            {
                if (File.Exists(StatePath))
                    File.Delete(StatePath);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to clear flight state file");
        }
    }

    /// <summary>Checks if a recoverable flight state exists on disk.</summary>
    public bool HasRecoverableState()
    {
        lock (StateFileLock) return File.Exists(StatePath);
    }

    // ── Pending PIREP queue (deferred submission) ──

    /// <summary>
    /// Save a PIREP to disk for later submission.
    /// File name: pirep_{utc-timestamp}_{guid}.json.
    /// </summary>
    public void SavePendingPirep(PirepSubmission pirep)
    {
        try
        {
            Directory.CreateDirectory(PirepDir);
            // The Guid keeps two saves within the same second from colliding. The sortable UTC
            // prefix orders files by time of saving.
            var name = $"pirep_{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}.json";
            var path = Path.Combine(PirepDir, name);
            var json = JsonSerializer.Serialize(pirep, JsonOpts);
            File.WriteAllText(path, json);
            Serilog.Log.Information("PIREP saved to disk for deferred submission: {File}", name);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to save pending PIREP to disk");
        }
    }

    public List<(string FilePath, PirepSubmission Pirep)> LoadPendingPireps()
    {
        var result = new List<(string, PirepSubmission)>();
        try
        {
            if (!Directory.Exists(PirepDir)) return result;
            // Only files named pirep_*.json are loaded, which leaves .tmp or other files in the
            // folder alone.
            foreach (var file in Directory.GetFiles(PirepDir, "pirep_*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var pirep = JsonSerializer.Deserialize<PirepSubmission>(json, JsonOpts);
                    if (pirep != null)
                        result.Add((file, pirep));
                }
                catch (Exception ex)
                {
                    // One bad file is skipped and logged, but it stays on disk and is retried and
                    // counted on every later load.
                    Serilog.Log.Warning(ex, "Failed to load pending PIREP: {File}", file);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to enumerate pending PIREPs");
        }
        return result;
    }

    public void DeletePendingPirep(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
                File.Delete(filePath);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to delete pending PIREP: {File}", filePath);
        }
    }

    public int PendingPirepCount
    {
        get
        {
            try
            {
                if (!Directory.Exists(PirepDir)) return 0;
                // Counts files without parsing them, so unreadable files are included and the
                // count can be higher than what LoadPendingPireps returns.
                return Directory.GetFiles(PirepDir, "pirep_*.json").Length;
            }
            catch { return 0; }
        }
    }
}
