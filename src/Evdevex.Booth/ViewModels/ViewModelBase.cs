/*
 * Base view model that raises PropertyChanged, filling in the calling member's name when no
 * property name is passed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Evdevex.Booth.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call means nothing happens when no handler is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
