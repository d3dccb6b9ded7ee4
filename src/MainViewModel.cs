/*
 * Backs the main window of a tool that compares two .reg files. Each side is a
 * RegistryFileViewModel, loaded from a file dialog or a drop. Its entries become rows in
 * CompareResults, which the grid sees through a filtered collection view. When a side finishes
 * loading, it awaits the other side's load task. If both sides have data, it shows them paired by
 * index and then runs RegistryCompareService on a background thread; otherwise it shows the loaded
 * side alone. Search walks the current rows and selects hits through RequestSelectRow. Results can
 * be exported to CSV, and help opens in a single reused window.
 */
using CompareRegistry.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using WpfApplication = System.Windows.Application;
using CompareRegistry.Infrastructure;
using CompareRegistry.Services;
using CompareRegistry.Views;

namespace CompareRegistry.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Cancellation source for the running comparison. CompareAsync replaces it, and Cancel
        /// cancels it.
        /// </summary>
        CancellationTokenSource? _cts;
        /// <summary>
        /// Per-side load cancellation. Each new load for a side cancels the previous token for that
        /// side before making a new source.
        /// </summary>
        CancellationTokenSource? _file1Cts;
        CancellationTokenSource? _file2Cts;
        /// <summary>
        /// Re-entrancy guard for CompareAsync. It is set before the first await and cleared in its
        /// finally block, so a second call during a comparison returns at once.
        /// </summary>
        private bool _compareRunning;
        /// <summary>
        /// Starts as a completed task, so a load on the other side that awaits it continues at once
        /// when this side was never loaded. Each load replaces it with its own TaskCompletionSource
        /// task.
        /// </summary>
        private Task _file1LoadTask = Task.CompletedTask;
        private Task _file2LoadTask = Task.CompletedTask;
        private ObservableCollection<RegistryCompareRow> _compareResults;
        private bool _isBusy;
        private HelpWindow? _helpWindow;
        private string _statusText;
        /// <summary>
        /// Counter of loads in progress, used only by BeginFileLoad and EndFileLoad.
        /// </summary>
        private int _activeLoadCount;
        private bool _isFile1Loading;
        private bool _isFile2Loading;
        private bool _isComparing;
        public RegistryFileViewModel File1 { get; }
        public RegistryFileViewModel File2 { get; }
        public ObservableCollection<RegistryCompareRow> CompareResults
        {
            get => _compareResults;
            // Every assignment gets the default view of the new collection and attaches the filter
            // predicate again. Without this, a freshly assigned collection would show all rows
            // regardless of the active filter, and bindings to CompareResultsView would keep the
            // old view.
            set
            {
                _compareResults = value;
                OnPropertyChanged(nameof(CompareResults));

                _compareResultsView = System.Windows.Data.CollectionViewSource.GetDefaultView(_compareResults);
                _compareResultsView.Filter = FilterCompareResults;
                OnPropertyChanged(nameof(CompareResultsView));
            }
        }
        /// <summary>
        /// Raised from the finally block of every load so the view can bring focus back to the
        /// window.
        /// </summary>
        public event Action? RequestWindowFocus;
        public bool IsBusy
        {
            get => _isBusy;
            // The Can* properties are computed and do not raise their own notifications, so each
            // dependent one is raised here whenever busy state changes.
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy));OnPropertyChanged(nameof(CanBrowse));OnPropertyChanged(nameof(CanCompare));OnPropertyChanged(nameof(CanCancel));OnPropertyChanged(nameof(CanNew));
                OnPropertyChanged(nameof(CanSearchNav));
            }
        }
        /// <summary>
        /// Browsing stays enabled while busy, because a new load for a side cancels the earlier
        /// load for that side.
        /// </summary>
        public bool CanBrowse =>
            true;
        public bool CanCompare =>
             !IsBusy && File1.HasData && File2.HasData;
        public bool CanCancel => IsBusy;
        /// <summary>
        /// New is offered only when idle and there is something to clear: data on either side or at
        /// least one result row.
        /// </summary>
        public bool CanNew => !IsBusy && (File1.HasData || File2.HasData || CompareResults.Count > 0);
        public bool CanSearchNav => HasSearchMatches && !IsBusy;
        /// <summary>
        /// Plain auto-properties that raise no change notification.
        /// </summary>
        public double File1Progress { get; set; }
        public double File2Progress { get; set; }
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }
        public RegistryCompareRow ActiveSearchRow
        {
            get => _activeSearchRow;
            set { _activeSearchRow = value; OnPropertyChanged(nameof(ActiveSearchRow)); }
        }
        public bool ActiveSearchIsFile1
        {
            get => _activeSearchIsFile1;
            set { _activeSearchIsFile1 = value; OnPropertyChanged(nameof(ActiveSearchIsFile1)); }
        }

        public bool IsFile1Loading
        {
            get => _isFile1Loading;
            set { _isFile1Loading = value; OnPropertyChanged(nameof(IsFile1Loading)); OnPropertyChanged(nameof(ShowFile1Loading));}
        }

        public bool IsFile2Loading
        {
            get => _isFile2Loading;
            set { _isFile2Loading = value; OnPropertyChanged(nameof(IsFile2Loading)); OnPropertyChanged(nameof(ShowFile2Loading)); }
        }
        /// <summary>
        /// The per-side loading indicators depend on this flag as well, so it raises
        /// ShowFile1Loading and ShowFile2Loading and hides both indicators while a comparison runs.
        /// </summary>
        public bool IsComparing { get => _isComparing; set { _isComparing = value; OnPropertyChanged(nameof(IsComparing)); OnPropertyChanged(nameof(ShowFile1Loading));OnPropertyChanged(nameof(ShowFile2Loading));}}
        public bool ShowFile1Loading => IsFile1Loading && !IsComparing;
        public bool ShowFile2Loading => IsFile2Loading && !IsComparing;
        /// <summary>
        /// Exposes the enum member name, so the value is "All", "Diff" or "Same".
        /// </summary>
        public string CurrentFilter => _activeFilter.ToString();
        private enum CompareFilter
        {
            All,
            Diff,
            Same
        }
        /// <summary>
        /// The filter starts as All, so every row is visible until a filter command changes it.
        /// </summary>
        private CompareFilter _activeFilter = CompareFilter.All;
        private string _searchText;
        private ICollectionView? _compareResultsView;
        public ICommand BrowseFile1Command { get; }
        public ICommand BrowseFile2Command { get; }
        public ICommand CompareCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand NewCommand { get; }
        public ICommand ShowAllCommand { get; }
        public ICommand ShowDiffCommand { get; }
        public ICommand ShowSameCommand { get; }
        public ICommand NextCommand { get; }
        public ICommand PreviousCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand HelpCommand { get; }
        /// <summary>
        /// The logger is created first and CompareResults is assigned through its setter. This
        /// leaves CompareResultsView non-null before any command can refresh it. Only Cancel and
        /// New get a CanExecute predicate here.
        /// </summary>
        public MainViewModel()
        {
            _logger = new UiLogger(500);

            
            File1 = new RegistryFileViewModel();
            File2 = new RegistryFileViewModel();
            CompareResults = new ObservableCollection<RegistryCompareRow>();
            BrowseFile1Command = new AsyncCommand( () => BrowseAsync(File1));
            BrowseFile2Command = new AsyncCommand( () => BrowseAsync(File2));
            CompareCommand = new AsyncCommand( () => CompareAsync(skipReload: false));
            CancelCommand = new RelayCommand( () => Cancel(log: true), () => CanCancel);
            NewCommand = new RelayCommand(ResetAll, () => CanNew);
            NextCommand = new RelayCommand(SearchNext);
            PreviousCommand = new RelayCommand(SearchPrevious);
            ExportCommand = new RelayCommand(ExportResults);
            HelpCommand =   new RelayCommand(ShowHelp);
            // Each filter command stores the filter, then refreshes the view so
            // FilterCompareResults runs again over every row, then notifies the view of the new
            // filter name.
            ShowAllCommand = new RelayCommand(() =>
            {
                _activeFilter = CompareFilter.All;
                CompareResultsView.Refresh();
                OnPropertyChanged(nameof(CurrentFilter));
            });
            ShowSameCommand = new RelayCommand(() =>
            {
                _activeFilter = CompareFilter.Same;
                CompareResultsView.Refresh();
                OnPropertyChanged(nameof(CurrentFilter));
            });

            ShowDiffCommand = new RelayCommand(() =>
            {
                _activeFilter = CompareFilter.Diff;
                CompareResultsView.Refresh();
                OnPropertyChanged(nameof(CurrentFilter));
            });

        }
        
        /// <summary>
        /// Also raises CanSearchNav, because that property combines this flag with IsBusy.
        /// </summary>
        public bool HasSearchMatches { get => _hasSearchMatches; set
            {
                _hasSearchMatches = value;
                OnPropertyChanged(nameof(HasSearchMatches));
                OnPropertyChanged(nameof(CanSearchNav));
            }
        }
        /// <summary>
        /// Writes every row of CompareResults, not only the rows the active filter shows. Text
        /// fields are wrapped in quotes with inner quotes doubled, and a null field becomes an
        /// empty quoted field. Line and DisplayResult are written unquoted. For example, Data a"b
        /// is written as "a""b". Any exception while writing is shown in an error box instead of
        /// being thrown.
        /// </summary>
        private void ExportResults()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv",
                FileName = "RegistryCompareResults.csv"
            };

            // Closing the dialog without choosing a file exits before anything is written.
            if (dlg.ShowDialog() != true)
                return;

            try
            {
                // The using block flushes and closes the file before the success message appears.
                using (var writer = new StreamWriter(dlg.FileName))
                {
                    writer.WriteLine(
                        "Line,File1 RootKey,File1 Name,File1 Type,File1 Data,File2 RootKey,File2 Name,File2 Type,File2 Data,Result"
                    );

                    foreach (var row in CompareResults)
                    {
                        writer.WriteLine(
                            $"{row.Line}," +
                            $"\"{row.File1?.RootKey?.Replace("\"", "\"\"")}\"," +
                            $"\"{row.File1?.Name?.Replace("\"", "\"\"")}\"," +
                            $"\"{row.File1?.Type?.Replace("\"", "\"\"")}\"," +
                            $"\"{row.File1?.Data?.Replace("\"", "\"\"")}\"," +
                            $"\"{row.File2?.RootKey?.Replace("\"", "\"\"")}\"," +
                            $"\"{row.File2?.Name?.Replace("\"", "\"\"")}\"," +
                            $"\"{row.File2?.Type?.Replace("\"", "\"\"")}\"," +
                            $"\"{row.File2?.Data?.Replace("\"", "\"\"")}\"," +
                            $"{row.DisplayResult}"
                        );
                    }
                }

                MessageBox.Show(
                    "Export completed successfully.",
                    "Export",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Export failed:\n" + ex.Message,
                    "Export Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }
        /// <summary>
        /// One search hit. A row can yield two hits, one for each side whose fields contain the
        /// search text.
        /// </summary>
        private class SearchHit
        {
            public RegistryCompareRow Row { get; set; }
            public bool IsFile1 { get; set; }
        }
        private readonly List<SearchHit> _searchMatches = new();
        /// <summary>
        /// A value of -1 means no hit is selected yet. MatchDisplay shows this index plus one.
        /// </summary>
        private int _searchIndex = -1;
        /// <summary>
        /// Rebuilds the hit list with a case-insensitive substring test on RootKey, Name, Type and
        /// Data of each side. Hits follow the order of CompareResults, and a row's File1 hit comes
        /// before its File2 hit. For example, if "run" appears in row 5's File1 Name and in its
        /// File2 Data, two hits are added. The search covers all rows, whatever the active filter.
        /// It does not select a hit; callers such as the SearchText setter do that.
        /// </summary>
        private void RebuildSearchMatches()
        {
            
            _searchMatches.Clear();
            _searchIndex = -1;
            _matchCount = 0;

            // Empty or whitespace text clears the active hit and the match display, then returns
            // before scanning.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                _searchMatches.Clear();
                _searchIndex = -1;
                _matchCount = 0;

                HasSearchMatches = false;
                ActiveSearchRow = null;
                ActiveSearchIsFile1 = false;

                OnPropertyChanged(nameof(MatchDisplay));
                return;
            }

            // The needle is lowered once. Each field is lowered with the invariant culture when it
            // is tested, so matching ignores case.
            var needle = SearchText.ToLowerInvariant();

          

            foreach (var row in CompareResults)
            {
                
                bool addedAsFile1Hit =
                    (row.File1?.RootKey?.ToLowerInvariant().Contains(needle) == true) ||
                    (row.File1?.Name?.ToLowerInvariant().Contains(needle) == true) ||
                    (row.File1?.Type?.ToLowerInvariant().Contains(needle) == true) ||
                    (row.File1?.Data?.ToLowerInvariant().Contains(needle) == true);

                if (addedAsFile1Hit)
                {
                    _searchMatches.Add(new SearchHit
                    {
                        Row = row,
                        IsFile1 = true
                    });
                }

                bool addedAsFile2Hit =
                    (row.File2?.RootKey?.ToLowerInvariant().Contains(needle) == true) ||
                    (row.File2?.Name?.ToLowerInvariant().Contains(needle) == true) ||
                    (row.File2?.Type?.ToLowerInvariant().Contains(needle) == true) ||
                    (row.File2?.Data?.ToLowerInvariant().Contains(needle) == true);

                if (addedAsFile2Hit)
                {
                    _searchMatches.Add(new SearchHit
                    {
                        Row = row,
                        IsFile1 = false
                    });
                }
            }

            // The count is kept in its own field because MatchDisplay reads _matchCount, not the
            // list.
            _matchCount = _searchMatches.Count;

            HasSearchMatches = _matchCount > 0;

            OnPropertyChanged(nameof(MatchDisplay));
        }
        /// <summary>
        /// Another CSV writer. It refuses an empty result set, builds the whole text in memory,
        /// then writes it in one call with Encoding.UTF8, which puts a byte order mark at the
        /// start. Through Csv, every field is quoted, including Line, and null or empty fields
        /// become empty.
        /// </summary>
        private void ExportToCsv()
        {
            if (CompareResults == null || CompareResults.Count == 0)
            {
                MessageBox.Show("There is no data to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv",
                FileName = "RegistryCompare.csv"
            };

            if (dlg.ShowDialog() != true)
                return;

            var sb = new StringBuilder();

            sb.AppendLine("Line,File1_RootKey,File1_Name,File1_Type,File1_Data,File2_RootKey,File2_Name,File2_Type,File2_Data,Result");

            foreach (var row in CompareResults)
            {
                sb.AppendLine(string.Join(",",
                    Csv(row.Line.ToString()),
                    Csv(row.File1?.RootKey),
                    Csv(row.File1?.Name),
                    Csv(row.File1?.Type),
                    Csv(row.File1?.Data),
                    Csv(row.File2?.RootKey),
                    Csv(row.File2?.Name),
                    Csv(row.File2?.Type),
                    Csv(row.File2?.Data),
                    Csv(row.DisplayResult)));
            }

            File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);

            MessageBox.Show("Export completed successfully.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        /// <summary>
        /// A null or empty value becomes an empty field. Any other value is wrapped in quotes with
        /// inner quotes doubled, so say "hi" becomes "say ""hi""".
        /// </summary>
        private string Csv(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            value = value.Replace("\"", "\"\"");

            return "\"" + value + "\"";
        }
        private CompareRegistry.Models.RegistryCompareRow? _activeSearchRow;
        private bool _activeSearchIsFile1;

        
        /// <summary>
        /// Selects hit 0, updates the active row and side for highlighting, and raises
        /// RequestSelectRow so the view can scroll to it.
        /// </summary>
        private void JumpToFirstMatch()
        {
            if (_searchMatches.Count == 0)
                return;

            _searchIndex = 0;

            var hit = _searchMatches[0];

            ActiveSearchRow = hit.Row;
            ActiveSearchIsFile1 = hit.IsFile1;
            OnPropertyChanged(nameof(MatchDisplay));

            SelectRow(hit.Row);
        }

        /// <summary>
        /// Moves forward one hit. At the end it asks whether to start over: Yes wraps to the first
        /// hit, and No clears the whole search, text included. For example, with three hits and
        /// index 2, next becomes 3, which is not below 3, so the prompt appears.
        /// </summary>
        private void SearchNext()
        {
            if (_searchMatches.Count == 0)
                return;

            int next = _searchIndex + 1;

            if (next >= _searchMatches.Count)
            {
                var result = MessageBox.Show(
                    "Search is completed. Do you want to search again?",
                    "Search",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.No)
                {
                    ClearSearch();
                    return;
                }

                next = 0;
            }

            _searchIndex = next;
            var hit = _searchMatches[_searchIndex];

            ActiveSearchRow = hit.Row;
            ActiveSearchIsFile1 = hit.IsFile1;
            OnPropertyChanged(nameof(MatchDisplay));

            SelectRow(hit.Row);
        }
        /// <summary>
        /// Writes the backing field instead of the SearchText setter, which would run
        /// RebuildSearchMatches again. It then raises SearchText so the box empties.
        /// </summary>
        private void ClearSearch()
        {
            _searchMatches.Clear();
            _searchIndex = -1;
            _matchCount = 0;

            ActiveSearchRow = null;
            ActiveSearchIsFile1 = false;

            _searchText = string.Empty;

            OnPropertyChanged(nameof(SearchText));
            HasSearchMatches = false;
            OnPropertyChanged(nameof(MatchDisplay));
        }
        /// <summary>
        /// Moves back one hit and wraps from the first hit to the last without asking. From index
        /// 0, or from the unselected -1, the index falls below zero and becomes Count - 1.
        /// </summary>
        private void SearchPrevious()
        {
            if (_searchMatches.Count == 0)
                return;

            _searchIndex--;

            if (_searchIndex < 0)
                _searchIndex = _searchMatches.Count - 1;

            var hit = _searchMatches[_searchIndex];

            ActiveSearchRow = hit.Row;
            ActiveSearchIsFile1 = hit.IsFile1;
            OnPropertyChanged(nameof(MatchDisplay));

            SelectRow(hit.Row);
        }
        /// <summary>
        /// Only shows a message; it writes no file.
        /// </summary>
        private void Export()
        {
            MessageBox.Show("Export feature coming soon.", "Export");
        }

        /// <summary>
        /// Keeps at most one help window. The Closed handler clears the field, so the next call
        /// creates a new window, while an open window is restored and brought forward.
        /// </summary>
        private void ShowHelp()
        {
            if (_helpWindow == null)
            {
                _helpWindow = new HelpWindow
                {
                    Owner = WpfApplication.Current.MainWindow
                };

                _helpWindow.Closed += (s, e) => _helpWindow = null;
                _helpWindow.Show();
            }
            else
            {
                if (!_helpWindow.IsVisible)
                    _helpWindow.Show();

                if (_helpWindow.WindowState == System.Windows.WindowState.Minimized)
                    _helpWindow.WindowState = System.Windows.WindowState.Normal;

                _helpWindow.Activate();
                // Setting Topmost on and then off lifts the window above other windows without
                // leaving it pinned on top.
                _helpWindow.Topmost = true;
                _helpWindow.Topmost = false;
            }
        }

        private bool _hasSearchMatches;
        private int _matchCount;
        public int CurrentSearchMatchIndex
        {
            get => _currentSearchMatchIndex;
            set
            {
                _currentSearchMatchIndex = value;
                OnPropertyChanged(nameof(CurrentSearchMatchIndex));
            }
        }
        /// <summary>
        /// Shows the position as index + 1 over the count. For example, index 1 of 5 hits gives "2
        /// / 5". If hits exist but none is selected yet, index -1 gives "0 / N".
        /// </summary>
        public string MatchDisplay
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_searchText) ||
                    _matchCount == 0)
                {
                    return string.Empty;
                }

                return $"{_searchIndex + 1} / {_matchCount}";
            }
        }
        /// <summary>
        /// An unchanged value is ignored. Otherwise the hits are rebuilt, and the first hit is
        /// selected when there is one.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText == value)
                    return;

                _searchText = value;
                OnPropertyChanged(nameof(SearchText));

                 RebuildSearchMatches();

                if (_matchCount > 0)
                {
                    JumpToFirstMatch();
                }
                else
                {
                    OnPropertyChanged(nameof(MatchDisplay));
                }
            }
        }

        /// <summary>
        /// Objects that are not rows are hidden. The Same and Diff filters compare DisplayResult
        /// with those exact strings, so a row whose DisplayResult is neither string passes only the
        /// All filter.
        /// </summary>
        private bool FilterCompareResults(object obj)
        {
            if (obj is not RegistryCompareRow row)
                return false;

            if (_activeFilter == CompareFilter.Same)
            {
                if (row.DisplayResult != "Same")
                    return false;
            }

            if (_activeFilter == CompareFilter.Diff)
            {
                if (row.DisplayResult != "Diff")
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Picks a .reg file for one side and loads it. The side's previous load is cancelled,
        /// filter and search state are reset, and the side is cleared both in its model and in the
        /// existing rows. A load task is then published for the other side to await. After loading,
        /// this method waits for the other side's task, then either compares both sides or shows
        /// only this side.
        /// </summary>
        private async Task BrowseAsync(RegistryFileViewModel target)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Registry Files (*.reg)|*.reg|All Files (*.*)|*.*"
            };

            if (dlg.ShowDialog() != true)
                return;
            if (target == File1)
            {
                _file1Cts?.Cancel();
                _file1Cts = new CancellationTokenSource();
            }
            else
            {
                _file2Cts?.Cancel();
                _file2Cts = new CancellationTokenSource();
            }

            // The token is captured now, so a later load that replaces the source field does not
            // change which token this load checks.
            var token = target == File1 ? _file1Cts.Token : _file2Cts.Token
;
            ResetViewStateOnFileChange();
            ResetFilterToShowAll();
            IsBusy = true;
            if (target == File1)
            {
                File1.Clear();
                // Keeps the other side's rows in the grid while this side reloads.
                ClearFile1Side();
                IsFile1Loading = true;
            }
            else
            {
                File2.Clear();
                ClearFile2Side();
                IsFile2Loading = true;
            }

            CompareResultsView?.Refresh();

            // This task is completed with true on success, cancelled on cancellation, or false on
            // failure. The TrySetResult in finally covers the early returns, and because every
            // call is a Try variant, only the first completion takes effect.
            var tcs = new TaskCompletionSource<bool>();
            if (target == File1)
                _file1LoadTask = tcs.Task;
            else
                _file2LoadTask = tcs.Task;

            try
            {
                var fileNumber = target == File1 ? "File 1" : "File 2";

                _logger.Info($"{fileNumber} uploading started: {dlg.FileName}");
                await target.LoadAsync(dlg.FileName, token);
                // A newer load or a Cancel has replaced this load, so it stops before touching the
                // shared rows or search state.
                if (token.IsCancellationRequested)
                    return;

                _logger.Info($"{fileNumber} uploading completed: {dlg.FileName}");
                // Existing hits refer to rows that are about to be replaced, so the search is
                // cleared.
                ClearSearchState();
                tcs.TrySetResult(true);

                // Waits for the other side. If that side was never loaded, its task is the initial
                // completed task and the wait ends at once. If its load was cancelled, the await
                // throws OperationCanceledException, and this load ends quietly in the catch
                // below.
                if (target == File2)
                    await _file1LoadTask;
                else
                    await _file2LoadTask;
                if (token.IsCancellationRequested)
                    return;
                // If both sides finish close together, each load may reach this branch. The
                // _compareRunning check makes a CompareAsync call that arrives while another is
                // running return at once.
                if (File1.HasData && File2.HasData)
                {
                   
                    await ShowBothSidesBeforeCompare();
                    await CompareAsync(skipReload: true);
                }
                else if (target == File1)
                {
                    
                    await ShowSingleSide(File1, isFile1: true);
                }
                else
                {
                   
                    await ShowSingleSide(File2, isFile1: false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelling this task makes a load on the other side that is awaiting it stop
                // without comparing.
                tcs.TrySetCanceled();
                
            }
            catch (Exception ex)
            {
                _logger.Warning($"Uploading failed: {dlg.FileName} ({ex.Message})");
                tcs.TrySetResult(false);
            }
            finally
            {
                tcs.TrySetResult(false);
                // Busy and loading flags are cleared whether the load succeeded, failed or was
                // cancelled.
                IsBusy = false;
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(CanNew));

                if (target == File1)
                {
                    IsFile1Loading = false;
                }
                else
                {
                    IsFile2Loading = false;
                }
                RequestWindowFocus?.Invoke();
              
                
            }
        }
        /// <summary>
        /// Builds single-side rows from a snapshot on a background thread, removes this side from
        /// the existing rows, then appends the new rows after the rows that remain. The new rows
        /// are not paired with the other side.
        /// </summary>
        private async Task ShowSingleSideAppend(RegistryFileViewModel file, bool isFile1)
        {
            var snapshot = file.GetEntriesSnapshot();

            var rows = await Task.Run(() =>
            {
                var newRows = new List<RegistryCompareRow>(snapshot.Count);

                foreach (var entry in snapshot)
                {
                    newRows.Add(new RegistryCompareRow
                    {
                        Line = entry.LineNumber,
                        File1 = isFile1 ? entry : null,
                        File2 = isFile1 ? null : entry,
                        Result = CompareResultType.None
                    });
                }

                return newRows;
            });

            if (isFile1)
                ClearFile1Side();
            else
                ClearFile2Side();

            var updated = CompareResults.ToList();
            updated.AddRange(rows);

            CompareResults = new ObservableCollection<RegistryCompareRow>(updated);
            CompareResultsView.Refresh();
        }
        /// <summary>
        /// Compares both sides and replaces CompareResults with the merged rows. Both file paths
        /// must be set.
        /// </summary>
        private async Task CompareAsync(bool skipReload = false)
        {
            if (string.IsNullOrWhiteSpace(File1.FilePath) ||
                string.IsNullOrWhiteSpace(File2.FilePath))
            {
                return;
            }
            // A call made while a comparison is running returns without doing anything.
            if (_compareRunning)
                return;

            _compareRunning = true;

            // Cancel also cancels both per-side load tokens and sets IsBusy to false, just before
            // IsBusy is set to true again below.
            Cancel(log: false);

            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            IsBusy = true;
            IsComparing = true;
            StatusText = "Comparing...";
            _logger.Info("Comparison started.");
            var sw = Stopwatch.StartNew();
            try
            {
                // Clears both OnEntryParsed callbacks, so no callback set earlier runs during the
                // reload or the comparison.
                File1.OnEntryParsed = null;
                File2.OnEntryParsed = null;
                // Loads pass skipReload true because the files were just read. The Compare command
                // passes false, which reads both files again under the comparison token.
                if (!skipReload)
                {
                    await File1.ReloadAsync(token);
                    await File2.ReloadAsync(token);
                }

                var service = new RegistryCompareService();

                // Both snapshots are taken on the calling thread before Task.Run, and the
                // background comparison works only on them.
                var file1Snapshot = File1.GetEntriesSnapshot();
                var file2Snapshot = File2.GetEntriesSnapshot();

                // The token passed to Task.Run only stops the work from starting if cancellation
                // has already been requested. Compare itself receives no token.
                var mergedResults = await Task.Run(() =>
                {
                    return service.Compare(file1Snapshot, file2Snapshot);
                }, token);

                // Assigning through the setter rebuilds the view with the active filter.
                CompareResults = new ObservableCollection<RegistryCompareRow>(mergedResults);

                sw.Stop();

                // Counts use the DisplayResult strings, so rows with any other result are counted
                // in neither total.
                int diffCount = mergedResults.Count(r => r.DisplayResult == "Diff");
                int sameCount = mergedResults.Count(r => r.DisplayResult == "Same");

                _logger.Info($"Comparison finished in {sw.Elapsed.TotalSeconds:F1}s. {diffCount} differences, {sameCount} identical.");
                // Hits are rebuilt against the new rows so they do not point at rows that were
                // replaced.
                RebuildSearchMatches();

                CompareResultsView.Refresh();

                OnPropertyChanged(nameof(MatchDisplay));
            }
            catch (OperationCanceledException)
            {
                // A cancelled compare is silent.
            }
            catch (Exception ex)
            {
                _logger.Warning($"Comparison failed: {ex.Message}");
            }
            finally
            {
                // Runs after success, cancellation or failure, so the guard and busy flags are
                // always released.
                _compareRunning = false;

                IsBusy = false;
                IsComparing = false;
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(CanNew));
                StatusText = string.Empty;
            }
        }
        /// <summary>
        /// Keeps only rows that have a File2 entry, as new rows with File1 removed and the result
        /// reset to None. Rows with only File1 disappear. For example, rows A|B, A|- and -|C become
        /// -|B and -|C.
        /// </summary>
        private void ClearFile1Side()
        {
            var filtered = CompareResults
                .Where(r => r.File2 != null)
                .Select(r => new RegistryCompareRow
                {
                    Line = r.Line,
                    File1 = null,
                    File2 = r.File2,
                    Result = CompareResultType.None
                })
                .ToList();

            CompareResults = new ObservableCollection<RegistryCompareRow>(filtered);
        }
        /// <summary>
        /// Mirror of ClearFile1Side: keeps rows that have a File1 entry and removes the File2 side.
        /// </summary>
        private void ClearFile2Side()
        {
            var filtered = CompareResults
                .Where(r => r.File1 != null)
                .Select(r => new RegistryCompareRow
                {
                    Line = r.Line,
                    File1 = r.File1,
                    File2 = null,
                    Result = CompareResultType.None
                })
                .ToList();

            CompareResults = new ObservableCollection<RegistryCompareRow>(filtered);
        }
        /// <summary>
        /// The view handles this event to select and scroll to a search hit.
        /// </summary>
        public event Action<CompareRegistry.Models.RegistryCompareRow>? RequestSelectRow;
        private void SelectRow(CompareRegistry.Models.RegistryCompareRow row)
        {
            RequestSelectRow?.Invoke(row);
        }
        /// <summary>
        /// Cancels both loads and the comparison. The sources are not released, and cancelling one
        /// that is already cancelled has no further effect. The warning is logged only when log is
        /// true and a comparison source has been created.
        /// </summary>
        private void Cancel(bool log = false)
        {
            _file1Cts?.Cancel();
            _file2Cts?.Cancel();    

            if (_cts != null)
            {
                _cts.Cancel();
                if (log)
                    _logger.Warning("Operation cancelled.");
            }

            IsBusy = false;
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills the name only when it is omitted. The callers here pass names
        /// explicitly.
        /// </summary>
        void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));


        /// <summary>
        /// Builds single-side rows from the live Entries collection on a background thread, then
        /// refills the existing CompareResults in place. The current view and filter stay attached,
        /// and the collection raises one change per row added.
        /// </summary>
        private async Task ShowSingleFile(RegistryFileViewModel file, bool isFile1)
        {
            var rows = await Task.Run(() =>
            {
                var newRows = new List<RegistryCompareRow>(file.Entries.Count);

                foreach (var entry in file.Entries)
                {
                    newRows.Add(new RegistryCompareRow
                    {
                        Line = entry.LineNumber,
                        File1 = isFile1 ? entry : null,
                        File2 = isFile1 ? null : entry,
                        Result = CompareResultType.None
                    });
                }

                return newRows;
            });

            CompareResults.Clear();
            foreach (var row in rows)
                CompareResults.Add(row);

            CompareResultsView.Refresh();
        }
        /// <summary>
        /// Public entry points for drag-and-drop onto each side. Both share the same load path.
        /// </summary>
        public async Task LoadFile1FromDropAsync(string path)
        {
            await LoadFromDropAsync(File1, path);
        }

        public async Task LoadFile2FromDropAsync(string path)
        {
            await LoadFromDropAsync(File2, path);
        }

        /// <summary>
        /// Same flow as BrowseAsync, but the path comes from the drop instead of a dialog. It
        /// cancels the side's earlier load, resets filter and view state, clears the side,
        /// publishes its load task, loads, waits for the other side, then compares both sides or
        /// shows this side alone.
        /// </summary>
        private async Task LoadFromDropAsync(RegistryFileViewModel target, string path)
        {
            if (target == File1)
            {
                _file1Cts?.Cancel();
                _file1Cts = new CancellationTokenSource();
            }
            else
            {
                _file2Cts?.Cancel();
                _file2Cts = new CancellationTokenSource();
            }

            // Captured before any await, so this load checks only its own token even if another
            // drop replaces the source.
            var token = target == File1 ? _file1Cts.Token : _file2Cts.Token;
            ResetViewStateOnFileChange();
            ResetFilterToShowAll();

            IsBusy = true;
            OnPropertyChanged(nameof(CanCancel));
            OnPropertyChanged(nameof(CanNew));

            if (target == File1)
            {
                File1.Clear();
                ClearFile1Side();
                IsFile1Loading = true;
            }
            else
            {
                File2.Clear();
                ClearFile2Side();
                IsFile2Loading = true;
            }
            CompareResultsView?.Refresh();

            // Completed in the same way as in BrowseAsync: true on success, cancelled on cancel,
            // false on failure or an early return.
            var tcs = new TaskCompletionSource<bool>();

            if (target == File1)
                _file1LoadTask = tcs.Task;
            else
                _file2LoadTask = tcs.Task;

            try
            {
                var fileNumber = target == File1 ? "File 1" : "File 2";

                _logger.Info($"{fileNumber} uploading started: {path}");
                await target.LoadAsync(path, token);

                if (token.IsCancellationRequested)
                    return;

                _logger.Info($"{fileNumber} uploading completed: {path}");
                tcs.TrySetResult(true);

                // Waits for the other side's load task, so a comparison starts only once both
                // sides have finished.
                if (target == File2)
                    await _file1LoadTask;
                else
                    await _file2LoadTask;

                if (token.IsCancellationRequested)
                    return;

                if (File1.HasData && File2.HasData)
                {
                    await ShowBothSidesBeforeCompare();
                    await CompareAsync(skipReload: true);
                }
                else if (target == File1)
                {
                    await ShowSingleSide(File1, true);
                }
                else
                {
                    await ShowSingleSide(File2, false);
                }
            }
            catch (OperationCanceledException)
            {
                tcs.TrySetCanceled();
            }
            catch (Exception ex)
            {
                _logger.Warning($"Uploading failed: {path} ({ex.Message})");
                tcs.TrySetResult(false);
            }
            finally
            {
                tcs.TrySetResult(false);
                IsBusy = false;

                if (target == File1)
                    IsFile1Loading = false;
                else
                    IsFile2Loading = false;
                RequestWindowFocus?.Invoke();
            }
        }
        /// <summary>
        /// Builds a new collection of rows for one side on a background thread, in Entries order,
        /// with the result None, and then assigns it. Rows from the other side are dropped from the
        /// grid.
        /// </summary>
        private async Task ShowSingleSide(RegistryFileViewModel file, bool isFile1)
        {
            var rows = await Task.Run(() =>
            {
                var list = new ObservableCollection<RegistryCompareRow>();

                foreach (var entry in file.Entries)
                {
                    var row = new RegistryCompareRow
                    {
                        Line = entry.LineNumber
                    };

                    if (isFile1)
                        row.File1 = entry;
                    else
                        row.File2 = entry;
                    row.Result = CompareResultType.None;
                    list.Add(row);
                }

                return list;
            });

            CompareResults = rows;
            CompareResultsView.Refresh();
        }
        /// <summary>
        /// Shows both files side by side before the real comparison. Entries are paired by
        /// position, not by key, and the shorter side is padded with null. Line comes from the
        /// File1 entry, then the File2 entry, then i + 1. For example, with 3 and 5 entries there
        /// are 5 rows, and rows 4 and 5 take their Line from File2.
        /// </summary>
        private async Task ShowBothSidesBeforeCompare()
        {
            var f1Snapshot = File1.GetEntriesSnapshot();
            var f2Snapshot = File2.GetEntriesSnapshot();

            var rows = await Task.Run(() =>
            {
                var max = Math.Max(f1Snapshot.Count, f2Snapshot.Count);
                var list = new List<RegistryCompareRow>(max);

                for (int i = 0; i < max; i++)
                {
                    var e1 = i < f1Snapshot.Count ? f1Snapshot[i] : null;
                    var e2 = i < f2Snapshot.Count ? f2Snapshot[i] : null;

                    list.Add(new RegistryCompareRow
                    {
                        Line = e1?.LineNumber ?? e2?.LineNumber ?? (i + 1),
                        File1 = e1,
                        File2 = e2,
                        Result = CompareResultType.None
                    });
                }

                return list;
            });

            CompareResults = new ObservableCollection<RegistryCompareRow>(rows);
            CompareResultsView.Refresh();
        }
        /// <summary>
        /// Returns to the start state: clears the log, cancels every operation, clears both sides
        /// and the rows, and resets filter and search. It raises the notifications the view and
        /// commands depend on.
        /// </summary>
        private void ResetAll()
        {
            _logger.Clear();
            Cancel();
            IsBusy = false;
            File1.Clear();
            File2.Clear();
            // Cleared in place rather than replaced, so the existing view and its filter stay
            // attached.
            CompareResults.Clear();

            // Filter reset
            _activeFilter = CompareFilter.All;
            OnPropertyChanged(nameof(CurrentFilter));

            // Search state reset
            _searchMatches.Clear();
            _searchText = string.Empty;
            _searchIndex = -1;
            _matchCount = 0;
            HasSearchMatches = false;

            // Binding refresh
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(MatchDisplay));

            // Command state
            OnPropertyChanged(nameof(CanCompare));
            OnPropertyChanged(nameof(CanCancel));
            OnPropertyChanged(nameof(CanNew));
            OnPropertyChanged(nameof(CanSearchNav));

            CompareResultsView.Refresh();
        }
        /// <summary>
        /// Non-null after the constructor, because the CompareResults setter creates it there.
        /// </summary>
        public ICollectionView CompareResultsView => _compareResultsView;

        private readonly ILogger _logger;

        /// <summary>
        /// Exposes the UI logger's collection. Any other logger type yields a new empty collection
        /// on each read.
        /// </summary>
        public ObservableCollection<string> LogMessages =>
            _logger is UiLogger u
                ? u.Logs
                : new ObservableCollection<string>();
        private int _currentSearchMatchIndex;
        /// <summary>
        /// Counting version of the loading flags. EndFileLoad clears both flags only when the count
        /// reaches zero. For example, two loads begin and the count is 2; one ends and the count is
        /// 1, so both flags stay set; the other ends and the count is 0, so both clear.
        /// </summary>
        private void BeginFileLoad(RegistryFileViewModel target)
        {
            _activeLoadCount++;

            if (target == File1)
            {
                IsFile1Loading = true;
            }
            else
            {
                IsFile2Loading = true;
            }
        }
        private void EndFileLoad()
        {
            _activeLoadCount--;

            if (_activeLoadCount <= 0)
            {
                // Clamped at zero, so an extra EndFileLoad call cannot leave the counter negative.
                _activeLoadCount = 0;
                IsFile1Loading = false;
                IsFile2Loading = false;
            }
        }
        /// <summary>
        /// Resets the filter and the highlighted hit but keeps the search text and hit list.
        /// ClearSearchState clears those.
        /// </summary>
        private void ResetViewStateOnFileChange()
        {
            // Filter reset
            _activeFilter = CompareFilter.All;
            OnPropertyChanged(nameof(CurrentFilter));

            // Active match selection reset
            ActiveSearchRow = null;
            ActiveSearchIsFile1 = false;

            CompareResultsView?.Refresh();
        }
        /// <summary>
        /// Clears hits, index, active hit and search text. The backing field is written directly so
        /// the SearchText setter does not run a new search.
        /// </summary>
        private void ClearSearchState()
        {
            _searchMatches.Clear();
            _searchIndex = -1;
            _matchCount = 0;

            ActiveSearchRow = null;
            ActiveSearchIsFile1 = false;

            _searchText = string.Empty;

            OnPropertyChanged(nameof(SearchText));
            HasSearchMatches = false;
            OnPropertyChanged(nameof(MatchDisplay));
        }
        /// <summary>
        /// The refresh is null-conditional, so calling this before a view exists does nothing
        /// beyond the notification.
        /// </summary>
        private void ResetFilterToShowAll()
        {
            _activeFilter = CompareFilter.All;
            OnPropertyChanged(nameof(CurrentFilter));
            CompareResultsView?.Refresh();
        }
    }
}
