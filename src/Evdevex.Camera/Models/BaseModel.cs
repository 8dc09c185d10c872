/*
 * Base for bindable models; subclasses call RaisePropertyChanged with the property name, and it
 * does nothing when no handler is attached.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Evdevex.Camera.Models
{
    public class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
