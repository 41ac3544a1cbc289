/*
 * Shows capture settings taken from the caller's current state and passes the user's choices back
 * out through four public events; it does not apply them itself. The constructor fills the
 * image-type list, selects the combo entries that match the given video bit depth and image type,
 * and then disables controls that conflict with an active burst capture, interval capture or video
 * recording. The owner subscribes to the events and calls VideoRecordingChanged when recording
 * starts or stops.
 */
using System.Windows;
using System.Windows.Controls;
using static USBreezeViewer.MainWindow;

namespace USBreezeViewer
{
    /// <summary>
    /// Interaction logic for AdvancedRecordingWindow.xaml
    /// </summary>
    public partial class AdvancedRecordingWindow : Window
    {
        public event SelectionChangedEventHandler VideoTypeChangedEvent;
        public event SelectionChangedEventHandler ImageTypeChangedEvent;
        public event System.EventHandler CaptureBurstEvent;
        public event System.EventHandler CaptureIntervalEvent;

        public AdvancedRecordingWindow(bool video8Bit, ImageType imageType, bool burstCaptureActive, bool intervalCaptureActive, bool recordingVideo)
        {
            InitializeComponent();
            // This must run before the switch below, because it clears the list and refills it so
            // that indexes 0, 1 and 2 mean 16-bit PNG, 8-bit PNG and RAW.
            InitTypeCombo();
            // A true video8Bit selects index 0 and a false one selects index 1.
            VideoTypeCombo.SelectedIndex = video8Bit ? 0 : 1;
            switch (imageType)
            {
                case ImageType.PNG16BIT:
                    ImageTypeCombo.SelectedIndex = 0;
                    break;
                case ImageType.PNG8BIT:
                    ImageTypeCombo.SelectedIndex = 1;
                    break;
                // Any image type other than the two PNG values is shown as index 2, the RAW entry.
                default:
                    ImageTypeCombo.SelectedIndex = 2;
                    break;
            }

            // An active burst capture disables both capture buttons. An active interval capture
            // keeps the interval button enabled and relabels it.
            if(burstCaptureActive)
            {
                BurstBtn.IsEnabled = false;
                IntervalBtn.IsEnabled = false;
            }

            if(intervalCaptureActive)
            {
                BurstBtn.IsEnabled = false;
                IntervalBtn.Content = "Stop capture";
            }

            if (recordingVideo)
            {
                VideoTypeCombo.IsEnabled = false;
            }

        }

        private void InitTypeCombo()
        {
            ImageTypeCombo.Items.Clear();
            ImageTypeCombo.Items.Add("16-bit PNG");
            ImageTypeCombo.Items.Add("8-bit PNG");
            ImageTypeCombo.Items.Add("RAW");
            ImageTypeCombo.SelectedIndex = 0;
        }

        private void VideoTypeChanged(object sender, SelectionChangedEventArgs e) { if (VideoTypeChangedEvent != null) VideoTypeChangedEvent(sender, e); }
        private void ImageTypeChanged(object sender, SelectionChangedEventArgs e) { if (ImageTypeChangedEvent != null) ImageTypeChangedEvent(sender, e); }
        /// <summary>
        /// Subscribers get BurstBox or IntervalBox as the sender, not the clicked button.
        /// </summary>
        private void CaptureBurst(object sender, RoutedEventArgs e) { if (CaptureBurstEvent != null) CaptureBurstEvent(BurstBox, e); }
        private void CaptureInterval(object sender, RoutedEventArgs e) { if (CaptureIntervalEvent != null) CaptureIntervalEvent(IntervalBox, e); }


        /// <summary>
        /// The call is queued on the combo's Dispatcher with BeginInvoke, so a non-UI thread can
        /// call it. The enable state changes later, not by the time this method returns.
        /// </summary>
        public void VideoRecordingChanged(object o, bool recordingVideo)
        {
            VideoTypeCombo.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                VideoTypeCombo.IsEnabled = !recordingVideo;
            }));
        }
    }
}
