/*
 * Mirrors four adjustable controls of a Windows MediaCapture video device controller as bindable
 * properties: brightness, contrast, the Hue control exposed as ColorTemperature, and focus. Each
 * has a current value, a minimum, a maximum and a supported flag. GetCameraSetting fills all four
 * groups at once. UpdateCameraSetting refreshes only the group named by its string argument, and
 * for focus it also reads whether auto focus is on. Every setter goes through SetProperty, which
 * raises PropertyChanged only on a real change, and both readers truncate the controller's doubles
 * to int and log rather than rethrow exceptions.
 */
using Evdevex.Helper;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Windows.Media.Capture;

namespace Evdevex.Camera.Models
{
    /// <summary>
    /// Values come from the device as reported and are not validated here: nothing in this class
    /// keeps Brightness inside MinBrightness to MaxBrightness, or any other value inside its range.
    /// </summary>
    public class CameraSetting : INotifyPropertyChanged
    {
        #region 亮度
        private int brightness;
        /// <summary>
        /// 亮度
        /// </summary>
        public int Brightness
        {
            get { return brightness; }
            set { SetProperty(ref brightness, value); }
        }

        private int minBrightness;
        /// <summary>
        /// 亮度最小值
        /// </summary>
        public int MinBrightness
        {
            get { return minBrightness; }
            set { SetProperty(ref minBrightness, value); }
        }

        private int maxBrightness;
        /// <summary>
        /// 亮度最大值
        /// </summary>
        public int MaxBrightness
        {
            get { return maxBrightness; }
            set { SetProperty(ref maxBrightness, value); }
        }

        private bool enableBrightness;
        /// <summary>
        /// 亮度是否启用
        /// </summary>
        public bool EnableBrightness
        {
            get { return enableBrightness; }
            set { SetProperty(ref enableBrightness, value); }
        }
        #endregion

        #region 对比度
        private int contrast;
        /// <summary>
        /// 对比度
        /// </summary>
        public int Contrast
        {
            get { return contrast; }
            set { SetProperty(ref contrast, value); }
        }

        private int minContrast;
        /// <summary>
        /// 对比度最小值
        /// </summary>
        public int MinContrast
        {
            get { return minContrast; }
            set { SetProperty(ref minContrast, value); }
        }

        private int maxContrast;
        /// <summary>
        /// 对比度最大值
        /// </summary>
        public int MaxContrast
        {
            get { return maxContrast; }
            set { SetProperty(ref maxContrast, value); }
        }

        private bool enableContrast;
        /// <summary>
        /// 对比度是否启用
        /// </summary>
        public bool EnableContrast
        {
            get { return enableContrast; }
            set { SetProperty(ref enableContrast, value); }
        }
        #endregion

        #region 色温
        private int colorTemperature;
        /// <summary>
        /// 色温
        /// </summary>
        public int ColorTemperature
        {
            get { return colorTemperature; }
            set { SetProperty(ref colorTemperature, value); }
        }

        private int minColorTemperature;
        /// <summary>
        /// 色温最小值
        /// </summary>
        public int MinColorTemperature
        {
            get { return minColorTemperature; }
            set { SetProperty(ref minColorTemperature, value); }
        }

        private int maxColorTemperature;
        /// <summary>
        /// 色温最大值
        /// </summary>
        public int MaxColorTemperature
        {
            get { return maxColorTemperature; }
            set { SetProperty(ref maxColorTemperature, value); }
        }

        private bool enableColorTemperature;
        /// <summary>
        /// 色温是否启用
        /// </summary>
        public bool EnableColorTemperature
        {
            get { return enableColorTemperature; }
            set { SetProperty(ref enableColorTemperature, value); }
        }
        #endregion

        #region 焦距
        private int focusDistance;
        /// <summary>
        /// 焦距
        /// </summary>
        public int FocusDistance
        {
            get { return focusDistance; }
            set { SetProperty(ref focusDistance, value); }
        }

        private int minFocusDistance;
        /// <summary>
        /// 焦距最小值
        /// </summary>
        public int MinFocusDistance
        {
            get { return minFocusDistance; }
            set { SetProperty(ref minFocusDistance, value); }
        }

        private int maxFocusDistance;
        /// <summary>
        /// 焦距最大值
        /// </summary>
        public int MaxFocusDistance
        {
            get { return maxFocusDistance; }
            set { SetProperty(ref maxFocusDistance, value); }
        }

        private bool enableFocusDistance;
        /// <summary>
        /// 焦距是否启用
        /// </summary>
        public bool EnableFocusDistance
        {
            get { return enableFocusDistance; }
            set { SetProperty(ref enableFocusDistance, value); }
        }

