/*
 * Lists cameras, previews the chosen one in a WPF user control, takes photos and keeps ink strokes
 * aligned over the picture. The constructor gathers wireless entries and USB video sources and
 * then sets CurrentDevice. That property's change callback starts either the wireless path
 * (StartWireless) or the USB path (Start, which builds a CaptureHelper and then runs
 * LoadResolutions and LoadCapabilities). The chosen camera and resolution persist in the exe
 * configuration, while per-device rotation, keystone value and autofocus persist in an INI file
 * under roaming application data. Pan, zoom and rotate change the Translate, Scale and Rotate
 * transforms and move the strokes by the same matrix.
 */
using Evdevex.Helper;
using Evdevex.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Evdevex.Camera.Helper;
using System.Windows.Media.Animation;
using Evdevex.Camera.Models;
using System.Threading.Tasks;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using System.Configuration;
using System.Windows.Input;
using OpenCvSharp;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Evdevex.Camera.Enums;
using Windows.Storage.Streams;
using System.Windows.Threading;
using OpenCvSharp.WpfExtensions;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Evdevex.Core;
using Evdevex.DirectShow;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace Evdevex.Camera
{
    public partial class CameraPreview : UserControl
    {
        /// <summary>
        /// 设备改变的事件
        /// </summary>
        public static readonly RoutedEvent DeviceChangeEvent =
               EventManager.RegisterRoutedEvent("DeviceChangedEvent", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(CameraPreview));

        /// <summary>
        /// 设备改变的事件
        /// </summary>
        public event RoutedEventHandler DeviceChanged
        {
            // Handlers are stored by the routed-event system, so OnCurrentDeviceChange raises
            // DeviceChanged with RaiseEvent rather than through a delegate field. With Direct
            // routing only handlers attached to this control itself see the event; nothing bubbles
            // to parents.
            add
            {
                AddHandler(DeviceChangeEvent, value);
            }
            remove
            {
                this.RemoveHandler(DeviceChangeEvent, value);
            }
        }

        /// <summary>
        /// 包含当前硬件的所有摄像头
        /// </summary>
        public static readonly DependencyProperty DeviceListProperty =
          DependencyProperty.Register("DeviceList", typeof(ObservableCollection<VideoDevice>), typeof(CameraPreview), new PropertyMetadata(new ObservableCollection<VideoDevice>()));
        /// <summary>
        /// 包含当前硬件的所有摄像头
        /// </summary>
        public ObservableCollection<VideoDevice> DeviceList
        {
            // The registered default is one ObservableCollection created when the property is
            // registered, so every CameraPreview that never assigns its own list shares that
            // instance. FirstLoadCamera clears it at startup before filling it.
            get { return (ObservableCollection<VideoDevice>)GetValue(DeviceListProperty); }
            set { SetValue(DeviceListProperty, value); }
        }




        /// <summary>
        /// Starts as null. Every assignment of a different device runs OnCurrentDeviceChange, which
        /// is what actually opens the camera, so assigning this property is the way to switch
        /// devices.
        /// </summary>
        public static readonly DependencyProperty CurrentDeviceProperty =
         DependencyProperty.Register("CurrentDevice", typeof(VideoDevice), typeof(CameraPreview), new PropertyMetadata(null, OnCurrentDeviceChange));

        /// <summary>
        /// Runs on each change of CurrentDevice, including a change to null. For a non-null device
        /// it clears lock and framing, ends any VSKY session, saves the device ID as currentCamera
        /// with a blanked currentResolution when it differs from the stored one, and then starts
        /// the wireless or the USB path. DeviceChanged is raised at the end in every case.
        /// </summary>
        private static void OnCurrentDeviceChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CameraPreview camera)
            {
                camera.OccupationPanel.Visibility = Visibility.Collapsed;
                // Evaluated before the null test, so IsEvdevexDevice is refreshed even when the
                // new value is null; the argument is then a null ID.
                camera.IsEvdevexDevice = CaptureHelper.IsEvdevexDevice((e.NewValue as VideoDevice)?.DeviceId);
                if (e.NewValue is VideoDevice newDeivce)
                {

                    // Lock and framing belong to the previous picture, so both are reset first;
                    // their own change callbacks push the cleared state to the current Helper and
                    // to VSKY.
                    camera.IsLocked = false;
                    camera.IsFraming = false;
                    VSKY.LastVSKY?.Dispose();
                    // The stored camera is read lazily into currentCamera. When it differs from
                    // the new ID, the ID is saved and the stored resolution is blanked, so
                    // LoadResolutions will not restore a size chosen on another camera. Both
                    // appSettings keys must already exist, since Settings[key].Value is set
                    // directly, and the currentCamera value must be non-null for Equals.
                    var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    camera.currentCamera ??= ConfigurationManager.AppSettings["currentCamera"];
                    if (!camera.currentCamera.Equals(newDeivce.DeviceId))
                    {
                        camera.currentCamera = newDeivce.DeviceId;
                        camera.currentResolution = "";
                        configFile.AppSettings.Settings["currentCamera"].Value = newDeivce.DeviceId;
                        configFile.AppSettings.Settings["currentResolution"].Value = "";
                        configFile.Save();
                    }

                    // Wireless device: a USB helper left from a USB predecessor is dropped, and
                    // the Helper setter disposes it. The wireless preview starts here only once
                    // the main window has loaded; before that, this branch starts nothing.
                    if (newDeivce.IsWireless)
                    {
                        if (e.OldValue is VideoDevice oldDevice)
                        {
                            if (!oldDevice.IsWireless)
                            {
                                camera.Helper = null;
                            }
                        }
                        if (Application.Current.MainWindow.IsLoaded)
                        {
                            camera.StartWireless();
                        }
                    }
                    else
                    {
                        // USB device: a wireless preview from a wireless predecessor is closed
                        // through BWirelessHelper before Start. Start is not awaited, so
                        // DeviceChanged below is raised while the camera is still opening.
                        if (e.OldValue is VideoDevice oldDevice)
                        {
                            if (oldDevice.IsWireless)
                            {
                                BWirelessHelper.Dispose();
                            }
                        }
                        camera.Start(newDeivce.DeviceId);
                    }
                }
                RoutedEventArgs routedEventArgs = new RoutedEventArgs();
                routedEventArgs.RoutedEvent = DeviceChangeEvent;
                camera.RaiseEvent(routedEventArgs);
            }
        }

        /// <summary>
        /// 当前选择的摄像头
        /// </summary>
        public VideoDevice CurrentDevice
        {
            get { return GetValue(CurrentDeviceProperty) as VideoDevice; }
            set { SetValue(CurrentDeviceProperty, value); }
        }

        /// <summary>
        /// 包含当前硬件的USB摄像头
        /// </summary>
        public static readonly DependencyProperty UsbDeviceListProperty =
          DependencyProperty.Register("UsbDevice", typeof(ObservableCollection<VideoDevice>), typeof(CameraPreview), new PropertyMetadata(new ObservableCollection<VideoDevice>()));
        /// <summary>
        /// 包含当前硬件的USB摄像头
        /// </summary>
        public ObservableCollection<VideoDevice> UsbDevice
        {
            // The USB subset of DeviceList. The load methods add each USB device to both
            // collections together and remove vanished ones from both together.
            get { return (ObservableCollection<VideoDevice>)GetValue(UsbDeviceListProperty); }
            set { SetValue(UsbDeviceListProperty, value); }
        }
        /// <summary>
        /// 包含当前硬件的无线摄像头
        /// </summary>
        public static readonly DependencyProperty WirelessDeviceListProperty =
         DependencyProperty.Register("WirelessDevice", typeof(ObservableCollection<VideoDevice>), typeof(CameraPreview), new PropertyMetadata(new ObservableCollection<VideoDevice>()));
        /// <summary>
        /// 包含当前硬件的无线摄像头
        /// </summary>
        public ObservableCollection<VideoDevice> WirelessDevice
        {
            // The wireless subset of DeviceList. Only InitWlan adds to it, and the refresh methods
            // skip wireless entries when pruning, so entries stay until FirstLoadCamera clears the
            // list.
            get { return (ObservableCollection<VideoDevice>)GetValue(WirelessDeviceListProperty); }
            set { SetValue(WirelessDeviceListProperty, value); }
        }

        /// <summary>
        /// 摄像头分辨率列表
        /// </summary>
        public static readonly DependencyProperty ResolutionListProperty =
            DependencyProperty.Register("ResolutionList", typeof(ObservableCollection<Resolution>), typeof(CameraPreview), new PropertyMetadata(new ObservableCollection<Resolution>()));
        /// <summary>
        /// 摄像头分辨率列表
        /// </summary>
        public ObservableCollection<Resolution> ResolutionList
        {
            // LoadResolutions replaces this collection with a new instance, while the wireless
            // paths clear and refill the existing one. Bindings therefore have to follow property
            // changes as well as collection changes.
            get { return (ObservableCollection<Resolution>)GetValue(ResolutionListProperty); }
            set { SetValue(ResolutionListProperty, value); }
        }

        /// <summary>
        /// 当前选择的分辨率
        /// </summary>
        public static readonly DependencyProperty CurrentResolutionProperty =
        DependencyProperty.Register("CurrentResolution", typeof(Resolution), typeof(CameraPreview), new PropertyMetadata(new Resolution(1920, 1080), OnCurrentResolutionChange));

        /// <summary>
        /// Does nothing while no device is selected, and the registered 1920x1080 default never
        /// reaches this callback because WPF only calls it on a change. Otherwise it clears lock
        /// and framing, asks ChangeResolution to switch the stream (async void, so not awaited),
        /// then stores re.Desc in currentResolution and in the exe configuration so LoadResolutions
        /// can restore it for the same camera. Failures such as a missing appSettings key are only
        /// logged.
        /// </summary>
        private static void OnCurrentResolutionChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (d is CameraPreview camera)
                {
                    // Any earlier busy-camera prompt is hidden, because the new size starts a
                    // fresh preview attempt that can show it again.
                    camera.OccupationPanel.Visibility = Visibility.Collapsed;

                    if (camera.CurrentDevice != null)
                    {
                        if (e.NewValue is Resolution re)
                        {
                            camera.IsLocked = false;
                            camera.IsFraming = false;
                            camera.ChangeResolution(re);
                            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                            camera.currentResolution = re.Desc;
                            configFile.AppSettings.Settings["currentResolution"].Value = re.Desc;
                            configFile.Save();
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                LogHelper.Write(ex.Message);
            }

        }

        /// <summary>
        /// 当前选择的分辨率
        /// </summary>
        public Resolution CurrentResolution
        {
            get { return GetValue(CurrentResolutionProperty) as Resolution; }
            set { SetValue(CurrentResolutionProperty, value); }
        }

        /// <summary>
        /// 扫描支持的纸张
        /// </summary>
        public static readonly DependencyProperty PaperSizeListProperty =
            DependencyProperty.Register("PaperSizeList", typeof(ObservableCollection<string>), typeof(CameraPreview), new PropertyMetadata(new ObservableCollection<string> { "A3", "A4" }));
        /// <summary>
        /// 扫描支持的纸张
        /// </summary>
        public ObservableCollection<string> PaperSizeList
        {
            get { return GetValue(PaperSizeListProperty) as ObservableCollection<string>; }
            set { SetValue(PaperSizeListProperty, value); }
        }

        /// <summary>
        /// Defaults to A4. A change is forwarded to Helper.Paper only while a helper exists; Start
        /// copies the current PaperSize into every new helper, so a change made while no helper
        /// exists still takes effect at the next start.
        /// </summary>
        public static readonly DependencyProperty PaperSizeProperty =
           DependencyProperty.Register("PaperSize", typeof(string), typeof(CameraPreview), new PropertyMetadata("A4", OnPaperSizeChange));

        private static void OnPaperSizeChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CameraPreview camera)
            {
                if (camera.Helper != null)
                {
                    if (e.NewValue is string paper)
                    {
                        camera.Helper.Paper = paper;
                    }
                }
            }
        }
        /// <summary>
        /// 当前纸张
        /// </summary>
        public string PaperSize
        {
            get { return GetValue(PaperSizeProperty) as string; }
            set { SetValue(PaperSizeProperty, value); }
        }

        /// <summary>
        /// 摄像头亮度
        /// </summary>
        public static readonly DependencyProperty BrightnessProperty =
            DependencyProperty.Register("Brightness", typeof(int), typeof(CameraPreview), new PropertyMetadata(0));

        /// <summary>
        /// 摄像头亮度
        /// </summary>
        public int Brightness
        {
            // This value and its Min and Max neighbours are plain stored properties with no change
            // callback; the device itself is adjusted in ChangeConstraints from the matching
            // CameraSetting member.
            get { return (int)GetValue(BrightnessProperty); }
            set { SetValue(BrightnessProperty, value); }
        }
        /// <summary>
        /// 摄像头亮度最大值
        /// </summary>
        public static readonly DependencyProperty MaxBrightnessProperty =
         DependencyProperty.Register("MaxBrightness", typeof(int), typeof(CameraPreview), new PropertyMetadata(64));

        /// <summary>
        /// 摄像头亮度最大值
        /// </summary>
        public int MaxBrightness
        {
            get { return (int)GetValue(MaxBrightnessProperty); }
            set { SetValue(MaxBrightnessProperty, value); }
        }
        /// <summary>
        /// 摄像头亮度最小值
        /// </summary>
        public static readonly DependencyProperty MinBrightnessProperty =
         DependencyProperty.Register("MinBrightness", typeof(int), typeof(CameraPreview), new PropertyMetadata(0));

        /// <summary>
        /// 摄像头亮度最小值
        /// </summary>
        public int MinBrightness
        {
            get { return (int)GetValue(MinBrightnessProperty); }
            set { SetValue(MinBrightnessProperty, value); }
        }

        /// <summary>
        /// 摄像头锐度
        /// </summary>
        public static readonly DependencyProperty SharpnessProperty =
            DependencyProperty.Register("Sharpness", typeof(int), typeof(CameraPreview), new PropertyMetadata(0));

        /// <summary>
        /// 摄像头锐度
        /// </summary>
        public int Sharpness
        {
            // Sharpness, MinSharpness and MaxSharpness (default 6) have no callback, and
            // ChangeConstraints has no sharpness case, so changing them does not reach the device
            // from this file.
            get { return (int)GetValue(SharpnessProperty); }
            set { SetValue(SharpnessProperty, value); }
        }
        /// <summary>
        /// 摄像头锐度最大值
        /// </summary>
        public static readonly DependencyProperty MaxSharpnessProperty =
         DependencyProperty.Register("MaxSharpness", typeof(int), typeof(CameraPreview), new PropertyMetadata(6));

        /// <summary>
        /// 摄像头锐度最大值
        /// </summary>
        public int MaxSharpness
        {
            get { return (int)GetValue(MaxSharpnessProperty); }
            set { SetValue(MaxSharpnessProperty, value); }
        }
        /// <summary>
        /// 摄像头锐度最小值
        /// </summary>
        public static readonly DependencyProperty MinSharpnessProperty =
         DependencyProperty.Register("MinSharpness", typeof(int), typeof(CameraPreview), new PropertyMetadata(0));

        /// <summary>
        /// 摄像头锐度最小值
        /// </summary>
        public int MinSharpness
        {
            get { return (int)GetValue(MinSharpnessProperty); }
            set { SetValue(MinSharpnessProperty, value); }
        }

        /// <summary>
        /// 摄像头饱和度
        /// </summary>
        public static readonly DependencyProperty SaturationProperty =
            DependencyProperty.Register("Saturation", typeof(int), typeof(CameraPreview), new PropertyMetadata(0));

        /// <summary>
        /// 摄像头饱和度
        /// </summary>
        public int Saturation
        {
            // Saturation and its bounds (maximum 128 by default) are only stored;
            // ChangeConstraints handles no saturation name.
            get { return (int)GetValue(SaturationProperty); }
            set { SetValue(SaturationProperty, value); }
        }
        /// <summary>
        /// 摄像头饱和度最大值
        /// </summary>
        public static readonly DependencyProperty MaxSaturationProperty =
         DependencyProperty.Register("MaxSaturation", typeof(int), typeof(CameraPreview), new PropertyMetadata(128));

        /// <summary>
        /// 摄像头饱和度最大值
        /// </summary>
        public int MaxSaturation
        {
            get { return (int)GetValue(MaxSaturationProperty); }
            set { SetValue(MaxSaturationProperty, value); }
        }
        /// <summary>
        /// 摄像头饱和度最小值
        /// </summary>
        public static readonly DependencyProperty MinSaturationProperty =
         DependencyProperty.Register("MinSaturation", typeof(int), typeof(CameraPreview), new PropertyMetadata(0));

        /// <summary>
        /// 摄像头饱和度最小值
        /// </summary>
        public int MinSaturation
        {
            get { return (int)GetValue(MinSaturationProperty); }
            set { SetValue(MinSaturationProperty, value); }
        }

        /// <summary>
        /// 摄像头对比度
        /// </summary>
        public static readonly DependencyProperty ContrastProperty =
            DependencyProperty.Register("Contrast", typeof(int), typeof(CameraPreview), new PropertyMetadata(0));

        /// <summary>
        /// 摄像头对比度
        /// </summary>
        public int Contrast
        {
            // ChangeConstraints writes CameraSetting.Contrast to the device, not this property;
            // these three values are only stored for binding.
            get { return (int)GetValue(ContrastProperty); }
            set { SetValue(ContrastProperty, value); }
        }
        /// <summary>
        /// 摄像头对比度最大值
        /// </summary>
        public static readonly DependencyProperty MaxContrastProperty =
         DependencyProperty.Register("MaxContrast", typeof(int), typeof(CameraPreview), new PropertyMetadata(64));

        /// <summary>
        /// 摄像头对比度最大值
        /// </summary>
        public int MaxContrast
        {
            get { return (int)GetValue(MaxContrastProperty); }
            set { SetValue(MaxContrastProperty, value); }
        }
        /// <summary>
        /// 摄像头对比度最小值
        /// </summary>
        public static readonly DependencyProperty MinContrastProperty =
         DependencyProperty.Register("MinContrast", typeof(int), typeof(CameraPreview), new PropertyMetadata(0));

        /// <summary>
        /// 摄像头对比度最小值
        /// </summary>
        public int MinContrast
        {
            get { return (int)GetValue(MinContrastProperty); }
            set { SetValue(MinContrastProperty, value); }
        }

        /// <summary>
        /// 摄像头色温
        /// </summary>
        public static readonly DependencyProperty ColorTemperatureProperty =
            DependencyProperty.Register("ColorTemperature", typeof(int), typeof(CameraPreview), new PropertyMetadata(0));

        /// <summary>
        /// 摄像头色温
        /// </summary>
        public int ColorTemperature
        {
            // On the device, ChangeConstraints maps CameraSetting.ColorTemperature onto the Hue
            // control; this property and its bounds are stored only.
            get { return (int)GetValue(ColorTemperatureProperty); }
            set { SetValue(ColorTemperatureProperty, value); }
        }
        /// <summary>
        /// 摄像头色温最大值
        /// </summary>
        public static readonly DependencyProperty MaxColorTemperatureProperty =
         DependencyProperty.Register("MaxColorTemperature", typeof(int), typeof(CameraPreview), new PropertyMetadata(64));

        /// <summary>
        /// 摄像头色温最大值
        /// </summary>
        public int MaxColorTemperature
        {
            get { return (int)GetValue(MaxColorTemperatureProperty); }
            set { SetValue(MaxColorTemperatureProperty, value); }
        }
        /// <summary>
        /// 摄像头色温最小值
        /// </summary>
        public static readonly DependencyProperty MinColorTemperatureProperty =
         DependencyProperty.Register("MinColorTemperature", typeof(int), typeof(CameraPreview), new PropertyMetadata(0));

        /// <summary>
        /// 摄像头色温最小值
        /// </summary>
        public int MinColorTemperature
        {
            get { return (int)GetValue(MinColorTemperatureProperty); }
            set { SetValue(MinColorTemperatureProperty, value); }
        }

        /// <summary>
        /// 摄像头焦距
        /// </summary>
        public static readonly DependencyProperty FocusDistanceProperty =
            DependencyProperty.Register("FocusDistance", typeof(int), typeof(CameraPreview), new PropertyMetadata(0));

        /// <summary>
        /// 摄像头焦距
        /// </summary>
        public int FocusDistance
        {
            // MaxFocusDistance defaults to 1023 while the other maxima default to 64, 6 or 128.
            // None of these bounds is checked against the value in this file; manual focus goes
            // through CameraSetting.FocusDistance.
            get { return (int)GetValue(FocusDistanceProperty); }
            set { SetValue(FocusDistanceProperty, value); }
        }
        /// <summary>
        /// 摄像头焦距最大值
        /// </summary>
        public static readonly DependencyProperty MaxFocusDistanceProperty =
         DependencyProperty.Register("MaxFocusDistance", typeof(int), typeof(CameraPreview), new PropertyMetadata(1023));

        /// <summary>
        /// 摄像头焦距最大值
        /// </summary>
        public int MaxFocusDistance
        {
            get { return (int)GetValue(MaxFocusDistanceProperty); }
            set { SetValue(MaxFocusDistanceProperty, value); }
        }
        /// <summary>
        /// 摄像头焦距最小值
        /// </summary>
        public static readonly DependencyProperty MinFocusDistanceProperty =
         DependencyProperty.Register("MinFocusDistance", typeof(int), typeof(CameraPreview), new PropertyMetadata(0));

        /// <summary>
        /// 摄像头焦距最小值
        /// </summary>
        public int MinFocusDistance
        {
            get { return (int)GetValue(MinFocusDistanceProperty); }
            set { SetValue(MinFocusDistanceProperty, value); }
        }



        /// <summary>
        /// 摄像头参数
        /// </summary>
        public static readonly DependencyProperty CameraSettingProperty =
            DependencyProperty.Register("CameraSetting", typeof(CameraSetting), typeof(CameraPreview), new PropertyMetadata(null));

        /// <summary>
        /// 摄像头参数
        /// </summary>
        public CameraSetting CameraSetting
        {
            // Created lazily by LoadCapabilities, which also subscribes OnAutoFocusChanged exactly
            // once. ChangeConstraints reads its members without a null test, so LoadCapabilities
            // must have run for the current helper before any constraint is changed.
            get { return (CameraSetting)GetValue(CameraSettingProperty); }
            set { SetValue(CameraSettingProperty, value); }
        }

        /// <summary>
        /// 画笔颜色
        /// </summary>
        public static readonly DependencyProperty InkColorProperty =
            DependencyProperty.Register("InkColor", typeof(System.Windows.Media.Color), typeof(CameraPreview), new PropertyMetadata(Colors.Red, OnInkColorChange));

        /// <summary>
        /// Copies the colour into the ink canvas defaults, so only strokes drawn afterwards use it;
        /// strokes already drawn keep theirs. The Red default is never pushed here, since the
        /// callback runs only on a change.
        /// </summary>
        private static void OnInkColorChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CameraPreview camera)
            {
                if (e.NewValue is System.Windows.Media.Color color)
                {
                    camera.ink.DefaultDrawingAttributes.Color = color;
                }
            }
        }

        /// <summary>
        /// 画笔颜色
        /// </summary>
        public System.Windows.Media.Color InkColor
        {
            get { return (System.Windows.Media.Color)GetValue(InkColorProperty); }
            set { SetValue(InkColorProperty, value); }
        }
        /// <summary>
        /// 画笔大小
        /// </summary>
        public static readonly DependencyProperty InkSizeProperty =
            DependencyProperty.Register("InkSize", typeof(double), typeof(CameraPreview), new PropertyMetadata(5.0, OnInkSizeChange));

        /// <summary>
        /// Width and Height get the same value, giving a round pen InkSize device-independent
        /// pixels across. Like the colour, it affects only strokes drawn later.
        /// </summary>
        private static void OnInkSizeChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CameraPreview camera)
            {
                if (e.NewValue is double value)
                {
                    camera.ink.DefaultDrawingAttributes.Width = value;
                    camera.ink.DefaultDrawingAttributes.Height = value;
                }
            }
        }

        /// <summary>
        /// 画笔大小
        /// </summary>
        public double InkSize
        {
            get { return (double)GetValue(InkSizeProperty); }
            set { SetValue(InkSizeProperty, value); }
        }

        /// <summary>
        /// A plain delegate property, not an event: assigning replaces any earlier subscriber.
        /// OnIsLockedChange invokes it before passing the flag on to Helper and VSKY.
        /// </summary>
        public Action<bool> IsLockedChanged { get; set; }
        /// <summary>
        /// 是否需要触发前的滤镜
        /// </summary>
        public static readonly DependencyProperty IsLockedProperty =
         DependencyProperty.Register("IsLocked", typeof(bool), typeof(CameraPreview), new PropertyMetadata(false, OnIsLockedChange));

        /// <summary>
        /// Sends the lock flag to three places: the IsLockedChanged callback, the current Helper's
        /// IsLock, and the static VSKY.IsLock. A helper created later by Start does not get the
        /// value from here. SetFrameByWireless also reads IsLocked and drops frames while it is
        /// true.
        /// </summary>
        private static void OnIsLockedChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

            if (d is CameraPreview camera)
            {
                if (e.NewValue is bool value)
                {
                    camera.IsLockedChanged?.Invoke(value);
                    if (camera.Helper != null)
                    {
                        camera.Helper.IsLock = value;
                    }
                    VSKY.IsLock = value;
                }
            }

        }
        /// <summary>
        /// 是否需要触发前的滤镜
        /// </summary>
        public bool IsLocked
        {
            get { return (bool)GetValue(IsLockedProperty); }
            set { SetValue(IsLockedProperty, value); }
        }


        /// <summary>
        /// Keystone compensation value, persisted per VID/PID. Start reads it back from the INI
        /// file when a USB camera opens, and every change writes it again through TrapezoidChange.
        /// </summary>
        public static readonly DependencyProperty TrapezoidProperty =
           DependencyProperty.Register("Trapezoid", typeof(int), typeof(CameraPreview), new PropertyMetadata(0, TrapezoidChange));



        /// <summary>
        /// Skipped with no current device. The key is built from VID and PID in lower case, so a
        /// device with VID ABCD and PID 1234 stores under vid_abcd&amp;pid_1234 in section
        /// Trapezoid of evdevexBooth.ini. The restore assignment in Start also passes through here
        /// when the read value differs, writing the same value back.
        /// </summary>
        private static void TrapezoidChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CameraPreview camera)
            {
                if (e.NewValue is int value)
                {
                    if (camera.CurrentDevice == null)
                    {
                        return;
                    }
                    string key = "vid_" + camera.CurrentDevice.VID.ToLower() + "&pid_" + camera.CurrentDevice.PID.ToLower();
                    string ini = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    ini = Path.Combine(ini, "Evdevex", "EvdevexBooth", "evdevexBooth.ini");
                    INIManager.CreateFile(ini);
                    INIManager.WriteIniData("Trapezoid", key, value.ToString(), ini);
                }
            }
        }


        /// <summary>
        ///边框补偿 
        /// </summary>
        public int Trapezoid
        {
            get { return (int)GetValue(TrapezoidProperty); }
            set { SetValue(TrapezoidProperty, value); }
        }


        /// <summary>
        /// 是否需要使用框边
        /// </summary>
        public static readonly DependencyProperty IsFramingProperty =
         DependencyProperty.Register("IsFraming", typeof(bool), typeof(CameraPreview), new PropertyMetadata(false, OnIsFramingChange));

        /// <summary>
        /// Three outcomes. Turning framing on for a wireless device fails at once through
        /// FramingFail. Turning it on for a USB device whose helper has a frame starts LoadFraming
        /// and keeps the flag true. Every other case, including turning it off, falls through to
        /// force the flag false, clear Helper.IsFraming and let the helper render the live frame
        /// again.
        /// </summary>
        private static void OnIsFramingChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CameraPreview camera)
            {
                if (e.NewValue is bool value)
                {
                    if (camera.CurrentDevice != null && camera.CurrentDevice.IsWireless && value)
                    {
                        camera.FramingFail();
                    }
                    else if (value && camera.Helper != null && camera.Helper.FrameBgr != null)
                    {
                        camera.LoadFraming();
                        return;
                    }

                    // When a true request cannot be met, this flips the property back and
                    // re-enters this callback once with false. When the value is already false WPF
                    // raises no further change, so there is no loop.
                    camera.IsFraming = false;
                    if (camera.Helper != null)
                    {
                        camera.Helper.IsFraming = false;
                    }
                    camera.Helper?.RendererFrame();
                }
            }
        }

        /// <summary>
        /// 是否需要使用框边
        /// </summary>
        public bool IsFraming
        {
            get { return (bool)GetValue(IsFramingProperty); }
            set { SetValue(IsFramingProperty, value); }
        }

        /// <summary>
        /// 补光灯级别
        /// </summary>
        public static readonly DependencyProperty FillLightLevelProperty =
         DependencyProperty.Register("FillLightLevel", typeof(int), typeof(CameraPreview), new PropertyMetadata(1, OnFillLightLevelChange));

        /// <summary>
        /// Any change re-applies the fill light. ControlFillLight returns at once unless the
        /// current device ID contains one of its two VID/PID pairs.
        /// </summary>
        private static void OnFillLightLevelChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CameraPreview camera)
            {
                camera.ControlFillLight();

            }

        }
        /// <summary>
        /// 补光灯级别
        /// </summary>
        public int FillLightLevel
        {
            get { return (int)GetValue(FillLightLevelProperty); }
            set { SetValue(FillLightLevelProperty, value); }
        }



        /// <summary>
        /// 是否是amdox自己的设备
        /// </summary>
        public static readonly DependencyProperty IsEvdevexDeviceProperty =
           DependencyProperty.Register("IsEvdevexDevice", typeof(bool), typeof(CameraPreview), new PropertyMetadata(false));

        /// <summary>
        /// 是否是amdox自己的设备
        /// </summary>
        public bool IsEvdevexDevice
        {
            // Set from CaptureHelper.IsEvdevexDevice in OnCurrentDeviceChange. LoadResolutions
            // skips remapping large sizes when it is true, and Start applies the fill light right
            // after opening the capture.
            get { return (bool)GetValue(IsEvdevexDeviceProperty); }
            set { SetValue(IsEvdevexDeviceProperty, value); }
        }


        /// <summary>
        /// Single owner of the CaptureHelper. Assigning any value other than the current one calls
        /// Dispose on the current one first, without awaiting it, so callers replace or shut down
        /// the USB preview just by assigning, and null is the way to shut it down.
        /// </summary>
        CaptureHelper _helper;
        private CaptureHelper Helper
        {
            get
            {
                return _helper;
            }
            set
            {
                if (_helper != null)
                {
                    if (!_helper.Equals(value))
                    {
                        _helper.Dispose();
                    }
                }
                _helper = value;
            }
        }

        /// <summary>
        /// In-memory copies of the appSettings entries currentCamera and currentResolution, loaded
        /// lazily. currentResolution is matched against Resolution.Desc to restore the last choice,
        /// and only while currentCamera equals the current device ID.
        /// </summary>
        string currentCamera;
        string currentResolution;
        /// <summary>
        /// Incremented on every USB preview switch in ChangeResolution.
        /// </summary>
        private int PreviewIndex;
        /// <summary>
        /// Drag generation counter. Each mouse or touch press increments it, and a polling loop
        /// stops once a newer press has changed it, so only the latest drag moves the picture.
        /// </summary>
        private int mouseIndex;
        /// <summary>
        /// Ticks every 3 seconds, and each tick collapses the zoom tip. UpdateScaleTimer stops and
        /// restarts it, so the tip stays visible for at least 3 seconds after the last zoom change.
        /// </summary>
        DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// The same file that the Rotate and Trapezoid code rebuilds from the same parts; this
        /// field is used for the AutoFocus section, which is keyed by InitDeviceId rather than by
        /// VID/PID.
        /// </summary>
        string iniPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evdevex", "EvdevexBooth", "evdevexBooth.ini");

        /// <summary>
        /// FirstLoadCamera is async void and is not awaited, so construction returns before devices
        /// are found; CurrentDevice is set later, on the UI thread, and that assignment starts the
        /// camera.
        /// </summary>
        public CameraPreview()
        {
            InitializeComponent();
            this.timer.Interval = TimeSpan.FromSeconds(3);
            this.timer.Tick += this.Timer_Tick;
            this.timer.Start();
            SizeChanged += CameraPreview_SizeChanged;
            FirstLoadCamera();
        }

        /// <summary>
        /// Exposes the ink overlay, whose strokes the pan, zoom and rotate code moves together with
        /// the picture.
        /// </summary>
        public ElecCanvas GetElecCanvas()
        {
            return this.ink;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            this.scaleTip.Visibility = Visibility.Collapsed;
        }

        public double defaultScale;
        /// <summary>
        /// Sets the picture height from a control height. At 90 or 270 degrees the height is scaled
        /// by height/width of the current resolution: for 1920x1080, defaultScale is 1080/1920 =
        /// 0.5625, so an 800-pixel-high control gives 450. At 0 or 180 degrees the picture is as
        /// tall as the control. Nothing happens while CurrentResolution is null.
        /// </summary>
        private void ReSize(double h)
        {
            if (CurrentResolution != null)
            {
                var scale = CurrentResolution.Width / (double)CurrentResolution.Height;
                defaultScale = 1 / scale;
                if (this.Rotate.Angle % 180 != 0)
                {
                    this.FrameSource.Height = h * defaultScale;
                }
                else
                {
                    this.FrameSource.Height = h;
                }
            }
        }

        /// <summary>
        /// Clips the control to its new bounds so a zoomed or panned picture does not draw outside
        /// it, then fits the picture height to the new height.
        /// </summary>
        private void CameraPreview_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.Clip = new RectangleGeometry(new Rect(e.NewSize));
            var width = e.NewSize.Width;
            var height = e.NewSize.Height;
            ReSize(e.NewSize.Height);
        }

        /// <summary>
        /// 加载摄像头列表
        /// </summary>
        public async void LoadCameras()
        {
            // Re-enumerates USB sources and reconciles DeviceList in place on the UI thread. USB
            // entries no longer reported are removed from DeviceList and UsbDevice, new sources
            // that have both VID_ and PID_ in their ID are added to both, and wireless entries are
            // kept. The UI work is queued and not awaited, so callers cannot tell when the list is
            // updated; LoadCamerasAsync can be awaited instead.
            var cameras = await MediaFrameSourceGroup.FindAllAsync();
            var list = cameras.ToList();
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // ToArray takes a snapshot, so removing items from DeviceList does not disturb
                    // the sequence being enumerated.
                    foreach (var item in this.DeviceList.ToArray().Where(x => !x.IsWireless && !list.Any(y => y.Id == x.DeviceId)))
                    {
                        this.DeviceList.Remove(item);
                        if (this.UsbDevice.Contains(item))
                        {
                            this.UsbDevice.Remove(item);
                        }
                    }

                    foreach (var item in list)
                    {
                        if (!this.DeviceList.Any(x => x.DeviceId == item.Id))
                        {
                            var device = new VideoDevice
                            {
                                DeviceId = item.Id,
                                Label = item.DisplayName
                            };
                            // VID and PID are the four characters after the first VID_ and PID_
                            // markers, matched case-sensitively: an ID containing
                            // VID_ABCD&PID_1234 yields ABCD and 1234. Sources missing either
                            // marker are not listed. An ID that ends fewer than four characters
                            // after a marker makes Substring throw, which the catch below logs.
                            var vidIndex = item.Id.IndexOf("VID_");
                            if (vidIndex >= 0)
                            {
                                device.VID = item.Id.Substring(vidIndex + 4, 4);
                            }
                            var pidIndex = item.Id.IndexOf("PID_");
                            if (pidIndex >= 0)
                            {
                                device.PID = item.Id.Substring(pidIndex + 4, 4);
                            }

                            if (!string.IsNullOrEmpty(device.VID) && !string.IsNullOrEmpty(device.PID))
                            {
                                this.DeviceList.Add(device);
                                this.UsbDevice.Add(device);
                            }
                        }
                    }
                    if (this.DeviceList.Any())
                    {
                        // A new selection is made only when none exists or the current device
                        // vanished. The first entry is the fallback, but the first device whose
                        // upper-cased ID contains none of the semicolon-separated firstCameras
                        // entries is preferred over it. Assigning CurrentDevice starts that camera
                        // through its callback.
                        if (this.CurrentDevice == null || !this.DeviceList.Any(x => x.DeviceId == this.CurrentDevice.DeviceId))
                        {
                            var firstCamera = this.DeviceList.First();

                            var firstCameras = ConfigurationManager.AppSettings["firstCameras"].Split(';');
                            if (firstCameras != null && firstCameras.Length > 0)
                            {
                                firstCameras = firstCameras.Select(x => x.ToUpper()).ToArray();
                                var tempDevice = this.DeviceList.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.DeviceId) && !ContainsAny(x.DeviceId.ToUpper(), firstCameras));
                                if (tempDevice != null)
                                {
                                    firstCamera = tempDevice;
                                }
                            }
                            this.CurrentDevice = firstCamera;
                        }
                        // Numbers devices from the end: with three devices the last one gets Order
                        // 1 and the first gets Order 3.
                        for (int i = 1; i <= DeviceList.Count; i++)
                        {
                            this.DeviceList[this.DeviceList.Count - i].Order = i;
                        }
                    }
                    else
                    {
                        // No device is left at all: the selection and the resolution list are
                        // cleared and the helper is disposed and released. Setting CurrentDevice
                        // to null still raises DeviceChanged.
                        this.CurrentDevice = null;
                        this.ResolutionList.Clear();
                        this.Helper?.Dispose();
                        this.Helper = null;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Write(ex);
                }

            });
        }


        /// <summary>
        /// Startup load. It clears all three lists, adds wireless entries first (InitWlan runs
        /// synchronously), then USB devices found on a pool thread, and numbers them. It picks the
        /// stored currentCamera when that ID is still present, otherwise the first device that
        /// matches no firstCameras entry, otherwise the first in the list. A stored ID that has
        /// gone falls back to the first entry without consulting firstCameras.
        /// </summary>
        private async void FirstLoadCamera()
        {
            DeviceList.Clear();
            this.UsbDevice.Clear();
            this.WirelessDevice.Clear();
            InitWlan();
            // Enumeration runs on the thread pool. Because the constructor calls this method on
            // the UI thread, execution resumes there after the await, so the collections below are
            // changed on the UI thread.
            var cameras = await Task.Run(InitCameras);
            if (cameras != null)
            {
                foreach (var item in cameras)
                {
                    if (!DeviceList.Any(x => x.DeviceId == item.DeviceId))
                    {
                        UsbDevice.Add(item);
                        DeviceList.Add(item);
                    }
                }
            }

            if (DeviceList.Any())
            {
                for (int i = 1; i <= DeviceList.Count; i++)
                {
                    this.DeviceList[this.DeviceList.Count - i].Order = i;
                }

                var firstCamera = this.DeviceList.First();

                // Read lazily from appSettings only when no value is held yet;
                // OnCurrentDeviceChange keeps it current afterwards.
                currentCamera ??= ConfigurationManager.AppSettings["currentCamera"];
                if (!string.IsNullOrEmpty(currentCamera))
                {
                    var device = this.DeviceList.FirstOrDefault(x => x.DeviceId.Equals(currentCamera));
                    if (device != null)
                    {
                        firstCamera = device;
                    }
                }
                else
                {
                    var firstCameras = ConfigurationManager.AppSettings["firstCameras"].Split(';');
                    if (firstCameras != null && firstCameras.Length > 0)
                    {
                        firstCameras = firstCameras.Select(x => x.ToUpper()).ToArray();
                        var tempDevice = this.DeviceList.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.DeviceId) && !ContainsAny(x.DeviceId.ToUpper(), firstCameras));
                        if (tempDevice != null)
                        {
                            firstCamera = tempDevice;
                        }
                    }
                }
                Dispatcher.Invoke(() =>
                {
                    CurrentDevice = firstCamera;
                });
            }
        }

        /// <summary>
        /// Builds VideoDevice entries for every frame source group whose ID has both a VID_ and a
        /// PID_ marker, using the same four-character extraction as LoadCameras. It touches no
        /// collection, so it can run off the UI thread.
        /// </summary>
        private async Task<List<VideoDevice>> InitCameras()
        {
            List<VideoDevice> list = new List<VideoDevice>();
            var sourcesGroup = (await MediaFrameSourceGroup.FindAllAsync()).ToList();
            if (sourcesGroup != null)
            {
                foreach (var item in sourcesGroup)
                {
                    var device = new VideoDevice
                    {
                        DeviceId = item.Id,
                        Label = item.DisplayName
                    };
                    var vidIndex = item.Id.IndexOf("VID_");
                    if (vidIndex >= 0)
                    {
                        device.VID = item.Id.Substring(vidIndex + 4, 4);
                    }
                    var pidIndex = item.Id.IndexOf("PID_");
                    if (pidIndex >= 0)
                    {
                        device.PID = item.Id.Substring(pidIndex + 4, 4);
                    }
                    if (!string.IsNullOrEmpty(device.VID) && !string.IsNullOrEmpty(device.PID))
                    {
                        list.Add(device);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Turns each SSID from WlanHelper.GetBoothConnectSsidList into a wireless VideoDevice
        /// keyed by its SsidByte and labelled with its name, skipping IDs already listed. A null or
        /// empty result adds nothing.
        /// </summary>
        private void InitWlan()
        {
            var wlans = WlanHelper.GetBoothConnectSsidList();
            if (wlans != null && wlans.Count > 0)
            {
                foreach (var item in wlans)
                {
                    if (!this.DeviceList.Any(x => x.DeviceId.Equals(item.SsidByte)))
                    {
                        var device = new VideoDevice
                        {
                            IsWireless = true,
                            DeviceId = item.SsidByte,
                            Wlan = item,
                            Label = item.SsidName
                        };
                        this.WirelessDevice.Add(device);
                        this.DeviceList.Add(device);
                    }

                }
            }
        }

        /// <summary>
        /// True when text contains any of the given substrings. The comparison is ordinal and
        /// case-sensitive, which is why the callers upper-case both the ID and the entries; an
        /// empty array gives false.
        /// </summary>
        static bool ContainsAny(string text, params string[] testMatches)
        {
            foreach (var testMatch in testMatches)
            {
                if (text.Contains(testMatch))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 加载摄像头列表
        /// </summary>
        public async Task LoadCamerasAsync()
        {
            // Same reconciliation as LoadCameras, but awaitable, and a replacement selection is
            // simply the first entry, without the firstCameras preference.
            var cameras = await MediaFrameSourceGroup.FindAllAsync();
            var list = cameras.ToList();
            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    foreach (var item in this.DeviceList.ToArray().Where(x => !x.IsWireless && !list.Any(y => y.Id == x.DeviceId)))
                    {
                        this.DeviceList.Remove(item);
                        if (this.UsbDevice.Contains(item))
                        {
                            this.UsbDevice.Remove(item);
                        }
                    }

                    foreach (var item in list)
                    {
                        if (!this.DeviceList.Any(x => x.DeviceId == item.Id))
                        {
                            var device = new VideoDevice
                            {
                                DeviceId = item.Id,
                                Label = item.DisplayName
                            };
                            var vidIndex = item.Id.IndexOf("VID_");
                            if (vidIndex >= 0)
                            {
                                device.VID = item.Id.Substring(vidIndex + 4, 4);
                            }
                            var pidIndex = item.Id.IndexOf("PID_");
                            if (pidIndex >= 0)
                            {
                                device.PID = item.Id.Substring(pidIndex + 4, 4);
                            }

                            if (!string.IsNullOrEmpty(device.VID) && !string.IsNullOrEmpty(device.PID))
                            {
                                this.DeviceList.Add(device);
                                this.UsbDevice.Add(device);
                            }
                        }
                    }
                    if (this.DeviceList.Any())
                    {
                        if (this.CurrentDevice == null || !this.DeviceList.Any(x => x.DeviceId == this.CurrentDevice.DeviceId))
                        {
                            this.CurrentDevice = this.DeviceList.First();
                        }
                        for (int i = 1; i <= DeviceList.Count; i++)
                        {
                            this.DeviceList[this.DeviceList.Count - i].Order = i;
                        }
                    }
                    else
                    {
                        this.CurrentDevice = null;
                        this.ResolutionList.Clear();
                        this.Helper?.Dispose();
                        this.Helper = null;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Write(ex);
                }
            });

        }

        /// <summary>
        /// 加载分辨率列表
        /// </summary>
        public async void LoadResolutions()
        {
            // Builds ResolutionList for the running USB camera. It opens a second MediaCapture in
            // shared read-only mode on the same source group and reads the formats of its colour
            // source. NV12 formats of up to 60 fps and at least 1280 wide are preferred; YUY2 is
            // used only when no NV12 exists. After device-specific adjustments it restores the
            // stored size or picks a default, and that assignment starts the stream through
            // ChangeResolution. Errors are shown in a message box.
            try
            {
                if (this.Helper == null)
                {
                    return;
                }
                if (this.Helper.Capture?.MediaCaptureSettings?.VideoDeviceId == null)
                {
                    return;
                }
                string id = this.Helper?.Capture?.MediaCaptureSettings?.VideoDeviceId?.ToLower();
                if (string.IsNullOrEmpty(id))
                {
                    return;
                }
                var cameras = await MediaFrameSourceGroup.FindAllAsync();
                var camera = cameras.FirstOrDefault(x => x.Id.ToLower() == id);
                if (camera != null)
                {
                    using MediaCapture mediaCapture = new MediaCapture();
                    var settings = new MediaCaptureInitializationSettings
                    {
                        SourceGroup = camera,
                        SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                        MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                        StreamingCaptureMode = StreamingCaptureMode.Video
                    };
                    await mediaCapture.InitializeAsync(settings);
                    var source = mediaCapture.FrameSources.Values.FirstOrDefault(x => x.Info.SourceKind == MediaFrameSourceKind.Color);
                    if (source == null)
                        return;
                    // The selected device may have changed during the awaits above; a result for a
                    // camera that is no longer current is dropped before ResolutionList is
                    // touched.
                    if (this.CurrentDevice?.DeviceId.ToLower() != id)
                        return;

                    // A new collection instance replaces the bound one instead of clearing it, so
                    // the property setter notifies bindings.
                    ResolutionList = new ObservableCollection<Resolution>();
                    var resolutions = new List<Models.Resolution>();
                    var nvs = new List<Resolution>();
                    // FrameRate.Numerator is taken as the frame rate; formats above 60 are
                    // skipped, and the numerator is also stored as FPS.
                    foreach (var item in source.SupportedFormats.Where(x => x.Subtype.ToUpper() == "NV12" && x.FrameRate.Numerator <= 60))
                    {
                        resolutions.Add(new Models.Resolution((int)item.VideoFormat.Width, (int)item.VideoFormat.Height)
                        {
                            FPS = (int)item.FrameRate.Numerator,
                            SubType = item.Subtype,
                        });
                    }
                    if (resolutions.Count > 0)
                    {
                        // Sorted widest first, then tallest, and grouped by Desc so each size
                        // appears once, keeping the first of each group in that order. For
                        // example, 1920x1080 offered at 30 and at 60 fps leaves a single entry.
                        resolutions = resolutions.OrderByDescending(x => x.Width).ThenByDescending(x => x.Height).GroupBy(x => x.Desc).Select(x => x.FirstOrDefault()).ToList();
                        foreach (var item in resolutions)
                        {
                            if (item.Width >= 1280)
                            {
                                ResolutionList.Add(item);
                            }
                        }
                    }
                    else
                    {
                        // YUY2 path, reached only when no NV12 format was found; the same 60 fps
                        // ceiling applies.
                        foreach (var item in source.SupportedFormats.Where(x => x.Subtype.ToUpper() == "YUY2" && x.FrameRate.Numerator <= 60))
                        {
                            nvs.Add(new Resolution((int)item.VideoFormat.Width, (int)item.VideoFormat.Height)
                            {
                                FPS = (int)item.FrameRate.Numerator,
                                SubType = item.Subtype,
                            });
                        }
                        if (nvs.Count > 0)
                        {
                            nvs = nvs.OrderByDescending(x => x.Width).ThenByDescending(x => x.Height).GroupBy(x => x.Desc).Select(x => x.FirstOrDefault()).ToList();
                            if (nvs?.Count > 0)
                            {

                                // If any YUY2 size is at least 1280 wide, narrower ones are
                                // dropped; if none is, all are kept, so a camera with only small
                                // sizes still gets a list.
                                var count = nvs.Count(x => x.Width >= 1280);
                                foreach (var item in nvs)
                                {
                                    if (count > 0)
                                    {
                                        if (item.Width >= 1280)
                                        {
                                            ResolutionList.Add(item);
                                        }
                                    }
                                    else
                                    {
                                        ResolutionList.Add(item);
                                    }

                                }
                            }
                        }
                    }

                    // Every final entry is logged as its Desc, width, height, FPS and subtype,
                    // each block starting with a start line.
                    var sb = new StringBuilder();
                    foreach (var item in ResolutionList)
                    {
                        sb.Append($"start\n{item.Desc}\n{item.Width}\n{item.Height}\n{item.FPS}\n{item.SubType}\n");
                    }
                    LogHelper.Write(sb.ToString());
                    //释放资源
                    mediaCapture.Dispose();
                    // Re-checked after the capture is released: the defaults below apply only if
                    // the same device is still selected.
                    if (this.CurrentDevice?.DeviceId.ToLower() == id)
                    {
                        // The widest 4:3 size and the widest 16:9 size no wider than 2048 are
                        // found first, plus a 1920-wide size or else the narrowest one. For a list
                        // of 3264x2448, 1920x1080, 1600x1200 and 1280x720 these are 1600x1200,
                        // 1920x1080 and 1920x1080.
                        var fourThree = ResolutionList.OrderByDescending(x => x.Width).FirstOrDefault(x => Is4b3(x.Width, x.Height) && x.Width <= 2048);
                        var nineSixteen = ResolutionList.OrderByDescending(x => x.Width).FirstOrDefault(x => Is16b9(x.Width, x.Height) && x.Width <= 2048);
                        var item1920 = ResolutionList.FirstOrDefault(x => x.Width == 1920) ?? ResolutionList.OrderBy(x => x.Width).FirstOrDefault();
                        // For devices other than Evdevex ones, every size at least 2048 wide keeps
                        // its original Desc only as FormatsName, while Width, Height and FPS are
                        // rewritten to the medium size of the same aspect. With the list above,
                        // 3264x2448 (ratio 0.75) streams at 1600x1200; a size matching neither
                        // aspect takes item1920's values.
                        if (!IsEvdevexDevice)
                        {
                            var high = ResolutionList.Where(x => x.Width >= 2048);
                            foreach (var item in high)
                            {
                                if (Is4b3(item.Width, item.Height))
                                {
                                    item.FormatsName = item.Desc;
                                    item.Width = fourThree == null? nineSixteen.Width : fourThree.Width;
                                    item.Height = fourThree == null ? nineSixteen.Height : fourThree.Height;
                                    item.FPS = fourThree == null ? nineSixteen.FPS : fourThree.FPS;
                                }
                                else if (Is16b9(item.Width, item.Height))
                                {
                                    item.FormatsName = item.Desc;
                                    item.Width = nineSixteen == null ? fourThree.Width : nineSixteen.Width;
                                    item.Height = nineSixteen == null ? fourThree.Height : nineSixteen.Height;
                                    item.FPS = nineSixteen == null ? fourThree.FPS : nineSixteen.FPS;
                                }
                                else
                                {
                                    item.FormatsName = item.Desc;
                                    item.Width = item1920.Width;
                                    item.Height = item1920.Height;
                                    item.FPS = item1920.FPS;
                                }
                            }
                        }
                        // For IDs containing this VID/PID pair, a named 8000x6000 entry is put at
                        // the top, streaming at the 4:3 medium size, or the 16:9 one if no 4:3
                        // size exists. It is not added when an entry with that Desc is already
                        // listed.
                        if (this.CurrentDevice?.DeviceId?.ToUpper().Contains("VID_1BCF&PID_28C4") == true)
                        {
                            if (!ResolutionList.Any(x => x.Desc == "8000x6000"))
                            {
                                var res = new Resolution(fourThree == null? nineSixteen.Width : fourThree.Width, fourThree == null ? nineSixteen.Height : fourThree.Height)
                                {
                                    FormatsName = "8000x6000",
                                    FPS = fourThree == null ? nineSixteen.FPS : fourThree.FPS
                                };
                                ResolutionList.Insert(0, res);
                            }
                        }

                        // Both named sizes have ratio 3120/4160 = 3672/4896 = 0.75, so Is4b3 holds
                        // and each entry is built from the 4:3 medium size. Because each is
                        // inserted at index 0, 4896x3672 ends up above 4160x3120.
                        if (this.CurrentDevice?.DeviceId?.ToUpper().Contains("VID_1BCF&PID_2289") == true)
                        {
                            if (!ResolutionList.Any(x => x.Desc == "4160x3120"))
                            {
                                if (Is4b3(4160, 3120))
                                {
                                    var res = new Resolution(fourThree == null ? nineSixteen.Width : fourThree.Width, fourThree == null ? nineSixteen.Height : fourThree.Height)
                                    {
                                        FormatsName = "4160x3120",
                                        FPS = fourThree == null ? nineSixteen.FPS : fourThree.FPS
                                    };
                                    ResolutionList.Insert(0, res);

                                }
                                else if (Is16b9(4160, 3120))
                                {
                                    var res = new Resolution(nineSixteen == null ? fourThree.Width :nineSixteen.Width, nineSixteen == null ? fourThree.Height : nineSixteen.Height)
                                    {
                                        FormatsName = "4160x3120",
                                        FPS = nineSixteen == null ? fourThree.FPS : nineSixteen.FPS
                                    };
                                    ResolutionList.Insert(0, res);
                                }
                            }
                            if (!ResolutionList.Any(x => x.Desc == "4896x3672"))
                            {
                                if (Is4b3(4896, 3672))
                                {
                                    var res = new Resolution(fourThree == null ? nineSixteen.Width : fourThree.Width, fourThree == null ? nineSixteen.Height : fourThree.Height)
                                    {
                                        FormatsName = "4896x3672",
                                        FPS = fourThree == null ? nineSixteen.FPS : fourThree.FPS
                                    };
                                    ResolutionList.Insert(0, res);

                                }
                                else if (Is16b9(4896, 3672))
                                {
                                    var res = new Resolution(nineSixteen == null ? fourThree.Width :nineSixteen.Width, nineSixteen == null ? fourThree.Height : nineSixteen.Height)
                                    {
                                        FormatsName = "4896x3672",
                                        FPS = nineSixteen == null ? fourThree.FPS : nineSixteen.FPS
                                    };
                                    ResolutionList.Insert(0, res);
                                }
                            }
                        }


                        // For this VID/PID the last entry, the narrowest after the descending
                        // sort, is removed. This test is case-sensitive on the raw ID, unlike the
                        // upper-cased tests above.
                        if (this.CurrentDevice.DeviceId.Contains("VID_1FF7&PID_0F63"))
                        {
                            ResolutionList.Remove(ResolutionList.LastOrDefault());
                        }
                        // The in-memory copies fall back to appSettings when they are empty. The
                        // saved Desc is restored only for the same camera; if it is no longer
                        // offered, the first size from 3001 to 3499 wide is used, else the first
                        // entry. For a camera without a saved choice, the 16:9 medium size is
                        // chosen, then the 4:3 one, then the first entry.
                        if (string.IsNullOrEmpty(this.currentCamera))
                        {
                            this.currentCamera = ConfigurationManager.AppSettings["currentCamera"];
                        }
                        if (string.IsNullOrEmpty(this.currentResolution))
                        {
                            this.currentResolution = ConfigurationManager.AppSettings["currentResolution"];
                        }

                        if (!string.IsNullOrEmpty(this.currentCamera) && !string.IsNullOrEmpty(this.currentResolution) && this.currentCamera.Equals(this.CurrentDevice.DeviceId))
                        {
                            var lastResolution = ResolutionList.FirstOrDefault(x => x.Desc.Equals(this.currentResolution));
                            if (lastResolution != null)
                            {
                                // Assigning CurrentResolution runs OnCurrentResolutionChange,
                                // which switches the stream to this size and saves it again;
                                // assigning a value equal to the current one raises no callback.
                                CurrentResolution = lastResolution;
                            }
                            else
                            {
                                // With the earlier example list nothing lies in 3001 to 3499, so
                                // the first entry, 3264x2448 (streaming at 1600x1200), is chosen.
                                CurrentResolution =
                                   ResolutionList.FirstOrDefault(x => x.Width > 3000 && x.Width < 3500) ??  ResolutionList.FirstOrDefault();
                            }
                        }
                        else
                        {
                            // No 4:3 or 16:9 medium size exists, so the first entry is used; that
                            // is null when the list is empty, which leaves no resolution selected.
                            if (fourThree == null && nineSixteen == null)
                            {
                                CurrentResolution = ResolutionList.FirstOrDefault();
                            }
                            else
                            {
                                CurrentResolution = nineSixteen == null ? fourThree : nineSixteen;
                            }
                        }
                        if (CurrentResolution != null)
                        {
                            // Refits the picture height to the new aspect ratio when the picture
                            // is rotated a quarter turn.
                            ReSize(this.ActualHeight);
                        }
                    }
                    else
                    {
                        // The device changed during loading: the list is emptied rather than
                        // showing another camera's sizes.
                        ResolutionList.Clear();
                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure in this method, including a camera that cannot be opened a second
                // time, is shown to the user as its message.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// height/width must lie strictly between 0.745 and 0.755: 1600x1200 gives 0.75 and passes,
        /// while 1920x1080 gives 0.5625 and fails.
        /// </summary>
        private bool Is4b3(double width, double height)
        {
            return height / width > 0.745 && height / width < 0.755;
        }

        /// <summary>
        /// height/width must lie strictly between 0.5575 and 0.5675: 1920x1080 and 1280x720 give
        /// 0.5625 and pass, and a 16:10 size at 0.625 fails.
        /// </summary>
        private bool Is16b9(double width, double height)
        {
            return height / width > 0.5575 && height / width < 0.5675;
        }

        public void ReSetDefaultScale(bool isinit = false)
        {
        }

        /// <summary>
        /// Copies the current device settings into CameraSetting, creating it on first use. The
        /// autofocus switch comes from the AutoFocus INI entry for InitDeviceId, or from the
        /// device's own autofocus state when no valid entry exists. At startup with a stored false,
        /// the autofocus option is disabled for 8 seconds, then autofocus is switched off on the
        /// device and the option is restored.
        /// </summary>
        internal async void LoadCapabilities(bool isInit = false)
        {
            if (this.Helper == null)
            {
                return;
            }
            if (this.CurrentDevice == null)
            {
                return;
            }
            if (CameraSetting == null)
            {
                CameraSetting = new CameraSetting();
                CameraSetting.AutoFocusChanged += OnAutoFocusChanged;
            }
            CameraSetting.GetCameraSetting(this.Helper.Capture);

            // A missing or unparsable entry fails TryParse and sends control to the device query
            // in the else branch.
            if (bool.TryParse(INIManager.ReadIniData("AutoFocus", CurrentDevice.InitDeviceId, string.Empty, iniPath), out bool focus))
            {
                if (isInit && !focus)
                {
                    // EnableAutoFocusDistance is set back to the value it had before, not forced
                    // to true.
                    var enable = CameraSetting.EnableAutoFocusDistance;
                    CameraSetting.EnableAutoFocusDistance = false;
                    await Task.Delay(8000);
                    this.Helper.Capture.VideoDeviceController.Focus.TrySetAuto(false);
                    CameraSetting.OpenAutoFocusDistance = false;
                    CameraSetting.EnableAutoFocusDistance = enable;
                }
                else
                {
                    CameraSetting.OpenAutoFocusDistance = focus;
                }

            }
            else
            {
                // TryGetAuto returning false leaves OpenAutoFocusDistance at whatever
                // GetCameraSetting set.
                if (this.Helper.Capture.VideoDeviceController.Focus.TryGetAuto(out bool autoFocus))
                {
                    CameraSetting.OpenAutoFocusDistance = autoFocus;
                }
            }
        }
        /// <summary>
        /// Persists each autofocus toggle from CameraSetting under the device's InitDeviceId, so
        /// LoadCapabilities can restore it. It is ignored when no device is selected.
        /// </summary>
        public void OnAutoFocusChanged(bool autoFocus)
        {
            if (CurrentDevice == null)
            {
                return;
            }
            INIManager.WriteIniData("AutoFocus", CurrentDevice.InitDeviceId, autoFocus.ToString(), iniPath);

        }

        /// <summary>
        /// Sets the global StaticApp.Instance.IsBreaker flag, but only while a helper exists;
        /// without one the call changes nothing.
        /// </summary>
        public void BreakCamera(bool b)
        {
            if (this.Helper != null)
            {
                StaticApp.Instance.IsBreaker = b;
            }
        }

        /// <summary>
        /// Opens a USB camera. On the UI thread it replaces the helper, creates the capture for
        /// deviceId, and restores rotation and keystone from the INI file for the device's VID/PID.
        /// It then shows the picture and loads resolutions, capabilities and the fill light. An
        /// empty ID returns at once, and exceptions inside are logged rather than passed to the
        /// caller.
        /// </summary>
        public async Task Start(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return;
            }

            await Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    if (this.Helper != null)
                    {
                        // The old helper is detached and its Dispose awaited only when its monitor
                        // can be entered. Otherwise it stays assigned until the next line replaces
                        // it, and the Helper setter disposes it at that point.
                        if (Monitor.TryEnter(this.Helper))
                        {
                            var tempHelper = this.Helper;
                            this.Helper = null;
                            await tempHelper.Dispose();
                        }
                    }
                    // The new helper renders into FrameSource and gets the current paper size
                    // before Create opens the device.
                    this.Helper = new CaptureHelper(this.FrameSource);
                    this.Helper.Paper = PaperSize;
                    await this.Helper.Create(deviceId);
                    // For Evdevex devices the fill light is applied right after the capture opens,
                    // and again at the end; ControlFillLight acts only on its two VID/PID pairs in
                    // any case.
                    if (IsEvdevexDevice)
                    {
                        ControlFillLight();
                    }
                    if (CurrentDevice != null && !string.IsNullOrEmpty(CurrentDevice.PID))
                    {
                        string key = "vid_" + CurrentDevice.VID.ToLower() + "&pid_" + CurrentDevice.PID.ToLower();
                        string ini = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        ini = Path.Combine(ini, "Evdevex", "EvdevexBooth", "evdevexBooth.ini");
                        // A missing or unparsable Rotate entry resets the angle to 0, so a
                        // previous camera's rotation does not carry over; Trapezoid falls back to
                        // 0 the same way.
                        var str = INIManager.ReadIniData("Rotate", key, string.Empty, ini);
                        if (double.TryParse(str, out double rotate))
                        {
                            this.Rotate.Angle = rotate;
                        }
                        else
                        {
                            this.Rotate.Angle = 0;
                        }
                        str = INIManager.ReadIniData("Trapezoid", key, string.Empty, ini);
                        Trapezoid = int.TryParse(str, out int trapezoid) ? trapezoid : 0;
                    }
                    this.FrameSource.Visibility = Visibility.Visible;

                    // Ends every other running process that has the same process name as this one,
                    // each time a USB camera starts. If Kill throws, the catch below logs it and
                    // the resolution, capability and fill-light loading that follows is skipped.
                    var currProcess = Process.GetCurrentProcess();
                    var processes = Process.GetProcessesByName(currProcess.ProcessName);
                    foreach (var process in processes)
                    {
                        if (process.Id != currProcess.Id)
                        {
                            process.Kill();
                        }
                    }
                    // LoadResolutions and LoadCapabilities are async void and run concurrently.
                    // LoadResolutions ends by setting CurrentResolution, which starts the stream
                    // through ChangeResolution.
                    LoadResolutions();
                    LoadCapabilities(true);
                    ControlFillLight();
                }
                catch (Exception ex)
                {
                    LogHelper.Write(ex);
                }

            });
        }

        /// <summary>
        /// 切换分辨率
        /// </summary>
        /// <param name="resolution"></param>
        public async void ChangeResolution(Resolution resolution)
        {
            // Switches the live stream to resolution. With no helper but a selected device, it
            // restarts the camera instead and ignores the requested size, because the restart
            // picks a size itself. Wireless devices get the size through VSKY by Desc, and SSIDs
            // starting with BH- reopen the BWirelessHelper preview at that size. For USB,
            // Helper.TryPreview is asked to switch, and its callback shows the occupation panel.
            try
            {
                if (this.Helper == null)
                {
                    if (!string.IsNullOrEmpty(this.CurrentDevice?.DeviceId))
                    {
                        await this.Start(this.CurrentDevice.DeviceId);
                        return;
                    }
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    if (this.CurrentDevice?.IsWireless == true)
                    {
                        VSKY.LastVSKY?.SetResolution(resolution.Desc);
                        // The length test means an SSID of exactly BH- does not count; the preview
                        // draws into the main window handle passed as a 32-bit integer.
                        if (this.CurrentDevice.Wlan.SsidName.Length > 3 && this.CurrentDevice.Wlan.SsidName.Substring(0, 3) == "BH-")
                        {
                            var hwnd = new WindowInteropHelper(Application.Current.MainWindow).Handle;
                            BWirelessHelper.OpenWirelessPreview(hwnd.ToInt32(), resolution.Width, resolution.Height, true);
                            return;
                        }
                    }
                    else
                    {
                        // TryPreview is given the panel-showing callback; the panel's retry button
                        // calls ChangeResolution again with the current size.
                        this.PreviewIndex++;
                        this.Helper?.TryPreview(resolution, () =>
                        {
                            this.OccupationPanel.Visibility = Visibility.Visible;
                        });
                    }
                });

            }
            catch (Exception ex)
            {
                LogHelper.Write(ex.Message);
            }


        }

        /// <summary>
        /// 测试是否是占用状态
        /// </summary>
        /// <returns></returns>
        public async Task<bool> TestIsOccupation()
        {

            // Without a helper no capture is open, which is reported as not occupied.
            if (this.Helper == null)
            {
                return false;
            }
            return await this.Helper.TestIsOccupation();
        }

        /// <summary>
        /// Retry button of the busy panel: it hides the panel and re-runs ChangeResolution for the
        /// same size, which asks TryPreview again.
        /// </summary>
        private void Occupation_Click(object sender, RoutedEventArgs e)
        {
            this.OccupationPanel.Visibility = Visibility.Collapsed;
            if (this.CurrentResolution != null)
            {
                ChangeResolution(this.CurrentResolution);
            }
        }

        /// <summary>
        /// Cancel only hides the panel; the preview stays as it is until another device or size is
        /// chosen.
        /// </summary>
        private void Occupation_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.OccupationPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Applies one named setting from CameraSetting to the open USB device through its
        /// VideoDeviceController. Unknown names do nothing, and nothing runs without a helper. Only
        /// ReStartCamera can take long, since its refocus branch waits 7 seconds.
        /// </summary>
        public async void ChangeConstraints(string name)
        {
            if (this.Helper == null)
            {
                return;
            }
            switch (name)
            {
                case "Brightness":

                    this.Helper.Capture.VideoDeviceController.Brightness.TrySetValue(CameraSetting.Brightness);
                    break;
                case "ColorTemperature":
                    // ColorTemperature is written to the device's Hue control.
                    this.Helper.Capture.VideoDeviceController.Hue.TrySetValue(CameraSetting.ColorTemperature);
                    break;
                case "Contrast":
                    this.Helper.Capture.VideoDeviceController.Contrast.TrySetValue(CameraSetting.Contrast);
                    break;
                // Autofocus is switched off first so that the manual focus value is not overridden
                // by the camera.
                case "FocusDistance":
                    this.Helper.Capture.VideoDeviceController.Focus.TrySetAuto(false);
                    this.Helper.Capture.VideoDeviceController.Focus.TrySetValue(CameraSetting.FocusDistance);
                    break;
                // After toggling autofocus, the focus value is read back into CameraSetting
                // through UpdateCameraSetting so the displayed value matches the device.
                case "AutoModeFocusDistance":
                    this.Helper.Capture.VideoDeviceController.Focus.TrySetAuto(CameraSetting.OpenAutoFocusDistance);
                    CameraSetting.UpdateCameraSetting(this.Helper.Capture, "FocusDistance");
                    break;
                // Wireless: the wireless preview is closed and, once the main window has loaded,
                // started again. USB with the autofocus option enabled: autofocus is cycled off
                // and on, or, when the user keeps it off, turned on for 7 seconds and then off
                // again if still wanted off, giving one refocus. USB with the option disabled: the
                // helper is dropped and Start reopens the camera.
                case "ReStartCamera":
                    if (CurrentDevice != null)
                    {
                        if (CurrentDevice.IsWireless)
                        {
                            BWirelessHelper.Dispose();
                            if (Application.Current.MainWindow.IsLoaded)
                            {
                                StartWireless();
                            }
                        }
                        else
                        {
                            if (CameraSetting.EnableAutoFocusDistance)
                            {
                                if (CameraSetting.OpenAutoFocusDistance)
                                {
                                    this.Helper.Capture.VideoDeviceController.Focus.TrySetAuto(false);
                                    this.Helper.Capture.VideoDeviceController.Focus.TrySetAuto(true);
                                }
                                else
                                {
                                    this.Helper.Capture.VideoDeviceController.Focus.TrySetAuto(true);
                                    await Task.Delay(7000);
                                    if (!CameraSetting.OpenAutoFocusDistance)
                                    {
                                        this.Helper.Capture.VideoDeviceController.Focus.TrySetAuto(false);
                                    }
                                }
                            }
                            else
                            {
                                // Assigning null disposes the current helper through the setter;
                                // Start is not awaited, so this method returns while the camera
                                // reopens.
                                this.Helper = null;
                                Start(CurrentDevice.DeviceId);
                            }

                        }
                    }

                    break;
                default: break;
            }
        }

        /// <summary>
        /// Resets brightness, contrast and hue to the defaults the device reports, turns autofocus
        /// on and records true in the INI file, then LoadCapabilities re-reads all values into
        /// CameraSetting; called without isInit, it simply takes the stored true.
        /// </summary>
        public void RestoreConstraints()
        {
            if (this.CurrentDevice == null || this.Helper == null)
            {
                return;
            }
            this.Helper.Capture.VideoDeviceController.Brightness.TrySetValue(this.Helper.Capture.VideoDeviceController.Brightness.Capabilities.Default);
            this.Helper.Capture.VideoDeviceController.Contrast.TrySetValue(this.Helper.Capture.VideoDeviceController.Contrast.Capabilities.Default);
            this.Helper.Capture.VideoDeviceController.Hue.TrySetValue(this.Helper.Capture.VideoDeviceController.Hue.Capabilities.Default);
            this.Helper.Capture.VideoDeviceController.Focus.TrySetAuto(true);
            INIManager.WriteIniData("AutoFocus", CurrentDevice.InitDeviceId, true.ToString(), iniPath);
            LoadCapabilities();
        }
        #region 照片
        /// <summary>
        /// Copies the source's pixels into a new 24-bit bitmap of w by h and rotates it by a
        /// multiple of 90 degrees. The source must be a BitmapSource whose size and 3-byte pixel
        /// layout match w and h, because CopyPixels fills the locked buffer using its stride;
        /// angles that are not multiples of 90 leave the bitmap unrotated.
        /// </summary>
        public static System.Drawing.Bitmap ImageSourceToBitmap(ImageSource imageSource, int w, int h, double angle)
        {
            BitmapSource bs = (BitmapSource)imageSource;
            var m_bitmap = new System.Drawing.Bitmap(w, h);

            var m_imageData = m_bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, m_bitmap.Size), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            bs.CopyPixels(Int32Rect.Empty, m_imageData.Scan0, m_imageData.Height * m_imageData.Stride, m_imageData.Stride);
            m_bitmap.UnlockBits(m_imageData);

            // Normalises the angle into 0 up to 360: -90 becomes 270 and 450 becomes 90.
            if (angle < 0 || angle >= 360)
            {
                angle %= 360;
                if (angle < 0)
                {
                    angle += 360;
                }
            }
            if (angle != 0 && angle % 90 == 0)
            {
                // Rotate90FlipNone turns clockwise, the same direction as a positive WPF
                // RotateTransform angle, so the saved image matches what is shown.
                var rotateType =
                    angle == 90 ? System.Drawing.RotateFlipType.Rotate90FlipNone :
                    angle == 180 ? System.Drawing.RotateFlipType.Rotate180FlipNone : System.Drawing.RotateFlipType.Rotate270FlipNone;
                m_bitmap.RotateFlip(rotateType);
            }
            return m_bitmap;
        }

        /// <summary>
        /// Saves a still as a JPEG in the EvdevexBooth folder of the temp path, named from the day,
        /// hour, minute and second, and passes the path and a thumbnail fitting 285x160 to photo on
        /// the UI thread. Wireless: the displayed frame is copied at the size parsed from
        /// CurrentResolution.Desc. USB: Helper.Photo grabs a frame at that size off the UI thread,
        /// then the keystone warp and the rotation are applied.
        /// </summary>
        public void GetPhoto(Action<string, ImageSource> photo)
        {
            if (this.CurrentDevice != null && this.CurrentDevice.IsWireless)
            {
                this.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        int w = 0;
                        int h = 0;
                        if (this.CurrentResolution != null)
                        {
                            // Desc is split at x: 1920x1080 gives w = 1920 and h = 1080; an
                            // unparsable part leaves 0.
                            var args = CurrentResolution.Desc.Split('x');
                            if (args != null && args.Length == 2)
                            {
                                int.TryParse(args[0], out w);
                                int.TryParse(args[1], out h);
                            }
                        }
                        var angle = this.Rotate.Angle;
                        var bitmap = ImageSourceToBitmap(this.FrameSource.Source, w, h, angle);
                        var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EvdevexBooth");
                        if (!System.IO.Directory.Exists(tempPath))
                        {
                            System.IO.Directory.CreateDirectory(tempPath);
                        }
                        // The file name has only day-of-month and time, for example 14093015.jpg
                        // for the 14th at 09:30:15.
                        var photoPath = System.IO.Path.Combine(tempPath, DateTime.Now.ToString("ddHHmmss") + ".jpg");
                        bitmap.Save(photoPath, ImageFormat.Jpeg);
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        // The decode width fits the thumbnail into 285x160 with aspect kept:
                        // 1600x1200 gives min(0.178, 0.133) = 0.133 and a width of 213, and
                        // 1920x1080 gives 284. The width is read before the bitmap is disposed,
                        // and OnLoad reads the saved file completely during EndInit.
                        bmp.DecodePixelWidth = Convert.ToInt32(bitmap.Width * Math.Min(285d / bitmap.Width, 160d / bitmap.Height));
                        bitmap.Dispose();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.UriSource = new Uri(photoPath);
                        bmp.EndInit();
                        bmp.Freeze();
                        Dispatcher.InvokeAsync(() => { photo?.Invoke(photoPath, bmp); });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Write(ex);
                    }
                });

            }
            else
            {
                // FrameBgr only shows that a USB frame has arrived; the saved image itself comes
                // from Helper.Photo.
                if (this.Helper?.FrameBgr != null && this.Helper.FrameBgr.Width > 0)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        uint w = 0;
                        uint h = 0;
                        if (this.CurrentResolution != null)
                        {
                            var args = CurrentResolution.Desc.Split('x');
                            if (args != null && args.Length == 2)
                            {
                                uint.TryParse(args[0], out w);
                                uint.TryParse(args[1], out h);
                            }
                        }
                        // The rotation angle and the size are read on the UI thread before the
                        // pool work starts, because the Rotate transform belongs to the UI thread.
                        var angle = this.Rotate.Angle;
                        _ = Task.Run(async () =>
                          {
                              var frame = await this.Helper.Photo(w, h);

                              if (frame == null)
                                  return;

                              var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EvdevexBooth");
                              if (!System.IO.Directory.Exists(tempPath))
                              {
                                  System.IO.Directory.CreateDirectory(tempPath);
                              }
                              var photoPath = System.IO.Path.Combine(tempPath, DateTime.Now.ToString("ddHHmmss") + ".jpg");
                              // A 4-channel 8-bit matrix is built from the returned buffer with
                              // Item2 as the row count and Item3 as the column count.
                              Mat frameOut = new Mat(frame.Item2, frame.Item3, MatType.CV_8UC4, frame.Item1);
                              if (this.Helper.IsEvdevexDevice())
                              {
                                  // For Evdevex devices, GetXmlTrapezoidal gives a perspective
                                  // matrix for this size; the frame is warped into a clipWidth by
                                  // clipHeigh image and the unwarped one is released. A null
                                  // matrix leaves the frame unchanged.
                                  this.Helper.GetXmlTrapezoidal((int)w, (int)h, out Mat trapezoidalMat, out float clipWidth, out float clipHeigh);
                                  if (trapezoidalMat != null)
                                  {
                                      Mat trapezoidalMatOut = new Mat();
                                      OpenCvSharp.Cv2.WarpPerspective(frameOut, trapezoidalMatOut,
                                         trapezoidalMat, new OpenCvSharp.Size(clipWidth, clipHeigh), InterpolationFlags.Linear,
                                         BorderTypes.Constant, null);
                                      trapezoidalMat.Dispose();
                                      frameOut.Dispose();
                                      frameOut = trapezoidalMatOut;
                                  }
                              }
                              if (angle < 0 || angle >= 360)
                              {
                                  angle %= 360;
                                  if (angle < 0)
                                  {
                                      angle += 360;
                                  }
                              }
                              // 90 maps to clockwise, 180 to a half turn, and 270 to
                              // counter-clockwise, which equals 270 degrees clockwise; other
                              // angles are saved unrotated.
                              if (angle != 0 && angle % 90 == 0)
                              {
                                  Mat m = new Mat();
                                  var rotateType =
                                      angle == 90 ? RotateFlags.Rotate90Clockwise :
                                  angle == 180 ? RotateFlags.Rotate180 : RotateFlags.Rotate90Counterclockwise;
                                  //Mat结果，结果矩阵，是否顺时针90度的标志位
                                  Cv2.Rotate(frameOut, m, rotateType);
                                  //资源释放
                                  frameOut.Dispose();
                                  frameOut = m;
                              }

                              // The encoder is chosen from the .jpg extension of the path.
                              frameOut.SaveImage(photoPath);
                              Mat resize = new Mat();
                              try
                              {
                                  // The thumbnail is scaled by the same fit-into-285x160 rule as
                                  // in the wireless branch, and it is frozen so the UI thread can
                                  // use it.
                                  var scale = Math.Min(285d / frameOut.Width, 160d / frameOut.Height);
                                  Cv2.Resize(frameOut, resize, new OpenCvSharp.Size(frameOut.Width * scale, frameOut.Height * scale), 0, 0, InterpolationFlags.Linear);
                                  BitmapSource bmp = BitmapSourceConverter.ToBitmapSource(resize);
                                  bmp.Freeze();
                                  frameOut.Dispose();
                                  Dispatcher.InvokeAsync(() => { photo?.Invoke(photoPath, bmp); });
                              }
                              finally
                              {
                                  resize?.Dispose();
                              }
                          });
                    }));
                }
            }
        }
        #endregion

        #region 框边
        /// <summary>
        /// Border detection for framing mode. It grabs a frame at the current size, warps it for
        /// Evdevex devices, asks FramingHelper.FindROI for a region, and shows that crop as a still
        /// picture. An ROI as big as the whole frame counts as nothing found and calls FramingFail;
        /// exceptions do the same.
        /// </summary>
        private async void LoadFraming()
        {
            if (this.Helper == null)
            {
                return;
            }
            if (this.Helper.FrameBgr == null)
            {
                return;
            }
            // Helper.IsFraming is set before the grab; it is cleared again by OnIsFramingChange
            // when framing ends or fails.
            this.Helper.IsFraming = true;
            uint w = 0;
            uint h = 0;
            if (this.CurrentResolution != null)
            {
                var args = CurrentResolution.Desc.Split('x');
                if (args != null && args.Length == 2)
                {
                    uint.TryParse(args[0], out w);
                    uint.TryParse(args[1], out h);
                }
            }
            // Photo is requested at the size parsed from CurrentResolution.Desc; a null result
            // ends the method with IsFraming still true.
            var frame = await this.Helper.Photo(w, h);
            if (frame == null)
            {
                return;
            }
            _ = Task.Run(() =>
             {
                 // Item2 rows and Item3 columns again; GetXmlTrapezoidal below takes the frame's
                 // own width and height, Item3 then Item2, rather than the requested size.
                 var mat = new Mat(frame.Item2, frame.Item3, MatType.CV_8UC4, frame.Item1);
                 try
                 {
                     if (this.Helper.IsEvdevexDevice())
                     {
                         this.Helper.GetXmlTrapezoidal(frame.Item3, frame.Item2, out Mat trapezoidalMat, out float clipWidth, out float clipHeigh);
                         if (trapezoidalMat != null)
                         {
                             Mat trapezoidalMatOut = new Mat();
                             OpenCvSharp.Cv2.WarpPerspective(mat, trapezoidalMatOut,
                                trapezoidalMat, new OpenCvSharp.Size(clipWidth, clipHeigh), InterpolationFlags.Linear,
                                BorderTypes.Constant, null);
                             trapezoidalMat.Dispose();
                             mat.Dispose();
                             mat = trapezoidalMatOut;
                         }
                     }
                     using (var mRoi = FramingHelper.FindROI(mat))
                     {
                         // An ROI equal in size to the whole frame means FindROI found no smaller
                         // region.
                         if (mRoi.Width == mat.Width && mRoi.Height == mat.Height)
                         {
                             FramingFail();
                             return;
                         }

                         using (var matCvtColor = new Mat())
                         {
                             // BGRA is reduced to BGR and encoded as PNG in memory. OnLoad decodes
                             // during EndInit so the stream can be disposed immediately, and the
                             // frozen image can be handed to the UI thread.
                             OpenCvSharp.Cv2.CvtColor(mRoi, matCvtColor, ColorConversionCodes.BGRA2BGR);

                             using (var stream = matCvtColor.ToMemoryStream(".png"))
                             {
                                 var source = new BitmapImage();
                                 source.BeginInit();
                                 source.StreamSource = stream;
                                 source.CacheOption = BitmapCacheOption.OnLoad;
                                 source.EndInit();
                                 source.Freeze();
                                 Dispatcher.BeginInvoke(new Action(() => this.FrameSource.Source = source));
                             }
                         }
                     }
                 }
                 catch (Exception ex)
                 {
                     Console.WriteLine(ex);
                     FramingFail();
                     return;
                 }
                 finally
                 {
                     mat.Dispose();
                 }
             });

        }
        /// <summary>
        /// Same pipeline as LoadFraming, but without setting Helper.IsFraming. It expects Helper to
        /// be present, since Photo is called on it directly.
        /// </summary>
        private async void LoadFramingWireless()
        {
            uint w = 0;
            uint h = 0;
            if (this.CurrentResolution != null)
            {
                var args = CurrentResolution.Desc.Split('x');
                if (args != null && args.Length == 2)
                {
                    uint.TryParse(args[0], out w);
                    uint.TryParse(args[1], out h);
                }
            }

            var frame = await this.Helper.Photo(w, h);
            if (frame == null)
            {
                return;
            }
            _ = Task.Run(() =>
            {
                var mat = new Mat(frame.Item2, frame.Item3, MatType.CV_8UC4, frame.Item1);
                try
                {
                    if (this.Helper.IsEvdevexDevice())
                    {
                        this.Helper.GetXmlTrapezoidal(frame.Item3, frame.Item2, out Mat trapezoidalMat, out float clipWidth, out float clipHeigh);
                        if (trapezoidalMat != null)
                        {
                            Mat trapezoidalMatOut = new Mat();
                            OpenCvSharp.Cv2.WarpPerspective(mat, trapezoidalMatOut,
                               trapezoidalMat, new OpenCvSharp.Size(clipWidth, clipHeigh), InterpolationFlags.Linear,
                               BorderTypes.Constant, null);
                            trapezoidalMat.Dispose();
                            mat.Dispose();
                            mat = trapezoidalMatOut;
                        }
                    }
                    using (var mRoi = FramingHelper.FindROI(mat))
                    {
                        if (mRoi.Width == mat.Width && mRoi.Height == mat.Height)
                        {
                            FramingFail();
                            return;
                        }

                        using (var matCvtColor = new Mat())
                        {
                            OpenCvSharp.Cv2.CvtColor(mRoi, matCvtColor, ColorConversionCodes.BGRA2BGR);

                            using (var stream = matCvtColor.ToMemoryStream(".png"))
                            {
                                var source = new BitmapImage();
                                source.BeginInit();
                                source.StreamSource = stream;
                                source.CacheOption = BitmapCacheOption.OnLoad;
                                source.EndInit();
                                source.Freeze();
                                Dispatcher.BeginInvoke(new Action(() => this.FrameSource.Source = source));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    FramingFail();
                    return;
                }
                finally
                {
                    mat.Dispose();
                }
            });
        }

        /// <summary>
        /// Resets IsFraming on the UI thread, which through OnIsFramingChange restores the live
        /// frame. It then calls a public parameterless FramingFailTip method on the DataContext
        /// through reflection when one exists, so that the view model can react without this
        /// control knowing its type.
        /// </summary>
        private void FramingFail()
        {
            Dispatcher.InvokeAsync(() =>
            {
                this.IsFraming = false;
                // Any DataContext without such a method, or a null DataContext, makes the failure
                // silent apart from the reset.
                var mi = this.DataContext?.GetType().GetMethod("FramingFailTip");
                if (mi == null)
                {
                    return;
                }
                mi.Invoke(this.DataContext, null);
            });

        }
        #endregion

        #region 补光灯

        /// <summary>
        /// Sets the fill light through the DirectShow backlight-compensation property, only for
        /// device IDs containing one of two VID/PID pairs. On the first matching video input, a
        /// differing value is first reset to 0, then up to ten times the value is read and the
        /// target written, 20 ms apart, until the read-back matches. COM objects are released
        /// afterwards, and errors are logged.
        /// </summary>
        private async void ControlFillLight()
        {
            if (CurrentDevice == null || string.IsNullOrEmpty(CurrentDevice.DeviceId))
            {
                return;
            }
            if (!CurrentDevice.DeviceId.ToUpper().Contains("VID_0C45&PID_636D") && !CurrentDevice.DeviceId.ToUpper().Contains("VID_E001&PID_1BCF"))
            {
                return;
            }
            try
            {
                // Level 0 maps to 12 and any other level n to n + 8, so the default level 1 writes
                // 9.
                int level = this.FillLightLevel == 0 ? 12 : FillLightLevel + 8;

                // DirectShow is matched by DevicePath, independently of the MediaCapture ID, using
                // the same VID/PID substrings.
                var dsDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                for (int i = 0; i < dsDevices.Length; i++)
                {
                    var dsDevice = dsDevices[i];
                    if (dsDevice.DevicePath.ToUpper().Contains("VID_0C45&PID_636D") || dsDevice.DevicePath.ToUpper().Contains("VID_E001&PID_1BCF"))
                    {
                        Guid baseFilter = typeof(IBaseFilter).GUID;
                        dsDevice.Mon.BindToObject(null, null, ref baseFilter, out object source);
                        var videoProcAmp = source as IAMVideoProcAmp;
                        if (videoProcAmp != null)
                        {
                            // Value and flags are read; only the value is compared with the target
                            // level.
                            videoProcAmp.Get(VideoProcAmpProperty.Backlight_Compensation, out int curVal, out var _);
                            if (curVal != level)
                            {
                                videoProcAmp.Set(VideoProcAmpProperty.Backlight_Compensation, 0, VideoProcAmpFlags.Auto);
                            }
                            // At most ten attempts, about 200 ms in total; if the device never
                            // reports the target, the loop simply ends.
                            for (int j = 0; j < 10; j++)
                            {
                                videoProcAmp.Get(VideoProcAmpProperty.Backlight_Compensation, out curVal, out var _);
                                if (curVal == level)
                                {
                                    break;
                                }
                                if (curVal != level)
                                {
                                    videoProcAmp.Set(VideoProcAmpProperty.Backlight_Compensation, level, VideoProcAmpFlags.Auto);
                                }
                                await Task.Delay(20);
                            }
                        }
                        // The bound filter is released right after use and the loop stops at the
                        // first matching device; every moniker, including those of non-matching
                        // devices, is released below.
                        videoProcAmp = null;
                        Marshal.ReleaseComObject(source);
                        break;
                    }
                }
                foreach (var dsDevice in dsDevices)
                {
                    Marshal.ReleaseComObject(dsDevice.Mon);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
            }
        }
        #endregion

        #region 手机摄像头（无线）

        /// <summary>
        /// Starts the preview for the selected wireless device and needs a non-empty SSID. SSIDs
        /// starting with BH- use BWirelessHelper, which draws into the main window handle at
        /// 1920x1080 while the WPF image is hidden. Any other SSID starts a VSKY session at the
        /// current Desc or 3264x2448, and its callback rebuilds ResolutionList from the sizes it
        /// reports.
        /// </summary>
        public void StartWireless()
        {
            if (this.CurrentDevice == null || !this.CurrentDevice.IsWireless || this.CurrentDevice.Wlan == null || string.IsNullOrEmpty(this.CurrentDevice.Wlan.SsidName))
            {
                return;
            }
            // Any VSKY session is ended first and the WPF image is emptied, so only the native
            // preview is visible.
            if (this.CurrentDevice.Wlan.SsidName.Length > 3 && this.CurrentDevice.Wlan.SsidName.Substring(0, 3) == "BH-")
            {
                VSKY.LastVSKY?.Dispose();
                this.FrameSource.Source = null;
                var hwnd = new WindowInteropHelper(Application.Current.MainWindow).Handle;
                BWirelessHelper.OpenWirelessPreview(hwnd.ToInt32(), 1920, 1080, false);
                this.FrameSource.Visibility = Visibility.Hidden;
            }
            else
            {
                // The first callback receives the reported size list; an empty list leaves
                // ResolutionList as it was. The lock callback does nothing.
                var vsky = new VSKY(this, (list) =>
                {
                    if (list.Any())
                    {
                        Dispatcher.InvokeAsync(() =>
                        {
                            var currentRes = this.CurrentResolution;
                            this.ResolutionList.Clear();
                            foreach (var item in list)
                            {
                                // Each size string is split at its first x: 1280x720 gives 1280
                                // and 720; entries without x are skipped.
                                var index = item.Size.IndexOf('x');
                                if (index >= 0)
                                {
                                    int w = Convert.ToInt32(item.Size.Substring(0, index));
                                    int h = Convert.ToInt32(item.Size.Substring(index + 1, item.Size.Length - index - 1));
                                    // The existing CurrentResolution instance is reused when a
                                    // reported size matches it, so the Contains test below finds
                                    // it and the selection stays without another resolution
                                    // change. Otherwise the first reported size is selected.
                                    if (currentRes != null && currentRes.Width == w && currentRes.Height == h)
                                    {
                                        this.ResolutionList.Add(currentRes);
                                    }
                                    else
                                    {
                                        this.ResolutionList.Add(new Resolution(w, h));
                                    }
                                }

                            }
                            if (currentRes == null || !ResolutionList.Contains(currentRes))
                            {
                                this.CurrentResolution = this.ResolutionList.First();
                            }
                            else
                            {
                                if (this.CurrentResolution == null)
                                {
                                    this.CurrentResolution = currentRes;
                                }
                            }
                        });
                    }
                }, (lockSucc) => { });
                // The session asks for the current Desc, or 3264x2448 when no resolution is set.
                vsky.Start(this.CurrentResolution?.Desc ?? "3264x2448");
            }
        }

        /// <summary>
        /// Paints one JSON-encoded WirelessFrame into a reused WriteableBitmap. Frames are dropped
        /// while IsLocked, so a locked picture stays still, and while BWirelessHelper.IsChanging.
        /// Parse errors are logged.
        /// </summary>
        public void SetFrameByWireless(string msg)
        {
            if (this.IsLocked)
                return;
            try
            {
                var frame = JsonConvert.DeserializeObject<WirelessFrame>(msg);
                if (frame == null)
                {
                    return;
                }


                this.Dispatcher.InvokeAsync(() =>
                {
                    if (BWirelessHelper.IsChanging)
                    {
                        return;
                    }
                    this.FrameSource.Visibility = Visibility.Visible;
                    // A new Bgr24 bitmap at 96 dpi is made only when none is shown or the frame
                    // size changed; otherwise the same bitmap is rewritten in place.
                    if (!(this.FrameSource.Source is WriteableBitmap bitmap) || bitmap.Width != frame.Width || bitmap.Height != frame.Height)
                    {
                        bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, System.Windows.Media.PixelFormats.Bgr24, BitmapPalettes.WebPaletteTransparent);
                        this.FrameSource.Source = bitmap;
                    }
                    // TryLock with a zero timeout skips the frame instead of waiting. Data must
                    // hold Width * 3 bytes per row, for example 5760 bytes per row at 1920 wide.
                    if (bitmap.TryLock(TimeSpan.Zero))
                    {
                        try
                        {
                            var dirtyRect = new Int32Rect(0, 0, frame.Width, frame.Height);
                            bitmap.WritePixels(dirtyRect, frame.Data, frame.Width * 3, 0);
                            bitmap.AddDirtyRect(dirtyRect);
                        }
                        finally
                        {
                            bitmap.Unlock();
                        }
                    }
                });
                return;
            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
            }
        }

        /// <summary>
        /// Replaces ResolutionList with the deserialized sizes, widest first and one per Desc, and
        /// selects the first item in the order received, not in the sorted order. A list of one
        /// entry or none is ignored.
        /// </summary>
        public void SetResolutionByWireless(string json)
        {
            try
            {

                var resolutionList = JsonConvert.DeserializeObject<List<Resolution>>(json);
                // More than one entry is required, so a single reported size leaves the list and
                // selection unchanged.
                if (resolutionList != null && resolutionList.Count > 1)
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        this.ResolutionList.Clear();
                        foreach (var item in resolutionList.OrderByDescending(x => x.Width))
                        {
                            if (!this.ResolutionList.Any(x => x.Desc.Equals(item.Desc)))
                            {
                                this.ResolutionList.Add(item);
                            }
                        }
                        // Assigning CurrentResolution triggers ChangeResolution, which sends the
                        // Desc to VSKY for wireless devices.
                        CurrentResolution = resolutionList.First();
                    });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
            }
        }
        #endregion

        /// <summary>
        /// True while more than one contact takes part in a manipulation. The drag loops stop when
        /// it is set, so a pinch does not also pan.
        /// </summary>
        private bool isManipulation;

        /// <summary>
        /// Ignored while the ink canvas is in a drawing mode, so touches that draw do not count as
        /// a pinch.
        /// </summary>
        private void CameraPanel_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            if (ink.InkMode != ElecInkMode.None)
            {
                return;
            }
            isManipulation = e.Manipulators.Count() > 1;
        }

        /// <summary>
        /// Throttle: set during a pinch step and cleared 50 ms later, so deltas arriving in between
        /// are dropped, not queued.
        /// </summary>
        private bool isManipulating = false;
        /// <summary>
        /// Pinch zoom. The scale is multiplied by the delta, a step that would go below 0.3 on
        /// either axis is refused, and the strokes are scaled by the same ratio about the picture
        /// centre in ink coordinates. From 1.0 with a delta of 1.1 the scale becomes 1.1 and the
        /// strokes grow by 1.1 around that point.
        /// </summary>
        private async void CameraPanel_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (ink.InkMode != ElecInkMode.None || isManipulating)
            {
                return;
            }
            e.Handled = true;
            isManipulation = e.Manipulators.Count() > 1;
            if (isManipulation)
            {
                var scaleX = Scale.ScaleX * e.DeltaManipulation.Scale.X;
                var scaleY = Scale.ScaleY * e.DeltaManipulation.Scale.Y;
                if (scaleX < 0.3 || scaleY < 0.3)
                {
                    return;
                }
                isManipulating = true;
                var rectifyX = scaleX / Scale.ScaleX;
                var rectifyY = scaleY / Scale.ScaleY;
                Scale.ScaleX = scaleX;
                Scale.ScaleY = scaleY;
                UpdateScaleTimer();
                // The picture centre is mapped into ink coordinates, so strokes scale about the
                // same point as the picture.
                var point = this.FrameSource.TranslatePoint(new Point(this.FrameSource.ActualWidth / 2, this.FrameSource.ActualHeight / 2), ink);

                var mat = new Matrix();
                mat.ScaleAt(rectifyX, rectifyY, point.X, point.Y);
                ink.Strokes.Transform(mat, true);
                await Task.Delay(50);
                isManipulating = false;
            }
        }

        /// <summary>
        /// Refreshes the multi-contact flag when the manipulation ends, which lets later
        /// single-finger drags pan again.
        /// </summary>
        private void CameraPanel_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (ink.InkMode != ElecInkMode.None) return;

            isManipulation = e.Manipulators.Count() > 1;
        }

        /// <summary>
        /// Shows the zoom as a whole percentage of ScaleX, for example 1.25 as 125%, and restarts
        /// the hide timer.
        /// </summary>
        private void UpdateScaleTimer()
        {
            this.timer.Stop();
            this.scale.Text = $"{this.Scale.ScaleX * 100:f0}%";
            this.scaleTip.Visibility = Visibility.Visible;
            this.timer.Start();
        }

        /// <summary>
        /// Adds d degrees to the picture rotation, or resets it to 0 when d is 0, and stores the
        /// new angle per VID/PID in the INI file. In finally the strokes are rotated by the actual
        /// change about the picture centre, so they follow the picture even if saving fails. The
        /// angle is not normalised: four calls with 90 leave 360.
        /// </summary>
        public void RotatePhoto(double d)
        {


            double angle = this.Rotate.Angle;
            // The centre is taken before the angle changes; rotating about the centre keeps that
            // point in place.
            var point = this.FrameSource.TranslatePoint(new Point(this.FrameSource.ActualWidth / 2, this.FrameSource.ActualHeight / 2), ink);
            try
            {
                if (d == 0)
                {
                    this.Rotate.Angle = 0;

                }
                else
                {
                    this.Rotate.Angle += d;

                }
                if (CurrentDevice != null && !string.IsNullOrEmpty(CurrentDevice.PID))
                {
                    string key = "vid_" + CurrentDevice.VID.ToLower() + "&pid_" + CurrentDevice.PID.ToLower();
                    string ini = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    ini = Path.Combine(ini, "Evdevex", "EvdevexBooth", "evdevexBooth.ini");
                    INIManager.CreateFile(ini);
                    INIManager.WriteIniData("Rotate", key, Rotate.Angle.ToString(), ini);
                }
            }
            finally
            {
                // Only a real change moves the strokes: rotating from 90 by -90 turns them by -90
                // about the centre.
                if (angle != this.Rotate.Angle)
                {
                    Matrix mat = new Matrix();
                    mat.RotateAt(this.Rotate.Angle - angle, point.X, point.Y);

                    this.ink.Strokes.Transform(mat, true);
                }
            }
        }

        /// <summary>
        /// Adds d to both scale factors with a floor of 0.3, or resets both to 1 when d is 0, then
        /// scales the strokes by new over old about the picture centre. From 0.4 with d = -0.2 the
        /// scale becomes 0.3 and the strokes shrink by 0.75.
        /// </summary>
        public void ScalePhoto(double d)
        {
            var scaleX = Scale.ScaleX;
            var scaleY = Scale.ScaleY;
            var point = this.FrameSource.TranslatePoint(new Point(this.FrameSource.ActualWidth / 2, this.FrameSource.ActualHeight / 2), ink);
            try
            {
                // The early return on reset still passes through finally, so strokes are rescaled
                // too: from 2.0 back to 1 they shrink by half.
                if (d == 0)
                {
                    Scale.ScaleX = 1;
                    Scale.ScaleY = 1;
                    return;
                }
                var tempScaleX = Scale.ScaleX + d;
                var tempScaleY = Scale.ScaleY + d;
                Scale.ScaleX = tempScaleX < 0.3 ? 0.3 : tempScaleX;
                Scale.ScaleY = tempScaleY < 0.3 ? 0.3 : tempScaleY;
            }
            finally
            {
                // The old factors were captured before the change, and the ratio of new to old
                // keeps the strokes in step with the picture.
                if (scaleX != Scale.ScaleX || scaleY != Scale.ScaleY)
                {
                    Matrix mat = new Matrix();
                    mat.ScaleAt(Scale.ScaleX / scaleX, Scale.ScaleY / scaleY, point.X, point.Y);
                    ink.Strokes.Transform(mat, true);
                }
                UpdateScaleTimer();
            }
        }

        /// <summary>
        /// Returns the current ScaleX and ScaleY as a Point, the form SetScalePhoto takes back.
        /// </summary>
        public Point GetScalePhoto()
        {
            return new Point(Scale.ScaleX, Scale.ScaleY);
        }

        /// <summary>
        /// Applies a saved scale plus d, with a floor of 0.3, and moves the strokes by its ratio to
        /// the current scale before storing it, so GetScalePhoto followed later by SetScalePhoto(p,
        /// 0) restores a zoom with the strokes in step.
        /// </summary>
        public void SetScalePhoto(Point scale, double d)
        {
            var point = this.FrameSource.TranslatePoint(new Point(this.FrameSource.ActualWidth / 2, this.FrameSource.ActualHeight / 2), ink);
            try
            {

                var tempScaleX = scale.X + d;
                var tempScaleY = scale.Y + d;
                scale.X = tempScaleX < 0.3 ? 0.3 : tempScaleX;
                scale.Y = tempScaleY < 0.3 ? 0.3 : tempScaleY;
            }
            finally
            {
                if (scale.X != Scale.ScaleX || scale.Y != Scale.ScaleY)
                {
                    Matrix mat = new Matrix();
                    mat.ScaleAt(scale.X / Scale.ScaleX, scale.Y / Scale.ScaleY, point.X, point.Y);
                    ink.Strokes.Transform(mat, true);
                    Scale.ScaleX = scale.X;
                    Scale.ScaleY = scale.Y;
                }
                UpdateScaleTimer();
            }
        }

        /// <summary>
        /// Keeps the strokes centred when the control is resized by shifting them by half the size
        /// change: from 800x600 to 1000x700 they move by (100, 50). It is skipped while either size
        /// is below 100, the picture is narrower than 100, or there are no strokes.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            if (sizeInfo.NewSize.Width < 100 ||
                sizeInfo.PreviousSize.Width < 100 ||
                 sizeInfo.NewSize.Height < 100 ||
                sizeInfo.PreviousSize.Height < 100 ||
                this.FrameSource.ActualWidth < 100 ||
                this.ink.Strokes.Count == 0)
                return;
            var scale = Math.Min(sizeInfo.PreviousSize.Width / this.FrameSource.ActualWidth,
                sizeInfo.PreviousSize.Height / this.FrameSource.ActualHeight);
            scale = 1d / scale;
            // Translate appears on both sides and cancels out, so the shift is (NewSize -
            // PreviousSize) / 2.
            var lastCenter = new Point(
                sizeInfo.PreviousSize.Width / 2 + this.Translate.X,
                sizeInfo.PreviousSize.Height / 2 + this.Translate.Y);
            Matrix mat = new Matrix();
            mat.Translate(
                sizeInfo.NewSize.Width / 2 + this.Translate.X - lastCenter.X,
                sizeInfo.NewSize.Height / 2 + this.Translate.Y - lastCenter.Y);
            this.ink.Strokes.Transform(mat, true);
        }

        /// <summary>
        /// Pans by polling every 20 ms instead of handling move events. Each step adds the pointer
        /// movement to Translate, clamped to half the picture size times the larger scale, and
        /// shifts the strokes by the clamped amount. Stylus-raised clicks are ignored, and the loop
        /// ends on release, in ink mode, during a pinch, or when a newer press starts.
        /// </summary>
        private async void CameraPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null)
            {
                return;
            }
            var prev = e.GetPosition(this.CameraPanel);
            var scale = Math.Max(this.Scale.ScaleX, this.Scale.ScaleY);
            var mouseIndex = ++this.mouseIndex;
            // Pan limits: an 800-wide picture at scale 1.5 may be offset by at most 600 either
            // way; they are fixed for the whole drag.
            var maxX = (this.FrameSource.ActualWidth / 2) * scale;
            var maxY = (this.FrameSource.ActualHeight / 2) * scale;
            while (true)
            {
                await Task.Delay(20);
                // The wait comes first, so the first movement is read 20 ms after the press; e
                // keeps reporting the live button state and position.
                if (ink.InkMode != ElecInkMode.None || isManipulation || mouseIndex != this.mouseIndex || e.LeftButton != MouseButtonState.Pressed) break;
                var point = e.GetPosition(this.CameraPanel);
                var deltaX = point.X - prev.X;
                var deltaY = point.Y - prev.Y;
                if (deltaX == 0 && deltaY == 0)
                    continue;

                var x = Translate.X + deltaX;
                var y = Translate.Y + deltaY;
                if (x > maxX)
                {
                    x = maxX;
                }
                else if (x < -maxX)
                {
                    x = -maxX;
                }
                if (y > maxY)
                {
                    y = maxY;
                }
                else if (y < -maxY)
                {
                    y = -maxY;
                }
                // The deltas are recomputed from the clamped position, so at a limit the strokes
                // stop exactly where the picture stops.
                deltaX = x - Translate.X;
                deltaY = y - Translate.Y;
                Translate.X = x;
                Translate.Y = y;
                var mat = new Matrix();
                mat.Translate(deltaX, deltaY);
                this.ink.Strokes.Transform(mat, false);
                prev = point;
            }
        }

        /// <summary>
        /// Touch version of the mouse pan, with the same 20 ms polling, limits and generation
        /// check. It ends when the touch point is gone or lifted, or when the touch device is no
        /// longer active.
        /// </summary>
        private async void CameraPanel_TouchDown(object sender, TouchEventArgs e)
        {
            var prev = e.GetTouchPoint(this.CameraPanel).Position;
            var scale = Math.Max(this.Scale.ScaleX, this.Scale.ScaleY);
            var mouseIndex = ++this.mouseIndex;
            var maxX = (this.FrameSource.ActualWidth / 2) * scale;
            var maxY = (this.FrameSource.ActualHeight / 2) * scale;
            while (true)
            {
                var point = e.GetTouchPoint(this.CameraPanel);
                // Checked before the wait, so a lift between steps ends the loop on the next pass.
                if (point == null || point.Action == TouchAction.Up)
                    break;
                await Task.Delay(20);
                if (ink.InkMode != ElecInkMode.None || isManipulation || mouseIndex != this.mouseIndex || !e.TouchDevice.IsActive) break;
                var pos = e.GetTouchPoint(this.CameraPanel).Position;
                var deltaX = pos.X - prev.X;
                var deltaY = pos.Y - prev.Y;
                if (deltaX == 0 && deltaY == 0)
                    continue;

                var x = Translate.X + deltaX;
                var y = Translate.Y + deltaY;
                if (x > maxX)
                {
                    x = maxX;
                }
                else if (x < -maxX)
                {
                    x = -maxX;
                }
                if (y > maxY)
                {
                    y = maxY;
                }
                else if (y < -maxY)
                {
                    y = -maxY;
                }
                deltaX = x - Translate.X;
                deltaY = y - Translate.Y;
                Translate.X = x;
                Translate.Y = y;
                var mat = new Matrix();
                mat.Translate(deltaX, deltaY);
                this.ink.Strokes.Transform(mat, true);
                prev = pos;
            }
        }

        /// <summary>
        /// Right-button presses are marked handled during tunnelling, so they do not reach the ink
        /// canvas or other children.
        /// </summary>
        private void CameraPanel_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Clearing is queued on the UI thread, so this can be called from any thread.
        /// </summary>
        public void ClearStroke()
        {
            Dispatcher.InvokeAsync(() => this.ink.Strokes.Clear());
        }

        #region 鼠标按下的效果

        /// <summary>
        /// 鼠标按下的开始动画
        /// </summary>
        private void BeginFocusAnimation()
        {
            // Attaches a FocusEffect and animates its Offset from 0 to 10 and back, one second
            // each way through AutoReverse. On completion the storyboard is removed and the effect
            // detached, so the picture returns to normal.
            FrameSource.Effect = new Evdevex.Helper.Effects.FocusEffect();
            var sb = new Storyboard();

            var da = new DoubleAnimation() { From = 0, To = 10, AutoReverse = true, Duration = TimeSpan.FromSeconds(1), FillBehavior = FillBehavior.Stop };
            Storyboard.SetTarget(da, FrameSource);
            var dp = new[] { UIElement.EffectProperty, Evdevex.Helper.Effects.FocusEffect.OffsetProperty };
            Storyboard.SetTargetProperty(da, new PropertyPath("(0).(1)", dp));
            sb.Children.Add(da);
            sb.Completed += (s, e) =>
            {
                sb.Remove(FrameSource);
                FrameSource.Effect = null;
            };
            sb.Begin();
        }

        #endregion
        /// <summary>
        /// Marks touches on the button handled, so bubbling TouchDown handlers further up, such as
        /// the panel's pan handler, skip them unless registered for handled events.
        /// </summary>
        private void Button_TouchDown(object sender, TouchEventArgs e)
        {
            e.Handled = true;
        }

        private void FrameSource_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
