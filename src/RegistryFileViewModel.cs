/*
 * Reads one .reg export into a list of entries on a worker thread and exposes its path for
 * binding. LoadAsync sets the path and calls ReloadAsync, which runs Parse. Parse joins continued
 * lines, tracks the current key header, and hands every other line to ParseValue, which splits the
 * name from the data and picks the type from the form of the data.
 */
using CompareRegistry.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CompareRegistry.ViewModels
{
    public class RegistryFileViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Prefixes are tried in order with ordinal matching, and the first match is cut from Data;
        /// data in none of these forms keeps its default Type and its text as written.
        /// </summary>
        private static readonly (string Prefix, string Type)[] DataForms =
        {
            ("dword:", "REG_DWORD"),
            ("hex:", "REG_BINARY"),
            ("hex(0):", "REG_NONE"),
            ("hex(2):", "REG_EXPAND_SZ"),
            ("hex(7):", "REG_MULTI_SZ"),
            ("hex(b):", "REG_QWORD")
        };
        private string _filePath = string.Empty;

        public string FilePath
        {
            get => _filePath;
            private set { _filePath = value; OnPropertyChanged(nameof(FilePath)); }
        }
        public List<RegistryEntry> Entries { get; private set; } = new();
        public bool HasData => Entries.Count > 0;
        /// <summary>
        /// Called on the worker thread with each entry as it is parsed.
        /// </summary>
        public Action<RegistryEntry>? OnEntryParsed { get; set; }

        public List<RegistryEntry> GetEntriesSnapshot() => new(Entries);

        /// <summary>
        /// Only FilePath raises a change notice, so bindings to Entries or HasData are not told.
        /// </summary>
        public void Clear()
        {
            FilePath = string.Empty;
            Entries = new();
        }

        /// <summary>
        /// The path is set before the read starts, so it stays even if the read then fails.
        /// </summary>
        public Task LoadAsync(string path, CancellationToken token)
        {
            FilePath = path;
            return ReloadAsync(token);
        }

        public async Task ReloadAsync(CancellationToken token)
        {
            // These are taken before the await, so later changes to FilePath or OnEntryParsed do
            // not reach a parse that has already started.
            var path = FilePath;
            var onEntryParsed = OnEntryParsed;
            // Entries is replaced only here, so a cancelled or failed read leaves it as it was.
            Entries = await Task.Run(() => Parse(path, onEntryParsed, token), token);
        }

        private static List<RegistryEntry> Parse(string path, Action<RegistryEntry>? onEntryParsed, CancellationToken token)
        {
            // The byte order mark tells UTF-16 (version 5.00) from UTF-8 (REGEDIT4). The header,
            // blank lines and comments match neither a key nor a value, so they give nothing.
            var lines = File.ReadAllLines(path);
            var entries = new List<RegistryEntry>();
            var rootKey = string.Empty;

            for (int i = 0; i < lines.Length; i++)
            {
                // This is checked once per logical line; the exception leaves Task.Run and Entries
                // keeps its old list.
                token.ThrowIfCancellationRequested();
                var lineNumber = i + 1;
                var line = lines[i];

                // Long data goes on over the next lines, each line but the last ending with \.
                while (line.EndsWith('\\') && i + 1 < lines.Length)
                    line = line[..^1] + lines[++i].TrimStart();

                // The key applies to every value until the next header, and values before any
                // header get an empty key.
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    rootKey = line[1..^1];
                    continue;
                }

                var entry = ParseValue(line, rootKey, lineNumber);
                if (entry == null)
                    continue;

                entries.Add(entry);
                // This runs before the file is finished, so it sees entries that Entries does not
                // yet hold.
                onEntryParsed?.Invoke(entry);
            }

            return entries;
        }

        private static RegistryEntry? ParseValue(string line, string rootKey, int lineNumber)
        {
            string name;
            string data;

            if (line.StartsWith("@="))
            {
                name = "@";
                data = line[2..];
            }
            else if (line.StartsWith('"'))
            {
                // The name needs a closing quote followed directly by =; for "a"="x" the quote is
                // at index 2, so the name is a and the data starts at index 4.
                var end = ClosingQuote(line);
                if (end < 0 || end + 1 >= line.Length || line[end + 1] != '=')
                    return null;

                name = Unescape(line[1..end]);
                data = line[(end + 2)..];
            }
            else
            {
                return null;
            }

            var entry = new RegistryEntry { LineNumber = lineNumber, RootKey = rootKey, Name = name, Data = data };

            // The length check stops a lone quote from counting as both ends.
            if (data.Length >= 2 && data.StartsWith('"') && data.EndsWith('"'))
            {
                entry.Type = "REG_SZ";
                entry.Data = Unescape(data[1..^1]);
                return entry;
            }

            foreach (var (prefix, type) in DataForms)
            {
                if (data.StartsWith(prefix, StringComparison.Ordinal))
                {
                    entry.Type = type;
                    entry.Data = data[prefix.Length..];
                    break;
                }
            }

            return entry;
        }

        /// <summary>
        /// The character after each backslash is skipped, so an escaped quote does not end the
        /// name; the result is -1 when no closing quote is found.
        /// </summary>
        private static int ClosingQuote(string line)
        {
            for (int i = 1; i < line.Length; i++)
            {
                if (line[i] == '\\')
                    i++;
                else if (line[i] == '"')
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Each backslash is dropped and the character after it kept, so an escaped backslash
        /// becomes one backslash and an escaped quote becomes a quote.
        /// </summary>
        private static string Unescape(string text) => Regex.Replace(text, @"\\(.)", "$1");

        public event PropertyChangedEventHandler? PropertyChanged;
        void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
