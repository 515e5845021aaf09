/*
 * Dialog that edits auto-start and time-based acquisition settings kept in public fields. The
 * fields are copied into the controls when the window loads and copied back only when OK is
 * clicked, which also sets closeOK; closing the window any other way leaves the fields and closeOK
 * unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalleVo
{
    /// <summary>
    /// Interaction logic for Automation.xaml
    /// </summary>
    public partial class Automation : Window
    {
        public bool closeOK = false;

        // Settings for autostarting
        public bool AutoStart = false;
        public bool TimeBasedAcquisition = false;
        public int AutoStartDelay = 30;
        public bool AutoStartSaveToDB = false;
        /// <summary>
        /// Only the hour and minute of these times are shown or edited; the date and the one second
        /// are fixed and rebuilt the same way in btnOK_Click.
        /// </summary>
        public DateTime TimeBasedAcquisitionStop = new DateTime(2000, 1, 1, 22, 00, 01);
        public DateTime TimeBasedAcquisitionRestart = new DateTime(2000, 1, 1, 8, 30, 01);

        public Automation()
        {
            InitializeComponent();

            // Twelve delay choices from 5 to 60 in steps of 5; the index mapping in Window_Loaded
            // depends on this order.
            for (int i = 5; i <= 60; i += 5)
            {
                comboDelay.Items.Add(i);
            }

            // Hours and minutes are stored as two-digit strings, so each list index equals its
            // number and btnOK_Click parses the text back.
            for (int i = 0; i <= 23; i ++)
            {
                comboStopHH.Items.Add(i.ToString("D2"));
                comboRestartHH.Items.Add(i.ToString("D2"));
            }

            for (int i = 00; i <= 59; i++)
            {
                comboStopMM.Items.Add(i.ToString("D2"));
                comboRestartMM.Items.Add(i.ToString("D2"));
            }
            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            cbxAutoStart.IsChecked = AutoStart;
            cbxTimeBasedAcquisition.IsChecked = TimeBasedAcquisition;
            // AutoStartDelay must be a multiple of 5 from 5 to 60: 30 gives index 30/5-1 = 5, the
            // sixth item, which is 30.
            comboDelay.SelectedIndex = (AutoStartDelay / 5) - 1;
            cbxSave.IsChecked = AutoStartSaveToDB;

            comboStopHH.SelectedIndex = TimeBasedAcquisitionStop.Hour;
            comboStopMM.SelectedIndex = TimeBasedAcquisitionStop.Minute;
            comboRestartHH.SelectedIndex = TimeBasedAcquisitionRestart.Hour;
            comboRestartMM.SelectedIndex = TimeBasedAcquisitionRestart.Minute;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            closeOK = true;
            AutoStart = (cbxAutoStart.IsChecked == true);
            TimeBasedAcquisition = (cbxTimeBasedAcquisition.IsChecked == true);

            // The delay items were added as ints, so the selected value unboxes directly.
            AutoStartDelay = (int)comboDelay.SelectedValue;
            AutoStartSaveToDB = (cbxSave.IsChecked == true);

            TimeBasedAcquisitionStop = new DateTime(2000, 1, 1, int.Parse(comboStopHH.SelectedValue.ToString()), int.Parse(comboStopMM.SelectedValue.ToString()), 01);
            TimeBasedAcquisitionRestart = new DateTime(2000, 1, 1, int.Parse(comboRestartHH.SelectedValue.ToString()), int.Parse(comboRestartMM.SelectedValue.ToString()), 01);

            this.Close();
        }


    }
}
