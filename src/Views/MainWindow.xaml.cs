/*
 * Code-behind that binds the main window to a MainViewModel and sends files dropped on either file
 * area to that view model. Only the first dropped file is loaded.
 */
using CompareRegistry.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace CompareRegistry.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel = new();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;

            // When the view model asks for a row, the row is selected, scrolled to, and made
            // current in the column of the file being searched.
            _viewModel.RequestSelectRow += row =>
            {
                var column = _viewModel.ActiveSearchIsFile1 ? File1Column : File2Column;
                ResultsGrid.SelectedItem = row;
                ResultsGrid.ScrollIntoView(row, column);
                ResultsGrid.CurrentCell = new DataGridCellInfo(row, column);
            };
            _viewModel.RequestWindowFocus += () => Activate();
        }

        private async void File1_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
                await _viewModel.LoadFile1FromDropAsync(files[0]);
        }

        private async void File2_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
                await _viewModel.LoadFile2FromDropAsync(files[0]);
        }
    }
}
