/*
 * ICommand whose owner can raise its CanExecuteChanged event on demand.
 */
using System.Windows.Input;

namespace Brimerel.MIP.Platform.Simulator.ViewModels
{
    public interface IOwnedCommand : ICommand
    {
        void RaiseCanExecuteChanged();
    }
}
