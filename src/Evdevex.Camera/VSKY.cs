/*
 * Drives a wireless camera through the native ml_camera.dll library, writing that library beside
 * the entry assembly when it is missing. It starts a preview session against a fixed server, reads
 * frames on a background task, and decodes each one into a System.Drawing bitmap. Each bitmap is
 * then copied into a WriteableBitmap shown by a CameraPreview. Construction disposes the instance
 * held in static LastVSKY and takes its place. A two-second timer reconnects when no frame has
 * arrived for over five seconds, and teardown clears Valid, then waits on _isReading and
 * _isGetResolution before stopping the native session.
 */
using Evdevex.Camera.Models;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Evdevex.Camera
{
    public class VSKY : IDisposable
    {
        //引用c++的接口
        private const string ML_LIB = "ml_camera.dll";
        /// <summary>
        /// Static, so it applies to every instance: while true, frames are still read and keep the
        /// watchdog fed, but none is decoded or drawn.
        /// </summary>
        public static bool IsLock = false;

        /// <summary>
        /// The most recently constructed instance. Init disposes the previous one, and teardown
        /// clears this property only if it still points to the instance being torn down.
        /// </summary>
        public static VSKY LastVSKY { get; set; }

        // 添加一批网络参数
        private const string SERVER_IP = "192.168.10.123";

        // 预览函数启动后,会返回一个控制句柄
        // 定义变量pCamera用于保存预览函数返回的控制句柄,之后的函数调用都需要用到这个控制句柄
        private IntPtr _pCamera = IntPtr.Zero;

        /// <summary>
        /// True while Connect's frame loops run; teardown polls it every 50 ms before stopping the
        /// native session.
        /// </summary>
        private bool _isReading = false;
        /// <summary>
        /// True while GetResolution's polling loop runs; teardown waits on it the same way.
        /// </summary>
        private bool _isGetResolution = false;
        /// <summary>
        /// Makes Dispose run once. The watchdog also sets it during a reconnect, so a Dispose call
        /// in that window returns early, and the reconnect clears it again.
        /// </summary>
        private bool _isDispose = false;

        //启动预览接口,需要传入移动端建立的wifi热点的IP地址,也就是上方参数:SERVER_IP
        //当成功启动预览时,返回一个控制句柄pCamera,启动失败返回IntPtr.Zero
        //函数原型:ML_HANDLE __stdcall ML_StartPreview(char*ip);
        [DllImport(ML_LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ML_StartPreview(string ip);

        //停止接收移动端的视频数据,需要传入控制句柄pCamera
        //函数原型: void __stdcall ML_StopPreview(ML_HANDLE pCamera);
        [DllImport(ML_LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ML_StopPreview(IntPtr pCamera);

        //读取一帧图像数据,若成功读取则返回实际数据的字节长度
        //函数原型:int __stdcall ML_GetVideoFrame(ML_HANDLE pCamera, char *frameBuf, __int64 *ts);
        [DllImport(ML_LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ML_GetVideoFrame(IntPtr pCamera, byte[] frameBuf, ref long ts);

        //读取当前图像格式,ML_GetVideoFrame需要传入指定缓冲区,但大多数情况下并不知道一帧数据实际占用的内存有多大,因此可以通过ML_GetVideoParams来获取图像格式大小之后再进行内存申请!
        //函数原型:int __stdcall ML_GetVideoParams(ML_HANDLE pCamera, int *format, int *w, int *h);
        [DllImport(ML_LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ML_GetVideoParams(IntPtr pCamera, out IntPtr format, out IntPtr w, out IntPtr h);

        //获取当前支持的分辨率列表,成功时返回一个CONFIG_PARAMS类型的结构体指针,否则返回为 NULL
        //函数原型:PCONFIG_PARAMS __stdcall ML_SendGetResolution(char*ip);
        [DllImport(ML_LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ML_SendGetResolution(string ip);

        //设置分输出视频分辨率
        //函数原型:BOOL __stdcall ML_SendSetResolution(char*ip, int w, int h);
        [DllImport(ML_LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ML_SendSetResolution(string ip, int w, int h);

        /// <summary>
        /// Only loads the native library and registers as LastVSKY; without a CameraView, Start
        /// never calls Connect, because it requires CameraView.CurrentDevice to be wireless.
        /// </summary>
        public VSKY()
        {
            Init();
        }

        /// <summary>
        /// Init runs first, so the previous LastVSKY is disposed before this one sets its view. The
        /// resolution query starts at once on a background task, and its callback runs on that
        /// task, not on the UI thread.
        /// </summary>
        public VSKY(CameraPreview camera, Action<List<CameraSize>> resolutionBack, Action<bool> action)
        {
            Init();
            CameraView = camera;
            InitSuccess = action;
            if (resolutionBack != null)
            {
                GetResolution(resolutionBack);
            }
        }

        /// <summary>
        /// Valid is cleared after Dispose, which already clears it unless it returned early because
        /// _isDispose was set.
        /// </summary>
        ~VSKY()
        {
            Dispose();
            Valid = false;
        }

        /// <summary>
        /// Public loop switch: the frame and resolution loops run only while it is true, and every
        /// teardown path sets it false to end them.
        /// </summary>
        public bool Valid = true;
        private CameraPreview CameraView { get; set; }

        private WriteableBitmap _bitmap { get; set; }

        private Action<bool> InitSuccess { get; set; }

        /// <summary>
        /// Disposes the previous instance, records this one, then makes sure ml_camera.dll exists
        /// beside the entry assembly. When the file is missing, it writes the x64 or x86 copy from
        /// resources to match the process bitness. An empty or missing resource leaves the file
        /// absent.
        /// </summary>
        private void Init()
        {
            if (LastVSKY != null)
            {
                LastVSKY.Dispose();
            }
            LastVSKY = this;
            GC.Collect();
            string curPath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            curPath = System.IO.Path.Combine(curPath, ML_LIB);
            if (!File.Exists(curPath))
            {
                byte[] bytes = null;
                if (Environment.Is64BitProcess)
                {
                    bytes = Properties.Resources.ml_camera_x64;
                }
                else
                {
                    bytes = Properties.Resources.ml_camera_x86;
                }

                if (bytes == null || bytes.Length == 0)
                {
                    return;
                }
                // FileMode.Create would overwrite, but this write only happens when the file was
                // not found.
                FileStream writeFile = new FileStream(curPath, FileMode.Create);
                writeFile.Write(bytes, 0, bytes.Length);
                writeFile.Close();
            }
        }

        private System.Timers.Timer _timer { get; set; }
        private TimeSpan _last { get; set; }
        /// <summary>
        /// Creates and enables the watchdog timer first, then sends the requested resolution, and
        /// connects only when the current device is wireless.
        /// </summary>
        public void Start(string resolution)
        {
            _timer = new System.Timers.Timer();
            _timer.Interval = 2000;
            _timer.AutoReset = true;
            _timer.Enabled = true;
            _timer.Elapsed += _timer_Elapsed;

            SetResolution(resolution);
            //当前设备为无线设备时才连接
            if (CameraView?.CurrentDevice != null && CameraView.CurrentDevice.IsWireless)
            {
                Connect();
            }
        }

        /// <summary>
        /// Compares the time of day with _last, the time of the latest frame. If the clock is
        /// earlier than _last, as after midnight, it only resets _last. If more than five seconds
        /// have passed (for example, last frame at 10:00:00 and a tick at 10:00:06), it stops the
        /// timer and restarts on a background task: wait for both loops, pause 500 ms, stop and
        /// release the handle, then Connect again.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (DateTime.Now.TimeOfDay < _last)
            {
                _last = DateTime.Now.TimeOfDay;
                return;
            }
            if ((DateTime.Now.TimeOfDay - _last).TotalSeconds > 5)
            {
                _timer.Stop();
                // Set during the restart so a concurrent Dispose returns early; the restart task
                // clears it before reconnecting.
                _isDispose = true;

                // With no native handle there is nothing to restart, and the timer stays stopped.
                if (_pCamera == IntPtr.Zero)
                {
                    return;
                }
                Task.Run(async () =>
                {
                    Valid = false;
                    while (_isReading || _isGetResolution)
                    {
                        await Task.Delay(50);
                    }
                    await Task.Delay(500);
                    ML_StopPreview(_pCamera);
                    ReleaseCom(_pCamera);
                    _pCamera = IntPtr.Zero;
                    _isDispose = false;
                    Valid = true;
                    Connect();
                });
            }
        }

        /// <summary>
        /// Starts the native preview and runs two loops on one background task, sharing one 2 MiB
        /// buffer (16 * 128 * 1024 bytes) that every read overwrites. The first loop waits for the
        /// first frame, reports it through InitSuccess with false, and starts the watchdog. The
        /// second loop reads until Valid turns false, stamps _last on each frame, and draws it
        /// unless IsLock is set. Neither loop sleeps between reads.
        /// </summary>
        public void Connect()
        {
            _pCamera = ML_StartPreview(SERVER_IP);
            var buf = new byte[16 * 128 * 1024];
            Task.Run(() =>
            {
                _isReading = true;
                while (Valid)
                {
                    long tstamp = 0;
                    int frameLen = ML_GetVideoFrame(_pCamera, buf, ref tstamp);
                    if (frameLen > 0)
                    {
                        InitSuccess?.Invoke(false);
                        _last = DateTime.Now.TimeOfDay;
                        _timer.Start();
                        break;
                    }
                }
                // Exits only when Valid becomes false; _isReading then drops so teardown can go
                // on.
                while (Valid)
                {
                    long tstamp = 0;
                    int frameLen = ML_GetVideoFrame(_pCamera, buf, ref tstamp);
                    if (frameLen > 0)
                    {
                        _last = DateTime.Now.TimeOfDay;
                        // Reported for every frame, even while IsLock suppresses drawing.
                        Helper.CaptureHelper.ReportFrameArrived();
                        if (!IsLock)
                        {
                            try
                            {
                                // GetImage copies the frame out of buf before the next read
                                // overwrites it; DrawImage takes ownership of that copy and
                                // disposes it.
                                var bitmap = GetImage(buf, frameLen);
                                DrawImage(bitmap);
                            }
                            catch
                            {
                                //无法解码的帧跳过
                            }
                        }
                    }
                }
                _isReading = false;
            });
        }

        /// <summary>
        /// Decodes the first frameLen bytes with System.Drawing, which detects the image format
        /// from the data, and returns an independent Bitmap copy. Data that cannot be decoded
        /// throws, and Connect catches this to skip the frame.
        /// </summary>
        private System.Drawing.Bitmap GetImage(byte[] buf, int frameLen)
        {
            var bmpStream = new MemoryStream(buf, 0, frameLen);
            //复制出图像，绘制时不再依赖已关闭的流和被下一帧覆盖的缓冲区
            using var image = System.Drawing.Image.FromStream(bmpStream);
            var bmp = new System.Drawing.Bitmap(image);
            bmpStream.Dispose();
            bmpStream.Close();
            return bmp;
        }

        /// <summary>
        /// Queues the copy onto the view's dispatcher with BeginInvoke, so reading continues on the
        /// background task while drawing happens on the UI thread. The try only covers queueing; an
        /// exception inside the queued action is raised on the dispatcher thread.
        /// </summary>
        private void DrawImage(System.Drawing.Bitmap bmp)
        {
            var w = bmp.Width;
            var h = bmp.Height;
            try
            {
                CameraView.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A new WriteableBitmap is made when none exists, when the view shows a
                    // different source, or when the frame size changes, such as 1280x720 frames
                    // after 640x480 ones.
                    if (CameraView.FrameSource.Source == null || _bitmap == null || !CameraView.FrameSource.Source.Equals(_bitmap) || _bitmap.Width != w || _bitmap.Height != h)
                    {
                        if (CameraView.FrameSource.Source != null)
                        {
                            // If the view already shows some other source and the current device
                            // is absent or not wireless, this instance disposes itself and drops
                            // the frame, leaving that source in place.
                            if (CameraView.CurrentDevice == null || !CameraView.CurrentDevice.IsWireless)
                            {
                                Dispose();
                                bmp.Dispose();
                                return;
                            }
                        }
                        _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr24, null);
                        CameraView.FrameSource.Source = _bitmap;
                    }
                    _bitmap.Lock();
                    // Wraps the locked back buffer in a GDI+ bitmap so Graphics can draw straight
                    // into it. GDI+ Format24bppRgb stores bytes blue, green, red, matching WPF
                    // Bgr24, and both use the back buffer's stride.
                    System.Drawing.Bitmap p2b = new System.Drawing.Bitmap(w, h, _bitmap.BackBufferStride, System.Drawing.Imaging.PixelFormat.Format24bppRgb, _bitmap.BackBuffer);
                    var g = System.Drawing.Graphics.FromImage(p2b);
                    g.Clear(System.Drawing.Color.White);
                    g.DrawImage(bmp, new System.Drawing.Rectangle(0, 0, w, h));
                    g.Flush();
                    g.Dispose();
                    p2b.Dispose();
                    bmp.Dispose();
                    bmp = null;
                    // Marking the whole frame dirty before Unlock lets WPF present the new pixels;
                    // Lock and Unlock must stay paired.
                    _bitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, w, h));
                    _bitmap.Unlock();
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Polls ML_SendGetResolution about every millisecond on a background task until it returns
        /// a non-null pointer or Valid turns false. The struct is copied out with
        /// Marshal.PtrToStructure. When count is positive, each entry becomes a CameraSize such as
        /// "1920x1080", only the first is selected, and back runs on that background task. A
        /// non-null result with count 0 ends the loop without calling back.
        /// </summary>
        public void GetResolution(Action<List<CameraSize>> back)
        {
            Task.Run(() =>
            {
                _isGetResolution = true;
                while (Valid)
                {
                    IntPtr param = ML_SendGetResolution(SERVER_IP);
                    if (param == IntPtr.Zero)
                    {
                        Thread.Sleep(1);
                    }
                    else
                    {
                        CONFIG_PARAMS config = (CONFIG_PARAMS)Marshal.PtrToStructure(param, typeof(CONFIG_PARAMS));
                        if (config.count > 0)
                        {
                            List<CameraSize> resolutions = new List<CameraSize>();
                            for (int i = 0; i < config.count; i++)
                            {
                                resolutions.Add(new CameraSize
                                {
                                    Size = $"{config.item[i].width}x{config.item[i].height}",
                                    IsSelected = i == 0
                                });
                            }
                            back.Invoke(resolutions);
                        }
                        break;
                    }
                }
                _isGetResolution = false;
            });
        }

        /// <summary>
        /// Splits at the first lowercase 'x', so "1280x720" sends width 1280 and height 720. Empty
        /// input, or a string without 'x', is ignored. A non-numeric part, as in "x720", makes
        /// Convert.ToInt32 throw FormatException to the caller.
        /// </summary>
        public void SetResolution(string resolution)
        {
            if (string.IsNullOrEmpty(resolution))
            {
                return;
            }
            int index = resolution.IndexOf('x');
            if (index < 0)
            {
                return;
            }
            int width = Convert.ToInt32(resolution.Substring(0, index));
            int height = Convert.ToInt32(resolution.Substring(index + 1));
            ML_SendSetResolution(SERVER_IP, width, height);
        }

        /// <summary>
        /// C# structs default to sequential layout, so the fields marshal in declared order as
        /// three 32-bit ints.
        /// </summary>
        public struct RESOLUTION_PARAMS
        {
            public int width;
            public int height;
            public int frameRate;
        }

        /// <summary>
        /// Copied from the native pointer as a one-byte count followed by a fixed array of 16 * 12
        /// entries; GetResolution reads only the first count entries.
        /// </summary>
        public struct CONFIG_PARAMS
        {
            public byte count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16 * 12)]
            public RESOLUTION_PARAMS[] item;
        }


        #region IDisposable Support
        /// <summary>
        /// Runs once because of _isDispose. It ends the loops and disposes the watchdog at once. If
        /// a native session exists, a background task waits for both loops to leave, pauses 500 ms,
        /// clears LastVSKY when it still points here, then stops and releases the session. The
        /// handle therefore outlives this call for a short time.
        /// </summary>
        public virtual void Dispose()
        {
            if (_isDispose)
            {
                return;
            }
            _isDispose = true;
            Valid = false;
            _timer?.Dispose();

            if (_pCamera == IntPtr.Zero)
            {
                return;
            }
            Task.Run(async () =>
            {
                Valid = false;
                while (_isReading || _isGetResolution)
                {
                    await Task.Delay(50);
                }
                await Task.Delay(500);
                if (LastVSKY == this)
                {
                    LastVSKY = null;
                }
                ML_StopPreview(_pCamera);
                ReleaseCom(_pCamera);
                _pCamera = IntPtr.Zero;
            });
        }

        /// <summary>
        /// Passes the value to Marshal.ReleaseComObject and swallows any exception that call
        /// throws.
        /// </summary>
        static void ReleaseCom(object? obj)
        {
            try
            {
                if (obj != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
                    obj = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Same restart sequence as the watchdog: end both loops and wait for them, stop and
        /// release the session, then clear _isDispose, re-enable Valid and Connect.
        /// </summary>
        private async Task ShowConnect()
        {
            Valid = false;
            while (_isReading || _isGetResolution)
            {
                await Task.Delay(50);
            }
            await Task.Delay(500);
            ML_StopPreview(_pCamera);
            ReleaseCom(_pCamera);
            _pCamera = IntPtr.Zero;
            _isDispose = false;
            Valid = true;
            Connect();
        }

        /// <summary>
        /// Same teardown as Dispose's background task, but without the _isDispose guard and without
        /// disposing the timer.
        /// </summary>
        private async Task CloseConnect()
        {
            Valid = false;
            while (_isReading || _isGetResolution)
            {
                await Task.Delay(50);
            }
            await Task.Delay(500);
            if (LastVSKY == this)
            {
                LastVSKY = null;
            }
            ML_StopPreview(_pCamera);
            ReleaseCom(_pCamera);
            _pCamera = IntPtr.Zero;
        }
        #endregion

    }
}
