using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DirectShowLib;
using Ookii.Dialogs.Wpf;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Dratavo.Reporting;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace USBreezeViewer
{
    public partial class MainWindow
    {
        private enum CameraType
        {
            // ReSharper disable UnusedMember.Local
            Vayu = 0,
            Tam640 = 1,
            Tam320 = 2,            
            Tenum640 = 3,
            Tenum1280 = 4,
            Tenum1280M = 5,
            Other = 6,
            None = 7
            // ReSharper restore UnusedMember.Local            
        }

        private enum PixelValueType
        {
            Counts = 0,
            Kelvin = 1,
            Celsius = 2,
            Fahrenheit = 3
        }

        public enum ImageType
        {
            PNG16BIT = 0,
            PNG8BIT = 1,
            RAW = 2,
        }

        public event EventHandler<bool> VideoRecordingEvent;
        private readonly bool _isDevelopmentBuild;
        private VideoCapture _videoCapture;
        private List<DirectShowDeviceList.DirectShowDevice> _deviceList;
        private BitmapSource _imgSource;
        private int _mouseX;
        private int _mouseY;
        private bool _showNativeResolution = true;
        private int _histogramRangeMax = 65536;
        private PixelValueType _pixelValueType;
        private CameraType _cameraType;
        private CancellationTokenSource _captureTokenSource;
        private CancellationTokenSource _writeTokenSource;
        private CancellationTokenSource _intervalTokenSource;
        private CancellationToken _captureToken;
        private CancellationToken _writeToken;
        private readonly BitmapImage _dratavoLogo;
        private readonly PlotModel _model;
        private readonly AreaSeries _histogramSeries;
        private int _histogramHeightAvg;
        private bool _autoScaling = true;
        private double _scalingLowerBound;
        private double _scalingUpperBound;
        private double _scaleFactor;
        private double _brightnessScale;
        private double _contrastScale;
        private string _imageFilepath;
        private VideoWriter _videoWriter;
        private FileStream _videoFile;
        private List<Mat> _burstFrames;
        private bool _saveImage;
        private bool _recordVideo;
        private bool _saveVideo;
        private int _burstCount;
        private bool _video8Bit = true;
        private int _captureInterval;
        private bool _intervalCaptureActive;
        private bool _burstCaptureActive;
        private readonly ManualResetEvent _burstEvent = new ManualResetEvent(false);
        private readonly ConcurrentQueue<Mat> _frames = new ConcurrentQueue<Mat>();
        private ImageType _imgFormat;
        private AdvancedRecordingWindow _recordingWindow;
        private bool _isFullscreen;
        private WindowState _lastWindowState;
        private bool _lastResolutionNative;
        private readonly DispatcherTimer _fullscreenBtnTimer;
        private readonly DispatcherTimer _statusLblTimer;
        private bool _fullscreenBtnInScrollViewer = true;
        private readonly object _fullscreenBtnLock = new object();
        private readonly Thickness _cornerMarginWithoutScroll = new Thickness(0, 0, 2, 2);
        private readonly Thickness _cornerMarginWithScroll = new Thickness(0, 0, 20, 20);
        private readonly OxyColor _prussianBlue = OxyColor.FromRgb(0x02, 0x30, 0x47);
        private readonly OxyColor _neonTangerine = OxyColor.FromRgb(0xfb, 0x85, 0x00);
        private readonly string _defaultVideoSource = "--Select video source--";

        public MainWindow()
        {
            InitializeComponent();

            // Add unhandled exception handlers
            AppDomain.CurrentDomain.UnhandledException += WriteUnhandledExceptionToFile;
            Application.Current.DispatcherUnhandledException += WriteDispatcherUnhandledExceptionToFile;

            VideoSourceCombo.Items.Add(_defaultVideoSource);
            VideoSourceCombo.SelectedIndex = 0;

            PathBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            _dratavoLogo = new BitmapImage(new Uri("dratavo_logo_med.png", UriKind.Relative));

            // Set up event handlers
            Closing += OnClosing;
            KeyDown += MainWindow_KeyDown;
            
            // Set up timers and events
            _fullscreenBtnTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(1) };
            // The interval is reset to 1 s after each hide, because the first-frame display sets 5
            // s.
            _fullscreenBtnTimer.Tick += delegate
            {
                _fullscreenBtnTimer.Interval = TimeSpan.FromSeconds(1);
                _fullscreenBtnTimer.Stop();
                FullscreenBtn.Visibility = Visibility.Hidden;
            };

            _statusLblTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(2) };
            _statusLblTimer.Tick += delegate
            {
                _statusLblTimer.Stop();
                StatusLbl.Visibility = Visibility.Hidden;
                StatusLblDivider.Visibility = Visibility.Hidden;
            };

            // Set up histogram
            _model = new PlotModel();
            HistogramPlot.Model = _model;
            _model.PlotAreaBorderColor = OxyColors.Transparent;
            var histXAxis = new LinearAxis
            { 
                Position = AxisPosition.Bottom,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColors.LightGray,
                TicklineColor = OxyColors.LightGray,
                IsZoomEnabled = false,
                IsPanEnabled = false
            };
            var histYAxis = new LogarithmicAxis
            { 
                Position = AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColors.LightGray,
                TicklineColor = OxyColors.LightGray,
                IsZoomEnabled = false,
                IsPanEnabled = false
            };
            _model.Axes.Add(histXAxis);
            _model.Axes.Add(histYAxis);
            _histogramSeries = new AreaSeries
            {
                MarkerStroke = _prussianBlue,
                MarkerType = MarkerType.None,
                MarkerStrokeThickness = 0,
                MarkerSize = 0,
                Color = _prussianBlue,
                Fill = _prussianBlue
            };
            _model.Series.Add(_histogramSeries);
            _model.MouseDown += HistogramPlot_OnMouseDown;
            HistogramPlot.DefaultTrackerTemplate = null;

            // Enable rounding for better image display resolution
            UseLayoutRounding = true;

            // Set GUI version from build version
#if DEBUG
            _isDevelopmentBuild = true;
#endif
            GuiVersionLbl.Content = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            if (_isDevelopmentBuild)
            {
                GuiVersionLbl.Content += "-dev";
            }

            //Set default image type
            _imgFormat = ImageType.PNG16BIT;

            // Enable Numeric Parameter Setting panel when enabled via command line arg
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                // The parameter panel is shown only with this argument. The taller minimum height
                // makes room for it.
                if (arg.ToLower().Equals("--nvps"))
                {
                    ParamPanel.Visibility = Visibility.Visible;
                    MinHeight = 705;
                }
            }           
        }
        
        private void WriteUnhandledExceptionToFile(object sender, UnhandledExceptionEventArgs args)
        {
            MessageBox.Show(LogWriter.LogUnhandledExceptionToFile(Assembly.GetExecutingAssembly().GetName().Name, args.ExceptionObject as Exception),
                "Unhandled Application Exception", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void WriteDispatcherUnhandledExceptionToFile(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            MessageBox.Show(LogWriter.LogUnhandledExceptionToFile(Assembly.GetExecutingAssembly().GetName().Name, args.Exception),
                "Unhandled Thread Exception", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after it is logged and
            // shown.
            args.Handled = true;
        }

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _isFullscreen)
            {
                _isFullscreen = false;
                ToggleFullscreen(_isFullscreen);
            }
        }

        private void FullscreenClick(object sender, RoutedEventArgs e)
        {
            _isFullscreen = !_isFullscreen;
            _fullscreenBtnTimer.Interval = TimeSpan.FromSeconds(1);
            ToggleFullscreen(_isFullscreen);
        }

        private void ToggleFullscreen(bool fullscreen)
        {
            if (fullscreen)
            {
                _lastWindowState = WindowState;
                // The resolution mode is remembered so that leaving fullscreen can restore Native
                // after fullscreen forced Fit.
                _lastResolutionNative = Convert.ToBoolean(NativeBtn.IsChecked);
                FitBtn.IsChecked = true;
                WindowStyle = WindowStyle.None;

                // Minimizing before maximizing makes the borderless window cover the taskbar.
                // Going straight to Maximized keeps the earlier size.
                WindowState = WindowState.Minimized;
                WindowState = WindowState.Maximized;

                SettingsGroup.Visibility = Visibility.Hidden;
                SensorGroup.Visibility = Visibility.Hidden;
                RecordingGroup.Visibility = Visibility.Hidden;
                HistGroup.Visibility = Visibility.Hidden;
                StatusBar.Visibility = Visibility.Hidden;
                ImageScrollViewer.Background = Brushes.Black;
                lock (_fullscreenBtnLock)
                {
                    FullscreenBtn.Margin = _cornerMarginWithoutScroll;
                }
                _fullscreenBtnTimer.Start();
            }
            else
            {
                if (_lastResolutionNative) NativeBtn.IsChecked = true;
                WindowState = _lastWindowState;
                WindowStyle = WindowStyle.SingleBorderWindow;
                SettingsGroup.Visibility = Visibility.Visible;
                SensorGroup.Visibility = Visibility.Visible;
                RecordingGroup.Visibility = Visibility.Visible;
                HistGroup.Visibility = Visibility.Visible;
                StatusBar.Visibility = Visibility.Visible;
                ImageScrollViewer.Background = Brushes.White;
                _fullscreenBtnTimer.Start();
            }
        }

        private async void OnClosing(object sender, CancelEventArgs e)
        {
            _captureTokenSource?.Cancel();
            _writeTokenSource?.Cancel();
            // The loops are cancelled and given 100 ms before the capture device is released. The
            // loops check cancellation and may still be reading.
            await Task.Delay(100);
            _videoCapture?.Release();
            _recordingWindow?.Close();
        }

        private void RefreshVideoSources(object sender, EventArgs e)
        {
            _deviceList = DirectShowDeviceList.GetDevices();
            foreach (var device in _deviceList)
            {
                // Only devices whose path contains this ID are listed.
                if (!string.IsNullOrWhiteSpace(device.DevicePath) && device.DevicePath.ToLower().Contains("32c0") && !VideoSourceCombo.Items.Contains(device))
                {
                    VideoSourceCombo.Items.Add(device);
                }
            }

            var itemsToRemove = new List<DirectShowDeviceList.DirectShowDevice>();
            foreach (var item in VideoSourceCombo.Items)
            {
                if (item is DirectShowDeviceList.DirectShowDevice)
                {
                    var device = (DirectShowDeviceList.DirectShowDevice) item;
                    // Devices that are no longer present are collected first and removed
                    // afterwards, because the Items collection cannot change while it is being
                    // enumerated.
                    if (!_deviceList.Contains(device))
                    {
                        itemsToRemove.Add(device);
                    }
                }
            }

            foreach (var itemToRemove in itemsToRemove)
            {
                VideoSourceCombo.Items.Remove(itemToRemove);
            }
        }

        private unsafe void SaveRawImage(Mat frame, string path)
        {
            // The length assumes a continuous 16-bit frame of Cols * Rows * 2 bytes. An 8-bit Mat
            // would read past its buffer.
            UnmanagedMemoryStream unmanagedMemoryStream = new UnmanagedMemoryStream(frame.DataPointer, frame.Cols * frame.Rows * 2);
            FileStream fileStream = new FileStream(path, FileMode.Create);
            unmanagedMemoryStream.CopyTo(fileStream);
            unmanagedMemoryStream.Dispose();
            fileStream.Dispose();
        }

        private async void VideoSourceChanged(object sender, SelectionChangedEventArgs e)
        {
            // The previous capture loop is cancelled and given 100 ms to leave its await before
            // the device is released. Releasing it while Read is still running could crash.
            _captureTokenSource?.Cancel();
            await Task.Delay(100);
            _videoCapture?.Release();

            if (VideoSourceCombo.SelectedItem == null)
            {
                VideoSourceCombo.SelectedItem = VideoSourceCombo.Items[0];
            }

            // The placeholder entry is a string, not a device, so it must be excluded before the
            // cast below.
            if (!VideoSourceCombo.SelectedItem.ToString().Contains(_defaultVideoSource))
            {
                var fwVersion = GetFx3Firmware();
                var fwMajor = fwVersion.Item1;
                var fwMinor = fwVersion.Item2;
                if (fwMajor != 0 || fwMinor != 0) Fx3FwLbl.Content = $"{fwMajor}.{fwMinor}";

                _captureTokenSource = new CancellationTokenSource();
                _captureToken = _captureTokenSource.Token;
                var device = (DirectShowDeviceList.DirectShowDevice) VideoSourceCombo.SelectedItem;
                var videoSourceIndex = device.Index;
                switch (device.Name)
                {
                    case "Vayu UVC":
                        _cameraType = CameraType.Vayu;
                        break;
                    case "Tamarisk 640 UVC":
                        _cameraType = CameraType.Tam640;
                        break;
                    case "Tamarisk 320 UVC":
                        _cameraType = CameraType.Tam320;
                        break;
                    case "Tenum 640 UVC":
                        _cameraType = CameraType.Tenum640;
                        break;
                    case "Tenum 1280 UVC":
                        _cameraType = CameraType.Tenum1280;
                        break;
                    case "Tenum 1280M UVC":
                        _cameraType = CameraType.Tenum1280M;
                        break;
                    default:
                        _cameraType = CameraType.Other;
                        break;
                }

                // Set up video capture
                await Task.Run(() => { ConfigureVideoCapture(videoSourceIndex); });

                // Set up image view
                await Image.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Image.Source = null;
                    if (_showNativeResolution)
                    {
                        Image.Width = _videoCapture.FrameWidth;
                        Image.Height = _videoCapture.FrameHeight;
                        Image.HorizontalAlignment = HorizontalAlignment.Center;
                        Image.VerticalAlignment = VerticalAlignment.Center;
                        ImageScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                        ImageScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    }
                    else
                    {
                        Image.Width = double.NaN;
                        Image.Height = double.NaN;
                        Image.HorizontalAlignment = HorizontalAlignment.Stretch;
                        Image.VerticalAlignment = VerticalAlignment.Stretch;
                        ImageScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                        ImageScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    }
                }));

                SaveImgBtn.IsEnabled = true;
                RecordVideoBtn.IsEnabled = true;
                AdvancedRecordingBtn.IsEnabled = true;
                // The sensor controls stay disabled for Vayu cameras and when no camera is
                // present.
                if (_cameraType != CameraType.None && _cameraType != CameraType.Vayu) SensorGroup.IsEnabled = true;
                _mouseX = 0;
                _mouseY = 0;
                var frameCount = 0;
                var fpsFrameCount = 0;
                var frameClock = Stopwatch.StartNew();

                // Set up buttons
                var firstFrame = true;

                // Get COM port
                GetCOMPort();

                while (!_captureToken.IsCancellationRequested)
                {
                    // Video capture
                    var frame = await Task.Run(CaptureFrame);

                    // An empty frame means the camera stopped delivering, for example after it was
                    // unplugged. The window is reset and the device list refreshed.
                    if (frame.Width == 0)
                    {
                        ResetWindow();
                        ClearHistogram();
						RefreshVideoSources(null, null);
						return;
                    }

                    // Save image
                    if (_saveImage && _imgFormat != ImageType.PNG8BIT)
                    {
                        _saveImage = false;
                        string imgPath = GetImageFilename();

                        if (imgPath != null)
                        {
                            if (_imgFormat == ImageType.PNG16BIT)
                            {
                                if(Cv2.ImWrite(imgPath, frame)) UpdateStatusLbl($"{Path.GetFileName(imgPath)} saved");
                                else UpdateStatusLbl($"Failed to write to {Path.GetFullPath(imgPath)}");
                            }
                            else
                            {
                                await Task.Run(() => { SaveRawImage(frame, imgPath); });
                            }
                        }
                    }

                    // Save video
                    if (_recordVideo && !_video8Bit)
                    {
                        // The frame is cloned because it is disposed at the end of this iteration
                        // and rewritten in place by DisplayFrame.
                        _frames.Enqueue(frame.Clone());
                    }

                    // Burst
                    if (_burstCount > 0 && _imgFormat != ImageType.PNG8BIT)
                    {
                        // The raw frame is cloned before DisplayFrame overwrites it. When the
                        // count reaches zero, the waiting burst task is released.
                        _burstFrames.Add(frame.Clone());
                        _burstCount--;
                        if (_burstCount == 0) _burstEvent.Set();
                    }

                    // Mean pixel value
                    DisplayPixelValue(frame);

                    // Histogram data
                    if (frameCount++ >= ((_cameraType == CameraType.Tam640 || _cameraType == CameraType.Tam320 || _cameraType == CameraType.Tenum640 || _cameraType == CameraType.Tenum1280 || _cameraType == CameraType.Tenum1280M) ? 5 : 10))
                    {
                        frameCount = 0;
                        UpdateHistogram(frame);
                    }

                    // Fullscreen Mode Button Location
                    if (_showNativeResolution && FullscreenBtn.Visibility == Visibility.Visible)
                    {
                        if (ImageScrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible ||
                            ImageScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                        {
                            if (_fullscreenBtnInScrollViewer)
                            {
                                // While scrollbars show, the button moves to the main grid so it
                                // stays fixed in view instead of scrolling with the image.
                                ToggleFullscreenBtnLocation(false);
                            }

                            double vMargin;
                            double hMargin;

                            if (ImageScrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible &&
                                ImageScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                            {
                                // When both scrollbars show, a 20-pixel margin keeps the button
                                // clear of them.
                                vMargin = 20;
                                hMargin = 20;
                            }
                            else
                            {
                                if (ImageScrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
                                {
                                    hMargin = 2;
                                }
                                else
                                {
                                    // With no horizontal scrollbar, the image is centred, so the
                                    // button is offset by half the gap between viewer and frame,
                                    // plus 11, to sit at the image corner. For example, a viewer
                                    // 800 wide and a frame 640 wide give 91.
                                    hMargin =
                                        (Math.Max(ImageScrollViewer.ActualWidth, frame.Width) -
                                         Math.Min(ImageScrollViewer.ActualWidth, frame.Width)) / 2 + 11;
                                }

                                if (ImageScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                                {
                                    vMargin = 2;
                                }
                                else
                                {
                                    vMargin =
                                        (Math.Max(ImageScrollViewer.ActualHeight, frame.Height) -
                                         Math.Min(ImageScrollViewer.ActualHeight, frame.Height)) / 2 + 11;
                                }
                            }
                            lock (_fullscreenBtnLock)
                            {
                                FullscreenBtn.Margin = new Thickness(0, 0, hMargin, vMargin);
                            }                           
                        }
                        else
                        {
                            if (!_fullscreenBtnInScrollViewer)
                            {
                                ToggleFullscreenBtnLocation(true);
                            }
                            lock (_fullscreenBtnLock)
                            {
                                FullscreenBtn.Margin = _cornerMarginWithoutScroll;
                            }
                        }
                    }
                    else
                    {
                        if (!_fullscreenBtnInScrollViewer)
                        {
                            ToggleFullscreenBtnLocation(true);
                        }
                        lock (_fullscreenBtnLock)
                        {
                            FullscreenBtn.Margin = _cornerMarginWithoutScroll;
                        }
                    }

                    // Display image
                    DisplayFrame(frame);

                    // Show image control buttons only after the first frame has been received
                    if (firstFrame)
                    {
                        FullscreenBtn.Visibility = Visibility.Visible;
                        _fullscreenBtnTimer.Interval = TimeSpan.FromSeconds(5);
                        _fullscreenBtnTimer.Start();
                        firstFrame = false;
                    }

                    // Release previous frame
                    frame.Dispose();

                    // FPS display, without making call to VideoCapture.GetCaptureProperty(VideoCaptureProperty.Fps), which returns 0 for V4L2
                    fpsFrameCount++;
                    if (frameClock.ElapsedMilliseconds >= 1000)
                    {
                        UpdateFpsLbl($"{fpsFrameCount / (frameClock.ElapsedMilliseconds / 1000.0):F} fps");
                        fpsFrameCount = 0;
                        frameClock.Restart();
                    }
                }
            }
            else
            {
                // Restore defaults
                ResetWindow();
                ClearHistogram();
            }
        }

        private void ToggleFullscreenBtnLocation(bool moveToScrollViewer)
        {
            if (moveToScrollViewer)
            {
                _fullscreenBtnInScrollViewer = true;
                lock (_fullscreenBtnLock)
                {
                    MainGrid.Children.Remove(FullscreenBtn);
                    FullscreenBtn.Margin = _cornerMarginWithScroll;
                    ImageGrid.Children.Add(FullscreenBtn);
                }
            }
            else
            {
                _fullscreenBtnInScrollViewer = false;
                lock (_fullscreenBtnLock)
                {
                    ImageGrid.Children.Remove(FullscreenBtn);
                    FullscreenBtn.Margin = _cornerMarginWithScroll;
                    MainGrid.Children.Add(FullscreenBtn);
                }
            }
        }

        private void ConfigureVideoCapture(int videoSourceIndex)
        {
            // Force DirectShow backend
            _videoCapture = new VideoCapture(videoSourceIndex, VideoCaptureAPIs.DSHOW);
            // Request Y16 frames and disable conversion to RGB
            _videoCapture.Set(VideoCaptureProperties.FourCC, FourCC.FromString("Y16 "));
            _videoCapture.Set(VideoCaptureProperties.ConvertRgb, 0);
        }

        private Mat CaptureFrame()
        {
            var frame = new Mat();
            _videoCapture.Read(frame);
            return frame;
        }

        /// <summary>
        /// Overwrites each pixel of the 16-bit frame in place with its 0..255 display value, so the
        /// frame no longer holds counts after DisplayFrame returns.
        /// </summary>
        private unsafe void ScalePixel(short* pixel, int* position)
        {
            ushort val;
            if (*pixel == short.MinValue)
            {
                // short.MinValue is handled on its own because Math.Abs(short.MinValue) overflows.
                val = 32768;
            }
            else if (*pixel < 0)
            {
                var absVal = Math.Abs(*pixel);
                // Y16 samples are read here as signed 16-bit, so counts at or above 32768 arrive
                // negative. This branch maps them back to unsigned counts: for -1, abs is 1 and
                // (32768 - 1) * 2 + 1 = 65535.
                val = (ushort)((32768 - absVal) * 2 + absVal);
            }
            else
            {
                val = (ushort)(*pixel);
            }

            // The unsigned count is mapped linearly so that the lower bound becomes 0 and the
            // upper bound becomes 255. With bounds 1000..3550 the factor is 10, so a count of 2000
            // becomes 100.
            double scaledVal = (val - _scalingLowerBound) / _scaleFactor;
            // Counts outside the bounds are clamped so that the later conversion to 8 bits never
            // wraps.
            scaledVal = Math.Max(Math.Min(scaledVal, 255), 0);
            *pixel = (short)scaledVal;
        }

        private unsafe void DisplayFrame(Mat frame)
        {
            // A frame whose size differs from the capture's reported size is skipped. Without this
            // check, scaling and the bitmap would be built for the wrong size.
            if (frame.Width != _videoCapture.FrameWidth || frame.Height != _videoCapture.FrameHeight)
            {
                // Resolution in video settings is still set to previous display resolution, ignore this frame
                return;
            }

            var matScaled = new Mat(frame.Rows, frame.Cols, MatType.CV_8U);

            if (_autoScaling)
            {
                // Dynamically scale image based on contrast and brightness values
                Cv2.MeanStdDev(frame, out Scalar mean, out Scalar stdDev);

                // Auto scaling centres the window on the frame mean with a half-width of stdDev *
                // contrastScale * 10. The contrast slider gives contrastScale as 0..1, so the
                // default of 50 gives ±5 standard deviations.
                _scalingUpperBound = (int)(mean.Val0 + stdDev.Val0 * _contrastScale * 10);
                _scalingLowerBound = (int)(mean.Val0 - stdDev.Val0 * _contrastScale * 10);

                var bounds = _scalingUpperBound - _scalingLowerBound;

                // Brightness moves both bounds by the same fraction of the window width, so the
                // width stays the same. brightnessScale ranges from -1 to 1; with a window 2000
                // wide and the slider at 75, both bounds rise by 1000.
                _scalingUpperBound += (int)(bounds * _brightnessScale);
                _scalingLowerBound += (int)(bounds * _brightnessScale);
                _scaleFactor = (_scalingUpperBound - _scalingLowerBound) / 255.0;

                // ScalePixel reads _scalingLowerBound and _scaleFactor, so both must be set before
                // this call.
                frame.ForEachAsInt16(ScalePixel);
                frame.ConvertTo(matScaled, MatType.CV_8U);
            }
            else
            {
                // In manual mode the bounds come from clicks on the histogram. Only the factor is
                // recomputed here.
                _scaleFactor = (_scalingUpperBound - _scalingLowerBound) / 255.0;
                frame.ForEachAsInt16(ScalePixel);
                frame.ConvertTo(matScaled, MatType.CV_8U);
            }

            // Save video
            if (_recordVideo && _video8Bit)
            {
                // 8-bit video and 8-bit bursts are taken from the scaled image, so they match what
                // is on screen. The 16-bit paths clone the raw frame in the capture loop instead.
                _frames.Enqueue(matScaled.Clone());
            }

            // Burst
            if (_burstCount > 0 && _imgFormat == ImageType.PNG8BIT)
            {
                _burstFrames.Add(matScaled.Clone());
                _burstCount--;
                if (_burstCount == 0) _burstEvent.Set();
            }

            // Save image
            if (_saveImage && _imgFormat == ImageType.PNG8BIT)
            {
                _saveImage = false;

                string imgPath = GetImageFilename();

                if (imgPath != null)
                {
                    if (Cv2.ImWrite(imgPath, matScaled)) UpdateStatusLbl($"{Path.GetFileName(imgPath)} saved");
                    else UpdateStatusLbl($"Failed to write to {Path.GetFullPath(imgPath)}");
                }
            }

            // Create bitmap from Mat
            _imgSource = matScaled.ToBitmapSource();
            _imgSource.Freeze();

            // Display bitmap
            Image.Dispatcher.BeginInvoke(new Action(() =>
            {
                Image.Source = _imgSource;
            }));
            // The bitmap has already been created from matScaled, so it can be disposed here.
            matScaled.Dispose();
        }

        private void DisplayPixelValue(Mat frame)
        {
            switch (_pixelValueType)
            {
                case PixelValueType.Counts:
                    // The pixel under the mouse is read as unsigned 16-bit. The temperature modes
                    // treat counts as Kelvin times 32, so 9600 counts is 300 K.
                    UpdateMeanLbl($"{frame.At<ushort>(_mouseY, _mouseX):F}");
                    break;
                case PixelValueType.Kelvin:
                    UpdateMeanLbl($"{(frame.At<ushort>(_mouseY, _mouseX) / 32.0):F} K");
                    break;
                case PixelValueType.Celsius:
                    UpdateMeanLbl($"{((frame.At<ushort>(_mouseY, _mouseX) / 32.0) - 273.15):F} °C");
                    break;
                case PixelValueType.Fahrenheit:
                    UpdateMeanLbl($"{((frame.At<ushort>(_mouseY, _mouseX) / 32.0) * 1.8 - 459.67):F} °F");
                    break;
            }
        }

        private async void ResetWindow()
        {
            // Wait until the queue is empty before cancelling the token
            if (_recordVideo)
            {
                _recordVideo = false;
                RecordVideoBtn.Content = "Record video";
                RecordVideoBtn.IsEnabled = false;
                while (!_frames.IsEmpty) await Task.Delay(100);
                _writeTokenSource.Cancel();
            }

            await Image.Dispatcher.BeginInvoke(new Action(() =>
            {
                Image.Width = 640;
                Image.Height = 480;
                Image.Source = _dratavoLogo;
            }));
            _recordingWindow?.Close();
            if (_isFullscreen)
            {
                _isFullscreen = false;
                ToggleFullscreen(_isFullscreen);
            }
            _cameraType = CameraType.None;
            SaveImgBtn.IsEnabled = false;
            RecordVideoBtn.IsEnabled = false;
            AdvancedRecordingBtn.IsEnabled = false;
            SensorGroup.IsEnabled = false;
            FullscreenBtn.Visibility = Visibility.Hidden;
            FpsLbl.Visibility = Visibility.Hidden;
            Fx3FwLbl.Content = "--";
            _burstCaptureActive = false;
            _intervalCaptureActive = false;
            _intervalTokenSource?.Cancel();
            _recordVideo = false;
            if (_burstCount > 0)
            {
                // The waiting burst task is released and saves the frames taken so far.
                _burstCount = 0;
                _burstEvent.Set();
            }
            _burstFrames = null;
        }

        private void ClearHistogram()
        {
            _histogramSeries.Points.Clear();
            _histogramSeries.Points2.Clear();
            _model.Annotations.Clear();
            _model.InvalidatePlot(true);
        }

        private unsafe void UpdateHistogram(Mat frame)
        {
            var hist = new Mat();
            var start = 0;
            var end = _histogramRangeMax;

            var frameMean = frame.Mean().Val0;
            // When the mean is in the upper half of the range, the window is recentred on the mean
            // with the same width. For a range of 65536 and a mean of 40000, this gives a window
            // of 7232..72768.
            if (_histogramRangeMax - frameMean < frameMean)
            {
                // Calculate dynamically when close to upper bound
                var offset = _histogramRangeMax / 2.0;
                end = (int)(frameMean + offset);
                start = (int)(frameMean - offset);
            }

            var ranges = new Rangef[] { new Rangef(start, end) };
            var numBins = 1000;
            var stepSize = (double)(end - start) / numBins;

            // CalcHist produces 1000 float bins. The loop reads them as 4-byte singles straight
            // from the native buffer.
            Cv2.CalcHist(new[] { frame }, new[] { 0 }, null, hist, 1, new[] { numBins }, ranges);
            if (hist.Rows == numBins)
            {
                _histogramSeries.Points.Clear();
                _histogramSeries.Points2.Clear();
                var maxVal = 0;
                var values = new List<float>(numBins);
                for (var i = 0; i < numBins * 4; i += 4)
                {
                    values.Add(BitConverter.ToSingle(new[] { hist.DataPointer[i], hist.DataPointer[i + 1], hist.DataPointer[i + 2], hist.DataPointer[i + 3] }, 0));
                }
                for (var j = 0; j < values.Count; j++)
                {
                    maxVal = Math.Max(maxVal, (int) values[j]);
                    // Empty bins are plotted at 0.5 and the baseline at 0.1, because a logarithmic
                    // axis cannot show zero.
                    _histogramSeries.Points.Add(new DataPoint((j + 1) * stepSize + start, Math.Max(values[j], 0.5)));
                    _histogramSeries.Points2.Add(new DataPoint((j + 1) * stepSize + start, 0.1));
                }

                // Dynamically scale histogram height for better visibility with low count values
                maxVal = (int)(maxVal * 1.5);
                var alpha = 0.5;
                // maxVal and _histogramHeightAvg are computed but not used for any axis in this
                // method.
                _histogramHeightAvg = (int)(alpha * maxVal + (1 - alpha) * _histogramHeightAvg);

                // The bound markers are snapped outward to bin edges so they stay visible next to
                // the bar they belong to.
                var lowerBoundLine = (Math.Floor(_scalingLowerBound / stepSize) * stepSize) - stepSize;
                var upperBoundLine = Math.Ceiling(_scalingUpperBound / stepSize) * stepSize;
                
                _model.Annotations.Clear();
                var minAnnotation = new LineAnnotation
                { 
                    Color = _neonTangerine, 
                    LineStyle = LineStyle.Solid, 
                    Type = LineAnnotationType.Vertical, 
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom, 
                    Text = _scalingLowerBound.ToString(), 
                    X = lowerBoundLine
                };
                var maxAnnotation = new LineAnnotation
                { 
                    Color = _neonTangerine, 
                    LineStyle = LineStyle.Solid, 
                    Type = LineAnnotationType.Vertical, 
                    Text = _scalingUpperBound.ToString(), 
                    X = upperBoundLine
                };
                _model.Annotations.Add(minAnnotation);
                _model.Annotations.Add(maxAnnotation);
                _model.Axes[0].Reset();
                _model.Axes[0].Minimum = start;
                _model.Axes[0].Maximum = end;
                _model.Axes[1].Reset();
                _model.Axes[1].Minimum = 0;
                // The y axis top is the pixel count, which is the largest possible bin value.
                _model.Axes[1].Maximum = frame.Width * frame.Height;
                _model.InvalidatePlot(true);
            }
        }

        private void UpdateFpsLbl(string text)
        {
            FpsLbl.Dispatcher?.BeginInvoke(new Action(() =>
            {
                FpsLbl.Content = text;
                FpsLbl.Visibility = Visibility.Visible;
            }));
        }

        private void UpdateMeanLbl(string text)
        {
            MeanLbl.Dispatcher?.BeginInvoke(new Action(() =>
            {
                MeanLbl.Content = text;
            }));
        }

        private void BrightnessSliderReset(object sender, MouseButtonEventArgs e)
        {
            BrightnessSlider.Value = 50;
        }

        private void ContrastSliderReset(object sender, MouseButtonEventArgs e)
        {
            ContrastSlider.Value = 50;
        }

        private void BrightnessChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The default slider value of 50 gives brightness 0. The range 0..100 maps to -1..1.
            _brightnessScale = (e.NewValue - 50) / 50;
            // The labels show 100 minus the slider value. The label can be null while XAML is
            // still being set up, because Value triggers this handler during loading.
            if (BrightnessLbl != null) BrightnessLbl.Content = (int)(100 - e.NewValue);
        }

        private void ContrastChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _contrastScale = e.NewValue / 100;
            if (ContrastLbl != null) ContrastLbl.Content = (int)(100 - e.NewValue);
        }

        private void Image_OnMouseMove(object sender, MouseEventArgs e)
        {
            if (VideoSourceCombo.SelectedIndex > 0)
            {
                _fullscreenBtnTimer.Stop();
                FullscreenBtn.Visibility = Visibility.Visible;
                _fullscreenBtnTimer.Start();
            }
            MeanLbl.Visibility = Visibility.Visible;

            var position = e.GetPosition(Image);
            if (_showNativeResolution)
            {
                _mouseX = (int) position.X;
                _mouseY = (int) position.Y;
            }
            // Image view is not native, so need to do position calculation
            else
            {
                if (_videoCapture != null && _videoCapture.IsOpened())
                {
                    // In fit mode, the mouse position is scaled from the displayed size to frame
                    // pixels. For example, x = 320 on a 1280-wide display of a 640 frame gives
                    // 160.
                    _mouseX = (int) (position.X * _videoCapture.FrameWidth / Image.ActualWidth);
                    _mouseY = (int) (position.Y * _videoCapture.FrameHeight / Image.ActualHeight);
                }
            }
        }

        private void Image_OnMouseLeave(object sender, MouseEventArgs e)
        {
            MeanLbl.Visibility = Visibility.Hidden;
        }

        private async void UpdateImageScaling(object sender, RoutedEventArgs e)
        {
            _showNativeResolution = Convert.ToBoolean(NativeBtn.IsChecked);
            // Move fullscreen button back to the main grid
            if (!_showNativeResolution && !_fullscreenBtnInScrollViewer)
            {
                ToggleFullscreenBtnLocation(true);
            }
            if (_videoCapture != null && _videoCapture.IsOpened())
            {
                await Image.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_showNativeResolution)
                    {
                        Image.Width = _videoCapture.FrameWidth;
                        Image.Height = _videoCapture.FrameHeight;
                        Image.HorizontalAlignment = HorizontalAlignment.Center;
                        Image.VerticalAlignment = VerticalAlignment.Center;
                        ImageScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                        ImageScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    }
                    else
                    {
                        Image.Width = double.NaN;
                        Image.Height = double.NaN;
                        Image.HorizontalAlignment = HorizontalAlignment.Stretch;
                        Image.VerticalAlignment = VerticalAlignment.Stretch;
                        ImageScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                        ImageScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    }
                }));
            }
        }

        private void UpdatePixelValue(object sender, RoutedEventArgs e)
        {
            if (Convert.ToBoolean(CountsBtn.IsChecked)) _pixelValueType = PixelValueType.Counts;
            else if (Convert.ToBoolean(KelvinBtn.IsChecked)) _pixelValueType = PixelValueType.Kelvin;
            else if (Convert.ToBoolean(CelsiusBtn.IsChecked)) _pixelValueType = PixelValueType.Celsius;
            else _pixelValueType = PixelValueType.Fahrenheit;
        }

        private void UpdateImageScalingType(object sender, RoutedEventArgs e)
        {
            _autoScaling = Convert.ToBoolean(AutoScaleBtn.IsChecked);
            BrightnessSlider.Dispatcher.BeginInvoke(new Action(() =>
            {
                BrightnessSlider.IsEnabled = _autoScaling;
                ContrastSlider.IsEnabled = _autoScaling;
            }));
        }

        private void UpdateHistogramScaling(object sender, RoutedEventArgs e)
        {
            // The slider sets the histogram range as a percentage of 65536, with a minimum of 1 so
            // the range never becomes zero.
            _histogramRangeMax = Math.Max((int)(HistogramSlider.Value * 65536 / 100), 1);
        }

        private void HistogramPlot_OnMouseDown(object sender, OxyMouseDownEventArgs e)
        {
            // The clicked plot position is converted to data coordinates. Only the count value on
            // the x axis is used.
            DataPoint xyPosition = Axis.InverseTransform(e.Position, _model.Axes[0], _model.Axes[1]);
            var storedPoint = new DataPoint((int)xyPosition.X, (int)xyPosition.Y);
            // Clicking the histogram switches to manual scaling, so that auto scaling does not
            // overwrite the bound just set.
            _autoScaling = false;
            ManualScaleBtn.Dispatcher.BeginInvoke(new Action(() =>
            {
                ManualScaleBtn.IsChecked = true;
                BrightnessSlider.IsEnabled = _autoScaling;
                ContrastSlider.IsEnabled = _autoScaling;
            }));
            if (e.ChangedButton == OxyMouseButton.Right)
            {
                // The upper bound is kept at least 1 above the lower bound, and the lower bound at
                // least 1 below the upper. This keeps _scaleFactor from becoming zero or negative.
                _scalingUpperBound = Math.Max(_scalingLowerBound + 1, storedPoint.X);
            }
            else if (e.ChangedButton == OxyMouseButton.Left)
            {
                _scalingLowerBound = Math.Min(_scalingUpperBound - 1, storedPoint.X);
            }
        }

        private string GetCOMPort()
        {
            // Get all com ports
            var comPorts = new List<(string, string)>();

            using (var wqlObjectSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE (PNPClass = 'Ports')"))
            {
                comPorts.Clear();

                foreach (var obj in wqlObjectSearcher.Get())
                {
                    comPorts.Add((obj["Name"].ToString(), obj["PNPDeviceID"].ToString()));
                }
            }

            var cameraPath = ((DirectShowDeviceList.DirectShowDevice) VideoSourceCombo.SelectedItem).DevicePath;
            // The serial number is taken from the device path between the second '#' and the last
            // '&'. GetFx3Firmware cuts at the last '#' instead.
            var serialEnd = cameraPath.LastIndexOf("&", StringComparison.Ordinal);
            var serialStart = cameraPath.IndexOf('#', cameraPath.IndexOf('#') + 1) + 1;
            var serialNum = cameraPath.Substring(serialStart, serialEnd - serialStart).ToUpper();

            // An empty string is returned when no port's ID contains the camera serial number.
            var com = "";
            foreach (var (name, id) in comPorts)
            {
                if (id.Contains(serialNum))
                {
                    // The COM name is the text inside the first parentheses of the port's friendly
                    // name.
                    com = name.Split('(', ')')[1];
                    break;
                }
            }
            return com;
        }

        private void ShutterFFCClick(object sender, RoutedEventArgs e)
        {
            if (_cameraType != CameraType.None && _cameraType != CameraType.Vayu)
            {
                var drs = new DrsCamera(GetCOMPort());

                if (drs.Connect())
                {
                    drs.DoFFC(true);
                }
                else
                {
                    UpdateStatusLbl("Failed to connect to serial port");
                }

                drs.Disconnect();
            }
        }

        private void NoShutterFFCClick(object sender, RoutedEventArgs e)
        {
            if (_cameraType != CameraType.None && _cameraType != CameraType.Vayu)
            {
                var drs = new DrsCamera(GetCOMPort());

                if (drs.Connect())
                {
                    drs.DoFFC(false);
                }
                else
                {
                    UpdateStatusLbl("Failed to connect to serial port");
                }

                drs.Disconnect();
            }
        }

        private async void ReadParamClick(object sender, RoutedEventArgs e)
        {
            if (_cameraType != CameraType.None && _cameraType != CameraType.Vayu)
            {
                ParamValueBox.Text = "";
                await Task.Delay(100);
                try
                {
                    var paramId = Convert.ToUInt16(ParamIdBox.Text);
                    var drs = new DrsCamera(GetCOMPort());

                    if (drs.Connect())
                    {
                        var value = drs.ReadNonVolatile(paramId, 0);
                        if (value >= 0) ParamValueBox.Text = value.ToString();
                    }
                    else
                    {
                        UpdateStatusLbl("Failed to connect to serial port");
                    }

                    drs.Disconnect();
                }
                catch (Exception)
                {
                    UpdateStatusLbl("Failed to read parameter");
                }
            }
        }

        private void SetParamClick(object sender, RoutedEventArgs e)
        {
            if (_cameraType != CameraType.None && _cameraType != CameraType.Vayu)
            {
                try
                {
                    var paramId = Convert.ToUInt16(ParamIdBox.Text);
                    var paramValue = Convert.ToUInt16(ParamValueBox.Text);
                    var drs = new DrsCamera(GetCOMPort());

                    if (drs.Connect())
                    {
                        drs.SetNonvolatileParameter(paramId, paramValue);
                    }
                    else
                    {
                        UpdateStatusLbl("Failed to connect to serial port");
                    }

                    drs.Disconnect();
                }
                catch (Exception)
                {
                    UpdateStatusLbl("Failed to set parameter");
                }
            }
        }

        private void SelectRecordingFolder(object sender, RoutedEventArgs e)
        {
            var folderDialog = new VistaFolderBrowserDialog();
            folderDialog.ShowDialog();
            if (!string.IsNullOrWhiteSpace(folderDialog.SelectedPath)) PathBox.Text = folderDialog.SelectedPath;
        }

        private string GetImageFilename()
        {
            var path = PathBox.Text;
            var extension = _imgFormat == ImageType.RAW ? "raw" : "png";
            if (Directory.Exists(path))
            {
                if (FilenameBox.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    UpdateStatusLbl("Invalid filename");
                    return null;
                }

                // An existing name gets the first free _N suffix. If capture.png exists, the
                // result is capture_1.png, or capture_2.png if that exists too.
                path += "\\" + FilenameBox.Text;
                if (File.Exists(path + "." + extension))
                {
                    var i = 1;
                    while (File.Exists(path + "_" + i + "." + extension))
                    {
                        i++;
                    }

                    return path + "_" + i + "." + extension;
                }

                return path + "." + extension;
            }
            UpdateStatusLbl("Invalid directory");
            return null;
        }

        private string GetImageFilename(string filePath)
        {
            var extension = _imgFormat == ImageType.RAW ? "raw" : "png";
            if (File.Exists(filePath + "." + extension))
            {
                var i = 1;
                while (File.Exists(filePath + "_" + i + "." + extension))
                {
                    i++;
                }

                return filePath + "_" + i + "." + extension;
            }

            return filePath + "." + extension;
        }

        private void SaveImageClick(object sender, RoutedEventArgs e)
        {
            _saveImage = true;
        }

        private async void RecordVideoClick(object sender, RoutedEventArgs e)
        {
            // Stop if recording has already started
            if (_recordVideo)
            {
                _recordVideo = false;
                RecordVideoBtn.Content = "Record video";
                RecordVideoBtn.IsEnabled = false;
                // Wait until the queue is empty before cancelling the token
                while (!_frames.IsEmpty) await Task.Delay(100);
                _writeTokenSource.Cancel();
                RecordVideoBtn.IsEnabled = true;
                UpdateStatusLbl("Video saved");
            }
            else
            {
                var path = PathBox.Text;
                if (Directory.Exists(path))
                {
                    if (FilenameBox.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    {
                        UpdateStatusLbl("Invalid filename");
                        return;
                    }
                    path += "\\" + FilenameBox.Text;
                    RecordVideoBtn.Content = "Stop recording";
                    UpdateStatusLbl("Started recording video");

                    _videoWriter = new VideoWriter();

                    if (!File.Exists(path + (_video8Bit ? ".mp4" : ".raw")))
                    {
                        if (_video8Bit) _videoWriter.Open(path + ".mp4",
                            FourCC.MP42,
                            (_cameraType == CameraType.Tam640 || _cameraType == CameraType.Tenum1280 || _cameraType == CameraType.Tenum1280M) ? 30 : 60,
                            new OpenCvSharp.Size(_videoCapture.FrameWidth, _videoCapture.FrameHeight),
                            false);
                        else _videoFile = new FileStream(path + ".raw", FileMode.Create);
                    }
                    else
                    {
                        var i = 1;
                        while (File.Exists(path + "_" + i + (_video8Bit ? ".mp4" : ".raw")))
                        {
                            i++;
                        }

                        if (_video8Bit) _videoWriter.Open(path + "_" + i + ".mp4",
                            FourCC.MP42,
                            (_cameraType == CameraType.Tam640 || _cameraType == CameraType.Tenum1280 || _cameraType == CameraType.Tenum1280M) ? 30 : 60,
                            new OpenCvSharp.Size(_videoCapture.FrameWidth, _videoCapture.FrameHeight),
                            false);
                        else _videoFile = new FileStream(path + "_" + i + ".raw", FileMode.Create);
                    }

                    // _recordVideo is set only after the writer or file is open, so the capture
                    // loop never enqueues into a missing sink.
                    _recordVideo = true;
                    _saveVideo = true;
                    VideoRecordingEvent?.Invoke(null, true);

                    _writeTokenSource = new CancellationTokenSource();
                    _writeToken = _writeTokenSource.Token;
                    var thread = _video8Bit ? new Thread(WriteScaledVideo) { IsBackground = true } : new Thread(WriteRawVideo) { IsBackground = true };
                    thread.Start();
                }
                else
                {
                    UpdateStatusLbl("Invalid directory");
                }
            }
        }

        private void OpenRecordingOptions(object sender, RoutedEventArgs e)
        {
            if (_recordingWindow == null)
            {
                _recordingWindow = new AdvancedRecordingWindow(_video8Bit, _imgFormat, _burstCaptureActive, _intervalCaptureActive, _saveVideo);
                _recordingWindow.VideoTypeChangedEvent += VideoTypeChanged;
                _recordingWindow.ImageTypeChangedEvent += ImageTypeChanged;
                _recordingWindow.CaptureBurstEvent += CaptureBurst;
                _recordingWindow.CaptureIntervalEvent += CaptureInterval;
                VideoRecordingEvent += _recordingWindow.VideoRecordingChanged;
                _recordingWindow.Closing += delegate (object o, CancelEventArgs args) { _recordingWindow = null; };
                _recordingWindow.Show();
            }
        }

        private void VideoTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = (ComboBox)sender;
            _video8Bit = combo.SelectedIndex == 0;
        }

        private void ImageTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            var img = (string)((ComboBox)sender).SelectedItem;
            if (img.ToLower().Contains("16-bit png")) _imgFormat = ImageType.PNG16BIT;
            else if (img.ToLower().Contains("8-bit png")) _imgFormat = ImageType.PNG8BIT;
            else _imgFormat = ImageType.RAW;
        }

        private async void CaptureBurst(object sender, EventArgs e)
        {
            if (_burstCaptureActive) return;

            var filePath = PathBox.Text;
            if (!Directory.Exists(filePath))
            {
                UpdateStatusLbl("Invalid directory");
                return;
            }

            if (FilenameBox.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                UpdateStatusLbl("Invalid filename");
                return;
            }

            if (!int.TryParse(((TextBox) sender).Text, out var burstCount) || burstCount <= 0) return;
            _burstCaptureActive = true;

            _imageFilepath = filePath + "\\" + FilenameBox.Text;

            // Both buttons are disabled for the whole burst, so a second burst or an interval
            // capture cannot start until saving ends.
            _recordingWindow.BurstBtn.IsEnabled = false;
            _recordingWindow.IntervalBtn.IsEnabled = false;
            // The list is sized from the previous _burstCount because the new count is assigned on
            // the next line. The capacity does not limit how many items can be added.
            _burstFrames = new List<Mat>(_burstCount);
            var burstFrames = _burstFrames;
            // Setting a count above zero makes the capture loop start adding frames, so
            // _burstFrames must already exist.
            _burstCount = burstCount;
            
            await Task.Run(() =>
            {
                // This waits off the UI thread until the capture loop signals that the last burst
                // frame has been added. The event is then reset for the next burst.
                _burstEvent.WaitOne();
                _burstEvent.Reset();

                var savedImageCount = 0;

                foreach (var frame in burstFrames)
                {
                    // Each name is checked against existing files, so repeated frames get _1, _2
                    // and so on.
                    string path = GetImageFilename(_imageFilepath);

                    if (_imgFormat == ImageType.RAW)
                    {
                        SaveRawImage(frame, path);
                        savedImageCount++;
                    }
                    else if (Cv2.ImWrite(path, frame))
                    {
                        savedImageCount++;
                    }
                    
                    frame.Dispose();
                }

                // Success is reported only if every frame was written. Raw writes count as saved
                // unless they throw.
                if (savedImageCount == burstCount) UpdateStatusLbl($"{burstCount} image burst saved");
                else UpdateStatusLbl($"Failed to save images to {filePath}");
            });
            // The recording window may have been closed while the burst was saved.
            if (_recordingWindow != null)
            {
                _recordingWindow.BurstBtn.IsEnabled = true;
                _recordingWindow.IntervalBtn.IsEnabled = true;
            }
            _burstCaptureActive = false;
        }

        private async void CaptureInterval(object sender, EventArgs e)
        {
            if (!_intervalCaptureActive)
            {
                if (!int.TryParse(((TextBox) sender).Text, out _captureInterval) || _captureInterval <= 0) return;
                _recordingWindow.IntervalBtn.Content = "Stop capture";
                _intervalCaptureActive = true;

                _intervalTokenSource = new CancellationTokenSource();
                var intervalToken = _intervalTokenSource.Token;

                await Task.Run(async () =>
                {
                    while (!intervalToken.IsCancellationRequested)
                    {
                        // Each tick only sets a flag. The capture loop saves the next frame, so
                        // one image is written per interval while frames arrive.
                        _saveImage = true;
                        try
                        {
                            // The delay takes the token, so a stop request ends the wait at once
                            // instead of after a full interval.
                            await Task.Delay(_captureInterval * 1000, intervalToken);
                        }
                        catch (TaskCanceledException)
                        {
                            break;
                        }
                    }
                });
                
                if (_recordingWindow != null)
                {
                    _recordingWindow.BurstBtn.IsEnabled = true;
                    _recordingWindow.IntervalBtn.Content = "Capture interval";
                }
                _intervalCaptureActive = false;
            }
            else
            {
                // Cancelling ends the loop above. The awaiting branch then restores the buttons
                // and clears the active flag.
                _intervalTokenSource.Cancel();
            }
        }

        private void WriteScaledVideo()
        {
            while (!_writeToken.IsCancellationRequested)
            {
                if (!_frames.IsEmpty)
                {
                    if (_videoWriter != null && _videoWriter.IsOpened() && _frames.TryDequeue(out Mat frame))
                    {
                        _videoWriter.Write(frame);
                        frame.Dispose();
                        continue;
                    }
                }

                // The 100 ms sleep runs only when nothing could be written, so a backlog is
                // drained without pausing.
                Thread.Sleep(100);
            }

            // The writer is released only after cancellation, and cancellation comes only once the
            // queue is empty. Otherwise the last frames would be lost.
            _videoWriter?.Release();
            _saveVideo = false;
            VideoRecordingEvent?.Invoke(null, false);
        }

        private unsafe void WriteRawVideo()
        {
            while (!_writeToken.IsCancellationRequested)
            {
                if (!_frames.IsEmpty)
                {
                    if (_videoFile != null && _videoFile.CanWrite && _frames.TryDequeue(out Mat frame))
                    {
                        // Each raw video frame is appended as Cols * Rows * 2 bytes with no
                        // header, so the reader must know the frame size in advance.
                        UnmanagedMemoryStream unmanagedMemoryStream = new UnmanagedMemoryStream(frame.DataPointer, frame.Cols * frame.Rows * 2);
                        unmanagedMemoryStream.CopyTo(_videoFile);
                        unmanagedMemoryStream.Dispose();
                        frame.Dispose();
                        continue;
                    }
                }

                Thread.Sleep(100);
            }
            _videoFile?.Dispose();
            _saveVideo = false;
            VideoRecordingEvent?.Invoke(null, false);
        }

        private void OpenUserGuide(object sender, RoutedEventArgs e)
        {
            var pdfFiles = Directory.GetFiles(Directory.GetCurrentDirectory(), "*.pdf");
            if (pdfFiles.Length > 0)
            {
                Process.Start(pdfFiles[0]);
            }
        }

        private void UpdateStatusLbl(string message)
        {
            _statusLblTimer.Stop();
            StatusLbl.Dispatcher.BeginInvoke(new Action(() =>
            {
                StatusLbl.Content = message;
                StatusLbl.Visibility = Visibility.Visible;
                StatusLblDivider.Visibility = Visibility.Visible;
            }));
            _statusLblTimer.Start();
        }

        private (int, int) GetFx3Firmware()
        {
            var version = (0, 0);
            try
            {
                var cameraInfo = new List<(string, string)>();

                // Find all PnP cameras
                using (var deviceClassSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE (PNPClass = 'Image' OR PNPClass = 'Camera')"))
                {
                    foreach (var obj in deviceClassSearcher.Get())
                    {
                        foreach (var hardwareId in (string[])obj["HardwareID"])
                        {
                            // Device revisions are in format XXXXX_vidXXXX&pidXXXX&revXXXX
                            if (hardwareId.Contains("32C0") && hardwareId.Contains("REV"))
                            {
                                cameraInfo.Add((obj["PNPDeviceID"].ToString(), hardwareId));
                            }
                        }
                    }
                }

                // Get camera serial number from DirectShow
                var cameraPath = ((DirectShowDeviceList.DirectShowDevice)VideoSourceCombo.SelectedItem).DevicePath;
                var serialEnd = cameraPath.LastIndexOf("#", StringComparison.Ordinal);
                var serialStart = cameraPath.IndexOf('#', cameraPath.IndexOf('#') + 1) + 1;
                var serialNum = cameraPath.Substring(serialStart, serialEnd - serialStart).ToUpper();

                var revision = "";
                foreach (var (device, hwid) in cameraInfo)
                {
                    if (device.Contains(serialNum))
                    {
                        revision = hwid;
                        break;
                    }
                }

                if (!string.IsNullOrWhiteSpace(revision))
                {
                    var revIdIdx = revision.LastIndexOf("REV", StringComparison.Ordinal);
                    // The two hex digits after "REV_" are the major version and the next two are
                    // the minor version. For example, REV_0102 gives 1.2.
                    version.Item1 = int.Parse(revision.Substring(revIdIdx + 4, 2), NumberStyles.HexNumber);
                    version.Item2 = int.Parse(revision.Substring(revIdIdx + 6, 2), NumberStyles.HexNumber);
                    return version;
                }
            }
            catch (Exception)
            {
                // Any lookup failure returns 0.0, and the caller then leaves the firmware label
                // unchanged.
                version.Item1 = 0;
                version.Item2 = 0;
            }
            return version;
        }

        private void FullscreenBtn_OnMouseEnter(object sender, MouseEventArgs e)
        {
            if (_isFullscreen)
            {
                _fullscreenBtnTimer.Stop();
                FullscreenBtn.Visibility = Visibility.Visible;
            }
        }

        private void RecordingTextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                textBox.ToolTip = textBox.Text;
            }
        }
    }
}
