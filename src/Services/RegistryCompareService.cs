/*
 * Lines up the entries of two parsed registry files by key path and value name, and marks each row
 * Same or Diff. File 2 entries are first queued by name. Each File 1 entry, in order, then takes
 * the next entry from its queue. File 2 entries left unpaired are appended after all File 1 rows,
 * in their own order.
 */
using CompareRegistry.Models;
using System.Collections.Generic;

namespace CompareRegistry.Services
{
    public class RegistryCompareService
    {
        public List<RegistryCompareRow> Compare(IReadOnlyList<RegistryEntry> file1, IReadOnlyList<RegistryEntry> file2)
        {
            // Each File 2 entry pairs at most once, with the first unpaired File 1 entry of its
            // key and name.
            var file2ByName = new Dictionary<(string, string), Queue<RegistryEntry>>();
            foreach (var entry in file2)
            {
                var name = NameOf(entry);
                if (!file2ByName.TryGetValue(name, out var queue))
                    file2ByName[name] = queue = new Queue<RegistryEntry>();
                queue.Enqueue(entry);
            }

            var rows = new List<RegistryCompareRow>();
            // File 2 entries that were taken are recorded here so the leftovers can be found
            // afterwards.
            var paired = new HashSet<RegistryEntry>();

            foreach (var e1 in file1)
            {
                RegistryEntry? e2 = null;
                if (file2ByName.TryGetValue(NameOf(e1), out var queue) && queue.TryDequeue(out e2))
                    paired.Add(e2);

                // A row is Same only when there is a partner with equal Type and Data, compared
                // case-sensitively; a row with no partner is Diff, and Line comes from File 1.
                rows.Add(new RegistryCompareRow
                {
                    Line = e1.LineNumber,
                    File1 = e1,
                    File2 = e2,
                    Result = e2 != null && e1.Type == e2.Type && e1.Data == e2.Data
                        ? CompareResultType.Same
                        : CompareResultType.Diff
                });
            }

            foreach (var e2 in file2)
            {
                if (!paired.Contains(e2))
                    rows.Add(new RegistryCompareRow { Line = e2.LineNumber, File2 = e2, Result = CompareResultType.Diff });
            }

            return rows;
        }

        // Key paths and value names ignore case, as in the registry.
        private static (string, string) NameOf(RegistryEntry entry)
            => (entry.RootKey.ToUpperInvariant(), entry.Name.ToUpperInvariant());
    }
}
