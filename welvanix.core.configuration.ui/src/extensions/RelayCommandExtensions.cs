/*
 * Raises CanExecuteChanged only on MvvmLight's WPF RelayCommand; any other ICommand, or null, is
 * ignored.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;

namespace welvanix.core.configuration.ui.extensions
{
    public static class RelayCommandExtensions
    {
        public static void TryRaiseCanExecuteChanged(this ICommand command)
        {
            (command as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }
}
