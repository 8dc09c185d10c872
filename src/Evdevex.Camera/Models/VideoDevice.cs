/*
 * Describes one camera by id, label, VID and PID, plus the Wi-Fi network it uses when IsWireless
 * is set; only Order raises PropertyChanged, and it does so on every assignment.
 */
using System;
using System.ComponentModel;

namespace Evdevex.Camera.Models
{
    public class VideoDevice : INotifyPropertyChanged
    {
        public string DeviceId { get; set; }
        public string Label { get; set; }
        public int Order
        {
            get { return _order; }
            set
            {
                _order = value;
                RaisePropertyChanged("Order");
            }
        }
        private int _order = 1;

        public string VID { get; set; }
        public string PID { get; set; }
        /// <summary>
        /// VID "1A2B" and PID "00FF" give "vid_1a2b&amp;pid_00ff"; reading this while VID or PID is
        /// null throws NullReferenceException.
        /// </summary>
        public string InitDeviceId { get { return "vid_" + VID.ToLower() + "&pid_" + PID.ToLower(); } }
        public bool IsWireless { get; set; }

        public WlanItem Wlan { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
