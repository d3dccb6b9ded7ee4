/*
 * Tests parsing of a UTF-16 export, and how loading and reloading behave with plain text,
 * cancellation, changed content and a missing file.
 */
using CompareRegistry.ViewModels;
using System.Text;
using Xunit;

namespace CompareRegistry.Tests
{
    public class RegistryFileViewModelTests
    {
        // Files go to the test output folder, so each run overwrites the last one's.
        internal static string WriteFile(string name, string text, Encoding encoding)
        {
            var path = Path.Combine(AppContext.BaseDirectory, name);
            File.WriteAllText(path, text, encoding);
            return path;
        }

        [Fact]
        public async Task LoadAsync_ReadsKeysAndValuesOfAUtf16Export()
        {
            // The export covers an escaped quote and backslash in both name and data, a default
            // value, a comment, a second key, and hex data continued onto the next line.
            var path = WriteFile("export.reg",
                "Windows Registry Editor Version 5.00\r\n" +
                "\r\n" +
                "; exported for the test\r\n" +
                "[HKEY_CURRENT_USER\\Software\\Test]\r\n" +
                "\"Q\\\"uote\"=\"C:\\\\Temp \\\"x\\\"\"\r\n" +
                "@=\"default\"\r\n" +
                "\r\n" +
                "[HKEY_CURRENT_USER\\Software\\Test\\Sub]\r\n" +
                "\"Blob\"=hex:01,02,\\\r\n" +
                "  03,04\r\n" +
                "\"Count\"=dword:0000002a\r\n",
                Encoding.Unicode);
            var file = new RegistryFileViewModel();

            await file.LoadAsync(path, CancellationToken.None);

            const string key = "HKEY_CURRENT_USER\\Software\\Test";
            Assert.Equal(path, file.FilePath);
            Assert.Equal(new[]
            {
                (key, "Q\"uote", "REG_SZ", "C:\\Temp \"x\"", 5),
                (key, "@", "REG_SZ", "default", 6),
                (key + "\\Sub", "Blob", "REG_BINARY", "01,02,03,04", 9),
                (key + "\\Sub", "Count", "REG_DWORD", "0000002a", 11)
            }, file.Entries.Select(e => (e.RootKey, e.Name, e.Type, e.Data, e.LineNumber)));
        }

        [Fact]
        public async Task LoadAndReload_HandleOtherFilesCancellationAndChanges()
        {
            var file = new RegistryFileViewModel();

            // Plain text gives no entries, since neither line starts with @= or with a quoted name
            // whose closing quote is followed by =.
            await file.LoadAsync(WriteFile("notes.txt", "just a note\n\"quoted\", not a value\n", Encoding.UTF8), CancellationToken.None);
            Assert.False(file.HasData);

            var path = WriteFile("changing.reg", "REGEDIT4\n\n[HKEY_CURRENT_USER\\A]\n\"v\"=\"1\"\n", Encoding.UTF8);
            await file.LoadAsync(path, CancellationToken.None);
            Assert.True(file.HasData);

            // A cancelled read throws and keeps the entries of the last read.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => file.ReloadAsync(new CancellationToken(true)));
            Assert.Equal("1", Assert.Single(file.Entries).Data);

            // The file is rewritten with File.WriteAllText's default UTF-8 encoding and no byte
            // order mark, and the reload then sees both values.
            File.WriteAllText(path, "REGEDIT4\n\n[HKEY_CURRENT_USER\\A]\n\"v\"=\"2\"\n\"w\"=\"3\"\n");
            await file.ReloadAsync(CancellationToken.None);
            Assert.Equal(new[] { "2", "3" }, file.Entries.Select(e => e.Data));

            // A missing file fails inside File.ReadAllLines, which throws FileNotFoundException, a
            // kind of IOException.
            await Assert.ThrowsAnyAsync<IOException>(() => file.LoadAsync(path + ".missing", CancellationToken.None));
        }
    }
}
