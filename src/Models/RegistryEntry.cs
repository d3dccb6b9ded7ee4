namespace CompareRegistry.Models
{
    public class RegistryEntry
    {
        public int LineNumber { get; set; }
        /// <summary>
        /// The key path the value stands under, as written between the brackets.
        /// </summary>
        public string RootKey { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Data { get; set; } = string.Empty;
    }
}
