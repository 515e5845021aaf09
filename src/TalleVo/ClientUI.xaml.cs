/*
 * User control for one client whose General properties read and write the enabled checkbox and the
 * name and IP text boxes directly. The Kinect scale and compression values are held in properties
 * that only the constructor and the slider handlers change. Each slider handler stores the
 * truncated slider value and rewrites its label. Each sensor checkbox shows or hides a check
 * image, and a shared handler recolors a progress bar by its value. ClearInterface resets the
 * per-sensor statistics and data displays to placeholders.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace TalleVo
{
    /// <summary>
    /// Interaction logic for ClientUI.xaml
    /// </summary>
    public partial class ClientUI : UserControl
    {
        #region Properitys for DependencyComponent variables
        /// <summary>
        /// These properties have no field of their own; the controls are the only storage, so
        /// reading them returns whatever the user has typed or ticked.
        /// </summary>
        [System.ComponentModel.Description("The client state"), System.ComponentModel.Category("General")]
        public bool ClientIsEnabled { get { return cbxClient.IsChecked.Value; } set { cbxClient.IsChecked = value; } }

        [System.ComponentModel.Description("The name identifier of the client"), System.ComponentModel.Category("General")]
        public string ClientName { get { return tbxClientName.Text; } set { tbxClientName.Text = value; } }

        [System.ComponentModel.Description("The IP address of the client"), System.ComponentModel.Category("General")]
        public string ClientIP { get { return tbxClientIP.Text; } set { tbxClientIP.Text = value; } }
        #endregion

        #region Properites for runtime extracted variables
        // Device settings
        public int ColorScaleKinect { get; private set; }
        /// <summary>
        /// These four are set only by the constructor and the slider handlers below, so the
        /// constructor values hold until a slider's value changes.
        /// </summary>
        public int GrayScaleKinect { get; private set; }
        public int ColorCompressKinect { get; private set; }
        public int GrayCompressKinect { get; private set; }
        #endregion

        #region Constructors
        public ClientUI()
        {
            // The defaults are assigned after InitializeComponent, so they replace any values set
            // while the XAML was loaded.
            InitializeComponent();

            // only because designer support...
            ClientIsEnabled = false;
            ClientName = "New Client";
            ClientIP = "";
            ColorScaleKinect = 50;
            GrayScaleKinect = 100;
            ColorCompressKinect = 80;
            GrayCompressKinect = 0;
        }
        #endregion

        #region Meta Functions
        /// <summary>
        /// Resets each sensor group's rate labels to a dash placeholder, drops the Kinect image and
        /// empties the data text boxes; the client name, IP and slider-backed values are left as
        /// they are.
        /// </summary>
        public void ClearInterface()
        {
            lblKinectFPS.Content = "Network FPS: -";
            lblKinectBPS.Content = "Network B/s: -";
            imgKinect.Source = null;

            lblLocalizationFPS.Content = "Network FPS: -";
            lblLocalizationBPS.Content = "Network B/s: -";
            tbxLocalizationData.Text = "";

            lblSleepSensorFPS.Content = "Network FPS: -";
            lblSleepSensorBPS.Content = "Network B/s: -";
            tbxSleepSensorData.Text = "";

            lblPillDispenserFPS.Content = "Network FPS: -";
            lblPillDispenserBPS.Content = "Network B/s: -";
            tbxPillDispenserData.Text = "";

            lblWristbandFPS.Content = "Network FPS: -";
            lblWristbandBPS.Content = "Network B/s: -";
            tbxWristbandData.Text = "";

            lblVoiceTrackerFPS.Content = "Network FPS: -";
            lblVoiceTrackerBPS.Content = "Network B/s: -";
            tbxVoiceTrackerData.Text = "";

            lblCPU.Content = "";
            pbCPU.Value = 0;
        }
        #endregion

        #region Event Functions
        #region Client state
        private void cbxClient_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            ClientIsEnabled = true;
        }

        private void cbxClient_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            ClientIsEnabled = false;
        }
        #endregion

        #region Client settings
        private void tbxClientName_TextChanged(object sender, TextChangedEventArgs e)
        {
            ClientName = tbxClientName.Text;
        }

        private void tbxClientIP_TextChanged(object sender, TextChangedEventArgs e)
        {
            ClientIP = tbxClientIP.Text;
        }
        #endregion

        #region Device settings
        private void sliderColorScaleKinect_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can be raised while InitializeComponent is still building the tree,
            // before the label exists; the null check skips that call, so the property keeps its
            // value until the next change.
            if (lblColorScaleKinect != null)
            {
                // The cast truncates, so a slider value of 49.7 stores 49.
                ColorScaleKinect = (int)e.NewValue;

                // update label text
                lblColorScaleKinect.Content = "Color scaling: " + ColorScaleKinect + "%";
            }
        }

        private void sliderGrayScaleKinect_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (lblGrayScaleKinect != null)
            {
                GrayScaleKinect = (int)e.NewValue;

                // update label text
                lblGrayScaleKinect.Content = "Gray scaling: " + GrayScaleKinect + "%";
            }
        }

        private void sliderColorQualityKinect_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (lblColorQualityKinect != null)
            {
                // Values up to 100 are shown as a JPEG quality and anything above as lossless: 100
                // gives "JPEG 100%", 101 gives "Lossless".
                ColorCompressKinect = (int)e.NewValue;

                // Represent quality control as JPEG or lossless
                if (ColorCompressKinect <= 100)
                {
                    // JPEG
                    lblColorQualityKinect.Content = "Color compression: JPEG " + ColorCompressKinect + "%";
                }
                else
                {
                    // Lossless
                    lblColorQualityKinect.Content = "Color compression: Lossless";
                }
            }
        }

        private void sliderGrayQualityKinect_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (lblGrayQualityKinect != null)
            {
                // Zero is shown as lossless; a positive value is shown as an allowed error of plus
                // or minus that amount, so 3 gives "Error: ± 3".
                GrayCompressKinect = (int)e.NewValue;

                // Error value
                if (GrayCompressKinect > 0)
                    lblGrayQualityKinect.Content = "Gray compression: Error: ± " + GrayCompressKinect;
                else
                    lblGrayQualityKinect.Content = "Gray compression: Lossless";
            }
        }
        #endregion

        #region Sensor settings

        /// <summary>
        /// The handler tests IsChecked rather than assuming the box is checked, so the same method
        /// can serve both Checked and Unchecked events; the check image is loaded from a relative
        /// path each time it is shown.
        /// </summary>
        private void cbxKinect_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (cbxKinect.IsChecked == true)
            {
                imgKinectCheck.Source = new BitmapImage(new Uri(@"Images\Check.png", UriKind.Relative));
            }
            else
            {
                imgKinectCheck.Source = null;
            }
        }

        /// <summary>
        /// Same pattern as cbxKinect_Checked, applied to the localization checkbox and its image.
        /// </summary>
        private void cbxLocalization_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (cbxLocalization.IsChecked == true)
            {
                imgLocalizationCheck.Source = new BitmapImage(new Uri(@"Images\Check.png", UriKind.Relative));
            }
            else
            {
                imgLocalizationCheck.Source = null;
            }
        }

        /// <summary>
        /// Same pattern as cbxKinect_Checked, applied to the sleep sensor checkbox and its image.
        /// </summary>
        private void cbxSleepSensor_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (cbxSleepSensor.IsChecked == true)
            {
                imgSleepSensorCheck.Source = new BitmapImage(new Uri(@"Images\Check.png", UriKind.Relative));
            }
            else
            {
                imgSleepSensorCheck.Source = null;
            }
        }

        /// <summary>
        /// Same pattern as cbxKinect_Checked, applied to the pill dispenser checkbox and its image.
        /// </summary>
        private void cbxPillDispenser_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (cbxPillDispenser.IsChecked == true)
            {
                imgPillDispenserCheck.Source = new BitmapImage(new Uri(@"Images\Check.png", UriKind.Relative));
            }
            else
            {
                imgPillDispenserCheck.Source = null;
            }
        }

        /// <summary>
        /// Same pattern as cbxKinect_Checked, applied to the wristband checkbox and its image.
        /// </summary>
        private void cbxWristband_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (cbxWristband.IsChecked == true)
            {
                imgWristbandCheck.Source = new BitmapImage(new Uri(@"Images\Check.png", UriKind.Relative));
            }
            else
            {
                imgWristbandCheck.Source = null;
            }
        }

        /// <summary>
        /// Same pattern as cbxKinect_Checked, applied to the voice tracker checkbox and its image.
        /// </summary>
        private void cbxVoiceTracker_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (cbxVoiceTracker.IsChecked == true)
            {
                imgVoiceTrackerCheck.Source = new BitmapImage(new Uri(@"Images\Check.png", UriKind.Relative));
            }
            else
            {
                imgVoiceTrackerCheck.Source = null;
            }
        }
        #endregion

        /// <summary>
        /// Works for any progress bar wired to it, because the bar is taken from sender. Values
        /// below 80 get the first brush, 80 up to but not including 95 the second, and 95 or more
        /// the third: 79 gives the first, 94.5 the second, 95 the third. A new brush is created on
        /// every change.
        /// </summary>
        private void pb_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Show color according to percentage
            if (e.NewValue < 80)
                ((ProgressBar)sender).Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF06B025"));
            else if (e.NewValue < 95)
                ((ProgressBar)sender).Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFA522"));
            else
                ((ProgressBar)sender).Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFF3C29"));
        }

        private void tbxLocalizationAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            
        }
        #endregion
    }
}
