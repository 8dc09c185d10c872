/*
 * Bindable item for one captured photo, with its thumbnail, the path of the full image, a display
 * order, flags for checkbox, check state, multi-select and info display, and ink size, stroke and
 * annotation data. Unlike CameraSize, each notifying setter raises PropertyChanged on every
 * assignment, even when the value is unchanged.
 */
using System.Windows;
using System.Windows.Media;

namespace Evdevex.Camera.Models
{
    public class Photo : BaseModel
    {
        private ImageSource _thum;
        public ImageSource Thum
        {
            get { return _thum; }
            set
            {
                _thum = value;
                // The name is passed as a literal string, so renaming the property means updating
                // this string too, or bindings stop refreshing.
                RaisePropertyChanged("Thum");
            }
        }

        public string Path { get; set; } //原图路径

        /// <summary>
        /// Order starts at 1, not 0.
        /// </summary>
        private int _order = 1;

        public int Order
        {
            get { return _order; }
            set
            {
                _order = value;
                RaisePropertyChanged("Order");
            }
        }

        private bool _isShowCheckBox;

        public bool IsShowCheckBox
        {
            get { return _isShowCheckBox; }
            set
            {
                _isShowCheckBox = value;
                RaisePropertyChanged("IsShowCheckBox");
            }
        }

        private bool _isChecked;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }
        private bool _isMultiple;
        public bool IsMultiple
        {
            get { return _isMultiple; }
            set
            {
                _isMultiple = value;
                RaisePropertyChanged("IsMultiple");
            }
        }

        private bool _isShowInfo;
        public bool IsShowInfo
        {
            get { return _isShowInfo; }
            set
            {
                _isShowInfo = value;
                RaisePropertyChanged("IsShowInfo");
            }
        }

        /// <summary>
        /// InkSize, Stroke and Annotate are plain auto-properties that raise no PropertyChanged, so
        /// a binding to them does not refresh when they change.
        /// </summary>
        public Size InkSize { get; set; }
        public object Stroke { get; set; }
        public string Annotate { get; set; }
    }
}
