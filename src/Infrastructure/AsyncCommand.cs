using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CompareRegistry.Infrastructure
{
    public class AsyncCommand : ICommand
    {
        private readonly Func<Task> _execute;

        public AsyncCommand(Func<Task> execute)
        {
            _execute = execute;
        }

        // The buttons bind IsEnabled to the view model instead, so this never changes.
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        public async void Execute(object? parameter) => await _execute();
    }
}
