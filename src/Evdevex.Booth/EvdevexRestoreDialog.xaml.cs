/*
 * Runs a modal diagnostic window that checks four camera-related conditions in turn and tries to
 * repair the ones that fail. Each condition is a RestoreItem whose Id picks a branch in Check and
 * Restore, and whose State and Progress raise PropertyChanged for the list bound in the Loaded
 * handler. CheckClick dispatches on the clicked button's Uid to BeginChecking, BeginRestoring or
 * Cancel. Those methods walk the list one item at a time, and OnChecked and OnRestore then set the
 * Uid strings that decide what the next click does. The isChecking and isRestoring flags and the
 * runId counter are shared by these loops, so a cancelled or superseded run stops between items.
 */
using Evdevex.Camera;
using Evdevex.Camera.Models;
using Evdevex.Helper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace Evdevex.Booth;

public partial class EvdevexRestoreDialog : Window, INotifyPropertyChanged
{
    
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged on every assignment, even when the new value equals the old one, so
    /// bindings refresh on each call.
    /// </summary>
    private void SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = "")
    {
        storage = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// One diagnostic row. State codes used here: 0 reset before a check, 1 checking, 2 passed, -1
    /// failed, 3 restoring; Progress runs from 0 to 100.
    /// </summary>
    public class RestoreItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private void SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = "")
        {
            storage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private int id;
        private int state;
        private double progress;

        public int Id { get => id; set => SetProperty<int>(ref id, value); }
        public int State { get => state; set => SetProperty<int>(ref state, value); }
        public double Progress { get => progress; set => SetProperty<double>(ref progress, value); }
    }


    private bool showError;

    public bool ShowError { get => showError; set => SetProperty<bool>(ref showError, value); }



    /// <summary>
    /// May be null; every branch that uses it checks for null first, except the TestIsOccupation
    /// calls, which use the null-conditional operator.
    /// </summary>
    private readonly CameraPreview CameraPreview;
    private List<RestoreItem> list;
    private bool isChecking;
    private bool isRestoring;
    /// <summary>
    /// Incremented at the start of each check or restore run; a loop that sees a different value
    /// stops, so an older run that is still awaiting cannot keep going after a newer run starts.
    /// </summary>
    private int runId;
    private Storyboard board;
    /// <summary>
    /// Static, so an error reported while no dialog is open is still seen by the next dialog's
    /// constructor.
    /// </summary>
    private static bool imageError { get; set; }

    public EvdevexRestoreDialog(CameraPreview cameraPreview)
    {
        InitializeComponent();
        this.CameraPreview = cameraPreview;
        this.Loaded += EvdevexRestoreDialog_Loaded;
        // The stored error is only shown when a camera device is currently selected.
        if (imageError && CameraPreview != null && CameraPreview.CurrentDevice != null)
        {
            ShowError = true;
        }
    }


    /// <summary>
    /// Reuses an open dialog instead of creating a second one. When it creates one, ShowDialog
    /// blocks here until that window closes.
    /// </summary>
    public static void TryOpenEvdevexRestoreDialog(CameraPreview cameraPreview, Window owner)
    {
        var dg= Application.Current.Windows.OfType<EvdevexRestoreDialog>().FirstOrDefault();
        if (dg == null)
        {
            dg = new EvdevexRestoreDialog(cameraPreview);
            dg.Owner = owner;
            dg.ShowDialog();
        }
        dg.Activate();
    }


    /// <summary>
    /// Records the error for future dialogs and, if a dialog is already open, updates its banner at
    /// once.
    /// </summary>
    public static void TryUpdateEvdevexRestoreDialog(bool error)
    {
        imageError = error;
        var dg = Application.Current.Windows.OfType<EvdevexRestoreDialog>().FirstOrDefault();
        if (dg != null)
        {
            dg.ShowError = error;
        }
    }

    private void EvdevexRestoreDialog_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing keeps the list from being rebuilt if Loaded fires again, which would drop
        // the states shown so far.
        this.Loaded -= EvdevexRestoreDialog_Loaded;
        // The Ids 0 to 3 select the branches in Check and Restore, and the list order is the order
        // in which items are processed.
        list = new List<RestoreItem>
        {
            new RestoreItem
            {
                Id=0
            },
                       new RestoreItem
            {
                Id=1
            },
                                 new RestoreItem
            {
                Id=2
            },
                             new RestoreItem
            {
                Id=3
            }


        };

        this.listBox.ItemsSource = list;
    }




    private void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so other buttons are ignored.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            this.DragMove();
        }
    }

    private void Close(object sender, RoutedEventArgs e)
    {
        // Resolves to the parameterless Window.Close, not to this handler.
        Close();
    }

    private void CheckClick(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        // Both "check" and "recheck" start a full check; the Uid strings are the ones that
        // BeginChecking, OnChecked, OnRestore and Cancel assign.
        if (button.Uid == "check")
        {
            BeginChecking();
        }
        else if (button.Uid == "cancel")
        {
            Cancel();
        }
        else if (button.Uid == "recheck")
        {
            BeginChecking();
        }
        else if (button.Uid == "restore")
        {
            BeginRestoring();
        }
    }






    /// <summary>
    /// Sets the item to State 1, runs the test for its Id, and ends with State 2 on success or -1
    /// on failure. An Id with no case keeps result false and so fails.
    /// </summary>
    private async Task Check(RestoreItem item)
    {
        item.State = 1;
        item.Progress = 0;



        await Task.Delay(100);


        var result = false;





        switch (item.Id)
        {
            case 0:
                {


                    // Ten 100 ms steps move Progress through 10, 20, … 100, about one second in
                    // total.
                    for (int i = 0; i < 10; i++)
                    {
                        await Task.Delay(100);
                        item.Progress = 10 * (i + 1);
                    }

                    // Id 0 passes only when a current camera device is selected.
                    if (CameraPreview != null && CameraPreview.CurrentDevice != null)
                    {
                        result = true;
                    }


                    break;
                }
            case 1:
                {
                    // Id 1 always passes after its progress animation, so Restore later returns
                    // early for it.
                    result = true;

                    await Task.Run(async () =>
                    {
                        for (int i = 0; i < 10; i++)
                        {
                            await Task.Delay(100);
                            item.Progress = 10 * (i + 1);
                        }
                    });


                    break;
                }
            case 2:
                {
                    var check = await CameraPreview?.TestIsOccupation();


                    // Id 2 passes when TestIsOccupation returns false.
                    result = !check;
                    await Task.Run(async () =>
                    {
                        for (int i = 0; i < 10; i++)
                        {
                            await Task.Delay(100);
                            item.Progress = 10 * (i + 1);
                        }
                    });


                    break;
                }
            case 3:
                {
                    try
                    {
                        var language = ConfigurationManager.AppSettings["language"];
                        // The setting key is built from the language value, so language "en" reads
                        // "version_url_en".
                        var config_url = ConfigurationManager.AppSettings["version_url_" + language];

                        var check = await EvdevexUpdateDialog.CheckUpdateVersion("Visualizer", config_url, version: -1, false);

                        // Passes only when CheckUpdateVersion returns false; any exception counts
                        // as a failure.
                        result = !check;
                    }
                    catch
                    {
                        result = false;
                    }

                    break;
                }
            case 4:
                {
                    result = true;
                    await Task.Run(async () =>
                    {
                        for (int i = 0; i < 10; i++)
                        {
                            await Task.Delay(100);
                            item.Progress = 10 * (i + 1);
                        }
                    });

                    break;
                }
        }


        item.State = result ? 2 : -1;
    }

    /// <summary>
    /// Acts only on items in State -1. The item goes to State 3 while restoring and then to 2 or
    /// -1, the same way Check ends.
    /// </summary>
    private async Task Restore(RestoreItem item)
    {
        if (item.State != -1)
        {
            return;
        }

        item.Progress = 0;
        item.State = 3;

        var result = false;
        switch (item.Id)
        {
            case 0:
                {



                    try
                    {
                        // When no device is selected, the device list is loaded if it is empty and
                        // the first device is picked.
                        if (this.CameraPreview != null && CameraPreview.CurrentDevice == null)
                        {
                            if (CameraPreview.DeviceList == null || !CameraPreview.DeviceList.Any())
                            {
                                await CameraPreview.LoadCamerasAsync();
                                await Task.Run(async () =>
                                {
                                    // Twenty 100 ms steps give Progress 5, 10, … 100.
                                    for (int i = 0; i < 20; i++)
                                    {
                                        await Task.Delay(100);
                                        item.Progress = 5 * (i + 1);
                                    }
                                });
                            }
                            if (CameraPreview.DeviceList != null && CameraPreview.DeviceList.Any())
                            {
                                CameraPreview.CurrentDevice = CameraPreview.DeviceList.First();
                            }
                        }

                        if (this.CameraPreview != null && CameraPreview.CurrentDevice != null)
                        {
                            result = true;
                        }
                    }
                    catch (Exception)
                    {

                    }
                    break;
                }

            case 2:
                {
                    if (this.CameraPreview != null && CameraPreview.CurrentDevice != null)
                    {
                        // pnputil expects an instance path rather than the raw device path, so
                        // GetId converts it first.
                        var id = this.GetId(CameraPreview.CurrentDevice.DeviceId);
                        await Task.Run(async () =>
                        {
                            try
                            {
                                var p = new Process();
                                ProcessStartInfo info = new ProcessStartInfo
                                {
                                    WindowStyle = ProcessWindowStyle.Hidden,
                                    FileName = "pnputil.exe",
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                };
                                info.ArgumentList.Add("/enable-device");
                                info.ArgumentList.Add(id);
                                p.StartInfo = info;
                                p.Start();

                                // This part fills Progress from 10 to 50; the loop after Start
                                // continues from 60 to 100.
                                for (int i = 0; i < 5; i++)
                                {
                                    await Task.Delay(100);
                                    item.Progress = 10 * (i + 1);
                                }
                                // Close releases the Process object without waiting for pnputil to
                                // exit.
                                p.Close();
                            }
                            catch (Exception)
                            {
                            }
                        });

                        // After re-enabling, the camera is restarted and occupation is tested
                        // again to decide the result.
                        await CameraPreview.Start(CameraPreview.CurrentDevice.DeviceId);
                        for (int i = 0; i < 5; i++)
                        {
                            await Task.Delay(100);
                            item.Progress = 10 * (i + 6);
                        }

                        var check = await CameraPreview?.TestIsOccupation();
                        result = !check;
                    }

                    break;
                }
            case 3:
                {
                    var language = ConfigurationManager.AppSettings["language"];
                    var config_url = ConfigurationManager.AppSettings["version_url_" + language];

                    // The update callback reports its progress directly into the item's Progress.
                    var check = await EvdevexUpdateDialog.UpdateVersion("Visualizer", config_url, version: -1, (progress) =>
                    {
                        item.Progress = progress;
                    });
                    // As in the check, a false return from UpdateVersion counts as success.
                    result = !check;
                    break;
                }
        }

        item.State = result ? 2 : -1;

    }

    /// <summary>
    /// Ignored while any run is active. All states are reset to 0 first, so rows not yet reached
    /// show as pending.
    /// </summary>
    private async void BeginChecking()
    {
        if (isChecking || isRestoring)
        {
            return;
        }

        isChecking = true;
        var id = ++runId;

        btn.Uid = "cancel";
        img.Uid = "1";
        foreach (var item in list)
        {
            item.State = 0;
        }

        foreach (var item in list)
        {
            // Checked before each item, so a Cancel takes effect only after the current Check
            // finishes.
            if (!isChecking || id != runId)
            {
                break;
            }
            await Check(item);
        }

        // A cancelled run returns here without calling OnChecked, leaving the Uid values that
        // Cancel set.
        if (!isChecking || id != runId)
        {
            return;
        }

        OnChecked();
        isChecking = false;

    }

    /// <summary>
    /// Any failed item offers "restore"; otherwise the next click re-checks.
    /// </summary>
    private void OnChecked()
    {
        if (list.Any(x => x.State == -1))
        {
            img.Uid = "-1";
            btn.Uid = "restore";
        }
        else
        {
            img.Uid = "2";
            btn.Uid = "recheck";
        }
    }

    /// <summary>
    /// Restores every failed item in list order. Items that passed are skipped by Restore itself.
    /// </summary>
    private async void BeginRestoring()
    {
        if (isRestoring || isChecking)
        {
            return;
        }

        isRestoring = true;
        var id = ++runId;

        btn.Uid = "cancel";
        img.Uid = "3";
        foreach (var item in list)
        {
            // Returning here leaves the flags as Cancel set them.
            if (!isRestoring || id != runId)
            {
                return;
            }

            await Restore(item);
        }

        if (!isRestoring || id != runId)
        {
            return;
        }
        OnRestore();
        isRestoring = false;
    }

    /// <summary>
    /// As in OnChecked, but a clean result shows image state "4" instead of "2".
    /// </summary>
    private void OnRestore()
    {
        if (list.Any(x => x.State == -1))
        {
            img.Uid = "-1";
            btn.Uid = "restore";
        }
        else
        {
            img.Uid = "4";
            btn.Uid = "recheck";
        }
    }


    /// <summary>
    /// Only clears the flags and Uids; a Check or Restore already awaiting still runs to its end,
    /// and the loops stop afterwards because the flags are false.
    /// </summary>
    private void Cancel()
    {
        if (isChecking)
        {
            img.Uid = "-1";
            btn.Uid = "recheck";
            isChecking = false;
        }

        if (isRestoring)
        {
            img.Uid = "-1";
            btn.Uid = "restore";
            isRestoring = false;
        }

    }


    /// <summary>
    /// Restores a single row from a control whose DataContext is that row, then recomputes the
    /// overall status. It does not change runId or the run flags.
    /// </summary>
    private async void Restore(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe)
        {
            return;
        }

        if (fe.DataContext is not RestoreItem item)
        {
            return;
        }
        await Restore(item);
        Dispatcher.Invoke(OnRestore);
    }
    /// <summary>
    /// Plays the GIF by cycling its decoded frames as discrete key frames on img2.Source. The key
    /// frames keep the default uniform key time, so the one-second duration is split evenly, for
    /// example 20 frames gives 50 ms per frame.
    /// </summary>
    private void ShowGifByAnimate(Uri filePath)
    {
        this.Dispatcher.Invoke(() =>
        {
            List<BitmapFrame> frameList = new List<BitmapFrame>();
            GifBitmapDecoder gifDecoder = new GifBitmapDecoder(filePath, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnDemand);
            if (gifDecoder != null && gifDecoder.Frames != null)
            {
                frameList.AddRange(gifDecoder.Frames);
                ObjectAnimationUsingKeyFrames objectAnimationUsingKeyFrames = new ObjectAnimationUsingKeyFrames();
                objectAnimationUsingKeyFrames.Duration = new Duration(TimeSpan.FromSeconds(1));
                foreach (BitmapFrame item in frameList)
                {
                    DiscreteObjectKeyFrame discreteObjectKeyFrame = new DiscreteObjectKeyFrame(item);
                    objectAnimationUsingKeyFrames.KeyFrames.Add(discreteObjectKeyFrame);
                }
                // The first frame is assigned directly so the image is not empty before the
                // storyboard starts.
                img2.Source = frameList[0];
                board = new Storyboard();
                // 设置动画重复
                board.RepeatBehavior = RepeatBehavior.Forever;
                board.FillBehavior = FillBehavior.HoldEnd;
                // 添加动画到动画组
                board.Children.Add(objectAnimationUsingKeyFrames);

                // 设置动画目标为控件的Source属性
                Storyboard.SetTarget(objectAnimationUsingKeyFrames, img2);
                Storyboard.SetTargetProperty(objectAnimationUsingKeyFrames, new PropertyPath("(Image.Source)"));


                // 开始动画
                board.Begin();
            }
        });

    }
    private void img2_Loaded(object sender, RoutedEventArgs e)
    {
        ShowGifByAnimate(new Uri("pack://application:,,,/Resources/Images/leida.gif"));
    }


    /// <summary>
    /// Copies the embedded resource next to the executable only when no file exists there yet,
    /// starts it once and waits for it to exit, then returns the path.
    /// </summary>
    private string ReleaseAndGetHandleExePath()
    {
        FileInfo fi = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "handle.exe");
        if (!File.Exists(fi.FullName))
        {
            StreamResourceInfo info = Application.GetResourceStream(new Uri("Resources/handle.exe", UriKind.Relative));
            // A single Read call fills the buffer with the stream's bytes.
            byte[] bt = new byte[info.Stream.Length];
            info.Stream.Read(bt);
            File.WriteAllBytes(fi.FullName, bt);
            Process process = Process.Start(fi.FullName);
            process.WaitForExit();
        }


        return fi.FullName;
    }
    private string GetId(string deviceId)
    {
        if (deviceId.StartsWith("\\\\?\\"))
        {
            string result = deviceId.Substring(4);

            var index2 = result.IndexOf("{");
            // When "{" is missing (-1) or is the first character, nothing is cut.
            if (index2 > 0)
            {
                result = result.Substring(0, index2 - 1);
            }

            deviceId = result.Replace("#", "\\");
        }

        return deviceId;
    }

    /// <summary>
    /// Hides the error banner without closing the window; the static imageError is left as it was.
    /// </summary>
    private void Close1(object sender, RoutedEventArgs e)
    {
        ShowError = false;
        return;

    }
}
