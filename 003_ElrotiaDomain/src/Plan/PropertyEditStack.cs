using Elrotia.Domain.Models;

namespace Elrotia.Domain.Plan;

/// <summary>
/// Keeps the property edits recorded per action step and works out which of them
/// have to be undone or redone when the applied step counter moves.
/// </summary>
public sealed class PropertyEditStack
{
    private readonly List<(int Step, List<PropertyEdit> Edits)> _steps = new();
    public int Applied { get; private set; }
    /// <summary>Number of recorded steps.</summary>
    public int Count => _steps.Count;
    public void Reset(int counter) { _steps.Clear(); Applied = counter; }
    public void Record(int n, IReadOnlyList<PropertyEdit> edits)
    {
        _steps.RemoveAll(s => s.Step >= n);
        if (edits.Count > 0) _steps.Add((n, edits.ToList()));
        Applied = n;
    }
    /// <summary>
    /// Moves the applied counter to <paramref name="counter"/> and returns the edits to replay,
    /// in order (Undo = true when the edit must be reverted, false when it must be reapplied).
    /// </summary>
    public List<(PropertyEdit E, bool Undo)> Move(int counter)
    {
        var plan = new List<(PropertyEdit E, bool Undo)>();
        if (counter < Applied)
            foreach (var s in _steps.Where(s => s.Step > counter && s.Step <= Applied).OrderByDescending(s => s.Step))
                for (int i = s.Edits.Count - 1; i >= 0; i--) plan.Add((s.Edits[i], true));
        else if (counter > Applied)
            foreach (var s in _steps.Where(s => s.Step > Applied && s.Step <= counter).OrderBy(s => s.Step))
                foreach (var e in s.Edits) plan.Add((e, false));
        Applied = counter;
        return plan;
    }
}
