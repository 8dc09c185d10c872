/*
 * Wraps Windows MediaCapture to show a live camera preview in a WPF Image and take still photos.
 * An exclusive-control capture (Capture) is created first and used to pick and set the color
 * source's format and to check whether the camera is occupied. A second, shared-read-only capture
 * (PreviewCapture) then runs the frame reader that feeds the preview. Each frame is copied into
 * unmanaged memory wrapped by an OpenCV Mat and converted to BGR; for devices that pass the
 * VID/PID check it is also keystone-corrected with a matrix read from an XML resource. The BGR
 * frame is then drawn to a WriteableBitmap on the UI dispatcher. Call Create before TryPreview;
 * ClearFrameReader and Dispose stop the reader and free the frame buffers.
 */
using Evdevex.Camera.Models;
using Evdevex.Core;
using Evdevex.Helper;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace Evdevex.Camera.Helper;

public class CaptureHelper {
  /// <summary>
  /// 画面状态：0 读取器开始出帧，1 帧到达，2 读取器重启后帧恢复，-1 采集失败
  /// </summary>
  public static event Action<int> OnFrameSourceState;

  /// <summary>
  /// 无线摄像头帧到达
  /// </summary>
  public static void ReportFrameArrived() => OnFrameSourceState?.Invoke(1);

  /// <summary>
  /// 当前使用的摄像头改变
  /// </summary>
  public static event Action CurrentDeviceChanged;

  /// <summary>
  /// 刷新照片缩略图（由持有缩略图的控件设置）
  /// </summary>
  public static Action UpdatePhotoThum;

  /// <summary>
  /// Replaced on every BeginPreviewCapture call; the new instance is assigned before the old one is
  /// disposed.
  /// </summary>
  MediaCapture PreviewCapture = new();
  readonly Image FrameSource;
  /// <summary>
  /// Set while an old reader is being torn down for a restart. The first frame from the new reader
  /// then reports state 2 instead of 0 and clears the flag. ClearFrameReader does nothing while it
  /// is true.
  /// </summary>
  bool isStopRender;
  /// <summary>
  /// Lets only one TryPreview run at a time; reset in TryPreview's finally, so a failed attempt
  /// does not block later ones.
  /// </summary>
  bool CanInitReader = true;
  /// <summary>
  /// Frame counter used to drop odd-numbered frames when FPS is above 15. At 30 fps, roughly 15
  /// frames per second are processed. It wraps at 1000 so it never grows large.
  /// </summary>
  long index;
  bool isDispose;
  bool isRendering;
  Resolution CurrentResolution;
  /// <summary>
  /// Cached perspective matrix, keyed by the frame width, frame height and Paper it was built for;
  /// rebuilt when any of these changes.
  /// </summary>
  Tuple<Mat, int, int, string> TrapezoidalPerspective;
  /// <summary>
  /// Output size of the warp, taken from the XML ResultSize entry.
  /// </summary>
  OpenCvSharp.Size TrapezoidalSize;

  /// <summary>
  /// Selects which ResolutionList entry of the keystone XML applies.
  /// </summary>
  public string Paper { get; set; } = "A4";

  /// <summary>
  /// Auto Reset
  /// </summary>
  private AutoResetEvent autoReset = new AutoResetEvent(false);
  /// <summary>
  /// 构造
  /// </summary>
  public CaptureHelper(Image image) {
    FrameSource = image;
  }

  /// <summary>
  /// 创建MediaCapture
  /// </summary>
  public async Task<bool> Create(string deviceId) {
    // Any initialization failure returns false. Capture then stays set to the new instance that
    // failed to initialize, and CurrentDeviceChanged is not raised.
    try {
      Capture = new MediaCapture();
      // Exclusive control is what lets Preview call SetFormatAsync on this capture's source.
      var mediaInitSettings = new MediaCaptureInitializationSettings {
        VideoDeviceId = deviceId,
        SharingMode = MediaCaptureSharingMode.ExclusiveControl,
        MemoryPreference = MediaCaptureMemoryPreference.Auto,
        StreamingCaptureMode = StreamingCaptureMode.Video
      };
      await Capture.InitializeAsync(mediaInitSettings);
      CurrentDeviceChanged?.Invoke();

      return true;
    } catch (Exception ex) {
      return false;
    }
  }