        private bool enableAutoFocusDistance;
        /// <summary>
        /// 是否支持自动焦距
        /// </summary>
        public bool EnableAutoFocusDistance
        {
            get { return enableAutoFocusDistance; }
            set { SetProperty(ref enableAutoFocusDistance, value); }
        }

        private bool openAutoFocusDistance;
        /// <summary>
        /// 自动焦距是否启用
        /// </summary>
        public bool OpenAutoFocusDistance
        {
            get { return openAutoFocusDistance; }
            set
            {
                SetProperty(ref openAutoFocusDistance, value);
                // AutoFocusChanged runs on every assignment, even when SetProperty found the value
                // unchanged and raised nothing, so a handler can be called twice with the same
                // value.
                AutoFocusChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Callback for auto focus changes; null means nobody listens. It runs synchronously on
        /// whatever thread assigns OpenAutoFocusDistance, including the caller of
        /// UpdateCameraSetting.
        /// </summary>
        public Action<bool> AutoFocusChanged { get; set; }
        #endregion

        /// <summary>
        /// Reads all four groups in a fixed order: brightness, contrast, hue, then focus. For each
        /// group, the current value comes from TryGetValue, and the capability default is used when
        /// no current value is available. The (int) cast drops fractions toward zero, so 0.9 and
        /// -0.9 both become 0.
        /// </summary>
        public void GetCameraSetting(MediaCapture mediaCapture)
        {
            try
            {
                // A null capture leaves every property as it was and raises no event.
                if (mediaCapture == null)
                {
                    return;
                }
                if (mediaCapture.VideoDeviceController.Brightness.TryGetValue(out double brightness))
                {
                    Brightness = (int)brightness;
                }
                else
                {
                    Brightness = (int)mediaCapture.VideoDeviceController.Brightness.Capabilities.Default;
                }
                // Range and support are read even when the control is unsupported, so these hold
                // whatever Capabilities reports in that case.
                MinBrightness = (int)mediaCapture.VideoDeviceController.Brightness.Capabilities.Min;
                MaxBrightness = (int)mediaCapture.VideoDeviceController.Brightness.Capabilities.Max;
                EnableBrightness = mediaCapture.VideoDeviceController.Brightness.Capabilities.Supported;

                if (mediaCapture.VideoDeviceController.Contrast.TryGetValue(out double contrast))
                {
                    Contrast = (int)contrast;
                }
                else
                {
                    Contrast = (int)mediaCapture.VideoDeviceController.Contrast.Capabilities.Default;
                }
                MinContrast = (int)mediaCapture.VideoDeviceController.Contrast.Capabilities.Min;
                MaxContrast = (int)mediaCapture.VideoDeviceController.Contrast.Capabilities.Max;
                EnableContrast = mediaCapture.VideoDeviceController.Contrast.Capabilities.Supported;

                // Hue feeds the ColorTemperature group here and in UpdateCameraSetting.
                if (mediaCapture.VideoDeviceController.Hue.TryGetValue(out double colorTemperature))
                {
                    ColorTemperature = (int)colorTemperature;
                }
                else
                {
                    ColorTemperature = (int)mediaCapture.VideoDeviceController.Hue.Capabilities.Default;
                }
                MinColorTemperature = (int)mediaCapture.VideoDeviceController.Hue.Capabilities.Min;
                MaxColorTemperature = (int)mediaCapture.VideoDeviceController.Hue.Capabilities.Max;
                EnableColorTemperature = mediaCapture.VideoDeviceController.Hue.Capabilities.Supported;

                if (mediaCapture.VideoDeviceController.Focus.TryGetValue(out double focusDistance))
                {
                    FocusDistance = (int)focusDistance;
                }
                else
                {
                    FocusDistance = (int)mediaCapture.VideoDeviceController.Focus.Capabilities.Default;
                }
                MinFocusDistance = (int)mediaCapture.VideoDeviceController.Focus.Capabilities.Min;
                MaxFocusDistance = (int)mediaCapture.VideoDeviceController.Focus.Capabilities.Max;
                EnableFocusDistance = mediaCapture.VideoDeviceController.Focus.Capabilities.Supported;
                // Only AutoModeSupported is copied; OpenAutoFocusDistance stays as it was, so this
                // method never raises AutoFocusChanged.
                EnableAutoFocusDistance = mediaCapture.VideoDeviceController.Focus.Capabilities.AutoModeSupported;
            }
            catch (Exception ex)
            {
                // An exception stops the sequence partway. Groups already read keep their new
                // values, later groups keep their old ones, and the error is only logged.
                LogHelper.Write(ex);
            }
        }

        /// <summary>
        /// Refreshes one group chosen by name, matched exactly and case-sensitively against
        /// Brightness, Contrast, ColorTemperature or FocusDistance. Any other name, including the
        /// default empty string, does nothing. For example, "Contrast" re-reads Contrast,
        /// MinContrast, MaxContrast and EnableContrast and leaves the other groups untouched.
        /// </summary>
        public void UpdateCameraSetting(MediaCapture mediaCapture, string name = "")
        {
            try
            {
                if (mediaCapture == null)
                {
                    return;
                }
                switch (name)
                {
                    case "Brightness":
                        if (mediaCapture.VideoDeviceController.Brightness.TryGetValue(out double brightness))
                        {
                            Brightness = (int)brightness;
                        }
                        else
                        {
                            Brightness = (int)mediaCapture.VideoDeviceController.Brightness.Capabilities.Default;
                        }
                        this.MinBrightness = (int)mediaCapture.VideoDeviceController.Brightness.Capabilities.Min;
                        this.MaxBrightness = (int)mediaCapture.VideoDeviceController.Brightness.Capabilities.Max;
                        this.EnableBrightness = mediaCapture.VideoDeviceController.Brightness.Capabilities.Supported;
                        break;
                    case "Contrast":
                        if (mediaCapture.VideoDeviceController.Contrast.TryGetValue(out double contrast))
                        {
                            Contrast = (int)contrast;
                        }
                        else
                        {
                            Contrast = (int)mediaCapture.VideoDeviceController.Contrast.Capabilities.Default;
                        }
                        this.MinContrast = (int)mediaCapture.VideoDeviceController.Contrast.Capabilities.Min;
                        this.MaxContrast = (int)mediaCapture.VideoDeviceController.Contrast.Capabilities.Max;
                        this.EnableContrast = mediaCapture.VideoDeviceController.Contrast.Capabilities.Supported;
                        break;
                    case "ColorTemperature":
                        if (mediaCapture.VideoDeviceController.Hue.TryGetValue(out double colorTemperature))
                        {
                            ColorTemperature = (int)colorTemperature;
                        }
                        else
                        {
                            ColorTemperature = (int)mediaCapture.VideoDeviceController.Hue.Capabilities.Default;
                        }
                        this.MinColorTemperature = (int)mediaCapture.VideoDeviceController.Hue.Capabilities.Min;
                        this.MaxColorTemperature = (int)mediaCapture.VideoDeviceController.Hue.Capabilities.Max;
                        this.EnableColorTemperature = mediaCapture.VideoDeviceController.Hue.Capabilities.Supported;
                        break;
                    case "FocusDistance":
                        if (mediaCapture.VideoDeviceController.Focus.TryGetValue(out double focusDistance))
                        {
                            FocusDistance = (int)focusDistance;
                        }
                        else
                        {
                            FocusDistance = (int)mediaCapture.VideoDeviceController.Focus.Capabilities.Default;
                        }
                        // If TryGetAuto fails, OpenAutoFocusDistance keeps its old value and
                        // AutoFocusChanged is not called. If it succeeds, the setter calls
                        // AutoFocusChanged even when the state did not change.
                        if (mediaCapture.VideoDeviceController.Focus.TryGetAuto(out bool autoSetting))
                        {
                            this.OpenAutoFocusDistance = autoSetting;
                        }
                        this.MinFocusDistance = (int)mediaCapture.VideoDeviceController.Focus.Capabilities.Min;
                        this.MaxFocusDistance = (int)mediaCapture.VideoDeviceController.Focus.Capabilities.Max;
                        this.EnableFocusDistance = mediaCapture.VideoDeviceController.Focus.Capabilities.Supported;
                        this.EnableAutoFocusDistance = mediaCapture.VideoDeviceController.Focus.Capabilities.AutoModeSupported;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // As in GetCameraSetting, a failure is logged and the group may be left half
                // refreshed.
                LogHelper.Write(ex);
            }
        }

        /// <summary>
        /// Raised synchronously by SetProperty on whichever thread sets the property, so the reader
        /// methods raise it on their caller's thread.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged only if it differs by object.Equals, which
        /// treats two nulls as equal. CallerMemberName fills in the calling property's name, so
        /// setters pass no name. The method is public, so outside code can call it with its own
        /// field and an explicit name.
        /// </summary>
        public void SetProperty<T>(ref T source, T value, [CallerMemberName] string propertyName = "")
        {
            if (!Equals(source, value))
            {
                source = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
