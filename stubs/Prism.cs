// Stand-in for Prism (Prism.Core), which no package registry here serves: only the command and the
// bindable base that the plug-in uses, written from their callers. No WPF type, so it runs on Linux.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>
    /// An ICommand over an Action; it can always execute.
    /// </summary>
    public class DelegateCommand(Action execute) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute() => execute();

        void ICommand.Execute(object? parameter) => execute();
    }
}

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            storage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}

namespace Prism.Navigation.Regions
{
    /// <summary>
    /// Only anchors the namespace that a file of the plug-in names; no type of it is used.
    /// </summary>
    internal class NamespaceAnchor;
}
