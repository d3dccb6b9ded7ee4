/*
 * Keeps a bounded, observable list of timestamped log lines that a view can bind to.
 */
using System;
using System.Collections.ObjectModel;

namespace CompareRegistry.Infrastructure
{
    public class UiLogger : ILogger
    {
        private readonly int _maxLines;

        public UiLogger(int maxLines)
        {
            _maxLines = maxLines;
        }

        public ObservableCollection<string> Logs { get; } = new();

        public void Info(string message) => Add("INFO", message);

        public void Warning(string message) => Add("WARNING", message);

        public void Clear() => Logs.Clear();

        private void Add(string level, string message)
        {
            Logs.Add($"{DateTime.Now:HH:mm:ss} [{level}] {message}");
            // The oldest lines are dropped first, so with maxLines 200 the 201st line removes the
            // first, and with maxLines 0 the list is emptied after every add.
            while (Logs.Count > _maxLines)
                Logs.RemoveAt(0);
        }
    }
}
