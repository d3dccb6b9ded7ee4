/*
 * One comparison row, holding each file's entry and the result.
 */
namespace CompareRegistry.Models
{
    public class RegistryCompareRow
    {
        public int Line { get; set; }
        public RegistryEntry? File1 { get; set; }
        public RegistryEntry? File2 { get; set; }
        public CompareResultType Result { get; set; }
        /// <summary>
        /// None displays as an empty string.
        /// </summary>
        public string DisplayResult => Result == CompareResultType.None ? string.Empty : Result.ToString();
    }
}
