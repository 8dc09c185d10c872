/*
 * Bindable entry for one selectable resolution string such as "1920x1080", as VSKY builds them;
 * Size and IsSelected raise PropertyChanged only when the new value differs.
 */
using System.ComponentModel;

namespace Evdevex.Camera.Models
{
    public class CameraSize : INotifyPropertyChanged
    {
        private string _size;
        public string Size
        {
            get => _size;
            set
            {
                // String != is ordinal, so "1280X720" and "1280x720" count as different values.
                if (_size != value)
                {
                    _size = value;
                    RaisePropertyChanged(nameof(Size));
                }
            }
        }
        private bool isSelected;

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    RaisePropertyChanged(nameof(IsSelected));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
