/*
 * JSON-mapped checklist data: each definition holds an aircraft string, a list of match titles and
 * ordered phases, and each phase holds a name and its ordered item texts.
 */
using System.Text.Json.Serialization;

namespace aldeZa.Services;

public class ChecklistDefinition
{
    [JsonPropertyName("aircraft")]
    public string Aircraft { get; set; } = "";

    [JsonPropertyName("matchTitles")]
    public List<string> MatchTitles { get; set; } = new();

    [JsonPropertyName("phases")]
    public List<ChecklistPhase> Phases { get; set; } = new();
}

public class ChecklistPhase
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("items")]
    public List<string> Items { get; set; } = new();
}