  /// <summary>
  /// 视频设备
  /// </summary>
  public MediaCapture Capture { get; private set; }

  /// <summary>
  /// 帧读取器
  /// </summary>
  public MediaFrameReader Reader { get; private set; }

  /// <summary>
  /// 帧是否锁定
  /// 锁定则不重新读取最新帧
  /// </summary>
  public bool IsLock { get; set; } = false;

  /// <summary>
  /// 正在检测
  /// </summary>
  public bool IsFraming { get; set; } = false;

  /// <summary>
  /// 帧的宽度
  /// </summary>
  public int FrameWidth { get; private set; } = 0;

  /// <summary>
  /// 帧的高度
  /// </summary>
  public int FrameHeight { get; private set; } = 0;

  /// <summary>
  /// 当前帧数据
  /// </summary>
  public byte[] FrameData { get; private set; } = null;

  /// <summary>
  /// 当前帧的mat对象yuv
  /// </summary>
  Mat FrameNV12 { get; set; }

  /// <summary>
  /// 当前帧的mat对象 Bgr
  /// </summary>
  public Mat FrameBgr { get; private set; }

  /// <summary>
  /// 分配指针
  /// </summary>
  Mat FrameReSize { get; set; }

  /// <summary>
  /// 尝试预览
  /// </summary>
  public async void TryPreview(Resolution format, Action occupation) {
    // A second call made while an attempt is still running returns silently. Exceptions are
    // swallowed because this method is async void.
    if (!CanInitReader) return;
    CanInitReader = false;

    try {
      await Preview(format, occupation);
    } catch { } finally {
      CanInitReader = true;
    }
  }

  /// <summary>
  /// 开启预览
  /// </summary>
  async Task Preview(Resolution info, Action occupation, bool canAgain = true) {
    // Marks that a nested retry already ran; the outer call's finally then skips
    // BeginPreviewCapture, so preview capture starts only once.
    var retried = false;
    try {
      CurrentResolution = info;

      var sourceGroup = Capture?.FrameSources?.Values?.FirstOrDefault(x => {
        return x.Info.SourceKind == MediaFrameSourceKind.Color;
      });

      // The finally block still runs on this and every other early return, so preview capture
      // starts even when no format was set.
      if (sourceGroup == null)
        return;

      // A color source with no formats is handled in two stages. On the first pass, Capture is
      // rebuilt from the matching source group with CPU memory and Preview retries once with
      // canAgain false. On the retry, occupation is reported and the format lookup below finds
      // nothing and returns.
      if (!sourceGroup.SupportedFormats.Any()) {
        if (canAgain) {
          var oldCapture = Capture;
          var id = Capture?.MediaCaptureSettings?.VideoDeviceId?.ToLower();
          if (string.IsNullOrEmpty(id))
            return;

          var groups = await MediaFrameSourceGroup.FindAllAsync();
          // Both sides are lowercased, so ids that differ only in case still match.
          var group = groups.FirstOrDefault(x => x.Id.ToLower() == id);
          if (group == null)
            return;

          var capture = new MediaCapture();
          var mediaInitSettings = new MediaCaptureInitializationSettings {
            SourceGroup = group,
            SharingMode = MediaCaptureSharingMode.ExclusiveControl,
            MemoryPreference = MediaCaptureMemoryPreference.Cpu,
            StreamingCaptureMode = StreamingCaptureMode.Video
          };
          await capture.InitializeAsync(mediaInitSettings);

          Capture = capture;
          oldCapture?.Dispose();
          retried = true;
          await Preview(info, occupation, false);
          return;
        }

        occupation?.Invoke();
      }

      // Subtype, frame-rate numerator, width and height must all match exactly. A 30000/1001
      // format has numerator 30000, so it does not match FPS 30.
      var format = sourceGroup.SupportedFormats?.FirstOrDefault(x => {
        if (!x.Subtype.Equals(info.SubType)) return false;
        if (x.FrameRate.Numerator != info.FPS || x.VideoFormat.Width != info.Width || x.VideoFormat.Height != info.Height) return false;
        return true;
      });

      if (format == null)
        return;

      // The shared-read-only preview capture cannot set formats; it picks up this one through
      // CurrentFormat.
      await sourceGroup.SetFormatAsync(format);

      await Task.Delay(100);

      // This reader is only started, probed and stopped. NV12 is requested when the chosen format
      // is NV12; otherwise YUY2 is requested.
      using var reader = await Capture?.CreateFrameReaderAsync(sourceGroup, format.Subtype.Equals("NV12") ? MediaEncodingSubtypes.Nv12 : MediaEncodingSubtypes.Yuy2);

      if (reader != null) {
        await reader.StartAsync();
        await Task.Delay(200);

        // 这表示摄像头已占用
        if (!sourceGroup.SupportedFormats.Any()) {
          occupation?.Invoke();
        }

        // Stopped and released before the finally block opens the shared preview capture on the
        // same device.
        await reader.StopAsync();
        await Task.Delay(200);
        reader.Dispose();
      }

      sourceGroup = null;
      format = null;
    } catch (Exception e) {
      LogHelper.Write(e.Message);
    } finally {
      if (!retried)
        BeginPreviewCapture();
    }
  }

