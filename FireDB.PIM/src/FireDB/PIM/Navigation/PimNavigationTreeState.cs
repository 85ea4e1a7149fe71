/*
 * Holds the PIM navigation tree's UI state: expanded nodes, the selected node, the scroll offset
 * and a count of full tree builds. The three module nodes start expanded, and keys are compared
 * ordinally, so case matters. RecordInitialBuild only succeeds while the count is 0. Each
 * structural refresh then adds one.
 */
namespace FireDB.PIM.Navigation;

public sealed class PimNavigationTreeState
{
    private readonly HashSet<string> expandedKeys = new(StringComparer.Ordinal)
    {
        "module:procurement",
        "module:inventory",
        "module:articles"
    };

    public IReadOnlySet<string> ExpandedKeys => expandedKeys;
    public string? SelectedKey { get; private set; }
    public double ScrollY { get; set; }
    public int FullTreeBuildCount { get; private set; }

    public void RecordInitialBuild()
    {
        if (FullTreeBuildCount != 0) throw new InvalidOperationException(
            "The PIM tree may only be initialized once.");

        FullTreeBuildCount = 1;
    }

    public void RecordStructuralRefresh() => FullTreeBuildCount++;
    public bool IsExpanded(string key) => expandedKeys.Contains(key);

    public bool ToggleExpanded(string key)
    {
        // Add returns false when the key was already present, so the toggle removes it; the result
        // is the new expanded state.
        if (!expandedKeys.Add(key)) expandedKeys.Remove(key);
        return expandedKeys.Contains(key);
    }

    public void Select(string key) => SelectedKey = key;

    public void RetainExistingKeys(IReadOnlySet<string> availableKeys)
    {
        // Only category keys are pruned; module and other keys stay even when they are missing
        // from availableKeys.
        expandedKeys.RemoveWhere(key => key.StartsWith("category:", StringComparison.Ordinal)
                                        && !availableKeys.Contains(key));

        if (SelectedKey?.StartsWith("category:", StringComparison.Ordinal) == true
            && !availableKeys.Contains(SelectedKey))
        {
            SelectedKey = null;
        }
    }
}
