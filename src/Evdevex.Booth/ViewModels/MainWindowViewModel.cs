/*
 * Drives the booth's main window. It keeps a newest-first list of captured or imported photos and
 * fills up to five comparison slots from the checked ones. It sends ink, rotation, scaling and
 * stroke clearing to whichever camera or comparison control SelectedIndex and IsShowMain select.
 * Photos enter through OnSnapshot or OnAddPhoto. Checking them goes through OnSelectPhoto, and
 * GetScreen or GetScreens turn the selection into the controls to act on. A 10-second timer
 * watches the frame state that CaptureHelper reports, and together with Restore it raises the
 * restore dialog or error tip when frames stop or no device is present. The same class saves and
 * shares marked photos, sends them to an external whiteboard process, checks for updates, installs
 * a PPT helper, and keeps wireless entries in View.Camera's device lists.
 */
using Evdevex.Camera;
using Evdevex.Camera.Helper;
using Evdevex.Camera.Models;
using Evdevex.Controls;
using Evdevex.Core;
using Evdevex.Helper;
using Evdevex.Language;
using Evdevex.WenApi;
using Microsoft.Win32;
using ServiceStack;
using ServiceStack.Text;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Image = System.Drawing.Image;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Timer = System.Timers.Timer;

namespace Evdevex.Booth.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why OnTick sends
        /// every UI action through the dispatcher.
        /// </summary>
        private Timer Timer = new Timer();
        /// <summary>
        /// The window whose named controls (Camera, Contrast0 to Contrast5, TmpInk, UniformView)
        /// this view model drives directly. It is assigned once in the constructor and must already
        /// hold a built Camera at that point.
        /// </summary>
        private readonly MainWindow View;
        /// <summary>
        /// Last frame-source state reported by CaptureHelper.OnFrameSourceState. OnTick reads it
        /// every 10 s and resets it to -1, so a -1 seen at the next tick means no state arrived
        /// during the whole interval.
        /// </summary>
        private int renderState;
        /// <summary>
        /// Per-user INI that holds the saved eraser width under section Board, key EraserWidth. It
        /// is a separate file from the per-process INI that INIManager.CurrentProcessIniPath
        /// returns in OnAddPhoto and the PPT helper code.
        /// </summary>
        private string iniPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evdevex", "EvdevexBooth", "evdevexBooth.ini");

        #region 擦除属性

        /// <summary>
        /// Default width, in the same units that CanvasManager.UpdateEraserSize receives.
        /// InitEraserWidth replaces it when the INI holds a value that parses.
        /// </summary>
        private double eraserWidth = 76.2;

        public double EraserWidth
        {
            get => eraserWidth;
            set
            {
                // Math.Round to one decimal uses the default round-half-to-even rule, so 76.26
                // becomes 76.3 and 76.25 becomes 76.2. SaveAndUpdateEraserWidth later writes this
                // rounded value to the INI.
                eraserWidth = Math.Round(value, 1);
                RaisePropertyChanged("EraserWidth");
            }
        }

        #endregion

        #region 属性

        #region 拍照属性

        /// <summary>
        /// New items are inserted at index 0, so the list runs from newest to oldest. Order numbers
        /// are assigned so that the front item carries the highest number.
        /// </summary>
        private ObservableCollection<Photo> _photoList = new ObservableCollection<Photo>();
        /// <summary>
        /// Photos checked for comparison, in the order they were checked; slots 0 to 4 back
        /// ContrastImage1 to ContrastImage5. A plain List raises no notifications, so every change
        /// is followed by RaisePropertyChanged for all five ContrastImage properties.
        /// </summary>
        private readonly List<Photo> _contrastImage = new List<Photo>();
        private int _photoTabIndex;
        private bool _isOpenPhoto;
        private bool _isOpenSaveImage;
        private bool _isContrast;
        private int _inkMode = 1;
        private int _planSaveImageCount;
        private bool _isShowMain = true;
        private bool _isShowPhotoImage;
        private Photo _photoImage;
        private Photo _seat;
        private int _selectedIndex;
        private double _qRCodeProgressValue;
        private int _waitQRCode;
        private int _showQRCode;
        private ImageSource _qRCodeImg;

        public ObservableCollection<Photo> PhotoList
        {
            get => _photoList;
            set
            {
                _photoList = value;
                RaisePropertyChanged("PhotoList");
            }
        }

        public int PhotoTabIndex
        {
            get => _photoTabIndex;
            set
            {
                _photoTabIndex = value;
                RaisePropertyChanged("PhotoTabIndex");
            }
        }

        public bool IsOpenPhoto
        {
            get => _isOpenPhoto;
            set
            {
                _isOpenPhoto = value;
                RaisePropertyChanged("IsOpenPhoto");
                if (_isOpenPhoto)
                {
                    // Each time the panel opens, the thumbnail refresh callback runs if one is
                    // registered.
                    CaptureHelper.UpdatePhotoThum?.Invoke();
                }
            }
        }

        public bool IsOpenSaveImage
        {
            get => _isOpenSaveImage;
            set
            {
                _isOpenSaveImage = value;
                RaisePropertyChanged("IsOpenSaveImage");
            }
        }

        public bool IsContrast
        {
            get => _isContrast;
            set
            {
                _isContrast = value;
                RaisePropertyChanged("IsContrast");
            }
        }

        /// <summary>
        /// Returns the first checked photo, or null when none is checked. ContrastImage2 to
        /// ContrastImage5 follow the same pattern for slots 1 to 4, so a slot reads null until that
        /// many photos are checked.
        /// </summary>
        public Photo ContrastImage1
        {
            get
            {
                if (_contrastImage.Count <= 0)
                {
                    return null;
                }

                return _contrastImage[0];
            }
        }

        public Photo ContrastImage2
        {
            get
            {
                if (_contrastImage.Count <= 1)
                {
                    return null;
                }

                return _contrastImage[1];
            }
        }

        public Photo ContrastImage3
        {
            get
            {
                if (_contrastImage.Count <= 2)
                {
                    return null;
                }

                return _contrastImage[2];
            }
        }

        public Photo ContrastImage4
        {
            get
            {
                if (_contrastImage.Count <= 3)
                {
                    return null;
                }

                return _contrastImage[3];
            }
        }

        public Photo ContrastImage5
        {
            get
            {
                if (_contrastImage.Count <= 4)
                {
                    return null;
                }

                return _contrastImage[4];
            }
        }

        /// <summary>
        /// A 1-based mode for the UI. The setter passes value − 1 to SwitchInkModel, which casts it
        /// to ElecInkMode, so InkMode 1 becomes the enum value 0.
        /// </summary>
        public int InkMode
        {
            get => _inkMode;
            set
            {
                _inkMode = value;
                RaisePropertyChanged("InkMode");
                SwitchInkModel(value - 1);
            }
        }

        public int PlanSaveImageCount
        {
            get => _planSaveImageCount;
            set
            {
                _planSaveImageCount = value;
                RaisePropertyChanged("PlanSaveImageCount");
                // AllPlanSaveImage is computed from this count, so its change must be raised here
                // whenever the count moves.
                RaisePropertyChanged("AllPlanSaveImage");
            }
        }

        /// <summary>
        /// True only when at least one photo is marked and every photo in PhotoList is marked; an
        /// empty list gives false because of the &gt; 0 test. Example: 3 photos with 3 marked gives
        /// true, and 3 with 2 marked gives false.
        /// </summary>
        public bool AllPlanSaveImage => PlanSaveImageCount > 0 && PlanSaveImageCount == PhotoList.Count;

        public bool IsShowMain
        {
            get => _isShowMain;
            set
            {
                _isShowMain = value;
                RaisePropertyChanged("IsShowMain");
                // Switching views also moves the active ink canvas. It goes to the live camera
                // canvas when the main view is shown, and otherwise to Contrast0, which displays
                // the single photo opened by OnShowPhoto.
                CanvasManager.ActivateElecCanvas(_isShowMain ? View.Camera.GetElecCanvas() : View.Contrast0.GetElecCanvas());
            }
        }

        public bool IsShowPhotoImage
        {
            get => _isShowPhotoImage;
            set
            {
                _isShowPhotoImage = value;
                RaisePropertyChanged("IsShowPhotoImage");
                // Only the change to true acts: ink goes to the shared TmpInk canvas and the
                // camera scale is reset. Setting false leaves the active canvas alone, so callers
                // that need the camera canvas back activate it themselves, as OnSelectPhoto and
                // OnFullScreen5 do.
                if (_isShowPhotoImage)
                {
                    CanvasManager.ActivateElecCanvas(View.TmpInk.GetElecCanvas());
                    View.Camera.ReSetDefaultScale();
                }
            }
        }

        public Photo PhotoImage
        {
            get => _photoImage;
            set
            {
                _photoImage = value;
                RaisePropertyChanged("PhotoImage");
            }
        }

        public Photo Seat
        {
            get => _seat;
            set
            {
                _seat = value;
                RaisePropertyChanged("Seat");
            }
        }

        /// <summary>
        /// 0 means no comparison screen is active. Values 2 to 6 pick Contrast1 to Contrast5 in
        /// GetScreen and OnCloseScreen, and any other value falls back to the main view.
        /// OnSelectPhoto and OnSelectScreen keep it between 0 and the checked count + 1.
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                _selectedIndex = value;
                RaisePropertyChanged("SelectedIndex");
            }
        }

        /// <summary>
        /// A percentage from 0 to 100, driven by the animation loop in OnShare.
        /// </summary>
        public double QRCodeProgressValue
        {
            get => _qRCodeProgressValue;
            set
            {
                _qRCodeProgressValue = value;
                RaisePropertyChanged("QRCodeProgressValue");
            }
        }

        /// <summary>
        /// Set to 1 when sharing starts, to 2 once the progress animation passes 100 after a
        /// successful upload, and to 3 when the upload fails or throws. OnShare's animation loop
        /// runs only while this stays 1.
        /// </summary>
        public int WaitQRCode
        {
            get => _waitQRCode;
            set
            {
                _waitQRCode = value;
                RaisePropertyChanged("WaitQRCode");
            }
        }

        /// <summary>
        /// Set to 1 when sharing starts and otherwise from OnShowShare. OnShare's progress loop
        /// stops as soon as it leaves 1.
        /// </summary>
        public int ShowQRCode
        {
            get => _showQRCode;
            set
            {
                _showQRCode = value;
                RaisePropertyChanged("ShowQRCode");
            }
        }

        public ImageSource QRCodeImg
        {
            get => _qRCodeImg;
            set
            {
                _qRCodeImg = value;
                RaisePropertyChanged("QRCodeImg");
            }
        }

        #endregion

        #region 更新属性

        /// <summary>
        /// Text shown before any check runs. CheckUpdate and UpdateVersion replace it with the
        /// localized Booth_CheckingUpdates message.
        /// </summary>
        private string _loadTip = "正在检查更新";
        private Visibility _updateLoad = Visibility.Collapsed;
        private bool _isOpenUpdateVersion;
        private string _versionMessage = string.Empty;
        private Visibility _updateTip = Visibility.Collapsed;
        private string _versionContent = string.Empty;
        private string _versionTitle = string.Empty;
        private string currentLanguage;
        private bool isMultiPictureLinkage;
        private bool showErrorTipControl;
        private ErrorTipControl errorTipControl;
        private int _updateBoxWaitTime;

        public string LoadTip
        {
            get => _loadTip;

            set
            {
                _loadTip = value;
                RaisePropertyChanged("LoadTip");
            }
        }

        public Visibility UpdateLoad
        {
            get => _updateLoad;

            set
            {
                // UpdateLoad, UpdateTip and IsOpenUpdateVersion raise a notification only when the
                // value actually changes. The other setters here raise on every assignment.
                if (_updateLoad != value)
                {
                    _updateLoad = value;
                    RaisePropertyChanged("UpdateLoad");
                }
            }
        }

        /// <summary>
        /// VersionMessage and UpdateTip also carry the timed notice for network and wireless
        /// connection messages, not only update results.
        /// </summary>
        public string VersionMessage
        {
            get => _versionMessage;
            set
            {
                _versionMessage = value;
                RaisePropertyChanged("VersionMessage");
            }
        }

        public Visibility UpdateTip
        {
            get => _updateTip;

            set
            {
                if (_updateTip != value)
                {
                    _updateTip = value;
                    RaisePropertyChanged("UpdateTip");
                }
            }
        }

        public string VersionContent
        {
            get => _versionContent;
            set
            {
                _versionContent = value;
                RaisePropertyChanged("VersionContent");
            }
        }

        public string VersionTitle
        {
            get => _versionTitle;
            set
            {
                _versionTitle = value;
                RaisePropertyChanged("VersionTitle");
            }
        }

        public bool IsOpenUpdateVersion
        {
            get => _isOpenUpdateVersion;
            set
            {
                if (_isOpenUpdateVersion != value)
                {
                    _isOpenUpdateVersion = value;
                    RaisePropertyChanged("IsOpenUpdateVersion");
                }
            }
        }

        public string CurrentLanguage
        {
            get => currentLanguage;
            set
            {
                currentLanguage = value;
                RaisePropertyChanged(nameof(CurrentLanguage));
            }
        }

        /// <summary>
        /// Set true when at least one comparison photo is checked. Set false when a screen is
        /// maximized or comparison is cancelled.
        /// </summary>
        public bool IsMultiPictureLinkage
        {
            get => isMultiPictureLinkage;
            set
            {
                isMultiPictureLinkage = value;
                RaisePropertyChanged(nameof(IsMultiPictureLinkage));
            }
        }

        public bool ShowErrorTipControl
        {
            get => showErrorTipControl; set
            {
                showErrorTipControl = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Restore creates it the first time it is needed and reuses it afterwards. Its callback
        /// carries the user's choice back into Restore.
        /// </summary>
        public ErrorTipControl ErrorTipControl
        {
            get => errorTipControl;
            set
            {
                errorTipControl = value;
                RaisePropertyChanged(nameof(ErrorTipControl));
            }
        }

        #endregion

        #endregion

        #region 构造方法

        public MainWindowViewModel(MainWindow window)
        {
            View = window;

            View.Camera.DeviceChanged += Camera_DeviceChanged;
            // When the camera is unlocked from outside, the mode is forced back to 1, which runs
            // SwitchInkModel(0) and keeps InkMode in step with the camera's lock state.
            View.Camera.IsLockedChanged += (b) =>
            {
                if (!b)
                {
                    InkMode = 1;
                }
            };
            // View_Loaded runs the one-time setup and the first Restore check after the window has
            // loaded.
            View.Loaded += View_Loaded;

            // Not awaited: FirstCheckUpdate waits 1 s, then runs a silent update check that shows
            // no progress or result messages.
            FirstCheckUpdate();
            CanvasManager.ActivateElecCanvas(View.Camera.GetElecCanvas());
            SwitchInkModel(0);
            // This callback only stores the state; OnTick acts on it at the next tick.
            CaptureHelper.OnFrameSourceState += (state) =>
            {
                renderState = state;
            };
            // 10 000 ms between health checks of the camera frame stream.
            Timer.Interval = 10000;
            Timer.Elapsed += OnTick;
            Timer.Start();
            // OnTick invokes this handler when frames stop while a device is selected. It opens
            // the restore dialog for the camera and window.
            OpenError += () =>
            {
                EvdevexRestoreDialog.TryOpenEvdevexRestoreDialog(View.Camera, View);
            };
            // A device change reported by CaptureHelper returns the UI to the live camera view
            // through ToMain.
            CaptureHelper.CurrentDeviceChanged += () =>
            {
                ToMain();
            };
        }

        /// <summary>
        /// Acts on the state stored since the previous tick. States 0 and 1 only re-arm the check
        /// by setting -1; state 2 updates the restore dialog with false and then re-arms. If -1 is
        /// still present, no state arrived for a full 10 s: with a device selected, the dialog is
        /// updated with true and OpenError is raised, and otherwise it is updated with false.
        /// Example: one report at 3 s and none after gives a reset at the 10 s tick and the error
        /// at the 20 s tick.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            switch (renderState)
            {
                case 0:
                case 1:
                    renderState = -1;
                    break;
                case 2:
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        EvdevexRestoreDialog.TryUpdateEvdevexRestoreDialog(false);
                    });
                    renderState = -1;
                    break;
                case -1:
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (View.Camera != null && View.Camera.CurrentDevice != null)
                        {
                            EvdevexRestoreDialog.TryUpdateEvdevexRestoreDialog(true);
                            OpenError?.Invoke();
                        }
                        else
                        {
                            EvdevexRestoreDialog.TryUpdateEvdevexRestoreDialog(false);
                        }
                    });
                    break;
            }
        }

        /// <summary>
        /// The one subscriber is added in the constructor. OnTick checks it for null before
        /// invoking it.
        /// </summary>
        private Action OpenError;

        /// <summary>
        /// This async void handler unsubscribes itself, so the setup runs only once. It removes the
        /// language handler before adding it, so repeated runs cannot stack subscriptions.
        /// </summary>
        private async void View_Loaded(object sender, RoutedEventArgs e)
        {
            View.Loaded -= View_Loaded;
            InitEraserWidth();

            CurrentLanguage = LanguageHelper.Instance.Language;
            LanguageHelper.Instance.LanguageChanged -= OnLanguageChanged;
            LanguageHelper.Instance.LanguageChanged += OnLanguageChanged;

            // The two delays add up, so the first Restore check runs about 12 s after the window
            // loads.
            await Task.Delay(2000);
            await Task.Delay(10000);
            Restore();
        }

        /// <summary>
        /// 初始化擦除工具大小
        /// </summary>
        private void InitEraserWidth()
        {
            // The value is read as a string and then parsed. A missing or non-numeric entry leaves
            // the default 76.8 × 115.2 size in place.
            var eraserSize = INIManager.ReadIniData("Board", "EraserWidth", string.Empty, iniPath);
            var lineSize = new Size(76.8, 115.2);

            if (double.TryParse(eraserSize, out double width))
            {
                // 64/96 is 2/3, so dividing by it makes the height 1.5 times the width; a stored
                // 76.2 gives 76.2 × 114.3. The default 76.8 × 115.2 has the same 1:1.5 shape.
                var ratio = 64.0 / 96;
                // This goes through the EraserWidth setter, so the value is rounded to one decimal
                // before the size is computed from it.
                EraserWidth = width;
                lineSize.Width = EraserWidth;
                lineSize.Height = EraserWidth / ratio;

                CanvasManager.UpdateEraserSize(lineSize);
            }
            else
            {
                CanvasManager.UpdateEraserSize(lineSize);
            }
        }

        /// <summary>
        /// Applies the current EraserWidth first and then saves it, so the next InitEraserWidth
        /// restores the same size. It uses the same 1:1.5 shape, so a width of 50 gives 50 × 75.
        /// </summary>
        public void SaveAndUpdateEraserWidth()
        {
            var ratio = 64.0 / 96;

            // 更新擦除尺寸
            CanvasManager.UpdateEraserSize(new Size(EraserWidth, EraserWidth / ratio));

            // 保存到INI
            INIManager.WriteIniData("Board", "EraserWidth", EraserWidth.ToString(), iniPath);
        }

        private void OnLanguageChanged(string language)
        {
            CurrentLanguage = language;
        }

        /// <summary>
        /// Any camera device change schedules a Restore check 5 s later. The isRestoring guard in
        /// Restore absorbs overlapping calls.
        /// </summary>
        private async void Camera_DeviceChanged(object sender, RoutedEventArgs e)
        {
            await Task.Delay(5000);
            Restore();
        }

        /// <summary>
        /// Re-entry guard for Restore. It is cleared in the finally block when the method ends,
        /// after the 1 s wait plus 50 ms if a tip is shown, and again inside the tip callback. It
        /// therefore covers only the check itself, not the time the tip stays open.
        /// </summary>
        private bool isRestoring = false;
        /// <summary>
        /// After a 1 s pause, checks whether the camera has a current device; if it has one,
        /// nothing is shown. Otherwise it shows ErrorTipControl, creating it only once. The tip's
        /// callback closes it: false schedules another Restore 3 s later on the UI thread, and true
        /// opens the restore dialog.
        /// </summary>
        public async void Restore()
        {
            if (isRestoring)
                return;
            isRestoring = true;
            bool redo = false;
            try
            {
                await Task.Delay(1000);
                if (View.Camera.CurrentDevice == null)
                {
                    if (ErrorTipControl == null)
                    {
                        // The callback captures the local redo, which it sets and clears within
                        // the same call, so each retry starts its own delayed Restore.
                        ErrorTipControl = new ErrorTipControl((result) =>
                        {
                            ShowErrorTipControl = false;
                            if (!result)
                            {
                                // 重试
                                redo = true;
                            }
                            else if (result)
                            {
                                EvdevexRestoreDialog.TryOpenEvdevexRestoreDialog(View.Camera, View);
                            }
                            isRestoring = false;
                            if (redo)
                            {
                                redo = false;
                                // The delay runs on the thread pool, and Dispatcher.Invoke brings
                                // Restore back to the UI thread because Restore touches bound
                                // properties and controls.
                                Task.Run(async () =>
                                {
                                    await Task.Delay(3000);
                                    View.Dispatcher.Invoke(Restore);
                                });
                            }
                        });
                    }
                    // This is set on every failing check, even when the control already exists, so
                    // a retry shows the same instance again.
                    ShowErrorTipControl = true;
                    await Task.Delay(50);
                }
            }
            finally
            {
                isRestoring = false;
            }
        }
        #endregion

        #region ICommand

        /// <summary>
        /// 快照
        /// </summary>
        public RelayCommand ExecuteSnapshot
        {
            // Each command getter builds a new RelayCommand on every read; the commands keep no
            // state between reads.
            get { return new RelayCommand(OnSnapshot); }
        }

        /// <summary>
        /// 删除照片
        /// </summary>
        public RelayCommand<object> ExecuteRemovePhoto
        {
            get { return new RelayCommand<object>(OnRemovePhoto); }
        }

        /// <summary>
        /// 批注
        /// </summary>
        public RelayCommand ExecuteContrast
        {
            get { return new RelayCommand(OnContrast); }
        }

        /// <summary>
        /// 取消批注
        /// </summary>
        public RelayCommand ExecuteUnContrast
        {
            get { return new RelayCommand(OnUnContrast); }
        }

        /// <summary>
        /// 选着照片
        /// </summary>
        public RelayCommand<object> ExecuteSelectPhoto
        {
            get { return new RelayCommand<object>(OnSelectPhoto); }
        }

        /// <summary>
        /// The parameter is the Photo whose save mark is toggled.
        /// </summary>
        public RelayCommand<Photo> ExecuteChangeSaveImageState
        {
            get { return new RelayCommand<Photo>(OnChangeSaveImageState); }
        }

        public RelayCommand ExecuteAllSelectPlanSaveImage
        {
            get { return new RelayCommand(OnAllSelectPlanSaveImage); }
        }

        public RelayCommand ExecuteSaveImages
        {
            get { return new RelayCommand(OnSaveImage); }
        }

        /// <summary>
        /// 显示照片
        /// </summary>
        public RelayCommand<object> ExecuteShowPhoto
        {
            get { return new RelayCommand<object>(OnShowPhoto); }
        }

        /// <summary>
        /// 全屏1
        /// </summary>
        public RelayCommand<bool> ExecuteFullScreen1
        {
            get { return new RelayCommand<bool>(OnFullScreen1); }
        }

        /// <summary>
        /// 全屏2
        /// </summary>
        public RelayCommand<bool> ExecuteFullScreen2
        {
            get { return new RelayCommand<bool>(OnFullScreen2); }
        }

        /// <summary>
        /// 全屏3
        /// </summary>
        public RelayCommand<bool> ExecuteFullScreen3
        {
            get { return new RelayCommand<bool>(OnFullScreen3); }
        }

        /// <summary>
        /// 全屏4
        /// </summary>
        public RelayCommand<bool> ExecuteFullScreen4
        {
            get { return new RelayCommand<bool>(OnFullScreen4); }
        }

        /// <summary>
        /// The parameter is a screen number parsed as an int; see OnSelectScreen.
        /// </summary>
        public RelayCommand<object> ExecuteSelectScreen
        {
            get { return new RelayCommand<object>(OnSelectScreen); }
        }

        public RelayCommand ExecuteAddPhoto
        {
            get { return new RelayCommand(OnAddPhoto); }
        }

        public RelayCommand ExecuteShare
        {
            get { return new RelayCommand(OnShare); }
        }

        public RelayCommand<object> ExecuteShowShare
        {
            get { return new RelayCommand<object>(OnShowShare); }
        }

        /// <summary>
        /// The parameter is a screen number from 2 to 6; see OnCloseScreen.
        /// </summary>
        public RelayCommand<object> ExecuteCloseScreen
        {
            get { return new RelayCommand<object>(OnCloseScreen); }
        }

        public RelayCommand<object> ExecuteRotate
        {
            get { return new RelayCommand<object>(OnRotate); }
        }

        public RelayCommand<object> ExecuteScale
        {
            get { return new RelayCommand<object>(OnScale); }
        }
        public RelayCommand<object> ExecuteReSetAllScale
        {
            get { return new RelayCommand<object>(OnReSetAllScale); }
        }
        public RelayCommand<object> ExecuteAllScale
        {
            get { return new RelayCommand<object>(OnAllScale); }
        }

        public RelayCommand ExecuteClearStrokes
        {
            get { return new RelayCommand(OnClearStrokes); }
        }

        public RelayCommand ExecuteCheckUpdate
        {
            get { return new RelayCommand(CheckUpdate); }
        }

        public RelayCommand ExecuteCloseUpdateTip
        {
            get { return new RelayCommand(CloseUpdateTip); }
        }

        public RelayCommand ExecuteUpdate
        {
            get { return new RelayCommand(Update); }
        }

        public RelayCommand ExecutePPT
        {
            get { return new RelayCommand(OpenPPT); }
        }

        /// <summary>
        /// 更换无线设备
        /// </summary>
        public RelayCommand<object> ExecuteSelectWifiDevice
        {
            get { return new RelayCommand<object>(OnSelectWifiDevice); }
        }

        /// <summary>
        /// 添加无线设备
        /// </summary>
        public RelayCommand ExecuteAddWireless
        {
            get { return new RelayCommand(OnAddWireless); }
        }

        /// <summary>
        /// 解绑无线设备
        /// </summary>
        public RelayCommand<object> ExecuteUnBindWlanListItem
        {
            get { return new RelayCommand<object>(OnUnBindWlanListItem); }
        }

        /// <summary>
        /// 导入白板文件
        /// </summary>
        public RelayCommand ExecuteImportWhiteBoard
        {
            get { return new RelayCommand(OnImportWhiteBoard); }
        }

        /// <summary>
        /// The parameter is a slot index: 0 for the camera and 1 to 5 for comparison images; see
        /// OnFullScreen5.
        /// </summary>
        public RelayCommand<object> ExecuteFullScreenCommand
        {
            get
            {
                return new RelayCommand<object>(OnFullScreen5);
            }
        }
        public RelayCommand ExecuteRefreshCameraCommand
        {
            get
            {
                return new RelayCommand(OnRefreshCamera);
            }
        }
        #endregion

        #region ICommand Action

        /// <summary>
        /// Releases any stylus capture, then asks the camera for a photo; the callback receives the
        /// image path and the thumbnail. The new photo goes to the front with Order = previous
        /// count + 1, so the front item keeps the highest number. The photo panel opens unless the
        /// save panel is open, and the save count is recomputed.
        /// </summary>
        public void OnSnapshot()
        {
            Stylus.Capture(null); // 解除硬笔绘制事件绑定
            View.Camera.GetPhoto((photo, thum) =>
            {
                Photo p = new Photo
                {
                    IsShowCheckBox = IsContrast,
                    Order = PhotoList.Count + 1,
                    Thum = thum,
                    Path = photo
                };
                PhotoList.Insert(0, p);
                if (!IsOpenSaveImage)
                {
                    IsOpenPhoto = true;
                    PhotoTabIndex = 0;
                }

                // Passing null only recomputes PlanSaveImageCount; no photo is toggled.
                OnChangeSaveImageState(null);
            });
        }

        /// <summary>
        /// Removes the photo from the list and from the comparison slots, restoring any maximized
        /// screen first. It then renumbers Order, refreshes the five slot properties and clamps
        /// SelectedIndex. Arguments that are not a listed Photo skip the removal but still run the
        /// renumbering and clamping.
        /// </summary>
        private void OnRemovePhoto(object obj)
        {
            var photo = obj as Photo;
            if (photo != null && PhotoList.Contains(photo))
            {
                if (View.UniformView.IsMax)
                {
                    View.UniformView.SetIsMax(0, false);
                }
                PhotoList.Remove(photo);
                if (_contrastImage.Contains(photo))
                {
                    _contrastImage.Remove(photo);
                }
            }

            // Numbers from the back so the front gets the highest value. With 3 photos, i=3 sets
            // index 0 to 3, i=2 sets index 1 to 2, and i=1 sets index 2 to 1.
            for (int i = PhotoList.Count; i > 0; i--)
            {
                PhotoList[PhotoList.Count - i].Order = i;
            }
            OnChangeSaveImageState(null);

            // Counts checked photos after the removal, so a removed checked photo is no longer in
            // this count.
            var count = PhotoList.Count(x => x.IsChecked);

            if (_contrastImage.Count == 0)
            {
                IsShowPhotoImage = false;
            }
            RaisePropertyChanged("ContrastImage1");
            RaisePropertyChanged("ContrastImage2");
            RaisePropertyChanged("ContrastImage3");
            RaisePropertyChanged("ContrastImage4");
            RaisePropertyChanged("ContrastImage5");
            // With 2 checked photos the valid screens are 1 to 3, so a SelectedIndex of 5 drops to
            // 1. With no checked photos it drops to 0.
            if (count == 0)
            {
                // 没有画面
                SelectedIndex = 0;
            }
            else if (SelectedIndex > count + 1)
            {
                SelectedIndex = 1;
            }

            // If the removed photo was open in the single-photo view, the method returns to the
            // live camera view.
            if (PhotoImage?.Equals(obj) == true)
            {
                IsShowMain = true;
                PhotoImage = null;
            }
        }

        /// <summary>
        /// Lets the user pick image files and adds each one to the front of PhotoList. The first
        /// time, as recorded by the per-process INI flag First/AddPhoto, the picker starts on the
        /// desktop. Later the dialog's own default folder applies.
        /// </summary>
        private void OnAddPhoto()
        {
            OpenFileDialog ofd = new OpenFileDialog()
            {
                Filter = "Picture(*.png;*.jpg;*.bmp)|*.png;*.jpg;*.bmp",
                FilterIndex = 1,
                Multiselect = true,
            };

            string iniPath = INIManager.CurrentProcessIniPath();
            if (string.IsNullOrEmpty(INIManager.ReadIniData("First", "AddPhoto", string.Empty, iniPath)))
            {
                INIManager.WriteIniData("First", "AddPhoto", "True", iniPath);
                ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }

            if (!ofd.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            // Copying and thumbnailing run on a pool thread. Each list insertion goes back through
            // View.Dispatcher because PhotoList is bound to the UI.
            Task.Run(() =>
            {
                foreach (var file in ofd.FileNames)
                {
                    // Each file is copied to a new GUID-named temp file that keeps the original
                    // extension. The photo's Path then refers to this copy, not to the user's
                    // file.
                    var tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + Path.GetExtension(file));
                    File.Copy(file, tmp);

                    // A 250 × 160 thumbnail is made. When it comes back null, the file is skipped
                    // and no photo is added.
                    var thum = tmp.ToThumbnail(250, 160);
                    if (thum != null)
                    {
                        View.Dispatcher.InvokeAsync(new Action(() =>
                        {
                            // Order is computed when the queued action runs, so each file in a
                            // batch sees the count left by the insertion before it.
                            PhotoList.Insert(0, new Photo
                            {
                                Order = PhotoList.Count + 1,
                                Thum = thum,
                                Path = tmp,
                                IsShowCheckBox = IsContrast
                            });
                            if (!IsOpenSaveImage)
                            {
                                IsOpenPhoto = true;
                            }

                            OnChangeSaveImageState(null);
                        }));
                    }
                }
            });
        }

        /// <summary>
        /// Shows the check box on every current photo and opens the photo panel. Checking photos
        /// then goes through OnSelectPhoto.
        /// </summary>
        private void OnContrast()
        {
            foreach (var photo in PhotoList)
            {
                photo.IsShowCheckBox = true;
            }

            IsOpenPhoto = true;
        }

        /// <summary>
        /// Leaves comparison mode. It unchecks and hides the box on every photo, empties the slots,
        /// sets SelectedIndex to 0 and refreshes the five slot properties. It also restores the
        /// maximized view with screen 0 and turns off the photo overlay and multi-picture linkage.
        /// </summary>
        private void OnUnContrast()
        {
            foreach (var photo in PhotoList)
            {
                photo.IsShowCheckBox = false;
                photo.IsChecked = false;
            }

            _contrastImage.Clear();

            SelectedIndex = 0;

            RaisePropertyChanged("ContrastImage1");
            RaisePropertyChanged("ContrastImage2");
            RaisePropertyChanged("ContrastImage3");
            RaisePropertyChanged("ContrastImage4");
            RaisePropertyChanged("ContrastImage5");
            View?.UniformView?.SetIsMax(0);
            IsShowPhotoImage = false;
            IsMultiPictureLinkage = false;
        }

        /// <summary>
        /// Expects photo.IsChecked to already hold the new state, as OnCloseScreen sets it before
        /// calling. It keeps _contrastImage in step with the check state and skips photos without a
        /// Path. When the last slot empties, ink moves back to the camera canvas and the camera
        /// scale is reset.
        /// </summary>
        private void OnSelectPhoto(object obj)
        {
            if (!(obj is Photo photo))
            {
                return;
            }
            var count = PhotoList.Count(x => x.IsChecked);
            // count includes this photo when it was just checked, so the test trips at six: five
            // checked plus one more gives 6, and the new one is unchecked without any other
            // change.
            if (count > 5)
            {
                photo.IsChecked = false;
                return;
            }
            View?.UniformView?.SetIsMax(0, false);
            if (photo.IsChecked)
            {
                // The Equals-based check keeps one photo from taking two slots.
                if (!_contrastImage.Any(x => x.Equals(photo)))
                {
                    if (photo.Path != null)
                    {
                        _contrastImage.Add(photo);
                    }
                }
            }
            else
            {
                var contrast = _contrastImage.FirstOrDefault(x => x.Equals(photo));
                if (contrast != null)
                {
                    _contrastImage.Remove(contrast);
                }

                if (_contrastImage.Count == 0)
                {
                    CanvasManager.ActivateElecCanvas(View.Camera.GetElecCanvas());
                    View.Camera.ReSetDefaultScale(false);
                }
            }

            RaisePropertyChanged("ContrastImage1");
            RaisePropertyChanged("ContrastImage2");
            RaisePropertyChanged("ContrastImage3");
            RaisePropertyChanged("ContrastImage4");
            RaisePropertyChanged("ContrastImage5");

            // The overlay and linkage follow whether any slot is filled, and Seat is replaced with
            // a new empty Photo.
            IsShowPhotoImage = _contrastImage.Any();
            IsMultiPictureLinkage = _contrastImage.Any();
            Seat = new Photo();
            // Screen selection follows the check count, which was taken before the slot list
            // changed. The first check moves 0 to 1, losing all checks returns to 0, and a
            // selection past count + 1 falls back to 1. Example: with 3 checked the screens are 1
            // to 4, and a SelectedIndex of 6 resets to 1.
            if (SelectedIndex == 0 && count > 0)
            {
                SelectedIndex = 1;
            }
            else if (count == 0)
            {
                SelectedIndex = 0;
            }
            else if (SelectedIndex > count + 1)
            {
                SelectedIndex = 1;
            }
        }

        /// <summary>
        /// Returns to the live camera view and clears every photo's info flag; it does nothing when
        /// that view is already shown. Any exception is swallowed, so a failure leaves the view as
        /// it was.
        /// </summary>
        public void ToMain()
        {
            try
            {
                if (IsShowMain)
                {
                    return;
                }
                if (PhotoList != null)
                {
                    foreach (var p in PhotoList)
                    {
                        p.IsShowInfo = false;
                    };
                }
                IsShowMain = true;
                PhotoImage = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Toggles the clicked photo's single-photo view. Every other photo loses its info flag
        /// first, so at most one is shown. Showing sets PhotoImage and, through IsShowMain,
        /// switches ink to the Contrast0 canvas; hiding restores the camera view.
        /// </summary>
        private void OnShowPhoto(object obj)
        {
            if (!(obj is Photo photo))
            {
                return;
            }
            foreach (var ph in PhotoList)
            {
                if (!ph.Equals(photo))
                {
                    ph.IsShowInfo = false;
                }
            }
            photo.IsShowInfo = !photo.IsShowInfo;
            if (photo.IsShowInfo)
            {
                IsShowMain = false;
                PhotoImage = photo;
            }

            else
            {
                IsShowMain = true;
                PhotoImage = null;
            }
        }

        /// <summary>
        /// When checked, it hides the photo overlay and runs the per-screen action. When unchecked,
        /// it shows the overlay again only if comparison photos remain, and replaces Seat with a
        /// new empty Photo.
        /// </summary>
        private void OnFullScreen(bool isChecked, Action action)
        {
            if (isChecked)
            {
                IsShowPhotoImage = false;
                action.Invoke();
            }
            else
            {
                var count = PhotoList.Count(x => x.IsChecked);
                IsShowPhotoImage = _contrastImage.Any();
                Seat = new Photo();
            }
        }

        /// <summary>
        /// OnFullScreen1 to OnFullScreen4 all pass an empty action, so they differ only in which
        /// command calls them.
        /// </summary>
        private void OnFullScreen1(bool isChecked)
        {
            OnFullScreen(isChecked, () =>
            {
            });
        }

        private void OnFullScreen2(bool isChecked)
        {
            OnFullScreen(isChecked, () =>
            {
            });
        }

        private void OnFullScreen3(bool isChecked)
        {
            OnFullScreen(isChecked, () =>
            {
            });
        }

        private void OnFullScreen4(bool isChecked)
        {
            OnFullScreen(isChecked, () =>
            {
            });
        }

        /// <summary>
        /// Parses a slot index, asks UniformView to toggle maximizing it, then reads IsMax to see
        /// the result. If maximized, index 0 activates and resets the camera canvas, 1 to 5
        /// activate the matching ContrastImage's canvas, and the overlay and linkage are turned
        /// off. If not maximized, both are turned back on. Parameters that are not numbers do
        /// nothing.
        /// </summary>
        private void OnFullScreen5(object obj)
        {
            if (int.TryParse(obj?.ToString(), out int index))
            {
                View?.UniformView?.ExecuteMaxModeCommand?.Execute(index);

                if (View?.UniformView?.IsMax ?? false)
                {
                    if (index == 0)
                    {
                        CanvasManager.ActivateElecCanvas(View.Camera.GetElecCanvas());
                        View.Camera.ReSetDefaultScale(false);
                    }
                    else
                    {
                        var contrastImage = GetContrastImage(index);
                        if (contrastImage != null)
                        {
                            CanvasManager.ActivateElecCanvas(contrastImage.GetElecCanvas());
                        }
                    }

                    IsShowPhotoImage = false;
                    IsMultiPictureLinkage = false;
                }
                else
                {
                    IsShowPhotoImage = true;
                    IsMultiPictureLinkage = true;
                }
            }
        }

        /// <summary>
        /// Maps a slot index to the view's comparison control: 1→Contrast1, 2→Contrast4,
        /// 3→Contrast2, 4→Contrast3, 5→Contrast5, and anything else gives null. GetScreen uses a
        /// different scheme, mapping 2 to 6 onto Contrast1 to Contrast5 in order.
        /// </summary>
        public ContrastImage GetContrastImage(int index)
        {
            switch (index)
            {
                case 1:
                    return View.Contrast1;

                case 2:
                    return View.Contrast4;

                case 3:
                    return View.Contrast2;

                case 4:
                    return View.Contrast3;

                case 5:
                    return View.Contrast5;

                default:
                    return null;
            }
        }

        private void OnRefreshCamera()
        {
            // Asks the camera control to reload its list of devices.
            View.Camera.LoadCameras();
        }

        /// <summary>
        /// Changes the selected screen only while comparison is active (SelectedIndex &gt; 0), and
        /// only to a number no greater than the checked count + 1. Example: with 2 checked, targets
        /// up to 3 are accepted and 4 is ignored.
        /// </summary>
        private void OnSelectScreen(object obj)
        {
            if (int.TryParse($"{obj}", out int target) && SelectedIndex > 0)
            {
                if (target <= PhotoList.Count(x => x.IsChecked) + 1)
                {
                    SelectedIndex = target;
                }
            }
        }

        /// <summary>
        /// Closes comparison screen 2 to 6 by unchecking the photo in slot index − 2 and running
        /// the normal uncheck path in OnSelectPhoto. An empty slot, index 1 or any other number
        /// does nothing.
        /// </summary>
        private void OnCloseScreen(object obj)
        {
            if (!int.TryParse($"{obj}", out int index))
            {
                return;
            }
            Photo target = null;
            switch (index)
            {
                case 2:
                    target = ContrastImage1;
                    break;

                case 3:
                    target = ContrastImage2;
                    break;

                case 4:
                    target = ContrastImage3;
                    break;

                case 5:
                    target = ContrastImage4;
                    break;

                case 6:
                    target = ContrastImage5;
                    break;
            }
            if (target != null)
            {
                target.IsChecked = false;
                OnSelectPhoto(target);
            }
        }

        /// <summary>
        /// 切换是否保存图片，选中或取消
        /// </summary>
        /// <param name="p"></param>
        public void OnChangeSaveImageState(Photo p)
        {
            // Other methods pass null to recompute the count only. A Photo argument has its save
            // mark flipped first.
            if (p != null)
            {
                p.IsMultiple = !p.IsMultiple;
            }
            PlanSaveImageCount = PhotoList.Count(x => x.IsMultiple);
        }

        /// <summary>
        /// AllPlanSaveImage is read before the loop: if every photo was marked, all are unmarked,
        /// and otherwise all are marked. An empty list marks nothing and the count stays 0.
        /// </summary>
        public void OnAllSelectPlanSaveImage()
        {
            var AllSave = AllPlanSaveImage;
            foreach (var photo in PhotoList)
            {
                photo.IsMultiple = !AllSave;
            }
            OnChangeSaveImageState(null);
        }

        /// <summary>
        /// Saves each photo marked for saving, both the original and the annotation image. For one
        /// photo the dialog names a file and the annotation goes beside it, with the
        /// Booth_Annotations text in parentheses. For several, the filters carry no extension and
        /// the chosen name is used as a folder, so photos become 1.ext, 1(text).ext, 2.ext and so
        /// on. The default name is the current Unix time in seconds.
        /// </summary>
        public async void OnSaveImage()
        {
            if (PlanSaveImageCount <= 0)
            {
                return;
            }
            // The list is taken before the dialog opens, so marks changed while it is open are not
            // used.
            var items = PhotoList.Where(x => x.IsMultiple).Select(x => new Tuple<string, string>(x.Path, x.Annotate)).ToList();
            SaveFileDialog sfd = new SaveFileDialog()
            {
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                FileName = $"{DateTimeOffset.Now.ToUnixTimeSeconds()}"
            };
            if (items.Count == 1)
            {
                sfd.Filter = "PNG|*.png|JPG|*.jpg|BMP|*.bmp|TIF|*.tif";
            }
            else
            {
                sfd.Filter = $"PNG|*|JPG|*|BMP|*|TIF|*";
            }
            // The save panel closes before the dialog appears, whether or not the user confirms.
            IsOpenSaveImage = false;
            if (sfd.ShowDialog() == true)
            {
                string[] ExnNames = new string[] { ".png", ".jpg", ".bmp", ".tif" };
                // FilterIndex is 1-based, so picking the second filter gives ".jpg". Both filter
                // strings list the formats in the same order as this array.
                var ext = ExnNames[sfd.FilterIndex - 1];
                // File work runs off the UI thread, and the toast appears only after it finishes.
                await Task.Run(() =>
                {
                    if (items.Count == 1)
                    {
                        // 原图
                        SaveImage(items[0].Item1, sfd.FileName);

                        // 批注图
                        SaveImage(items[0].Item2, $@"{Path.GetDirectoryName(sfd.FileName)}\{Path.GetFileNameWithoutExtension(sfd.FileName)}({LanguageHelper.GetLanMsg("Booth_Annotations")}){ext}");
                    }
                    else
                    {
                        int index = 0;
                        foreach (var item in items)
                        {
                            index++;

                            // Numbers follow the marked photos' order in PhotoList, newest first,
                            // starting at 1.
                            string fullPath = Path.Combine(sfd.FileName, $"{index}");

                            // 原图
                            SaveImage(item.Item1, fullPath + ext);

                            // 批注图
                            SaveImage(item.Item2, fullPath + "(" + LanguageHelper.GetLanMsg("Booth_Annotations") + ")" + ext);
                        }
                    }
                });
                ShowToastTip(LanguageHelper.GetLanMsg("Msg_Save_Success"));
            }
        }

        /// <summary>
        /// Saves only the front photo of PhotoList, the newest one, without its annotation, in the
        /// format picked in the dialog.
        /// </summary>
        public async void SaveImage()
        {
            if (PhotoList.Count() <= 0)
            {
                return;
            }
            var photo = PhotoList.First();
            SaveFileDialog sfd = new SaveFileDialog()
            {
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                FileName = $"{DateTimeOffset.Now.ToUnixTimeSeconds()}",
                Filter = "PNG|*.png|JPG|*.jpg|BMP|*.bmp|TIF|*.tif"
            };
            IsOpenSaveImage = false;
            if (sfd.ShowDialog() == true)
            {
                string[] ExnNames = new string[] { ".png", ".jpg", ".bmp", ".tif" };
                var ext = ExnNames[sfd.FilterIndex - 1];
                await Task.Run(() =>
                {
                    // 原图
                    SaveImage(photo.Path, sfd.FileName);
                });
                ShowToastTip(LanguageHelper.GetLanMsg("Msg_Save_Success"));
            }
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        private static void SaveImage(string source, string target)
        {
            // A missing source file is skipped without notice, so a photo without an annotation
            // image produces no annotation file.
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target) || !File.Exists(source))
            {
                return;
            }
            var dir = Path.GetDirectoryName(target);
            if (dir != null && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // If the extensions match (compared case-insensitively, so .PNG matches .png), the
            // file is copied with overwrite. Otherwise the image is decoded with System.Drawing
            // and encoded again.
            if ((Path.GetExtension(source).ToLower() == Path.GetExtension(target).ToLower()))
            {
                File.Copy(source, target, true);
            }
            else
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                using (var img = Image.FromFile(source))
                {
                    // The target's extension picks the encoder. Any extension other than .jpg,
                    // .bmp or .tif is written as PNG.
                    img.Save(target, Path.GetExtension(target).ToLower() switch
                    {
                        ".jpg" => System.Drawing.Imaging.ImageFormat.Jpeg,
                        ".bmp" => System.Drawing.Imaging.ImageFormat.Bmp,
                        ".tif" => System.Drawing.Imaging.ImageFormat.Tiff,
                        _ => System.Drawing.Imaging.ImageFormat.Png
                    });
                    img.Dispose();
                }
            }
        }

        /// <summary>
        /// Stacks every photo marked for saving into one vertical JPEG, uploads it through ShareAPI
        /// and shows a QR code built from the returned data. The work runs on a pool thread while a
        /// second loop animates QRCodeProgressValue. The outcome is reported through WaitQRCode,
        /// and the temp file is deleted at the end.
        /// </summary>
        private void OnShare()
        {
            var photos = PhotoList.Where(x => x.IsMultiple).ToList();
            Task.Run(() =>
            {
                string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpeg");
                try
                {
                    QRCodeProgressValue = 0;

                    WaitQRCode = 1;
                    ShowQRCode = 1;

                    var isOk = false;
                    // The photo count scales the pre-upload progress step, so more photos make a
                    // slower bar: with 4 photos, each 50 ms tick adds between 0 and 2.25.
                    double ll = photos.Count;
                    Task.Run(async () =>
                    {
                        Random r = new Random();
                        // Each tick posts to the dispatcher and waits 50 ms. Before the upload
                        // succeeds, the bar creeps by r.Next(10) divided by the count and never
                        // reaches 100. After isOk it jumps 5 to 9 per tick, and once the next
                        // value would pass 100, WaitQRCode becomes 2 and the loop ends.
                        while (WaitQRCode == 1 && ShowQRCode == 1)
                        {
                            View.Dispatcher.InvokeAsync(new Action(() =>
                            {
                                var v = QRCodeProgressValue + r.Next(10) / ll;
                                if (isOk)
                                {
                                    var tt = QRCodeProgressValue + r.Next(5, 10);
                                    if (tt > 100)
                                    {
                                        WaitQRCode = 2;
                                    }
                                    else
                                    {
                                        QRCodeProgressValue = tt;
                                    }
                                }
                                else
                                {
                                    if (v < 100)
                                    {
                                        QRCodeProgressValue = v;
                                    }
                                }
                            }));

                            await Task.Delay(50);
                        }
                    });
                    // The first pass only measures: the height is the sum of all photo heights and
                    // the width is that of the widest photo. Example: 800×600 and 1000×500 give a
                    // 1000×1100 canvas.
                    int maxHeight = 0;
                    int maxWidth = 0;
                    foreach (var item in photos)
                    {
                        // The bytes are read into memory before decoding, so the Bitmap does not
                        // hold the photo file open.
                        using (var ms = new MemoryStream(File.ReadAllBytes(item.Path)))
                        {
                            using (var image = new Bitmap(ms))
                            {
                                maxHeight += image.Height;
                                if (image.Width > maxWidth)
                                {
                                    maxWidth = image.Width;
                                }

                                image.Dispose();
                                ms.Dispose();
                            }
                        }
                    }

                    // 创建Bitmap作为输出结果  
                    using (Bitmap output = new Bitmap(maxWidth, maxHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    {
                        // 创建graphics  
                        using (Graphics graphic = Graphics.FromImage(output))
                        {
                            // The second pass draws each photo at x = 0 and the running y offset,
                            // at its own size, so narrower photos leave the right side unfilled.
                            int startY = 0;
                            foreach (var item in photos)
                            {
                                using (var ms = new MemoryStream(File.ReadAllBytes(item.Path)))
                                {
                                    using (var image = new Bitmap(ms))
                                    {
                                        graphic.DrawImage(image, new System.Drawing.Rectangle(0, startY, image.Width, image.Height));
                                        startY += image.Height;
                                        image.Dispose();
                                        ms.Dispose();
                                    }
                                }
                            }
                            graphic.Flush();
                            // Both sides are multiplied by bl = limit / area, so the result has
                            // about bl² of the original area. Example: 10000×30000 = 3e8 pixels
                            // gives bl ≈ 0.6659 and a 6658×19975 image of about 1.33e8 pixels.
                            if (output.Width * output.Height > 199756800)
                            {
                                //像素总数大于 199,756,800 的图片，压缩一下，否则无法上传
                                var w = 1.997568e8;
                                var bl = w / output.Width / output.Height;
                                maxWidth = (int)(output.Width * bl);
                                maxHeight = (int)(output.Height * bl);
                                //OK，开始制作缩略图 
                                using (Image bit = output.GetThumbnailImage(maxWidth, maxHeight, null, new IntPtr()))
                                {
                                    bit.Save(tmp, System.Drawing.Imaging.ImageFormat.Jpeg);
                                    bit.Dispose();
                                }
                            }
                            else
                            {
                                output.Save(tmp, System.Drawing.Imaging.ImageFormat.Jpeg);
                                output.Dispose();
                            }

                            // 上传
                            var fileUp = new WebUploadFile(Path.GetFileName(tmp), File.Open(tmp, FileMode.Open, FileAccess.Read), "file");


                            // Uploads the single temp JPEG under the "win_booth" name. A non-empty
                            // Data string in the reply is turned into the QR image.
                            var i = new ShareAPI().UploadCourseware("win_booth", new[] { fileUp });
                            if (i != null && !string.IsNullOrEmpty(i.Data))
                            {
                                // Success returns early and skips the failure mark. An empty reply
                                // or a null QR image falls through to WaitQRCode = 3.
                                QRCodeImg = QRCodeHelper.GetQRCode(i.Data);
                                isOk = true;
                                if (QRCodeImg != null)
                                {
                                    return;
                                }
                            }
                            WaitQRCode = 3;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including decoding or upload errors, is logged and reported as
                    // WaitQRCode 3.
                    ex.Error();
                    WaitQRCode = 3;
                }
                finally
                {
                    // The temp JPEG is removed whether or not the upload succeeded.
                    if (File.Exists(tmp))
                    {
                        File.Delete(tmp);
                    }
                }
            });
        }

        /// <summary>
        /// Sets ShowQRCode from a numeric parameter. Any value other than 1 also stops OnShare's
        /// progress loop.
        /// </summary>
        private void OnShowShare(object obj)
        {
            if (int.TryParse(obj?.ToString(), out int t))
            {
                ShowQRCode = t;
            }
        }

        /// <summary>
        /// Fills StaticApp.Instance.CpuName once through a WMI Win32_Processor query. If several
        /// processors are reported, the last name is kept. Once a name is stored, later calls do
        /// nothing.
        /// </summary>
        private async Task GetCpuName()
        {
            await Task.Run(() =>
            {
                if (string.IsNullOrEmpty(StaticApp.Instance.CpuName))
                {
                    using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
                    using var results = searcher.Get();
                    foreach (ManagementObject share in results)
                    {
                        StaticApp.Instance.CpuName = share["Name"].ToString();
                    }
                }
            });
        }

        /// <summary>
        /// Finds the installed whiteboard through uninstall registry entries under
        /// HKEY_LOCAL_MACHINE. A hit on either of the first two keys, the 32-bit and native views
        /// of the same entry, selects the new import path; only the third key leads to the old one.
        /// If none gives a usable InstallLocation, Tip_4 is shown. A key that points to a missing
        /// folder counts as not found.
        /// </summary>
        private async void OnImportWhiteBoard()
        {
            var isNew = false;
            var regKey = Registry.LocalMachine;//HKEY_LOCAL_MACHINE
            var path = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{3B834E15-F60B-43F1-A585-C368227B92C8}_is1";
            var path1 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{3B834E15-F60B-43F1-A585-C368227B92C8}_is1";

            //读取安装路径
            string dir = regKey.OpenSubKey(path)?.GetValue("InstallLocation")?.ToString();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                dir = regKey.OpenSubKey(path1)?.GetValue("InstallLocation")?.ToString();
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    dir = regKey.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{90350D43-0536-4DB2-A1E7-6E808ADEAA82}_is1")?.GetValue("InstallLocation")?.ToString();
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    {
                        System.Windows.MessageBox.Show(LanguageHelper.GetLanMsg("Tip_4"));
                        return;
                    }
                }
                else
                {
                    isNew = true;
                }
            }
            else
            {
                isNew = true;
            }

            if (isNew)
            {
                ImportNewWhiteBoard(dir);
                return;
            }

            ImportOldWhiteBoard(dir);
        }

        /// <summary>
        /// Sends each photo marked for saving to the running EvdevexRubik process. If that process
        /// is not running, the method starts it with the "teaching" argument, shows a message and
        /// returns, so the import must be started again once it is up. If it is running but no
        /// window is found, the user may restart it: Yes kills every instance and calls
        /// OnImportWhiteBoard again.
        /// </summary>
        private async void ImportNewWhiteBoard(string dir)
        {
            var s = PhotoList.Where(x => x.IsMultiple).Select(x => x.Path).ToList();
            var pros = Process.GetProcessesByName("EvdevexRubik");
            List<nint> drawInfos = new List<nint>();
            var titles = new string[] { "EvdevexRubik", "教学魔方", "ACE65BE5-32A3-4551-A96F-DB1B7877C5D6" };
            // Only the third entry is used, as the title filter for the final window lookup.
            var title = titles[2];
            var tip4 = LanguageHelper.GetLanMsg("Tip_4_4");//请先下载白板
            var tip1 = LanguageHelper.GetLanMsg("Tip_1_1");
            var msg = LanguageHelper.GetLanMsg("Tip_1_1");
            var tip3 = LanguageHelper.GetLanMsg("Tip_3_3");//是否尝试重启教学魔方
            var caption = LanguageHelper.GetLanMsg("Msg_Title");
            if (pros == null || pros.Length == 0)
            {
                try
                {
                    var fileName = Path.Combine(dir, "EvdevexRubik.exe");
                    if (!File.Exists(fileName))
                    {
                        MessageBox.Show(tip4);
                        return;
                    }

                    var si = new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = "teaching",
                        UseShellExecute = true,
                    };

                    // A started process with a positive Id shows Tip_5_5, and a null or zero
                    // result shows tip1. Either way the method stops here.
                    if (Process.Start(si)?.Id is { } pid and > 0)
                    {
                        MessageBox.Show(LanguageHelper.GetLanMsg("Tip_5_5"));
                        return;
                    }
                    else
                    {
                        MessageBox.Show(tip1);
                        return;
                    }
                }
                catch (Exception)
                {
                }
            }

            // drawInfos starts as an empty list, so this lookup over all windows of the found
            // processes always runs.
            if (drawInfos == null || drawInfos.Count == 0)
            {
                drawInfos = MessageHelper.GetProcessWindows(pros.Select(x => x.Id));
            }

            if (drawInfos == null || drawInfos.Count == 0)
            {
                if (MessageBox.Show(tip3, caption, MessageBoxButton.YesNoCancel) == MessageBoxResult.Yes)
                {
                    foreach (var pro in Process.GetProcessesByName("EvdevexRubik"))
                    {
                        pro.Kill();
                    }
                    OnImportWhiteBoard();
                }
                return;
            }
            else
            {
                // Before sending, the window list is rebuilt and filtered by title. Each window is
                // brought to the front with a 100 ms pause, then every path is sent to the whole
                // list of windows.
                var pss = Process.GetProcessesByName("EvdevexRubik");
                drawInfos = MessageHelper.GetProcessWindows(pss.Select(x => x.Id), title);
                if (drawInfos != null && drawInfos.Count > 0)
                {
                    foreach (var item in drawInfos)
                    {
                        MessageHelper.SetForegroundWindow(item);
                        await Task.Delay(100);   //切换时间会影响教学魔方的绘图，时间长很迟缓，特修改时长
                    }
                }
                foreach (var item in s)
                {
                    MessageHelper.SendMessage(item, drawInfos);
                }
                drawInfos = null;
            }
        }

        /// <summary>
        /// Same flow as ImportNewWhiteBoard, but for the Evdevex.WhiteBoard process. After starting
        /// it, this method waits for its window and goes on with the import instead of returning.
        /// </summary>
        private async void ImportOldWhiteBoard(string dir)
        {
            var s = PhotoList.Where(x => x.IsMultiple).Select(x => x.Path).ToList();
            var pros = Process.GetProcessesByName("Evdevex.WhiteBoard");
            List<nint> drawInfos = new List<nint>();
            var titles = new string[] { "Evdevex", "安道白板", "ACE65BE5-32A3-4551-A96F-DB1B7877C5D6" };
            var title = titles[2];
            var tip4 = LanguageHelper.GetLanMsg("Tip_4");//请先下载白板
            var tip1 = LanguageHelper.GetLanMsg("Tip_1");
            var tip2 = LanguageHelper.GetLanMsg("Tip_1");
            var tip3 = LanguageHelper.GetLanMsg("Tip_3");//是否尝试重启白板
            var caption = LanguageHelper.GetLanMsg("Msg_Title");
            if (pros == null || pros.Length == 0)
            {
                try
                {
                    var fileName = Path.Combine(dir, "Evdevex.WhiteBoard.exe");
                    if (!File.Exists(fileName))
                    {
                        MessageBox.Show(tip4);
                        return;
                    }

                    var si = new ProcessStartInfo
                    {
                        FileName = fileName,
                        UseShellExecute = true,
                    };

                    if (Process.Start(si)?.Id is { } pid and > 0)
                    {
                        // Polls up to 50 times at 100 ms, about 5 s in all. Each round re-reads
                        // the processes, adopts any main window title that matches an entry in
                        // titles, and looks for windows with that title. If none is found after
                        // the 50th round, tip2 is shown and the method stops.
                        for (int i = 0; i < 50; i++)
                        {
                            await Task.Delay(100);
                            pros = Process.GetProcessesByName("Evdevex.WhiteBoard");
                            foreach (var pro in pros)
                            {
                                if (titles.Any(title => title == pro.MainWindowTitle))
                                {
                                    title = pro.MainWindowTitle;
                                }
                            }
                            drawInfos = MessageHelper.GetProcessWindows(pros.Select(x => x.Id), title);
                            if (drawInfos != null && drawInfos.Count > 0)
                            {
                                break;
                            }
                            else
                            {
                                if (i >= 49)
                                {
                                    MessageBox.Show(tip2);
                                    return;
                                }
                            }
                        }

                        // Once the window appears, the method pauses before sending: 15 s when
                        // StaticApp.Instance.CheckCpu returns true and 5 s otherwise. CpuName is
                        // filled first because CheckCpu is called right after.
                        await GetCpuName();
                        if (StaticApp.Instance.CheckCpu())
                        {
                            await Task.Delay(15000);
                        }
                        else
                        {
                            await Task.Delay(5000);
                        }
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(tip1);
                        return;
                    }
                }
                catch (Exception)
                {
                }
            }

            if (drawInfos == null || drawInfos.Count == 0)
            {
                drawInfos = MessageHelper.GetProcessWindows(pros.Select(x => x.Id));
            }

            if (drawInfos == null || drawInfos.Count == 0)
            {
                if (MessageBox.Show(tip3, caption, MessageBoxButton.YesNoCancel) == MessageBoxResult.Yes)
                {
                    foreach (var pro in Process.GetProcessesByName("Evdevex.WhiteBoard"))
                    {
                        pro.Kill();
                    }
                    OnImportWhiteBoard();
                }
                return;
            }
            else
            {
                var pss = Process.GetProcessesByName("Evdevex.WhiteBoard");
                drawInfos = MessageHelper.GetProcessWindows(pss.Select(x => x.Id), title);
                if (drawInfos != null && drawInfos.Count > 0)
                {
                    foreach (var item in drawInfos)
                    {
                        MessageHelper.SetForegroundWindow(item);
                        await Task.Delay(100);   //切换时间会影响教学魔方的绘图，时间长很迟缓，特修改时长
                    }
                }
                foreach (var item in s)
                {
                    MessageHelper.SendMessage(item, drawInfos);
                }
                drawInfos = null;
            }
        }

        /// <summary>
        /// Parses the rotation amount from the command parameter and applies it to the screen that
        /// GetScreen selects. Parameters that do not parse, and controls of other types, do
        /// nothing.
        /// </summary>
        public void OnRotate(object obj)
        {
            if (!double.TryParse(obj?.ToString(), out double offer))
            {
                return;
            }
            var image = GetScreen();
            if (image is CameraPreview cameraPreview)
            {
                cameraPreview.RotatePhoto(offer);
            }
            else if (image is ContrastImage contrastImage)
            {
                contrastImage.RotatePhoto(offer);
            }
        }

        /// <summary>
        /// Same dispatch as OnRotate, passing the parsed amount to ScalePhoto.
        /// </summary>
        public void OnScale(object obj)
        {
            if (!double.TryParse(obj?.ToString(), out double offer))
            {
                return;
            }
            var image = GetScreen();
            if (image is CameraPreview cameraPreview)
            {
                cameraPreview.ScalePhoto(offer);
            }
            else if (image is ContrastImage contrastImage)
            {
                contrastImage.ScalePhoto(offer);
            }
        }
        /// <summary>
        /// Applies one scale step to every visible screen together. The reference point is read
        /// from the selected screen, or (0, 0) when GetScreen returns null. Each screen from
        /// GetScreens then gets SetScalePhoto with that point and the parsed amount.
        /// </summary>
        public void OnAllScale(object obj)
        {
            if (!double.TryParse(obj?.ToString(), out double offer))
            {
                return;
            }
            var photos = GetScreens();
            var targetId = GetScreen();
            Point scale = default;
            if (targetId != null)
            {
                if (targetId is CameraPreview cameraPreview)
                {
                    scale = cameraPreview.GetScalePhoto();
                }
                else if (targetId is ContrastImage contrastImage)
                {
                    scale = contrastImage.GetScalePhoto();
                }
            }
            else
            {
                scale = new Point(0, 0);
            }
            foreach (var photo in photos)
            {
                if (photo is CameraPreview cameraPreview)
                {
                    cameraPreview.SetScalePhoto(scale, offer);
                }
                else if (photo is ContrastImage contrastImage)
                {
                    contrastImage.SetScalePhoto(scale, offer);
                }
            }
        }
        /// <summary>
        /// Calls ScalePhoto(0) on the main screen and on each filled comparison screen; the
        /// parameter is not used.
        /// </summary>
        public void OnReSetAllScale(object obj)
        {
            var photos = GetScreens();
            foreach (var photo in photos)
            {
                if (photo is CameraPreview cameraPreview)
                {
                    cameraPreview.ScalePhoto(0);
                }
                else if (photo is ContrastImage contrastImage)
                {
                    contrastImage.ScalePhoto(0);
                }
            }
        }

        /// <summary>
        /// Maps SelectedIndex to the control that rotation, scaling and stroke clearing act on. 2
        /// to 6 give Contrast1 to Contrast5. Any other value gives Contrast0 while a single photo
        /// is shown, and the camera otherwise. Example: SelectedIndex 3 returns Contrast2.
        /// </summary>
        private object GetScreen()
        {
            switch (SelectedIndex)
            {
                case 2:
                    return View.Contrast1;

                case 3:
                    return View.Contrast2;

                case 4:
                    return View.Contrast3;

                case 5:
                    return View.Contrast4;

                case 6:
                    return View.Contrast5;

                default:
                    if (!IsShowMain)
                    {
                        return View.Contrast0;
                    }

                    return View.Camera;
            }
        }

        /// <summary>
        /// Starts with the main screen (Contrast0 or Camera, chosen as in GetScreen), then adds
        /// Contrast1 to Contrast5 for each slot whose ContrastImage property is not null. Example:
        /// 2 checked photos give 3 entries.
        /// </summary>
        private List<object> GetScreens()
        {
            List<object> result = new List<object>();
            result.Add(!IsShowMain ? View.Contrast0 : (object)View.Camera);
            if (ContrastImage1 != null)
            {
                result.Add(View.Contrast1);
            }
            if (ContrastImage2 != null)
            {
                result.Add(View.Contrast2);
            }
            if (ContrastImage3 != null)
            {
                result.Add(View.Contrast3);
            }
            if (ContrastImage4 != null)
            {
                result.Add(View.Contrast4);
            }
            if (ContrastImage5 != null)
            {
                result.Add(View.Contrast5);
            }
            return result;
        }

        private void OnClearStrokes()
        {
            // While any comparison photo is checked, strokes are cleared on the shared TmpInk
            // layer; otherwise they are cleared on the selected screen. Only CameraPreview and
            // ContrastImage targets are handled.
            var target = _contrastImage.Any() ? (object)View.TmpInk : GetScreen();

            if (target is CameraPreview cameraPreview)
            {
                cameraPreview.ClearStroke();
            }
            else if (target is ContrastImage contrastImage)
            {
                contrastImage.ClearStroke();
            }
        }

        #endregion

        #region InkMode

        /// <summary>
        /// Applies the mode to every electronic canvas, then locks the camera for Ink and Erase and
        /// unlocks it for None; other enum values leave the lock as it was. The integer is cast
        /// directly, so callers must pass ElecInkMode's numeric values, as the InkMode setter does
        /// with value − 1.
        /// </summary>
        public void SwitchInkModel(int inkModel)
        {
            CanvasManager.SetAllElecCanvasType((ElecInkMode)inkModel);
            switch ((ElecInkMode)inkModel)
            {
                case ElecInkMode.None:
                    View.Camera.IsLocked = false;
                    break;

                case ElecInkMode.Ink:
                case ElecInkMode.Erase:
                    View.Camera.IsLocked = true;
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Shows a short-lived message on the window; blank messages or a missing view are ignored.
        /// The work is queued on the view's dispatcher, so any thread may call it. One
        /// ToastTipAdorner per window content is reused: it is created on first use and made
        /// non-hit-testable so it does not take input.
        /// </summary>
        public void ShowToastTip(string message, TipLevel level = TipLevel.None)
        {
            if (string.IsNullOrWhiteSpace(message) || View == null)
            {
                return;
            }

            View.Dispatcher.InvokeAsync(() =>
            {
                var child = View.Content as UIElement;
                if (child == null)
                    return;

                var layer = AdornerLayer.GetAdornerLayer(child);
                if (layer == null)
                    return;

                var toastTips = layer.GetAdorners(child)?.FirstOrDefault(x => x is ToastTipAdorner);

                if (!(toastTips is ToastTipAdorner adorner))
                {
                    adorner = new ToastTipAdorner(child)
                    {
                        IsHitTestVisible = false,
                    };

                    layer.Add(adorner);
                }

                adorner.AddMessage(message, level);
            });
        }

        /// <summary>
        /// 同屏失败统一提示
        /// </summary>
        public void FramingFailTip()
        {
            ShowToastTip(LanguageHelper.GetLanMsg("Framing_Failed"));
        }

        #region 更新检查

        /// <summary>
        /// Runs the update check. With isTip true it shows a loading indicator after 200 ms unless
        /// the check has already ended, and shows network or up-to-date messages for 2 s. The
        /// server host is pinged first, and no reply ends the check. When CheckUpdateVersion
        /// returns true, the method returns without showing any message.
        /// </summary>
        private async void UpdateVersion(bool isTip)
        {
            bool isCheck = true;
            if (isTip)
            {
                Task.Run(() =>
                {
                    Thread.Sleep(200);
                    LoadTip = LanguageHelper.GetLanMsg("Booth_CheckingUpdates");
                    if (isCheck)
                    {
                        UpdateLoad = Visibility.Visible;
                    }
                });
            }
            // The URL key is built from the language setting, so language "en" reads
            // version_url_en. Only the host part of that URL is pinged.
            var ipa = new Uri(ConfigurationManager.AppSettings["version_url_" + ConfigurationManager.AppSettings["language"]]).Host;
            bool result = false;
            try
            {
                result = new Ping().Send(ipa).Status == IPStatus.Success;
            }
            catch
            { }
            if (!result)
            {
                isCheck = false;
                if (isTip)
                {
                    UpdateLoad = Visibility.Collapsed;
                    VersionMessage = LanguageHelper.GetLanMsg("Booth_CheckNetwork");
                    UpdateTip = Visibility.Visible;
                    Task.Run(() =>
                    {
                        Thread.Sleep(2 * 1000);
                        UpdateTip = Visibility.Collapsed;
                    });
                }
                return;
            }
            string language = ConfigurationManager.AppSettings["language"];
            var url = ConfigurationManager.AppSettings["version_url_" + language];

            if (await EvdevexUpdateDialog.CheckUpdateVersion("Visualizer", url, -1))
            {
                isCheck = false;
                return;
            }

            if (isTip)
            {
                isCheck = false;
                UpdateLoad = Visibility.Collapsed;
                VersionMessage = LanguageHelper.GetLanMsg("Booth_LatestVersion");
                UpdateTip = Visibility.Visible;
                Task.Run(() =>
                {
                    Thread.Sleep(2 * 1000);
                    UpdateTip = Visibility.Collapsed;
                });
            }
        }

        private void CloseUpdateTip()
        {
            if (IsOpenUpdateVersion)
            {
                IsOpenUpdateVersion = false;
            }
        }

        /// <summary>
        /// Closes the update prompt. If the updater executable sits beside the entry assembly, it
        /// starts the updater elevated with the formatted URL and the language as arguments, then
        /// records the update through BrandApiClient. Without the executable nothing else happens.
        /// </summary>
        private void Update()
        {
            if (IsOpenUpdateVersion)
            {
                IsOpenUpdateVersion = false;
            }
            string filepath = System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Evdevex.Booth.Update.exe");
            if (File.Exists(filepath))
            {
                string language = ConfigurationManager.AppSettings["language"];
                var fv = Process.GetCurrentProcess().MainModule?.FileVersionInfo;
                // The version string is the major number, the minor padded to 2 digits and the
                // build padded to 3, so 3.5.12 gives "305012". string.Format puts it into the
                // configured URL's {0} placeholder.
                var currentVersion = $"{fv.FileMajorPart}{fv.FileMinorPart:D2}{fv.FileBuildPart:D3}";
                var url = ConfigurationManager.AppSettings["version_url_" + language];
                url = string.Format(url, currentVersion);

                ProcessStartInfo start = new ProcessStartInfo();
                start.Arguments = string.Join(" ", url, language);
                start.FileName = filepath;
                start.UseShellExecute = true;
                // With UseShellExecute on, the "runas" verb asks Windows to start the updater
                // elevated.
                start.Verb = "runas";
                Process.Start(start);

                var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                new BrandApiClient().Insert(App.ResourceAssembly.GetName().Version, 3, LanguageHelper.GetLanMsg("Booth_EvdevexBooth"), time, time, "0", LanguageHelper.GetLanMsg("Booth_Update"));
            }
        }

        /// <summary>
        /// Manual update check: closes any open update dialog, shows the loading text and waits 1
        /// s. It then either reports no network or asks CheckUpdateVersion, and when that returns
        /// false the up-to-date message is shown for 1.5 s. Exceptions are swallowed, and the
        /// finally block hides the loading indicator.
        /// </summary>
        public async void CheckUpdate()
        {
            try
            {
                foreach (var item in System.Windows.Application.Current.Windows)
                {
                    if (item is EvdevexUpdateDialog evdevexUpdateDialog)
                    {
                        evdevexUpdateDialog.Close();
                    }
                }

                LoadTip = LanguageHelper.GetLanMsg("Booth_CheckingUpdates");
                UpdateLoad = Visibility.Visible;
                await Task.Delay(1000);

                if (!CheckHasNet())
                {
                    VersionMessage = LanguageHelper.GetLanMsg("Booth_CheckNetwork");
                    UpdateTip = Visibility.Visible;
                    await Task.Delay(1500);
                    UpdateTip = Visibility.Collapsed;
                }
                else
                {
                    string language = ConfigurationManager.AppSettings["language"];
                    var url = ConfigurationManager.AppSettings["version_url_" + language];

                    if (!await EvdevexUpdateDialog.CheckUpdateVersion("Visualizer", url, -1))
                    {
                        UpdateLoad = Visibility.Collapsed;
                        VersionMessage = LanguageHelper.GetLanMsg("Booth_LatestVersion");
                        UpdateTip = Visibility.Visible;
                        await Task.Delay(1500);
                        UpdateTip = Visibility.Collapsed;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                UpdateLoad = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Pings the update server's host. Any exception, such as a name that cannot be resolved,
        /// counts as no network.
        /// </summary>
        private bool CheckHasNet()
        {
            var ipa = new Uri(ConfigurationManager.AppSettings["version_url_" + ConfigurationManager.AppSettings["language"]]).Host;
            bool result = false;
            try
            {
                result = new Ping().Send(ipa).Status == IPStatus.Success;
            }
            catch
            { }
            return result;
        }

        /// <summary>
        /// Started from the constructor; 1 s later it calls UpdateVersion(false), which shows no
        /// messages.
        /// </summary>
        private async void FirstCheckUpdate()
        {
            await Task.Delay(1000);
            UpdateVersion(false);
        }

        #endregion 更新检查

        /// <summary>
        /// Checks that the PPT helper is installed: either registry key name under
        /// HKEY_CURRENT_USER, an InstallPath value, and Evdevex.PPTHelper.exe in that folder. If
        /// any check fails, the download is offered instead. Otherwise the user picks a .ppt or
        /// .pptx file, which is opened with the program the shell associates with it.
        /// </summary>
        private void OpenPPT()
        {
            var rgKeyEvdevexPPTHelper = Registry.CurrentUser.OpenSubKey(@"Software\EvdevexPPTHelper", false);
            if (rgKeyEvdevexPPTHelper == null)
            {
                rgKeyEvdevexPPTHelper = Registry.CurrentUser.OpenSubKey(@"Software\Evdevex PPTHelper", false);
            }
            if (rgKeyEvdevexPPTHelper == null)
            {
                DownloadPPTHelper();
                return;
            }
            var installPath = rgKeyEvdevexPPTHelper.GetValue("InstallPath");
            if (installPath == null)
            {
                DownloadPPTHelper();
                return;
            }
            if (!File.Exists(Path.Combine(installPath.ToString(), "Evdevex.PPTHelper.exe")))
            {
                DownloadPPTHelper();
                return;
            }
            var dlg = new OpenFileDialog()
            {
                RestoreDirectory = true,
                Filter = "*.ppt;*.pptx|*.ppt;*.pptx"
            };
            if (dlg.ShowDialog() == true)
            {
                var psi = new ProcessStartInfo(dlg.FileName) { UseShellExecute = true };
                Process.Start(psi);
            }
        }

        /// <summary>
        /// Kept so that a second request brings the open download window forward instead of opening
        /// another.
        /// </summary>
        private DownloadBox pptDownloadBox { get; set; }

        /// <summary>
        /// If the download window is visible, it is restored and focused. Otherwise, after the user
        /// confirms, the download URL is fetched from the configured endpoint. An installer path
        /// cached in the per-process INI under section DownurlUrl, keyed by that URL, is run
        /// directly and deleted after it exits. If there is none, a new DownloadBox opens with
        /// callbacks that cache the downloaded path and delete the installer after installation.
        /// </summary>
        private void DownloadPPTHelper()
        {
            if (pptDownloadBox != null && pptDownloadBox.IsVisible == true)
            {
                pptDownloadBox.WindowState = WindowState.Normal;
                MessageHelper.SetForegroundWindow(new WindowInteropHelper(pptDownloadBox).Handle);
                return;
            }

            if (EvdevexMsgBox.Show(LanguageHelper.GetLanMsg("Booth_DwonloadPPTTip") + LanguageHelper.GetLanMsg("Booth_DwonloadPPTTip2")))
            {
                var url = ConfigurationManager.AppSettings["ppthelper_download_url"];
                if (string.IsNullOrEmpty(url))
                {
                    EvdevexMsgBox.Show(LanguageHelper.GetLanMsg("Booth_Configuration"));
                    return;
                }

                var downloadUrl = GetDownloadUrl(url);
                if (!string.IsNullOrEmpty(downloadUrl))
                {
                    var iniPath = INIManager.CurrentProcessIniPath();
                    var path = INIManager.ReadIniData("DownurlUrl", downloadUrl, string.Empty, iniPath);
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        Task.Run(() =>
                        {
                            var psi = new ProcessStartInfo(path) { UseShellExecute = true };
                            // WaitForExit blocks this pool thread, not the UI, until the installer
                            // finishes.
                            Process.Start(psi).WaitForExit();
                            DeletePpthelperInstallFile(path);
                        });
                        return;
                    }

                    pptDownloadBox = new DownloadBox(downloadUrl);
                    pptDownloadBox.Installed = new Action<string>(DeletePpthelperInstallFile);
                    pptDownloadBox.Downloaded = new Action<string, string>(DownloadedPpthelper);
                    pptDownloadBox.Show();
                }
            }
        }

        /// <summary>
        /// Stores the downloaded installer path under section DownurlUrl with the URL as key, so
        /// DownloadPPTHelper can reuse it.
        /// </summary>
        private void DownloadedPpthelper(string url, string path)
        {
            var iniPath = INIManager.CurrentProcessIniPath();
            INIManager.WriteIniData("DownurlUrl", url, path, iniPath);
        }

        /// <summary>
        /// Deletes the installer only once the helper is confirmed installed, by registry
        /// InstallPath plus the executable, so an unfinished install keeps it for the next attempt.
        /// Delete failures are logged, not thrown.
        /// </summary>
        private void DeletePpthelperInstallFile(string path)
        {
            var rgKeyEvdevexPPTHelper = Registry.CurrentUser.OpenSubKey(@"Software\EvdevexPPTHelper", false);
            if (rgKeyEvdevexPPTHelper == null)
            {
                rgKeyEvdevexPPTHelper = Registry.CurrentUser.OpenSubKey(@"Software\Evdevex PPTHelper", false);
            }

            if (rgKeyEvdevexPPTHelper != null)
            {
                var installPath = rgKeyEvdevexPPTHelper.GetValue("InstallPath");
                if (installPath != null && File.Exists(Path.Combine(installPath.ToString(), "Evdevex.PPTHelper.exe")))
                {
                    if (File.Exists(path))
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch (Exception ex)
                        {
                            ex.Error();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calls WinINet's InternetGetConnectedState. The flags it writes are discarded; only the
        /// returned connected result is used.
        /// </summary>
        private static bool IsConnectNet()
        {
            int dwFlag = new int();
            return InternetGetConnectedState(ref dwFlag, 0);
        }

        [DllImport("winInet.dll")]
        private static extern bool InternetGetConnectedState(ref int dwFlag, int dwReserved);

        /// <summary>
        /// Fetches the JSON at url and pulls out the downloadUrl value by text search, not by
        /// parsing. The value runs from just after "downloadUrl":" up to the next "," sequence, and
        /// escaped \r and \n become real line breaks. Example: {"downloadUrl":"abc","v":1} yields
        /// abc. No connection, no key or any exception gives null, and errors are shown in a
        /// message box.
        /// </summary>
        private static string GetDownloadUrl(string url)
        {
            if (!IsConnectNet())
            {
                EvdevexMsgBox.Show("无法连接服务器，请检查\r您的网络连接");
                return null;
            }
            using (WebClient client = new WebClient()
            {
                Encoding = System.Text.Encoding.UTF8
            })
            {
                try
                {
                    client.Headers.Add("Content-Type", "application/octet-stream");
                    var json = client.DownloadString(url);
                    if (!string.IsNullOrEmpty(json))
                    {
                        var start = "\"downloadUrl\":\"";
                        var si = json.IndexOf(start);
                        if (si >= 0)
                        {
                            si = si + start.Length;
                            var ei = json.IndexOf("\",\"", si);
                            return json.Substring(si, ei - si).Replace("\\r", "\r").Replace("\\n", "\n");
                        }
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    EvdevexMsgBox.Show(ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Re-entry flag: overlapping refresh calls return at once. It is set back to true at the
        /// end of OnRefreshWlan.
        /// </summary>
        private bool _allowRefreshWlan = true;
        /// <summary>
        /// Brings the wireless entries in View.Camera's lists in line with the system. Existing
        /// entries are all dropped when the saved booth SSID list is null, or dropped one by one
        /// when the list no longer holds their DeviceId. Connected SSIDs not yet listed are added
        /// to both lists. A current device is then ensured and the Order numbers are rebuilt.
        /// </summary>
        public void OnRefreshWlan()
        {
            if (!_allowRefreshWlan)
            {
                return;
            }
            _allowRefreshWlan = false;
            if (View.Camera.WirelessDevice.Count > 0)
            {
                var ssidList = WlanHelper.GetBoothSsidList();
                if (ssidList == null)
                {
                    View.Camera.WirelessDevice.Clear();
                    foreach (var item in View.Camera.DeviceList.Where(x => x.IsWireless).ToList())
                    {
                        View.Camera.DeviceList.Remove(item);
                    }
                }
                else
                {
                    var wifis = View.Camera.WirelessDevice.Where(x => !ssidList.Any(y => y.SsidByte == x.DeviceId)).ToList();
                    if (wifis != null && wifis.Count() > 0)
                    {
                        foreach (var wifi in wifis)
                        {
                            View.Camera.WirelessDevice.Remove(wifi);
                            if (View.Camera.DeviceList.Contains(wifi))
                            {
                                View.Camera.DeviceList.Remove(wifi);
                            }
                        }
                    }
                }
            }

            var ssidConnectInfos = WlanHelper.GetBoothConnectSsidList();
            if (ssidConnectInfos != null && ssidConnectInfos.Count > 0)
            {
                foreach (var ssidInfo in ssidConnectInfos)
                {
                    if (!View.Camera.WirelessDevice.Any(y => y.DeviceId == ssidInfo.SsidByte))
                    {
                        var item = new VideoDevice() { IsWireless = true, DeviceId = ssidInfo.SsidByte, Wlan = ssidInfo, Label = ssidInfo.SsidName };
                        View.Camera.WirelessDevice.Add(item);
                        View.Camera.DeviceList.Add(item);
                    }
                }
            }

            if (View.Camera.DeviceList.Any())
            {
                // A new current device is chosen only when none is set or the current one is no
                // longer listed. The default is the first device. The firstCameras setting, split
                // on semicolons and compared in upper case, then picks the first device with a
                // non-blank DeviceId that contains none of those entries, if there is one.
                if (View.Camera.CurrentDevice == null || !View.Camera.DeviceList.Any(x => x.DeviceId == View.Camera.CurrentDevice.DeviceId))
                {
                    var target = View.Camera.DeviceList.First();

                    var firsts = ConfigurationManager.AppSettings["firstCameras"].Split(';');
                    if (firsts != null && firsts.Length > 0)
                    {
                        firsts = firsts.Select(x => x.ToUpper()).ToArray();
                        var t = View.Camera.DeviceList.FirstOrDefault(x =>
                        {
                            if (string.IsNullOrWhiteSpace(x.DeviceId))
                            {
                                return false;
                            }
                            if (!x.DeviceId.ToUpper().ContainsAny(firsts))
                            {
                                return true;
                            }
                            return false;
                        });

                        if (t != null)
                        {
                            target = t;
                        }
                    }

                    View.Camera.CurrentDevice = target;
                }

                // Same back-to-front numbering as PhotoList: with 3 devices, index 0 gets 3, index
                // 1 gets 2 and index 2 gets 1.
                for (int i = 1; i <= View.Camera.DeviceList.Count; i++)
                {
                    View.Camera.DeviceList[View.Camera.DeviceList.Count - i].Order = i;
                }
            }
            else
            {
                // An empty device list clears the current device.
                View.Camera.CurrentDevice = null;
            }
            _allowRefreshWlan = true;
        }

        /// <summary>
        /// Connects to the selected device's WLAN and makes it the current device. A failed connect
        /// shows Booth_ConnectionFailed for 2 s and refreshes the lists through OnRefreshWlan.
        /// Devices without a Wlan are ignored.
        /// </summary>
        private void OnSelectWifiDevice(object item)
        {
            if (item != null && item is VideoDevice videoDevice)
            {
                WlanItem wlan = videoDevice.Wlan;
                if (wlan != null)
                {
                    if (!WlanHelper.Connect(wlan))
                    {
                        VersionMessage = LanguageHelper.GetLanMsg("Booth_ConnectionFailed");
                        UpdateTip = Visibility.Visible;
                        Task.Run(() =>
                        {
                            Thread.Sleep(2 * 1000);
                            UpdateTip = Visibility.Collapsed;
                        });
                        OnRefreshWlan();
                        return;
                    }
                    View.Camera.CurrentDevice = videoDevice;
                }
            }
        }

        /// <summary>
        /// Opens the pairing dialog by adding it to the window's root Grid; if the content is not a
        /// Grid, nothing is shown. A successful bind reports back through BindWlanSuccess.
        /// </summary>
        private void OnAddWireless()
        {
            WlanDialog wifiDialog = new WlanDialog();
            wifiDialog.BindSuccess = new Action<WlanItem>(BindWlanSuccess);
            if (View.Content is Grid grid)
            {
                grid.Children.Add(wifiDialog);
            }
        }

        /// <summary>
        /// Adds a newly bound WLAN as a wireless device unless one with the same SSID bytes is
        /// already listed. It picks the first device if the current one is missing, then renumbers
        /// Order from back to front.
        /// </summary>
        private void BindWlanSuccess(WlanItem item)
        {
            if (View.Camera.DeviceList.Any(x => x.IsWireless && x.DeviceId == item.SsidByte))
            {
                return;
            }
            var device = new VideoDevice() { IsWireless = true, DeviceId = item.SsidByte, Wlan = item, Label = item.SsidName };

            View.Camera.WirelessDevice.Add(device);
            View.Camera.DeviceList.Add(device);
            if (View.Camera.CurrentDevice == null || !View.Camera.DeviceList.Any(x => x.DeviceId == View.Camera.CurrentDevice.DeviceId))
            {
                View.Camera.CurrentDevice = View.Camera.DeviceList.First();
            }

            for (int i = 1; i <= View.Camera.DeviceList.Count; i++)
            {
                View.Camera.DeviceList[View.Camera.DeviceList.Count - i].Order = i;
            }
        }

        /// <summary>
        /// Disconnects the device's WLAN and, only if that succeeds, removes the device from both
        /// lists. It then selects the first remaining device or null and renumbers Order.
        /// Exceptions while updating the lists are swallowed.
        /// </summary>
        private void OnUnBindWlanListItem(object obj)
        {
            if (obj != null && obj is VideoDevice videoDevice)
            {
                var wlan = videoDevice.Wlan;
                if (wlan != null)
                {
                    if (!WlanHelper.Disconnect(wlan))
                    {
                        return;
                    }
                    try
                    {
                        if (View.Camera.DeviceList.Contains(videoDevice))
                        {
                            View.Camera.DeviceList.Remove(videoDevice);
                        }
                        if (View.Camera.WirelessDevice.Contains(videoDevice))
                        {
                            View.Camera.WirelessDevice.Remove(videoDevice);
                        }

                        if (View.Camera.CurrentDevice == null || !View.Camera.DeviceList.Any(x => x.DeviceId == View.Camera.CurrentDevice.DeviceId))
                        {
                            View.Camera.CurrentDevice = View.Camera.DeviceList.FirstOrDefault();
                        }

                        for (int i = 1; i <= View.Camera.DeviceList.Count; i++)
                        {
                            View.Camera.DeviceList[View.Camera.DeviceList.Count - i].Order = i;
                        }
                    }
                    catch { }
                }
            }
        }
    }
}
