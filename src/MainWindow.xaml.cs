/*
 * Shows two stacked images from the startup folder and fades the top one in and out with the sound
 * level of the default communications capture device. The constructor loads the images, starts a
 * polling timer and then looks up the device. Each timer tick turns the device's peak meter into a
 * smoothed level that becomes the top image's opacity. Key presses toggle full screen or flash a
 * red rectangle with a beep.
 */
using NAudio.CoreAudioApi;
using System;
using System.IO;
using System.Media;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ScreenPeaker {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        private readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Smoothed level, kept within 0 to 1, that becomes the top image's opacity.
        /// </summary>
        private double weightedPeak;
        /// <summary>
        /// Null when no default capture endpoint exists, and the timer tick then does nothing.
        /// </summary>
        private readonly MMDevice device;

        /// <summary>
        /// Full screen is inferred from the border style alone.
        /// </summary>
        private bool IsFullScreen {
            get {
                return WindowStyle == WindowStyle.None;
            }

            set {
                if (value) {
                    Topmost = true;
                    WindowStyle = WindowStyle.None;
                    WindowState = WindowState.Maximized;
                } else {
                    Topmost = false;
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    WindowState = WindowState.Normal;
                }
            }
        }

        public MainWindow() {
            InitializeComponent();
            // The timer starts before the device field is assigned, which is why the tick checks
            // for null.
            SetupTimer();
            SetupCanvases();

            var deviceEnum = new MMDeviceEnumerator();
            // GetDefaultAudioEndpoint throws when there is no default capture device, so ask first.
            device = deviceEnum.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                ? deviceEnum.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                : null;
            if (device == null) {
                ShowErrorLabel("No default capture device found.");
                return;
            }

            // An inactive device only triggers a message; it is still kept and polled.
            if (device.State != DeviceState.Active) {
                ShowErrorLabel("Default capture device is not active.");
            }
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);

            switch (e.Key) {
                case Key.F11:
                    IsFullScreen = !IsFullScreen;
                break;

                case Key.Escape:
                    IsFullScreen = false;
                break;

                case Key.Space:
                    // Shows the rectangle for 500 ms and beeps at 100 Hz for 500 ms, with the beep
                    // on the thread pool so it does not block the UI thread.
                    RedRect.Visibility = Visibility.Visible;
                    DispatcherTimer flashTimer = new DispatcherTimer();
                    flashTimer.Interval = TimeSpan.FromMilliseconds(500);
                    flashTimer.Tick += (sender, args) => {
                        RedRect.Visibility = Visibility.Hidden;
                        // The timer stops itself, so the rectangle is hidden once.
                        flashTimer.Stop();
                    };
                    flashTimer.Start();
                    Task.Run(() => Console.Beep(100, 500));
                break;
            }
        }

        void SetupTimer() {
            timer.Interval = TimeSpan.FromMilliseconds(1);
            timer.Tick += (sender, args) => {
                if (device != null) {
                    var peakValue = device.AudioMeterInformation.MasterPeakValue;

                    // Each tick subtracts 0.11 and adds 0.55 × peak, so a peak of 0.2 holds the
                    // level steady and louder input raises it. For example, peak 0.5 from 0 gives
                    // 0.165, and silence takes a full level to 0 in 10 ticks.
                    weightedPeak -= 0.11;
                    weightedPeak += (peakValue * 0.5) * 1.1;
                    // Clamps the level to the valid opacity range.
                    if (weightedPeak < 0)
                        weightedPeak = 0;
                    else if (weightedPeak > 1)
                        weightedPeak = 1;

                    // Writes the opacity only when it has changed.
                    if (weightedPeak != CanvasImage2.Opacity) {
                        CanvasImage2.Opacity = weightedPeak;
                    }
                }
            };
            timer.Start();
        }

        void ShowErrorLabel(string message) {
            TextBlockError.Text = message;
            TextBlockError.Visibility = Visibility.Visible;
        }

        void SetupCanvases() {
            // Looks in the application's base directory, not the working directory.
            var files = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory);

            BitmapImage bottom = null;
            BitmapImage top = null;
            foreach (var file in files) {
                // The pattern is anchored and matched against the file name alone, so only
                // "bottom." or "top." plus a listed extension matches. Only the first match in directory order is kept.
                if (Regex.IsMatch(Path.GetFileName(file), @"^bottom\.(jpg|jpeg|gif|png|bmp)$", RegexOptions.IgnoreCase) && bottom == null) {
                    bottom = new BitmapImage(new Uri(file));
                }

                if (Regex.IsMatch(Path.GetFileName(file), @"^top\.(jpg|jpeg|gif|png|bmp)$", RegexOptions.IgnoreCase) && top == null) {
                    top = new BitmapImage(new Uri(file));
                }
            }

            // If either image is missing, the same message is shown and neither background is set.
            if (bottom == null) {
                ShowErrorLabel("Two images with the names \"bottom.{ext}\" and \"top.{ext}\" need to be in the applications startup folder.");
            } else if (top == null) {
                ShowErrorLabel("Two images with the names \"bottom.{ext}\" and \"top.{ext}\" need to be in the applications startup folder.");
            } else {
                CanvasImage1.Background = new ImageBrush(bottom);
                // This is the canvas whose opacity the timer drives.
                CanvasImage2.Background = new ImageBrush(top);
            }
        }
    }
}
