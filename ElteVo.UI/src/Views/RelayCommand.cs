/*
 * Wraps an Action as an ICommand that is always executable and ignores the command parameter.
 */
using System;
using System.Windows.Input;

namespace ElteVo.UI.Views
{
    /// <summary>Always-enabled command that runs a single action.</summary>
    [ArmDot.Client.HideStrings]
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute();

        /// <summary>
        /// Handlers are dropped because CanExecute never changes, so there is nothing to raise.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }
}
