/*
 * Checks pairing through real parsing: two UTF-8 files that hold the same key in different case
 * are loaded and then compared.
 */
using CompareRegistry.Models;
using CompareRegistry.Services;
using CompareRegistry.ViewModels;
using System.Text;
using Xunit;

namespace CompareRegistry.Tests
{
    public class RegistryCompareServiceTests
    {
        [Fact]
        public async Task Compare_PairsByKeyAndNameIgnoringCase()
        {
            var file1 = new RegistryFileViewModel();
            var file2 = new RegistryFileViewModel();
            await file1.LoadAsync(RegistryFileViewModelTests.WriteFile("file1.reg",
                "REGEDIT4\n\n[HKEY_LOCAL_MACHINE\\Software\\App]\n" +
                "\"Same\"=\"1\"\n\"Data\"=\"old\"\n\"Kind\"=dword:00000001\n\"OnlyIn1\"=\"a\"\n",
                Encoding.UTF8), CancellationToken.None);
            await file2.LoadAsync(RegistryFileViewModelTests.WriteFile("file2.reg",
                "REGEDIT4\n\n[hkey_local_machine\\software\\app]\n" +
                "\"OnlyIn2\"=\"b\"\n\"Kind\"=\"00000001\"\n\"Data\"=\"new\"\n\"same\"=\"1\"\n",
                Encoding.UTF8), CancellationToken.None);

            var rows = new RegistryCompareService().Compare(file1.GetEntriesSnapshot(), file2.GetEntriesSnapshot());

            Assert.Equal(new (int, string?, string?, CompareResultType, string)[]
            {
                (4, "Same", "same", CompareResultType.Same, "Same"),
                (5, "Data", "Data", CompareResultType.Diff, "Diff"),
                (6, "Kind", "Kind", CompareResultType.Diff, "Diff"),
                (7, "OnlyIn1", null, CompareResultType.Diff, "Diff"),
                (4, null, "OnlyIn2", CompareResultType.Diff, "Diff")
            }, rows.Select(r => (r.Line, r.File1?.Name, r.File2?.Name, r.Result, r.DisplayResult)));
        }
    }
}
