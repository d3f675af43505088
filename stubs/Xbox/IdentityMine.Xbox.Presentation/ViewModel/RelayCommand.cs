// Stand-in for the app framework's RelayCommand: an ICommand that runs an action.
using System;
using System.Windows.Input;

namespace IdentityMine.Xbox.Presentation.ViewModel
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
