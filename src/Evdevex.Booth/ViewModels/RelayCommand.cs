using System;
using System.Windows.Input;

namespace Evdevex.Booth.ViewModels
{
    /// <summary>
    /// 无参数命令
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute, bool keepTargetAlive = false)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Bound to CommandManager.RequerySuggested, so WPF re-queries on input. CanExecute is
            // always true.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute?.Invoke();
    }

    /// <summary>
    /// 带参数命令：参数不是 T 时按 T 转换（如 XAML 传入的字符串）
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            if (parameter is T value)
            {
                _execute?.Invoke(value);
            }
            else
            {
                // A T passes straight through and null becomes default(T). Anything else goes
                // through Convert.ChangeType, so a XAML "3" reaches an Action<int> as 3, and a
                // value that cannot convert throws.
                _execute?.Invoke(parameter == null ? default : (T)Convert.ChangeType(parameter, typeof(T)));
            }
        }
    }
}
