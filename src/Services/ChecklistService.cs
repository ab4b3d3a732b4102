/*
 * Builds a list of checklist definitions once, in the constructor, from JSON embedded in the
 * assembly and then from JSON files in a Checklists folder under the application base directory.
 * An external file whose aircraft name matches an embedded one, ignoring case, replaces it in
 * place, and other files are appended. Callers read the list, look a definition up by a simulator
 * aircraft title, and wrap a chosen definition in a new runtime state.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using Serilog;

namespace aldeZa.Services;

/// <summary>
/// Discovers, loads, and provides access to aircraft checklist definitions.
/// Loads from: (1) embedded resources, (2) the Checklists folder next to the application (*.json).
/// External JSON files override built-in ones with the same aircraft name.
/// </summary>
public class ChecklistService
{
    /// <summary>
    /// Filled only during construction. Embedded definitions come first, then appended external
    /// ones, and this order decides which match FindByAircraftTitle returns.
    /// </summary>
    private readonly List<ChecklistDefinition> _definitions = new();

    public IReadOnlyList<ChecklistDefinition> Definitions => _definitions;

    public ChecklistService()
    {
        LoadDefinitions();
    }

    private void LoadDefinitions()
    {
        // Case-insensitive, so a file naming "a320" replaces an embedded "A320". Only embedded
        // names are recorded here.
        var builtInNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var asm = Assembly.GetExecutingAssembly();

        // Built-in (embedded JSON resources)
        foreach (var name in asm.GetManifestResourceNames())
        {
            // A resource must both end in .json and contain .Checklists. in its manifest name, so
            // other embedded JSON is ignored.
            if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
            if (!name.Contains(".Checklists.")) continue;

            // Each resource has its own try, so a malformed one is logged and skipped while the
            // rest still load.
            try
            {
                using var stream = asm.GetManifestResourceStream(name);
                if (stream == null) continue;
                using var reader = new StreamReader(stream);
                var json = reader.ReadToEnd();
                var def = JsonSerializer.Deserialize<ChecklistDefinition>(json);
                // A definition without an aircraft name is dropped, since that name is the key for
                // overrides.
                if (def != null && !string.IsNullOrEmpty(def.Aircraft))
                {
                    _definitions.Add(def);
                    builtInNames.Add(def.Aircraft);
                    Log.Information("Loaded embedded checklist: {Aircraft} ({Phases} phases)", def.Aircraft, def.Phases.Count);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load embedded checklist {Res}", name);
            }
        }

        // External overrides
        var folder = Path.Combine(AppContext.BaseDirectory, "Checklists");
        if (Directory.Exists(folder))
        {
            foreach (var file in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var def = JsonSerializer.Deserialize<ChecklistDefinition>(json);
                    if (def != null && !string.IsNullOrEmpty(def.Aircraft))
                    {
                        if (builtInNames.Contains(def.Aircraft))
                        {
                            // Replacing at the same index keeps the built-in's position, so lookup
                            // precedence does not change.
                            var idx = _definitions.FindIndex(d => d.Aircraft.Equals(def.Aircraft, StringComparison.OrdinalIgnoreCase));
                            if (idx >= 0) _definitions[idx] = def;
                            Log.Information("Overridden checklist from file: {Aircraft}", def.Aircraft);
                        }
                        else
                        {
                            _definitions.Add(def);
                            Log.Information("Loaded external checklist: {Aircraft} ({Phases} phases)", def.Aircraft, def.Phases.Count);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to load checklist {File}", file);
                }
            }
        }

        Log.Information("Total checklists loaded: {Count}", _definitions.Count);
    }

    /// <summary>
    /// Find a checklist definition matching the given aircraft title (case-insensitive).
    /// </summary>
    public ChecklistDefinition? FindByAircraftTitle(string? title)
    {
        if (string.IsNullOrEmpty(title)) return null;
        // Substring match on upper-cased text: title "Airbus A320 Neo" matches a MatchTitles entry
        // "a320". The first matching definition in list order wins.
        var upper = title.ToUpperInvariant();
        return _definitions.FirstOrDefault(d =>
            d.MatchTitles.Any(m => upper.Contains(m.ToUpperInvariant())));
    }

    /// <summary>
    /// Create a fresh runtime state for the given checklist definition.
    /// </summary>
    public ChecklistState CreateState(ChecklistDefinition definition)
    {
        return new ChecklistState(definition);
    }
}
