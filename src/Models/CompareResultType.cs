/*
 * Outcome of one comparison row: not set, equal, or different.
 */
namespace CompareRegistry.Models
{
    public enum CompareResultType
    {
        None,
        Same,
        Diff
    }
}
