/*
 * Checks ChecklistService three ways: a JSON checklist placed in a Checklists folder beside the
 * test binaries and matched against aircraft titles, a built-in definition found from a simulator
 * title, and the per-phase checked state. The first test writes its file before it creates the
 * service, because it relies on the service seeing that file at that point. Each test builds its
 * own service.
 */
using Xunit;
using aldeZa.Services;

namespace aldeZa.Tests;

public class ChecklistServiceTests
{
    [Fact]
    public void ExternalChecklistNextToTheAppIsLoadedAndMatchedByTitle()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Checklists");
        // This records whether the folder existed beforehand, so cleanup removes only a folder
        // this test made and never one that already held checklists.
        var madeFolder = !Directory.Exists(folder);
        var file = Path.Combine(folder, "test-twinjet.json");
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, """
            {"aircraft":"Test Twinjet","matchTitles":["Twinjet 9"],
             "phases":[{"name":"Before Start","items":["Doors - CLOSED","Beacon - ON"]}]}
            """);
        try
        {
            var service = new ChecklistService();
            // Matching ignores case and surrounding words: "TWINJET 900" contains the "Twinjet 9"
            // entry from matchTitles, but "Twinjet 800" does not, so the later lookup returns
            // null.
            var def = service.FindByAircraftTitle("Acme TWINJET 900 House Livery");
            Assert.NotNull(def);
            Assert.Equal("Test Twinjet", def.Aircraft);
            Assert.Contains(def, service.Definitions);
            Assert.Equal(["Doors - CLOSED", "Beacon - ON"], Assert.Single(def.Phases).Items);
            Assert.Null(service.FindByAircraftTitle("Acme Twinjet 800"));
            // A null title yields null rather than throwing.
            Assert.Null(service.FindByAircraftTitle(null));
        }
        finally
        {
            File.Delete(file);
            if (madeFolder) Directory.Delete(folder);
        }
    }

    [Fact]
    public void BuiltInChecklistIsFoundFromTheSimulatorTitle()
    {
        var service = new ChecklistService();
        var def = service.FindByAircraftTitle("Fenix A320 CFM - Fenix House");
        Assert.NotNull(def);
        Assert.Equal("Fenix A320", def.Aircraft);
        Assert.Contains(def, service.Definitions);
        Assert.All(def.Phases, p => Assert.NotEmpty(p.Items));
        Assert.Contains(def.Phases, p => p.Name == "Before Takeoff");
    }

    [Fact]
    public void StateTogglesChecksAllAndResets()
    {
        var state = new ChecklistService().CreateState(new ChecklistDefinition
        {
            Aircraft = "Any",
            Phases = [new() { Name = "One", Items = ["a", "b"] }, new() { Name = "Two", Items = ["c", "d", "e"] }]
        });
        // Toggle takes an item index within the current phase. Index 7 is past the two items of
        // phase "One", so it changes nothing.
        state.Toggle(1);
        Assert.Equal([false, true], state.CurrentChecked);
        state.Toggle(1);
        state.Toggle(7);
        Assert.Equal([false, false], state.CurrentChecked);

        // CheckAll marks only the current phase. Phase 0 is complete, but phase "Two" is still
        // unchecked, so IsAllComplete stays false.
        state.CheckAll();
        Assert.True(state.IsPhaseComplete(0));
        Assert.False(state.IsAllComplete);
        // Switching phase exposes that phase's own three-item checked array, which still starts
        // all false.
        state.CurrentPhaseIndex = 1;
        Assert.Equal([false, false, false], state.CurrentChecked);
        state.Toggle(0);

        // ResetAll also clears item 0 of phase "Two", toggled just before, and moves back to phase
        // 0.
        state.ResetAll();
        Assert.Equal(0, state.CurrentPhaseIndex);
        Assert.All(state.Checked.SelectMany(p => p), Assert.False);
    }
}
