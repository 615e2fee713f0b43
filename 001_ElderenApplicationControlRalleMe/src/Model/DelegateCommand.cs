/*
 * Adapts two delegates to ICommand: Execute and CanExecute pass their parameter straight to them.
 * CanExecuteChanged is raised only when InvalidateCanExecute is called.
 */
using System;
using System.Windows.Input;

namespace Elderen.ApplicationControl.RalleMex.Model
{
    public class DelegateCommand : ICommand
    {
        protected Func<object, bool> CanExecuteFunction { get; set; }
        protected Action<object> ExecuteFunction { get; set; }

        public void Execute(object parameter)
        {
            ExecuteFunction(parameter);
        }

        public bool CanExecute(object parameter)
        {
            return CanExecuteFunction(parameter);
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Without a predicate the command is always executable.
        /// </summary>
        public DelegateCommand(Action<object> executeFunction)
        {
            ExecuteFunction = executeFunction;
            CanExecuteFunction = o => true;
        }

        /// <summary>
        /// The chained constructor first installs the always-true predicate, and this one then
        /// replaces it; a null predicate makes CanExecute throw.
        /// </summary>
        public DelegateCommand(Action<object> executeFunction, Func<object, bool> canExecuteFunction) : this(executeFunction)
        {
            CanExecuteFunction = canExecuteFunction;
        }

        /// <summary>
        /// Call this when the predicate's inputs change; this class raises CanExecuteChanged
        /// nowhere else, so bound controls keep their old enabled state until then.
        /// </summary>
        public void InvalidateCanExecute()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
