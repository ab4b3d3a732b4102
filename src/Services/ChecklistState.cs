/*
 * Tracks the tick state for one checklist definition as a per-phase, per-item grid of booleans
 * built at construction, along with a current phase index that CheckAll, Toggle and the Current*
 * views act on.
 */
namespace aldeZa.Services;

public class ChecklistState
{
    public ChecklistDefinition Definition { get; }
    public int CurrentPhaseIndex { get; set; }

    /// <summary>Check state for each item in each phase [phaseIndex][itemIndex]</summary>
    public List<List<bool>> Checked { get; }

    public ChecklistState(ChecklistDefinition definition)
    {
        Definition = definition;
        // Mirrors Phases item for item, all unchecked, so phases of 3 and 2 items give
        // [[f,f,f],[f,f]]; later edits to the definition don't resize it.
        Checked = definition.Phases
            .Select(p => p.Items.Select(_ => false).ToList())
            .ToList();
    }

    public int PhaseCount => Definition.Phases.Count;
    public ChecklistPhase CurrentPhase => Definition.Phases[CurrentPhaseIndex];
    public List<bool> CurrentChecked => Checked[CurrentPhaseIndex];

    /// <summary>
    /// A phase with no items counts as complete, since All is true on an empty list.
    /// </summary>
    public bool IsPhaseComplete(int phaseIndex) => Checked[phaseIndex].All(c => c);
    public bool IsAllComplete => Checked.All(phase => phase.All(c => c));

    public void CheckAll()
    {
        for (int i = 0; i < CurrentChecked.Count; i++)
            CurrentChecked[i] = true;
    }

    public void ResetAll()
    {
        foreach (var phase in Checked)
            for (int i = 0; i < phase.Count; i++)
                phase[i] = false;
        CurrentPhaseIndex = 0;
    }

    public void Toggle(int itemIndex)
    {
        if (itemIndex >= 0 && itemIndex < CurrentChecked.Count)
            CurrentChecked[itemIndex] = !CurrentChecked[itemIndex];
    }
}