  /// <summary>
  /// 测试是否摄像头被占用
  /// </summary>
  /// <returns></returns>
  public async Task<bool> TestIsOccupation() {
    // Returns true only when a fresh exclusive capture initializes, has a color source, and that
    // source lists no formats after its reader starts. A missing source or any exception gives
    // false.
    bool result;
    try {
      using var capture = new MediaCapture();
      var id = Capture?.MediaCaptureSettings?.VideoDeviceId;

      var mediaInitSettings = new MediaCaptureInitializationSettings {
        VideoDeviceId = id,
        SharingMode = MediaCaptureSharingMode.ExclusiveControl,
        MemoryPreference = MediaCaptureMemoryPreference.Cpu,
        StreamingCaptureMode = StreamingCaptureMode.Video
      };

      await capture.InitializeAsync(mediaInitSettings);

      var sourceGroup = capture.FrameSources.Values.FirstOrDefault(x => {
        return x.Info.SourceKind == MediaFrameSourceKind.Color;
      });

      if (sourceGroup != null) {
        // NV12 is requested here whatever the source's format is.
        var reader = await capture.CreateFrameReaderAsync(sourceGroup, MediaEncodingSubtypes.Nv12);
        try {
          await reader.StartAsync();
          result = sourceGroup.SupportedFormats.Any() == false;
          await reader.StopAsync();
        } finally {
          reader?.Dispose();
        }
      } else {
        result = false;
      }
    } catch {
      result = false;
    }
    return result;
  }

  /// <summary>
  /// 开始采集预览
  /// </summary>
  async void BeginPreviewCapture() {
    try {
      if (Reader != null) {
        // Locking on the reader makes a concurrent ClearFrameReader's Monitor.TryEnter fail, so
        // the two never stop the same reader.
        lock (Reader) {
          isStopRender = true;
          Reader.FrameArrived -= FrameReader_FrameArrived;
          Reader.Dispose();
        }
      }

      try {
        var oldCapture = PreviewCapture;
        // Any exception while disposing the old capture is ignored, so the restart still goes
        // ahead.
        PreviewCapture = new MediaCapture();
        oldCapture.Dispose();
      } catch { }

      try {
        var id = Capture?.MediaCaptureSettings?.VideoDeviceId;

        // SharedReadOnly lets this capture coexist with the exclusive Capture on the same device,
        // which is why it uses CurrentFormat rather than choosing a format.
        var mediaInitSettings = new MediaCaptureInitializationSettings {
          VideoDeviceId = id,
          SharingMode = MediaCaptureSharingMode.SharedReadOnly,
          MemoryPreference = MediaCaptureMemoryPreference.Cpu,
          StreamingCaptureMode = StreamingCaptureMode.Video
        };

        await PreviewCapture.InitializeAsync(mediaInitSettings);

        var sourceGroup = PreviewCapture.FrameSources.Values.FirstOrDefault(x => {
          return x.Info.SourceKind == MediaFrameSourceKind.Color;
        });
        if (sourceGroup != null) {
          var reader = await PreviewCapture.CreateFrameReaderAsync(sourceGroup, sourceGroup.CurrentFormat.Subtype.Equals("NV12") ? MediaEncodingSubtypes.Nv12 : MediaEncodingSubtypes.Yuy2);
          // The Reader property is not assigned here; Reader_FrameArrived adopts the reader when
          // its first frame arrives.
          reader.FrameArrived += Reader_FrameArrived;

          await reader.StartAsync();
        }
      } catch (Exception e) {
        LogHelper.Write(e);
        // State -1 tells listeners preview capture could not start.
        OnFrameSourceState?.Invoke(-1);
      }
    } catch (Exception e) {
      LogHelper.Write(e.Message);
      OnFrameSourceState?.Invoke(-1);
    }
  }

