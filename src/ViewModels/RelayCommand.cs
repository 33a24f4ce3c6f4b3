using System;

namespace Brimerel.MIP.Platform.Simulator.ViewModels
{
    /// <summary>
    /// Command that runs an action with its parameter; it can always execute.
    /// </summary>
    public class RelayCommand : IOwnedCommand
    {
        readonly Action<object> _execute;

        public RelayCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