  /// <summary>
  ///  帧到达
  /// </summary>
  private void Reader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args) {
    // One-shot handler. It publishes the reader, reports 0 for a first start or 2 after a restart,
    // and swaps in the real frame handler. The frame that triggered it is not processed.
    Reader = sender;
    if (Reader == null) return;

    OnFrameSourceState?.Invoke(isStopRender ? 2 : 0);
    isStopRender = false;
    sender.FrameArrived -= Reader_FrameArrived;
    sender.FrameArrived += FrameReader_FrameArrived;
  }

  /// <summary>
  ///  帧到达
  /// </summary>
  private void FrameReader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args) {
    // With index reset from 1000 to 0, the sequence continues even/odd without interruption, so
    // exactly every second frame is skipped.
    if (CurrentResolution.FPS > 15) {
      index++;
      if (index > 1000) {
        index = 0;
      }
      if (index % 2 != 0) {
        return;
      }
    }

    // State 1 is raised for every frame that passes the rate filter, even when IsBreaker, IsLock
    // or IsFraming then stops processing.
    OnFrameSourceState?.Invoke(1);
    if (StaticApp.Instance.IsBreaker) return;

    // While locked or framing, FrameBgr keeps the last processed frame.
    if (IsLock || IsFraming) return;

    try {
      using MediaFrameReference frameReference = sender.TryAcquireLatestFrame();
      if (frameReference != null) {
        if (frameReference?.BufferMediaFrame?.Buffer != null) {
          var duration = frameReference.BufferMediaFrame.FrameReference.Duration;
          uint width = frameReference.BufferMediaFrame.FrameReference.Format.VideoFormat.Width;
          uint height = frameReference.BufferMediaFrame.FrameReference.Format.VideoFormat.Height;
          if (FrameWidth != width || FrameHeight != height) {
            FrameWidth = (int)width;
            FrameHeight = (int)height;
          }

          using var dataReader = DataReader.FromBuffer(frameReference.BufferMediaFrame.Buffer);
          // Buffers are reallocated only when the byte length changes. NV12 at 1280x720 is
          // 1,382,400 bytes, viewed as 1080 rows of single bytes. YUY2 at 1280x720 is 1,843,200
          // bytes, viewed as 720 rows of two-channel pixels.
          if (FrameData == null || FrameData.Length != dataReader.UnconsumedBufferLength) {
            FrameData = new byte[dataReader.UnconsumedBufferLength];

            if (FrameNV12 != null) {
              // The Mat only wraps this HGlobal memory, so it is freed explicitly before the Mat
              // is disposed.
              Marshal.FreeHGlobal(FrameNV12.Data);
              FrameNV12.Dispose();
            }
            FrameReSize?.Dispose();
            FrameBgr?.Dispose();
            var unmanagedPointer = Marshal.AllocHGlobal(FrameData.Length);
            if (frameReference.Format.Subtype.ToUpper().Equals("NV12")) {
              FrameNV12 = Mat.FromPixelData((int)(FrameHeight * 3 / 2f), FrameWidth, MatType.CV_8U, unmanagedPointer);
            } else if (frameReference.Format.Subtype.ToUpper().Equals("YUY2")) {
              FrameNV12 = Mat.FromPixelData((int)(FrameHeight), FrameWidth, MatType.CV_8UC2, unmanagedPointer);
            }
            FrameReSize = new Mat();
            FrameBgr = new();
          }
          // Bytes go first into the managed array and are then copied into the unmanaged memory
          // the Mat reads from.
          dataReader.ReadBytes(FrameData);

          // Returns when the subtype is neither NV12 nor YUY2, because no Mat was created for it.
          if (FrameData == null || FrameNV12 == null) return;
          Marshal.Copy(FrameData, 0, FrameNV12.Data, FrameData.Length);
          // Devices passing the VID/PID check are always converted as NV12 into FrameReSize and
          // then warped into FrameBgr. Without correction data, FrameReSize is resized to the
          // frame size, which amounts to a copy.
          if (IsEvdevexDevice()) {
            OpenCvSharp.Cv2.CvtColor(FrameNV12, FrameReSize, ColorConversionCodes.YUV2BGR_NV12);

            if (!TrapezoidalTransform()) {
              OpenCvSharp.Cv2.Resize(FrameReSize, FrameBgr, new OpenCvSharp.Size(FrameWidth, FrameHeight));
            }
          } else if (frameReference.Format.Subtype.ToUpper().Equals("NV12")) {
            OpenCvSharp.Cv2.CvtColor(FrameNV12, FrameBgr, ColorConversionCodes.YUV2BGR_NV12);
          } else if (frameReference.Format.Subtype.ToUpper().Equals("YUY2")) {
            OpenCvSharp.Cv2.CvtColor(FrameNV12, FrameBgr, ColorConversionCodes.YUV2BGR_YUY2);
          }
          RendererFrame();
        }
      }
    } catch (Exception) {
      // Any failure drops the frame and reports state -1.
      OnFrameSourceState?.Invoke(-1);
    }
  }

  public void RendererFrame() {
    //上一帧仍在绘制时跳过；绘制用这一帧的副本，采集线程可继续写 FrameBgr
    if (isRendering) return;
    var frame = FrameBgr?.Clone();
    if (frame == null) return;
    isRendering = true;
    _ = Task.Run(() => {
      try {
        if (CurrentResolution != null) {
          // Compares pixel areas. A warped 2480x3508 frame (8.7M pixels) shown at a 1920x1080
          // resolution (2.07M pixels) is resized to exactly 1920x1080, without keeping its aspect
          // ratio.
          if (frame.Width * frame.Height > CurrentResolution.Width * CurrentResolution.Height) {
            var tmp = frame.Clone();
            OpenCvSharp.Cv2.Resize(tmp, frame, new OpenCvSharp.Size(CurrentResolution.Width, CurrentResolution.Height));
            tmp?.Dispose();
          }
        }

        // The bitmap is created on the UI thread and reused while its size is unchanged.
        // ApplicationIdle priority keeps preview drawing behind other UI work. The finally block
        // frees the copy and allows the next frame to render.
        _ = FrameSource.Dispatcher.InvokeAsync(() => {
          try {
            var writeableBitmap = FrameSource.Source as WriteableBitmap;
            if (writeableBitmap == null || writeableBitmap.PixelWidth != frame.Width || writeableBitmap.PixelHeight != frame.Height) {
              writeableBitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr24, null);
              FrameSource.Source = writeableBitmap;
            }
            WriteableBitmapConverter.ToWriteableBitmap(frame, writeableBitmap);
          } finally {
            frame.Dispose();
            isRendering = false;
          }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
      } catch {
        // Covers failures before the dispatcher call, such as the resize, so the rendering flag is
        // not left set.
        frame.Dispose();
        isRendering = false;
      }
    });
  }

  /// <summary>
  /// 判断是否自有设备
  /// </summary>
  public bool IsEvdevexDevice() {
    try {
      // Uses the preview capture's device id; any exception is treated as no match.
      return IsEvdevexDevice(PreviewCapture?.VideoDeviceController?.Id);
    } catch {
      return false;
    }
  }

  /// <summary>
  /// 判断是否自有设备
  /// </summary>
  public static bool IsEvdevexDevice(string id) {
    // GetVidPid already uppercases both values, so the case-sensitive and ToUpper comparisons
    // behave the same.
    GetVidPid(id, out string vid, out string pid);
    var useB = vid == @"0C45" && pid == @"636D";
    var useA = vid.ToUpper() == @"E001" && pid.ToUpper() == @"1BCF";
    return useB || useA;
  }

  /// <summary>
  /// 梯形矫正
  /// </summary>
  bool TrapezoidalTransform() {
    if (!IsEvdevexDevice())
      return false;

    // The XML is read only when the cache is empty or stale. When no entry matches, nothing is
    // cached, so the lookup repeats on the next frame.
    if (TrapezoidalPerspective?.Item1 == null
      || TrapezoidalPerspective.Item2 != FrameWidth 
      || TrapezoidalPerspective.Item3 != FrameHeight
      || TrapezoidalPerspective.Item4 != Paper) {
      GetXmlTrapezoidal(FrameWidth, FrameHeight, out var trapezoidal, out var resultSizeW, out var resultSizeH);
      if (trapezoidal == null)
        return false;

      // The previous matrix is released before the new one replaces it.
      TrapezoidalPerspective?.Item1?.Dispose();
      TrapezoidalPerspective = new Tuple<Mat, int, int, string>(trapezoidal, FrameWidth, FrameHeight, Paper);
      TrapezoidalSize = new OpenCvSharp.Size(resultSizeW, resultSizeH);
    }

    // FrameReSize already holds the BGR frame; the warp writes the corrected image into FrameBgr
    // at TrapezoidalSize.
    Cv2.WarpPerspective(FrameReSize, FrameBgr, TrapezoidalPerspective.Item1, TrapezoidalSize);
    return true;
  }

  /// <summary>
  /// 获取Xml中图片的矫正坐标与分辨率
  /// </summary>
  public void GetXmlTrapezoidal(int width, int height, out Mat trapezoidal, out float rw, out float rh) {
    // The outputs stay null and 0 when the device, paper or frame size has no entry.
    trapezoidal = null;
    rw = 0;
    rh = 0;

    GetVidPid(PreviewCapture?.VideoDeviceController?.Id?.ToUpper(), out string vid, out string pid);
    if (string.IsNullOrEmpty(vid) || string.IsNullOrEmpty(pid))
      return;

    // The settings file is looked up in a Resources folder beside the running executable.
    var path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
    path = Path.Combine(path, "Resources", "KeystoneCorrectionSetting.xml");

    if (!File.Exists(path))
      return;

    var root = XDocument.Load(new MemoryStream(File.ReadAllBytes(path))).Root;
    var items = root.Elements();
    if (items == null || !items.Any())
      return;

    // Vid and Pid are compared as text with the uppercased ids; Paper, Width and Height are
    // matched as text in the same way.
    foreach (var item in items) {
      if (item.Element("Vid").Value != vid || item.Element("Pid").Value != pid)
        continue;

      var list = item.Element("ResolutionList")?.Elements();
      foreach (var resolution in list) {
        if (resolution.Element("Paper").Value != Paper)
          continue;

        if (resolution.Element("Width").Value != width.ToString() || resolution.Element("Height").Value != height.ToString())
          continue;

        // Point1 to Point4 hold "x,y" fractions of the frame. For example, "0.1,0.2" on 1920x1080
        // gives (192, 216). In order, they map to the output's top-left, top-right, bottom-right
        // and bottom-left corners.
        var point = new Point2f[4];
        for (int i = 1; i <= 4; i++) {
          var str = resolution.Element($"Point{i}").Value.Split(',').Select(x => {
            return float.Parse(x, CultureInfo.InvariantCulture);
          });

          point[i - 1].X = width * str.First();
          point[i - 1].Y = height * str.Last();
        }

        // ResultSize is "w,h" in pixels of the corrected output.
        var resultSize = resolution.Element("ResultSize").Value.Split(',').Select(x => {
          return float.Parse(x, CultureInfo.InvariantCulture);
        });

        var w = resultSize.First();
        var h = resultSize.Last();

        var topLeft = new Point2f(0, 0);
        var topRight = new Point2f(w, 0);
        var bottomRight = new Point2f(w, h);
        var bottomLeft = new Point2f(0, h);

        var p = new Point2f[] { topLeft, topRight, bottomRight, bottomLeft };
        trapezoidal = Cv2.GetPerspectiveTransform(point, p);

        rw = resultSize.First();
        rh = resultSize.Last();
        return;
      }
    }
  }

  /// <summary>
  /// 判断设备类型从设备Id
  /// </summary>
  public static void GetVidPid(string id, out string vid, out string pid) {
    // Takes the four characters after "VID_" and after "PID_" in the uppercased id;
    // "...VID_ABCD&PID_1234..." yields ABCD and 1234. A marker found at position 0 is ignored, and
    // missing markers leave empty strings.
    vid = string.Empty;
    pid = string.Empty;
    if (!string.IsNullOrWhiteSpace(id)) {
      id = id.ToUpper();
      var startIndex = id.IndexOf("VID_");
      if (startIndex > 0) {
        vid = id.Substring(startIndex + 4, 4);
      }
      startIndex = id.IndexOf("PID_");
      if (startIndex > 0) {
        pid = id.Substring(startIndex + 4, 4);
      }
    }
  }

  /// <summary>
  /// 释放帧读取器(停止读取)
  /// </summary>
  public async Task ClearFrameReader(bool clearFrame = true) {
    try {
      // The loop body runs at most once; each break is an early exit.
      while (true) {
        if (isStopRender) {
          break;
        }

        if (Reader == null)
          break;

        // Gives up rather than waiting when another thread, such as BeginPreviewCapture, holds the
        // reader's lock.
        if (!Monitor.TryEnter(Reader))
          break;

        MediaFrameReader reader = null;
        MediaFrameReader frameReader = Reader;
        lock (frameReader) {
          reader = Reader;
          Reader = null;
        }
        // Releases the hold taken by TryEnter; the inner lock block released only its own
        // re-entry.
        Monitor.Exit(frameReader);
        await reader?.StopAsync();
        reader?.Dispose();

        // Frees the unmanaged buffer the Mat wraps before disposing the Mat, so the frame handler
        // reallocates on the next frame.
        if (FrameNV12 != null) {
          Marshal.FreeHGlobal(FrameNV12.Data);
          FrameNV12.Dispose();
          FrameNV12 = null;
        }

        if (FrameBgr != null) {
          FrameBgr.Dispose();
          FrameBgr = null;
        }

        FrameWidth = 0;
        FrameHeight = 0;
        FrameData = null;
        // With clearFrame false, the last image stays on screen.
        if (clearFrame)
          await FrameSource.Dispatcher.InvokeAsync(() => {
            FrameSource.Source = null;
          });
        break;
      }
    } catch (Exception e) {
      LogHelper.Write(e);
    }
  }

  /// <summary>
  /// 释放资源
  /// </summary>
  public async Task Dispose() {
    // The reader is cleared first, then both captures are released.
    await ClearFrameReader();

    Capture?.Dispose();
    PreviewCapture.Dispose();
    isDispose = true;
  }

  /// <summary>
  /// 拍照
  /// </summary>
  public Task<Tuple<byte[], int, int>> Photo(uint width, uint height) {
    // Returns null rather than a Task until a frame size is known.
    try {
      if (FrameWidth == 0 || FrameHeight == 0) return null;

      return Task.Run(async () => {
        try {
          var format = ImageEncodingProperties.CreateUncompressed(MediaPixelFormat.Bgra8);
          // The requested size is used only when its aspect ratio is within 0.1 of the frame's.
          // With a 1280x720 frame (1.78), 1920x1080 (1.78) is kept, while 1024x768 (1.33) is
          // ignored and the device default size applies.
          if (width > 0 && height > 0 && Math.Abs((double)width / height - (double)FrameWidth / FrameHeight) < 0.1) {
            format.Width = width;
            format.Height = height;
          }

          var CurrentLowLagCapture = await PreviewCapture.PrepareLowLagPhotoCaptureAsync(format);
          CapturedPhoto capturedPhoto;
          try {
            capturedPhoto = await CurrentLowLagCapture.CaptureAsync();
          } finally {
            // 解锁 否则PrepareLowLagPhotoCaptureAsync会报错
            await CurrentLowLagCapture.FinishAsync();
          }
          using var capturedFrame = capturedPhoto.Frame;
          using var softwareBitmap = capturedFrame.SoftwareBitmap;

          using (var buffer = softwareBitmap.LockBuffer(BitmapBufferAccessMode.Read)) {
            using (var reference = buffer.CreateReference()) {
              var planeDescription = buffer.GetPlaneDescription(0);
              // Pixels are copied out of the BGRA8 SoftwareBitmap through an IBuffer sized to the
              // locked buffer's capacity.
              var rawData = new Windows.Storage.Streams.Buffer((uint)reference.Capacity);
              byte[] bytes = new byte[reference.Capacity];
              softwareBitmap.CopyToBuffer(rawData);
              using (var reader = Windows.Storage.Streams.DataReader.FromBuffer(rawData)) {
                reader.ReadBytes(bytes);

                // The tuple order is bytes, then height, then width.
                return Tuple.Create(bytes, softwareBitmap.PixelHeight, softwareBitmap.PixelWidth);
              }
            }
          }
        } catch (Exception e) {
          LogHelper.Write(e);
          return null;
        }
      });
    } catch {
      return null;
    }
  }
}
