/*
 * Runs the server side of a sensor acquisition tool: it connects to up to two client PCs, has each
 * ClientPC create its sensor servers, and sends every incoming frame to a live display, to
 * per-type FileWriters and to a DBWriter. Control follows appState. Connect fills clientPCs and
 * rewrites the sensor checkboxes, Begin Acquisition creates servers and attaches one
 * PropertyChanged handler per sensor type, Pause toggles, and Stop tears it all down and clears
 * the shared holders. The buttons let only one of file or database saving start at a time, and the
 * frame handlers, which may run off the UI thread, read the writeDataToFile and writeDataToDB
 * flags. Settings and the last band-person relations persist in settings.ini and relations.txt.
 * Two DispatcherTimers can start acquisition after a countdown and pause or resume it at set times
 * of day, and offline tools turn a recorded Kinect file into videos and skeleton text and push
 * annotation labels into the database.
 */
using TalleVo;
using SenseLib.Acquisition.Kinect;
using SenseLib.DataFrames.Kinect;
using SenseLib.DataFrames.Localization;
using SenseLib.DataFrames.PillDispenser;
using SenseLib.DataFrames.SleepSensor;
using SenseLib.DataFrames.VoiceTracker;
using SenseLib.DataFrames.Wristband;
using SenseLib.Utils;
using SenseLib.Utils.DataIO;
using SenseLib.Utils.FrameOperations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Transform = SenseLib.Utils.FrameOperations.Transform;
using CheckBox = System.Windows.Controls.CheckBox;
using System.Windows.Controls.Primitives;

namespace MimeVo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Constants
        /// <summary>
        /// Number of client panels (UIclient1 and UIclient2). Every per-client array is sized by
        /// it, and loops over it index those two panels directly, so it must match the number of
        /// ClientUI controls.
        /// </summary>
        private const int maxPCs = 2;
        /// <summary>
        /// Once a writer reports more than this many errors, saving stops. The value is also reused
        /// as the 100 ms polling step when stopping servers (100 × 200 = 20000 ms, so 20 seconds)
        /// and as the progress-bar interval in the video conversion.
        /// </summary>
        private const int maxErrors = 100;
        #endregion

        #region Variables
        /// <summary>
        /// Only changed under statusLock. The timers read it to decide whether to act, and
        /// SetStatusMessage shows its name in the status bar.
        /// </summary>
        private ApplicationState appState;
        /// <summary>
        /// Guards writes to appState.
        /// </summary>
        private readonly Object statusLock;
        /// <summary>
        /// Held while error handlers queue their UI work on the dispatcher.
        /// </summary>
        private readonly Object windowLock;
        /// <summary>
        /// Set when database saving begins and again on resume if the session textbox changed. It
        /// goes with every database write and with each finalized band-person relation.
        /// </summary>
        public String Session { get; private set; }

        /// <summary>
        /// Slot i belongs to client panel i. Null means not connected; btnConnect_Click creates the
        /// ClientPC or reuses an existing one.
        /// </summary>
        private ClientPC[] clientPCs;
        /// <summary>
        /// One list per sensor type, indexed by (Int32)SensorType, holding (client index, server
        /// index) pairs for the servers currently running. File saving opens a writer only for
        /// types with a non-empty list.
        /// </summary>
        private List<Tuple<Int32, Int32>>[] sensorHolder;
        /// <summary>
        /// Parallel to sensorHolder: entry j of ipHolder[t] is the IP of the client that owns entry
        /// j of sensorHolder[t].
        /// </summary>
        private List<IPAddress>[] ipHolder;
        /// <summary>
        /// Maps each sensor type to its frame handler so the same delegate can be attached when
        /// servers are created and detached again when they stop.
        /// </summary>
        private Dictionary<SensorType, PropertyChangedEventHandler> sensorEventHandler;

        /// <summary>
        /// [0] is set by btnConnect_Click when the connect result matched the selection, [1] by
        /// btnBeginAcquisition_Click when acquisition started. The automatic chain into database
        /// saving needs both.
        /// </summary>
        private Boolean[] AutoStartOK = new Boolean[2];
        /// <summary>
        /// One FileWriter per sensor type, indexed by (Int32)SensorType. Entries stay null for
        /// types that never had servers.
        /// </summary>
        private FileWriter[] writerFile;
        private DBWriter writerDB;
        /// <summary>
        /// Read by the frame handlers on each frame to decide whether to queue a file write.
        /// </summary>
        private Boolean writeDataToFile;
        /// <summary>
        /// Read by the frame handlers on each frame to decide whether to queue a database write.
        /// </summary>
        private Boolean writeDataToDB;

        /// <summary>
        /// Connect moves Idle to BeginConnection and then to Connected or back to Idle. Begin
        /// Acquisition moves Connected to BeginAcquisition and then to Acquiring. Pause toggles
        /// Acquiring and Paused, and Stop returns to Idle.
        /// </summary>
        private enum ApplicationState
        {
            Idle,
            BeginConnection,
            Connected,
            BeginAcquisition,
            Acquiring,
            Paused
        }

        /// <summary>
        /// One wristband-to-person link for a running Wristband server. start is set when the
        /// person is given, end and session when database saving stops.
        /// </summary>
        private class BandPersonRelation
        {
            /// <summary>
            /// DateTime.MinValue until a person is entered for this server.
            /// </summary>
            public DateTime start;
            public DateTime end;
            public String session;
            public SensorType sensorType;
            public String sensorID;
            /// <summary>
            /// An empty string means no person was given, and FinalizeBandPersonRelations skips
            /// such entries.
            /// </summary>
            public String personID;

            /// <summary>
            /// All string fields start empty, so a relation nobody answered is never written.
            /// </summary>
            public BandPersonRelation()
            {
                start = DateTime.MinValue;
                end = DateTime.MinValue;
                session = "";
                sensorID = "";
                personID = "";
            }
        }

        // Extra functionality
        private Dictionary<Tuple<Int32, Int32>, Boolean> askBandPersonIDs;
        /// <summary>
        /// Keyed like askBandPersonIDs by (client index, server index). Entries are created for
        /// Wristband servers in btnBeginAcquisition_Click and removed on Stop.
        /// </summary>
        private Dictionary<Tuple<Int32, Int32>, BandPersonRelation> BandPersonIDs;
        /// <summary>
        /// Sensor ID to person ID, read from relations.txt once in the constructor. A sensor found
        /// here is assigned its person without a prompt.
        /// </summary>
        private Dictionary<String, String> holdLastRelations;

        /// <summary>
        /// System-wide CPU load across all cores.
        /// </summary>
        private PerformanceCounter perfCPU;
        /// <summary>
        /// CPU of this process. The "Process" counter sums over cores, which is why FpsTimer_Tick
        /// divides it by the processor count.
        /// </summary>
        private PerformanceCounter perfCPUServer;
        /// <summary>
        /// The three network counters stay null until btnConnect_Click finds exactly one network
        /// interface instance.
        /// </summary>
        private PerformanceCounter perfNETSent;
        private PerformanceCounter perfNETReceived;
        private PerformanceCounter perfNETCapacity;
        /// <summary>
        /// Read only while file or database saving is on.
        /// </summary>
        private PerformanceCounter perfDisk;
        /// <summary>
        /// One-second tick that refreshes the load bars, relays keep-alives, drains server errors
        /// and shows per-sensor rates. It runs only between Begin Acquisition and Stop.
        /// </summary>
        private DispatcherTimer fpsTimer;

        /// <summary>
        /// Errors.txt. Every error drained from servers, writers and keep-alives goes here, and it
        /// is closed when the window closes.
        /// </summary>
        private Logger errorLog;

        private Boolean AutoStart;
        private Boolean TimeBasedAcquisition;
        /// <summary>
        /// Countdown in whole seconds, counted in one-second ticks. Set to -1 when AutoStart is
        /// turned off in the automation dialog.
        /// </summary>
        private Int32 AutoStartDelay;
        private Boolean AutoStartSaveToDB;
        /// <summary>
        /// Only the hour and minute matter. LoadSettings stores them on the fixed date 2000-01-01
        /// with second 1, the same form TimeBasedAcquisitionTimer_Tick builds for the current time.
        /// </summary>
        private DateTime TimeBasedAcquisitionStop;
        private DateTime TimeBasedAcquisitionRestart;
        /// <summary>
        /// Exists only while an automatic start is counting down; it is set to null when the
        /// countdown ends or is cancelled.
        /// </summary>
        private DispatcherTimer AutoStartTimer;
        /// <summary>
        /// Always created, so the automation dialog can start or stop it later. It ticks once a
        /// minute.
        /// </summary>
        private DispatcherTimer TimeBasedAcquisitionTimer;
        #endregion

        #region Constructor
        /// <summary>
        /// Builds the per-type holders, the handler table and the counters, then loads settings and
        /// relations before anything reads them. Only then does it decide whether to start the
        /// countdown and the time-of-day timer.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Initialize state variables
            statusLock = new Object();
            windowLock = new Object();
            clientPCs = new ClientPC[maxPCs];
            // Both holders have one slot per sensor type and are filled with empty lists below.
            // Code later indexes them by (Int32)SensorType without null checks.
            sensorHolder = new List<Tuple<Int32, Int32>>[SensorUtils.EnumSensors()];
            ipHolder = new List<IPAddress>[SensorUtils.EnumSensors()];
            for(var i = 0; i < SensorUtils.EnumSensors(); i++)
            {
                sensorHolder[i] = new List<Tuple<Int32, Int32>>();
                ipHolder[i] = new List<IPAddress>();
            }
            sensorEventHandler = new Dictionary<SensorType, PropertyChangedEventHandler>();
            // These six entries cover every sensor type a server can report. A type without an
            // entry would make the handler lookup in btnBeginAcquisition_Click throw.
            sensorEventHandler.Add(SensorType.Kinect, srvKinectBytes_PropertyChanged);
            sensorEventHandler.Add(SensorType.Localization, srvLocalizationBytes_PropertyChanged);
            sensorEventHandler.Add(SensorType.SleepSensor, srvSleepSensorBytes_PropertyChanged);
            sensorEventHandler.Add(SensorType.PillDispenser, srvPillDispenserBytes_PropertyChanged);
            sensorEventHandler.Add(SensorType.Wristband, srvWristbandBytes_PropertyChanged);
            sensorEventHandler.Add(SensorType.VoiceTracker, srvVoiceTrackerBytes_PropertyChanged);

            // Initialize Operating variables
            writerFile = new FileWriter[SensorUtils.EnumSensors()];
            writeDataToFile = false;
            writeDataToDB = false;

            // Extra functionality
            askBandPersonIDs = new Dictionary<Tuple<Int32, Int32>, Boolean>();
            BandPersonIDs = new Dictionary<Tuple<Int32, Int32>, BandPersonRelation>();
            holdLastRelations = new Dictionary<String, String>();
            // The "_Total" instance sums all processors. The first NextValue call on such counters
            // returns 0, so the first displayed tick reads empty.
            perfCPU = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            perfCPUServer = new PerformanceCounter("Process", "% Processor Time", Process.GetCurrentProcess().ProcessName);
            perfDisk = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total");
            fpsTimer = new DispatcherTimer(DispatcherPriority.Render);
            fpsTimer.Interval = TimeSpan.FromMilliseconds(1000.0);
            fpsTimer.Tick += FpsTimer_Tick;
            // Every error path in this class appends to this log.
            errorLog = new Logger(50, "Errors.txt", false);

            // Must run before the AutoStart and TimeBasedAcquisition checks below, because those
            // fields are only set from settings.ini. Without a file both stay at their default,
            // false.
            LoadSettings();
            // Replaces the empty dictionary created above. If relations.txt is missing, an empty
            // dictionary is returned.
            holdLastRelations = LoadLastRelations();

            // Initial actions
            this.appState = ApplicationState.Idle;
            if(AutoStart)
            {
                // One tick per second. AutoStartTimer_Tick uses the Tag as the number of ticks
                // elapsed.
                AutoStartTimer = new DispatcherTimer(DispatcherPriority.Render);
                AutoStartTimer.Interval = TimeSpan.FromMilliseconds(1000.0);
                AutoStartTimer.Tick += AutoStartTimer_Tick;
                // The tick handler casts Tag to Int32, so it must start as a boxed 0 rather than
                // null.
                AutoStartTimer.Tag = 0;
                AutoStartTimer.Start();
                // The first tick shows the same number again, because the tick compares against
                // the count before it was raised.
                this.lblAutoStartInfo.Content = AutoStartDelay.ToString() + " sec";
            }
            // The timer is built even when the feature is off so that menuAutomation_Click only
            // has to start or stop it.
            TimeBasedAcquisitionTimer = new DispatcherTimer(DispatcherPriority.Render);
            TimeBasedAcquisitionTimer.Interval = TimeSpan.FromMinutes(1.0);
            TimeBasedAcquisitionTimer.Tick += TimeBasedAcquisitionTimer_Tick;
            if (TimeBasedAcquisition)
            {
                TimeBasedAcquisitionTimer.Start();
            }
            // Also writes the initial state name, Idle, into the second status-bar label.
            SetStatusMessage("Ready.", false);
        }
        #endregion


        #region Methods
        /// <summary>
        /// Only the error log needs closing here. Servers and writers are closed by Stop and by
        /// Stop Saving.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            errorLog.Close();
        }
        /// <summary>
        /// Counts down AutoStartDelay in one-second ticks and then presses Connect. With
        /// AutoStartDelay 3 the ticks see counters 0, 1, 2 and show 3, 2 and 1 seconds; the fourth
        /// tick sees 3, finds 3 − 3 = 0 and starts, about four seconds after launch.
        /// </summary>
        private void AutoStartTimer_Tick(object sender, EventArgs e)
        {
            // Countdown timer
            var counter = (Int32)AutoStartTimer.Tag;
            AutoStartTimer.Tag = counter + 1;

            // The user already connected or started acquiring, or turned the automatic start off,
            // so the automation steps back and does not interfere.
            if(appState != ApplicationState.Idle || !AutoStart)
            {
                AutoStartTimer.Stop();
                // The handler is detached and the field set to null, so a second countdown can
                // only come from a new timer.
                AutoStartTimer.Tick -= AutoStartTimer_Tick;
                AutoStartTimer = null;
                this.lblAutoStartInfo.Content = "";
            }
            else if (AutoStartDelay - counter > 0)
            {
                // Update the remaining delay
                this.lblAutoStartInfo.Content = (AutoStartDelay - counter).ToString() + " sec";
            }
            else
            {
                // Delay expired.
                AutoStartTimer.Stop();
                AutoStartTimer.Tick -= AutoStartTimer_Tick;
                AutoStartTimer = null;
                this.lblAutoStartInfo.Content = "";

                // Begin acquisition.
                if(btnConnect.IsEnabled)
                {
                    // btnConnect_Click itself continues into acquisition, and database saving when
                    // AutoStartSaveToDB is set.
                    btnConnect_Click(new Object(), new RoutedEventArgs());
                } 
                else
                {
                    // Connect is disabled while acquiring and while the window is busy, so the
                    // automatic start gives up with a message instead of retrying.
                    MessageBox.Show("Failed to initiate the acquisition process because the server cannot connect to the clients.", "Automated Start", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
        }
        /// <summary>
        /// Once a minute, compares the current hour and minute with the stop time (while acquiring)
        /// or the restart time (while paused). It shows the time left and presses the pause button
        /// when that time is reached. The pause button toggles, so the same call pauses in
        /// Acquiring and resumes in Paused.
        /// </summary>
        private void TimeBasedAcquisitionTimer_Tick(object sender, EventArgs e)
        {
            // The current time is put on the same fixed date with second 1, like the stored times,
            // so the difference is always a whole number of minutes.
            var timer = new DateTime(2000, 1, 1, DateTime.Now.Hour, DateTime.Now.Minute, 1);
            TimeSpan ts = TimeSpan.MinValue;
            string state = "";
            string action = "";
            // Only these two states have a target time. In every other state ts keeps its sentinel
            // value and the label reads inactive.
            if(appState == ApplicationState.Acquiring)
            {
                ts = TimeBasedAcquisitionStop - timer;
                state = "Stopping";
                action = "stop";
            }
            else if (appState == ApplicationState.Paused)
            {
                ts = TimeBasedAcquisitionRestart - timer;
                state = "Restarting";
                action = "restart";
            }
            else
            {
                this.lblTimeBasedAcquisitionInfo.Content = "(inactive)";
                this.lblTimeBasedAcquisitionInfo.ToolTip = "The automation is inactive because the program is neither in the acquiring nor in the paused state.";
            }
            // TimeSpan.MinValue marks that neither state matched.
            if (ts != TimeSpan.MinValue)
            {
                if (ts.TotalMinutes >= 0)
                {
                    this.lblTimeBasedAcquisitionInfo.Content = String.Format("{0} in {1:00}:{2:00}:{3:00}", state, ts.Hours, ts.Minutes, ts.Seconds);
                    this.lblTimeBasedAcquisitionInfo.ToolTip = null;
                    // Since ts holds whole minutes, this is true only when the target minute is
                    // the current one. If a tick skips that minute the action does not happen that
                    // day.
                    if (ts.Hours == 0 && ts.Minutes == 0)
                    {
                        if (btnPauseAcquisition.IsEnabled)
                        {
                            // In Paused the stop button is disabled, so resuming also goes through
                            // the pause button; its label decides which way it toggles.
                            btnPauseAcquisition_Click(new Object(), new RoutedEventArgs());
                        }
                        else
                        {
                            // The pause button is disabled, for example while the window is busy,
                            // so the scheduled action is skipped and reported.
                            MessageBox.Show("Failed to " + action + " acquisition because this option is not available.", "Time-based Acquisition", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }
                    }
                }
                else
                {
                    // A negative difference means the target is earlier in the day, so it is taken
                    // as tomorrow. For example, now 19:00 and stop at 18:30 give −00:30, and
                    // adding 24 hours shows 23:30:00.
                    ts = new TimeSpan(24, 0, 0) + ts;
                    this.lblTimeBasedAcquisitionInfo.Content = String.Format("{0} in {1:00}:{2:00}:{3:00}", state, ts.Hours, ts.Minutes, ts.Seconds);
                    this.lblTimeBasedAcquisitionInfo.ToolTip = null;
                }
            }
        }
        /// <summary>
        /// Writes every setting as "Key: value" lines to settings.ini in the current directory, in
        /// the format that LoadSettings parses back.
        /// </summary>
        private void SaveSettings()
        {
            ClientUI[] clients = { UIclient1, UIclient2 };
            // Column j is treated as sensor type (SensorType)j in every loop over it: Kinect,
            // Localization, SleepSensor, PillDispenser, Wristband, VoiceTracker.
            CheckBox[,] checkboxPC =
            {
                {
                    UIclient1.cbxKinect,
                    UIclient1.cbxLocalization,
                    UIclient1.cbxSleepSensor,
                    UIclient1.cbxPillDispenser,
                    UIclient1.cbxWristband,
                    UIclient1.cbxVoiceTracker
                },
                {
                    UIclient2.cbxKinect,
                    UIclient2.cbxLocalization,
                    UIclient2.cbxSleepSensor,
                    UIclient2.cbxPillDispenser,
                    UIclient2.cbxWristband,
                    UIclient2.cbxVoiceTracker
                }
            };
            // The five Kinect stream boxes in a fixed order: color, depth, infrared, body, body
            // and face. LoadSettings and btnBeginAcquisition_Click index the same order.
            CheckBox[,] checkboxKinectStream =
            {
                {
                    UIclient1.cbxKinect_Color,
                    UIclient1.cbxKinect_Depth,
                    UIclient1.cbxKinect_Infra,
                    UIclient1.cbxKinect_Body,
                    UIclient1.cbxKinect_SkeletonFace
                },
                {
                    UIclient2.cbxKinect_Color,
                    UIclient2.cbxKinect_Depth,
                    UIclient2.cbxKinect_Infra,
                    UIclient2.cbxKinect_Body,
                    UIclient2.cbxKinect_SkeletonFace
                }
            };
            // Keys must stay identical to the prefixes LoadSettings tests, including the trailing
            // ": ".
            var lines = new List<string>();
            lines.Add("Session: " + tbxSession.Text);
            lines.Add("DBName: " + tbxSaveDBPath.Text);
            lines.Add("FileName: " + tbxSaveFilePath.Text);
            lines.Add("AutoStart: " + AutoStart.ToString());
            lines.Add("TimeBasedAcquisition: " + TimeBasedAcquisition.ToString());

            // The automation values are written only when the feature is on, and LoadSettings
            // leaves a field unchanged when its key is absent.
            if (AutoStart)
            {
                lines.Add("AutoStartDelay: " + AutoStartDelay.ToString());
                lines.Add("AutoStartSaveToDB: " + AutoStartSaveToDB.ToString());
            }
            if(TimeBasedAcquisition)
            {
                // Hour and minute are written unpadded, so 07:05 becomes "7:5". Int32.Parse in
                // LoadSettings reads that back.
                lines.Add("TimeBasedAcquisitionStop: " + TimeBasedAcquisitionStop.Hour.ToString() + ":" + TimeBasedAcquisitionStop.Minute.ToString());
                lines.Add("TimeBasedAcquisitionRestart: " + TimeBasedAcquisitionRestart.Hour.ToString() + ":" + TimeBasedAcquisitionRestart.Minute.ToString());
            }

            for (var i = 0; i < maxPCs; i++)
            {
                // Keys carry the zero-based panel index, so Client_0 is UIclient1 and Client_1 is
                // UIclient2.
                lines.Add("Client_" + i.ToString() + "_Checked: " + clients[i].ClientIsEnabled.ToString());
                lines.Add("Client_" + i.ToString() + "_Name: " + clients[i].ClientName);
                lines.Add("Client_" + i.ToString() + "_IP: " + clients[i].ClientIP);

                var checkboxString = "";
                for(var j = 0; j < SensorUtils.EnumSensors(); j++)
                {
                    // IsChecked.Value assumes two-state checkboxes; a null value would throw here.
                    checkboxString += " " + checkboxPC[i, j].IsChecked.Value.ToString();
                }
                // A space-separated list of six True/False words, one per sensor column, with the
                // leading space trimmed.
                lines.Add("Client_" + i.ToString() + "_Sensors: " + checkboxString.Trim());

                checkboxString = "";
                // Five stream boxes, matching checkboxKinectStream's columns.
                for (var j = 0; j < 5; j++)
                {
                    checkboxString += " " + checkboxKinectStream[i, j].IsChecked.Value.ToString();
                }
                lines.Add("Client_" + i.ToString() + "_Kinect_Streams: " + checkboxString.Trim());
                // Slider values are written with the current culture's ToString, and LoadSettings
                // reads them with Int32.Parse.
                lines.Add("Client_" + i.ToString() + "_Kinect_ColorScaling: " + clients[i].sliderColorScaleKinect.Value.ToString());
                lines.Add("Client_" + i.ToString() + "_Kinect_ColorQuality: " + clients[i].sliderColorQualityKinect.Value.ToString());
                lines.Add("Client_" + i.ToString() + "_Kinect_GrayScaling: " + clients[i].sliderGrayScaleKinect.Value.ToString());
                lines.Add("Client_" + i.ToString() + "_Kinect_GrayQuality: " + clients[i].sliderGrayQualityKinect.Value.ToString());

                // Address and frequency are saved for four of the six sensor types. Kinect uses
                // the sliders above, and VoiceTracker has no fields here.
                lines.Add("Client_" + i.ToString() + "_Localization_Address: " + clients[i].tbxLocalizationAddress.Text);
                lines.Add("Client_" + i.ToString() + "_Localization_Frequency: " + clients[i].tbxLocalizationFreq.Text);

                lines.Add("Client_" + i.ToString() + "_SleepSensor_Address: " + clients[i].tbxSleepSensorAddress.Text);
                lines.Add("Client_" + i.ToString() + "_SleepSensor_Frequency: " + clients[i].tbxSleepSensorFreq.Text);

                lines.Add("Client_" + i.ToString() + "_PillDispenser_Address: " + clients[i].tbxPillDispenserAddress.Text);
                lines.Add("Client_" + i.ToString() + "_PillDispenser_Frequency: " + clients[i].tbxPillDispenserFreq.Text);

                lines.Add("Client_" + i.ToString() + "_Wristband_Address: " + clients[i].tbxWristbandAddress.Text);
                lines.Add("Client_" + i.ToString() + "_Wristband_Frequency: " + clients[i].tbxWristbandFreq.Text);
            }

            try
            {
                // A failed write leaves the previous settings.ini in place and only reports the
                // message.
                File.WriteAllLines("settings.ini", lines.ToArray());
            }
            catch(Exception ex)
            {
                MessageBox.Show("An error occurred while saving the settings.\r\n" + ex.Message, "Saving settings", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Reads settings.ini line by line and applies each "Key: value" line to its field or
        /// control. The try around it ends the reading at the first unreadable or unparsable line,
        /// leaving what was applied before that line; the ON labels below are then skipped.
        /// </summary>
        private void LoadSettings()
        {
            ClientUI[] clients = { UIclient1, UIclient2 };
            CheckBox[,] checkboxPC =
            {
                {
                    UIclient1.cbxKinect,
                    UIclient1.cbxLocalization,
                    UIclient1.cbxSleepSensor,
                    UIclient1.cbxPillDispenser,
                    UIclient1.cbxWristband,
                    UIclient1.cbxVoiceTracker
                },
                {
                    UIclient2.cbxKinect,
                    UIclient2.cbxLocalization,
                    UIclient2.cbxSleepSensor,
                    UIclient2.cbxPillDispenser,
                    UIclient2.cbxWristband,
                    UIclient2.cbxVoiceTracker
                }
            };
            CheckBox[,] checkboxKinectStream =
            {
                {
                    UIclient1.cbxKinect_Color,
                    UIclient1.cbxKinect_Depth,
                    UIclient1.cbxKinect_Infra,
                    UIclient1.cbxKinect_Body,
                    UIclient1.cbxKinect_SkeletonFace
                },
                {
                    UIclient2.cbxKinect_Color,
                    UIclient2.cbxKinect_Depth,
                    UIclient2.cbxKinect_Infra,
                    UIclient2.cbxKinect_Body,
                    UIclient2.cbxKinect_SkeletonFace
                }
            };
            try
            {
                var lines = File.ReadAllLines("settings.ini");

                // Reset first, so a file without these keys leaves both automations off.
                AutoStart = false;
                TimeBasedAcquisition = false;
                foreach (var line in lines)
                {
                    // Each line is tested once per client index. Global keys match on both passes
                    // and are simply assigned twice, while a Client_1 line finds no branch on the
                    // pass with i = 0 and matches on the pass with i = 1.
                    for (var i = 0; i < maxPCs; i++)
                    {
                        if (line.StartsWith("Session: "))
                        {
                            var value = line.Replace("Session: ", "");
                            tbxSession.Text = value;
                        }
                        else if (line.StartsWith("DBName: "))
                        {
                            var value = line.Replace("DBName: ", "");
                            tbxSaveDBPath.Text = value;
                        }
                        else if (line.StartsWith("FileName: "))
                        {
                            var value = line.Replace("FileName: ", "");
                            tbxSaveFilePath.Text = value;
                        }
                        else if (line.StartsWith("AutoStart: "))
                        {
                            // "AutoStartDelay: " does not start with "AutoStart: ", because the
                            // character after "AutoStart" differs, so the order of these branches
                            // is safe. The same holds for "TimeBasedAcquisition: " and its Stop
                            // and Restart keys.
                            var value = line.Replace("AutoStart: ", "");
                            AutoStart = Boolean.Parse(value);
                        }
                        else if (line.StartsWith("TimeBasedAcquisition: "))
                        {
                            var value = line.Replace("TimeBasedAcquisition: ", "");
                            TimeBasedAcquisition = Boolean.Parse(value);
                        }
                        else if (line.StartsWith("AutoStartDelay: "))
                        {
                            var value = line.Replace("AutoStartDelay: ", "");
                            AutoStartDelay = Int32.Parse(value);
                        }
                        else if (line.StartsWith("AutoStartSaveToDB: "))
                        {
                            var value = line.Replace("AutoStartSaveToDB: ", "");
                            AutoStartSaveToDB = Boolean.Parse(value);
                        }
                        else if (line.StartsWith("TimeBasedAcquisitionStop: "))
                        {
                            var value = line.Replace("TimeBasedAcquisitionStop: ", "");
                            // Splits "H:M" into two parts; a missing part makes hhmm[1] throw and
                            // ends the loading.
                            var hhmm = value.Split(new char[] { ':' });
                            TimeBasedAcquisitionStop = new DateTime(2000, 1, 1, Int32.Parse(hhmm[0]), Int32.Parse(hhmm[1]), 1);
                        }
                        else if (line.StartsWith("TimeBasedAcquisitionRestart: "))
                        {
                            var value = line.Replace("TimeBasedAcquisitionRestart: ", "");
                            var hhmm = value.Split(new char[] { ':' });
                            TimeBasedAcquisitionRestart = new DateTime(2000, 1, 1, Int32.Parse(hhmm[0]), Int32.Parse(hhmm[1]), 1);
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_Checked: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_Checked: ", "");
                            clients[i].ClientIsEnabled = Boolean.Parse(value);
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_Name: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_Name: ", "");
                            clients[i].ClientName = value;
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_IP: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_IP: ", "");
                            clients[i].ClientIP = value;
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_Sensors: "))
                        {
                            // The text after the first colon, for example "True False True False
                            // False False". Each piece sets the checkbox of the same column.
                            var checkboxString = line.Split(new char[] { ':' })[1].Trim();
                            for(var j = 0; j < SensorUtils.EnumSensors(); j++)
                            {
                                // With fewer than six words, checkboxBoolean[j] throws and ends
                                // the loading.
                                var checkboxBoolean = checkboxString.Split(new char[] { ' ' });
                                checkboxPC[i, j].IsChecked = Boolean.Parse(checkboxBoolean[j]);
                            }
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_Kinect_Streams: "))
                        {
                            var checkboxString = line.Split(new char[] { ':' })[1].Trim();
                            for (var j = 0; j < 5; j++)
                            {
                                var checkboxBoolean = checkboxString.Split(new char[] { ' ' });
                                checkboxKinectStream[i, j].IsChecked = Boolean.Parse(checkboxBoolean[j]);
                            }
                        }
                        else if(line.StartsWith("Client_" + i.ToString() + "_Kinect_ColorScaling: "))
                        {
                            // A slider value saved with a fraction fails Int32.Parse and ends the
                            // loading here.
                            var value = line.Replace("Client_" + i.ToString() + "_Kinect_ColorScaling: ", "");
                            clients[i].sliderColorScaleKinect.Value = Int32.Parse(value);
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_Kinect_ColorQuality: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_Kinect_ColorQuality: ", "");
                            clients[i].sliderColorQualityKinect.Value = Int32.Parse(value);
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_Kinect_GrayScaling: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_Kinect_GrayScaling: ", "");
                            clients[i].sliderGrayScaleKinect.Value = Int32.Parse(value);
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_Kinect_GrayQuality: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_Kinect_GrayQuality: ", "");
                            clients[i].sliderGrayQualityKinect.Value = Int32.Parse(value);
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_Localization_Address: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_Localization_Address: ", "");
                            clients[i].tbxLocalizationAddress.Text = value;
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_Localization_Frequency: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_Localization_Frequency: ", "");
                            clients[i].tbxLocalizationFreq.Text = value;
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_SleepSensor_Address: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_SleepSensor_Address: ", "");
                            clients[i].tbxSleepSensorAddress.Text = value;
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_SleepSensor_Frequency: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_SleepSensor_Frequency: ", "");
                            clients[i].tbxSleepSensorFreq.Text = value;
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_PillDispenser_Address: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_PillDispenser_Address: ", "");
                            clients[i].tbxPillDispenserAddress.Text = value;
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_PillDispenser_Frequency: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_PillDispenser_Frequency: ", "");
                            clients[i].tbxPillDispenserFreq.Text = value;
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_Wristband_Address: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_Wristband_Address: ", "");
                            clients[i].tbxWristbandAddress.Text = value;
                        }
                        else if (line.StartsWith("Client_" + i.ToString() + "_Wristband_Frequency: "))
                        {
                            var value = line.Replace("Client_" + i.ToString() + "_Wristband_Frequency: ", "");
                            clients[i].tbxWristbandFreq.Text = value;
                        }
                    }
                }
                // The labels are only set to ON here. When a setting is off, the label keeps
                // whatever the window starts with.
                if(AutoStart)
                {
                    this.lblAutoStart.Content = "ON";
                    this.lblAutoStart.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF06B025"));
                }
                if(TimeBasedAcquisition)
                {
                    this.lblTimeBasedAcquisition.Content = "ON";
                    this.lblTimeBasedAcquisition.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF06B025"));
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Reads relations.txt, one "sensorID ==&gt; personID" per line, into a dictionary. A
        /// missing file gives an empty result; a line without the separator or with a repeated
        /// sensor ID throws and keeps only the lines before it.
        /// </summary>
        private Dictionary<String, String> LoadLastRelations()
        {
            var ret = new Dictionary<String, String>();
            try
            {
                var lines = File.ReadAllLines("relations.txt");
                foreach (var line in lines)
                {
                    // RemoveEmptyEntries drops empty pieces, so a line such as "X ==> " yields a
                    // single piece and holder[1] throws.
                    var holder = line.Split(new string[] { " ==> " }, StringSplitOptions.RemoveEmptyEntries);
                    // Dictionary.Add throws on a repeated sensor ID, which ends reading at that
                    // line.
                    ret.Add(holder[0], holder[1]); // Store the IDs
                }
            }
            catch (Exception)
            {
            }
            return ret;
        }
        /// <summary>
        /// Writes the message into status-bar item 0, replacing it or appending to it, and always
        /// refreshes item 1 with appState's name. Callers set appState first so the state label is
        /// current.
        /// </summary>
        private void SetStatusMessage(String message, Boolean append = false)
        {
            if (append)
            {
                // The null-conditional keeps appending working when the label has no content yet.
                Label label = (Label)statusBar.Items[0];
                label.Content = label.Content?.ToString() + message;
            }
            else
            {
                Label label = (Label)statusBar.Items[0];
                label.Content = message;
            }
            // Item 1 shows the state name, for example "Acquiring".
            Label label2 = (Label)statusBar.Items[1];
            label2.Content = this.appState.ToString();
        }

        /// <summary>
        /// Maps each sensor type to the number of running servers of that type, taken from the
        /// sizes of sensorHolder's lists.
        /// </summary>
        private Dictionary<SensorType, Int32> getDevices()
        {
            var devices = new Dictionary<SensorType, Int32>();
            for(var i = 0; i < SensorUtils.EnumSensors(); i++)
            {
                devices[(SensorType)i] = sensorHolder[i].Count;
            }
            return devices;
        }
        /// <summary>
        /// Runs on the writer task after each file write. Once errors for type s exceed maxErrors,
        /// it moves the errors to Errors.txt on the UI thread, clears them, stops file saving and
        /// tells the user.
        /// </summary>
        private void CheckFileErrors(SensorType s)
        {
            if(writerFile[(Int32)s].GetErrorCount() > maxErrors)
            {
                // The lock only covers the queueing. The queued action runs later on the UI
                // thread, outside the lock.
                lock(windowLock)
                {
                    // Stopping and the message box touch controls, so they must run on the UI
                    // thread rather than the writer task.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var errors = writerFile[(Int32)s].GetErrors();
                        if(errors != null)
                        {
                            foreach(var error in errors)
                            {
                                try
                                { errorLog.Add("(File Error: " + s.ToString() + ")\r\n" + error); }
                                catch(Exception) { }
                            }
                            // Clearing brings the count back to zero, so a later restart of saving
                            // begins without old errors.
                            writerFile[(Int32)s].ClearErrors();
                        }
                        // Closes all file writers and re-enables both begin buttons, the same as
                        // pressing Stop Saving.
                        btnStopSaveToFile_Click(new Object(), new RoutedEventArgs());
                        MessageBox.Show("Saving to file has stopped because too many errors occurred while saving the " + s.ToString() + " data. Check the Errors.txt for more details.", "Saving to file", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
             }
        }
        /// <summary>
        /// The database version of CheckFileErrors. Past maxErrors it logs and clears writerDB's
        /// errors on the UI thread, then stops database saving, which also finalizes the
        /// band-person relations.
        /// </summary>
        private void CheckDatabaseErrors()
        {
            if(writerDB.GetErrorCount() > maxErrors)
            {
                lock(windowLock)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var errors = writerDB.GetErrors();
                        if(errors != null)
                        {
                            foreach(var error in errors)
                            {
                                try
                                { errorLog.Add("(Database Error)\r\n" + error); }
                                catch(Exception) { }
                            }
                            writerDB.ClearErrors();
                        }
                        btnStopSaveToDB_Click(new Object(), new RoutedEventArgs());
                        MessageBox.Show("Saving to database has stopped because too many errors occurred. Check the Errors.txt for more details.", "Saving to database", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
             }
        }
        /// <summary>
        /// Links the wristband seen on server (pc, server) to a person. A person already known from
        /// relations.txt is used directly; otherwise the user is asked in a dialog on the UI
        /// thread. The result goes into BandPersonIDs for FinalizeBandPersonRelations.
        /// </summary>
        private void DefineBandPersonRelation(SensorType s, String sensorID, Int32 pc, Int32 server)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                String personID = "";
                // Only relations read at startup are found here. Answers given during this run
                // reach relations.txt only when database saving stops.
                if(holdLastRelations.ContainsKey(sensorID))
                {
                    personID = holdLastRelations[sensorID];
                }
                else
                {
                    String title = "Define Band-Person Relation";
                    String question = "Do you know who is wearing the " + s.ToString() + " " + sensorID + " ?";
                    // Interaction.InputBox returns an empty string when cancelled, and an empty
                    // personID keeps the relation out of the database.
                    personID = Interaction.InputBox(question, title, "", -1, -1);
                }

                // The entry must already exist; btnBeginAcquisition_Click creates one for each
                // Wristband server.
                BandPersonIDs[Tuple.Create(pc, server)].start = DateTime.Now;
                BandPersonIDs[Tuple.Create(pc, server)].sensorType = s;
                BandPersonIDs[Tuple.Create(pc, server)].sensorID = sensorID;
                BandPersonIDs[Tuple.Create(pc, server)].personID = personID;
            }));
            // Cleared right after queuing, on the frame's thread, so frames that arrive while the
            // dialog is open do not queue more prompts.
            askBandPersonIDs[Tuple.Create(pc, server)] = false;
        }
        /// <summary>
        /// Closes each answered relation with the current time and Session, starts one database
        /// write per relation, and saves the sensor-to-person lines to relations.txt, which
        /// replaces the previous file. btnStopSaveToDB_Click does not await it, so the method
        /// returns at the first await while the writes run on.
        /// </summary>
        private async Task FinalizeBandPersonRelations()
        {
            var writes = new List<Task<Boolean>>();
            var holdRelations = new List<String>();

            // Every write is started before the first await, so a Stop Acquisition that clears
            // the dictionary cannot change it during the enumeration.
            foreach(var key in BandPersonIDs.Keys)
            {
                // Relations with no person, never asked or cancelled, are neither written nor
                // remembered.
                if(BandPersonIDs[key].personID != "")
                {
                    BandPersonIDs[key].end = DateTime.Now;
                    BandPersonIDs[key].session = Session;
                    holdRelations.Add(BandPersonIDs[key].sensorID + " ==> " + BandPersonIDs[key].personID);
                    // writerDB is the writer opened by btnBeginSaveToDB_Click; each call returns
                    // whether its row was saved.
                    writes.Add(writerDB.WriteBandPersonIDs(BandPersonIDs[key].start, BandPersonIDs[key].end, BandPersonIDs[key].session, BandPersonIDs[key].sensorType, BandPersonIDs[key].sensorID, BandPersonIDs[key].personID));
                }
            }
            // WhenAll with an empty list completes at once with an empty array, and All over an
            // empty array is true, so no error is shown.
            var allSaved = await Task.WhenAll(writes);
            // When no relation was answered, the previous relations.txt is kept.
            if (holdRelations.Count > 0)
            {
                // LoadLastRelations reads these back at the next start.
                File.WriteAllLines("relations.txt", holdRelations);
            }

            // A single failed write shows one message; the relations file has already been written
            // by then.
            if (!allSaved.All(p => p))
            {
                MessageBox.Show("An error occurred while saving the band-person relation to the database.", "Define Band-Person Relation", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Turns a frame's skeletons into text with one line per joint. Each line holds x, y, z and
        /// confidence for every body slot, in invariant culture so the decimal point is always a
        /// dot. With MaxBodies 6 a line has 24 comma-separated values.
        /// </summary>
        private String ExtractSkeleton(KinectFrame frame)
        {
            var result = "";
            var line = "";
            for (var i = 0; i < frame.MaxJoints; i++)
            {
                for (var j = 0; j < frame.MaxBodies; j++)
                {
                    // An empty body slot still takes four columns, so every line has the same
                    // number of values.
                    if(frame.BodyFrame[j].skeletonData.jointsRaw != null)
                    {
                        line += "," + frame.BodyFrame[j].skeletonData.jointsRaw[i].x.ToString(CultureInfo.InvariantCulture);
                        line += "," + frame.BodyFrame[j].skeletonData.jointsRaw[i].y.ToString(CultureInfo.InvariantCulture);
                        line += "," + frame.BodyFrame[j].skeletonData.jointsRaw[i].z.ToString(CultureInfo.InvariantCulture);
                        line += "," + frame.BodyFrame[j].skeletonData.jointsRaw[i].confidence.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Placeholder values for an empty slot: −1 for each coordinate and 0 for
                        // confidence.
                        line += "," + ((-1).ToString());
                        line += "," + ((-1).ToString());
                        line += "," + ((-1).ToString());
                        line += "," + ((0).ToString());
                    }
                }
                // Drops the leading comma added before the first value.
                line = line.Substring(1);
                result += line + "\r\n";
                line = "";
            }
            return result;
        }
        #endregion


        #region Controls EventHandlers

        /// <summary>
        /// Swaps the button image between its normal and gray version. The null checks let it run
        /// even before all named elements are set while the window is loading.
        /// </summary>
        private void btnConnect_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if(btnConnect != null && btnConnectImage != null)
            {
                if (btnConnect.IsEnabled == true)
                {
                    btnConnectImage.Source = new BitmapImage(new Uri("Images\\Connect.png", UriKind.Relative));
                }
                else
                {
                    btnConnectImage.Source = new BitmapImage(new Uri("Images\\ConnectGray.png", UriKind.Relative));
                }
            }
        }

        private void btnBeginAcquisition_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (btnBeginAcquisition != null && btnBeginAcquisitionImage != null)
            {
                if (btnBeginAcquisition.IsEnabled == true)
                {
                    btnBeginAcquisitionImage.Source = new BitmapImage(new Uri("Images\\Start.png", UriKind.Relative));
                }
                else
                {
                    btnBeginAcquisitionImage.Source = new BitmapImage(new Uri("Images\\StartGray.png", UriKind.Relative));
                }
            }
        }

        /// <summary>
        /// The icon depends on both the enabled state and the label text, because the same button
        /// shows Pause or Resume.
        /// </summary>
        private void btnPauseAcquisition_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (btnPauseAcquisition != null && btnPauseAcquisitionImage != null && btnPauseAcquisitionLabel != null)
            {
                if (btnPauseAcquisition.IsEnabled == true)
                {
                    // The label text is the only record of whether the button currently pauses or
                    // resumes.
                    if(btnPauseAcquisitionLabel.Content.ToString() == "Pause Acquisition")
                    {
                        btnPauseAcquisitionImage.Source = new BitmapImage(new Uri("Images\\Pause.png", UriKind.Relative));
                    }
                    else
                    {
                        btnPauseAcquisitionImage.Source = new BitmapImage(new Uri("Images\\Resume.png", UriKind.Relative));
                    }
                }
                else
                {
                    if (btnPauseAcquisitionLabel.Content.ToString() == "Pause Acquisition")
                    {
                        btnPauseAcquisitionImage.Source = new BitmapImage(new Uri("Images\\PauseGray.png", UriKind.Relative));
                    }
                    else
                    {
                        btnPauseAcquisitionImage.Source = new BitmapImage(new Uri("Images\\ResumeGray.png", UriKind.Relative));
                    }
                }
            }
        }

        private void btnStopAcquisition_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (btnStopAcquisition != null && btnStopAcquisitionImage != null)
            {
                if (btnStopAcquisition.IsEnabled == true)
                {
                    btnStopAcquisitionImage.Source = new BitmapImage(new Uri("Images\\Stop.png", UriKind.Relative));
                }
                else
                {
                    btnStopAcquisitionImage.Source = new BitmapImage(new Uri("Images\\StopGray.png", UriKind.Relative));
                }
            }
        }

        private void btnBeginSaveToDB_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (btnBeginSaveToDB != null && btnBeginSaveToDBImage != null)
            {
                if (btnBeginSaveToDB.IsEnabled == true)
                {
                    btnBeginSaveToDBImage.Source = new BitmapImage(new Uri("Images\\SaveDB.png", UriKind.Relative));
                }
                else
                {
                    btnBeginSaveToDBImage.Source = new BitmapImage(new Uri("Images\\SaveDBGray.png", UriKind.Relative));
                }
            }
        }

        private void btnStopSaveToDB_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (btnStopSaveToDB != null && btnStopSaveToDBImage != null)
            {
                if (btnStopSaveToDB.IsEnabled == true)
                {
                    btnStopSaveToDBImage.Source = new BitmapImage(new Uri("Images\\StopOrange.png", UriKind.Relative));
                }
                else
                {
                    btnStopSaveToDBImage.Source = new BitmapImage(new Uri("Images\\StopOrangeGray.png", UriKind.Relative));
                }
            }
        }

        private void btnBeginSaveToFile_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (btnBeginSaveToFile != null && btnBeginSaveToFileImage != null)
            {
                if (btnBeginSaveToFile.IsEnabled == true)
                {
                    btnBeginSaveToFileImage.Source = new BitmapImage(new Uri("Images\\SaveFile.png", UriKind.Relative));
                }
                else
                {
                    btnBeginSaveToFileImage.Source = new BitmapImage(new Uri("Images\\SaveFileGray.png", UriKind.Relative));
                }
            }
        }

        private void btnStopSaveToFile_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (btnStopSaveToFile != null && btnStopSaveToFileImage != null)
            {
                if (btnStopSaveToFile.IsEnabled == true)
                {
                    btnStopSaveToFileImage.Source = new BitmapImage(new Uri("Images\\StopOrange.png", UriKind.Relative));
                }
                else
                {
                    btnStopSaveToFileImage.Source = new BitmapImage(new Uri("Images\\StopOrangeGray.png", UriKind.Relative));
                }
            }
        }
        /// <summary>
        /// Saves the current settings on demand; nothing else in this class calls SaveSettings.
        /// </summary>
        private void menuSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
        }
        /// <summary>
        /// Checks each enabled client panel, then connects or refreshes its ClientPC one client at
        /// a time, awaiting each, and overwrites the sensor checkboxes with what the client
        /// reports. A failed check or a failed first connection restores Idle and returns at once,
        /// so later clients are not tried, while clients connected earlier stay in clientPCs. The
        /// state ends as Connected when at least one device was found across clients, otherwise
        /// Idle.
        /// </summary>
        private async void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            // Generic state variables
            ClientUI[] clients = { UIclient1, UIclient2 };
            CheckBox[,] checkboxPC =
            {
                {
                    UIclient1.cbxKinect,
                    UIclient1.cbxLocalization,
                    UIclient1.cbxSleepSensor,
                    UIclient1.cbxPillDispenser,
                    UIclient1.cbxWristband,
                    UIclient1.cbxVoiceTracker
                },
                {
                    UIclient2.cbxKinect,
                    UIclient2.cbxLocalization,
                    UIclient2.cbxSleepSensor,
                    UIclient2.cbxPillDispenser,
                    UIclient2.cbxWristband,
                    UIclient2.cbxVoiceTracker
                }
            };
            // Snapshot of the selection before the checkboxes are overwritten with what the
            // clients found. The AutoStart branch compares against it.
            var sensorsBefore = new Boolean[,]
            {
                {
                    UIclient1.cbxKinect.IsChecked == true,
                    UIclient1.cbxLocalization.IsChecked == true,
                    UIclient1.cbxSleepSensor.IsChecked == true,
                    UIclient1.cbxPillDispenser.IsChecked == true,
                    UIclient1.cbxWristband.IsChecked == true,
                    UIclient1.cbxVoiceTracker.IsChecked == true
                },
                {
                    UIclient2.cbxKinect.IsChecked == true,
                    UIclient2.cbxLocalization.IsChecked == true,
                    UIclient2.cbxSleepSensor.IsChecked == true,
                    UIclient2.cbxPillDispenser.IsChecked == true,
                    UIclient2.cbxWristband.IsChecked == true,
                    UIclient2.cbxVoiceTracker.IsChecked == true
                }
            };

            // Instance-specific state variables
            var PCs = new List<Int32>();  // indices of the enabled clients only
            // Per-client count of requested devices per type, 1 or 0 from the checkboxes. Indexed
            // by panel, so disabled panels keep their initial dictionaries.
            var SelectedSensors = new Dictionary<SensorType, Int32>[]
            {
                SensorUtils.SensorDictionary(0),
                SensorUtils.SensorDictionary(0)
            };

            // Moving out of Idle makes a running AutoStart countdown cancel itself on its next
            // tick.
            lock (statusLock)
            {
                this.appState = ApplicationState.BeginConnection;
            }
            for (var i = 0; i < maxPCs; i++)
            {
                // Check if this client is enabled
                if(clients[i].ClientIsEnabled)
                {
                    // PCs lists only enabled panels, and the connection loop below walks just
                    // those.
                    PCs.Add(i);
                    for(var j = 0; j < SensorUtils.EnumSensors(); j++)
                    {
                        // Column j of the checkbox grid becomes sensor type (SensorType)j.
                        SelectedSensors[i][(SensorType)j] = (checkboxPC[i, j].IsChecked.Value ? 1 : 0);
                    }
                    // An enabled client with nothing ticked stops the whole connect before any
                    // network work. The window is still enabled at this point, so only the state
                    // is reset.
                    if(SensorUtils.SensorDictionaryCount(SelectedSensors[i]) == 0)
                    {
                        MessageBox.Show("No sensor is selected in " + clients[i].ClientName + ".", "Connect and Check Devices", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        lock (statusLock)
                        {
                            this.appState = ApplicationState.Idle;
                        }
                        return;
                    }
                }
            }

            // Create performance counters for network monitoring
            var netInterfaces = new PerformanceCounterCategory("Network Interface").GetInstanceNames();
            // The network counters need a single interface instance to read. With several
            // instances they stay null, and FpsTimer_Tick skips the network bar.
            if (netInterfaces.Length == 1 && perfNETSent == null)
            {
                perfNETSent = new PerformanceCounter("Network Interface", "Bytes Sent/sec", netInterfaces[0]);
                perfNETReceived = new PerformanceCounter("Network Interface", "Bytes Received/sec", netInterfaces[0]);
                perfNETCapacity = new PerformanceCounter("Network Interface", "Current Bandwidth", netInterfaces[0]);
            }

            // Disables the whole window while the awaits below run. Each early return re-enables
            // it.
            this.IsEnabled = false;
            var deviceSum = 0;
            // Clients are handled one after another, and each is awaited before the next one
            // starts.
            foreach(var i in PCs)
            {
                clients[i].tbxLog.AppendText(" > Checking available devices...\r\n");
                SetStatusMessage("Checking available devices in " + clients[i].ClientName + ".", false);

                // Parse the parameters
                var parameters = new Dictionary<String, String>[SensorUtils.EnumSensors()];
                for(var j = 0; j < SensorUtils.EnumSensors(); j++)
                {
                    parameters[j] = new Dictionary<String, String>(5);
                }
                // Address and frequency are required only for ticked types, but they are passed on
                // below for every type, empty or not.
                if(SelectedSensors[i][SensorType.Localization] > 0 && (clients[i].tbxLocalizationAddress.Text == "" || clients[i].tbxLocalizationFreq.Text == ""))
                {
                    MessageBox.Show("Localization address or frequency is empty in " + clients[i].ClientName + ".", "Connect and Check Devices", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    lock (statusLock)
                    {
                        this.appState = ApplicationState.Idle;
                    }
                    clients[i].tbxLog.AppendText(" > Aborted.\r\n");
                    SetStatusMessage("Ready.", false);
                    this.IsEnabled = true;
                    return;
                }
                // Slot 1 is Localization, 2 SleepSensor, 3 PillDispenser and 4 Wristband, matching
                // the checkbox column order.
                parameters[1].Add("Address", clients[i].tbxLocalizationAddress.Text);
                parameters[1].Add("Frequency", clients[i].tbxLocalizationFreq.Text);
                if (SelectedSensors[i][SensorType.SleepSensor] > 0 && (clients[i].tbxSleepSensorAddress.Text == "" || clients[i].tbxSleepSensorFreq.Text == ""))
                {
                    MessageBox.Show("SleepSensor address or frequency is empty in " + clients[i].ClientName + ".", "Connect and Check Devices", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    lock (statusLock)
                    {
                        this.appState = ApplicationState.Idle;
                    }
                    clients[i].tbxLog.AppendText(" > Aborted.\r\n");
                    SetStatusMessage("Ready.", false);
                    this.IsEnabled = true;
                    return;
                }
                parameters[2].Add("Address", clients[i].tbxSleepSensorAddress.Text);
                parameters[2].Add("Frequency", clients[i].tbxSleepSensorFreq.Text);
                if (SelectedSensors[i][SensorType.PillDispenser] > 0 && (clients[i].tbxPillDispenserAddress.Text == "" || clients[i].tbxPillDispenserFreq.Text == ""))
                {
                    MessageBox.Show("PillDispenser address or frequency is empty in " + clients[i].ClientName + ".", "Connect and Check Devices", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    lock (statusLock)
                    {
                        this.appState = ApplicationState.Idle;
                    }
                    clients[i].tbxLog.AppendText(" > Aborted.\r\n");
                    SetStatusMessage("Ready.", false);
                    this.IsEnabled = true;
                    return;
                }
                parameters[3].Add("Address", clients[i].tbxPillDispenserAddress.Text);
                parameters[3].Add("Frequency", clients[i].tbxPillDispenserFreq.Text);
                if (SelectedSensors[i][SensorType.Wristband] > 0 && (clients[i].tbxWristbandAddress.Text == "" || clients[i].tbxWristbandFreq.Text == ""))
                {
                    MessageBox.Show("Wristband address or frequency is empty in " + clients[i].ClientName + ".", "Connect and Check Devices", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    lock (statusLock)
                    {
                        this.appState = ApplicationState.Idle;
                    }
                    clients[i].tbxLog.AppendText(" > Aborted.\r\n");
                    SetStatusMessage("Ready.", false);
                    this.IsEnabled = true;
                    return;
                }
                parameters[4].Add("Address", clients[i].tbxWristbandAddress.Text);
                parameters[4].Add("Frequency", clients[i].tbxWristbandFreq.Text);

                // Create the client
                IPAddress IP;
                try
                {
                    // IPAddress.Parse throws on text that is not an address, and that aborts the
                    // connect with a message.
                    IP = IPAddress.Parse(clients[i].ClientIP);
                }
                catch(Exception)
                {
                    MessageBox.Show("The IP address in " + clients[i].ClientName + " is not valid.", "Connect and Check Devices", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    lock (statusLock)
                    {
                        this.appState = ApplicationState.Idle;
                    }
                    clients[i].tbxLog.AppendText(" > Aborted.\r\n");
                    SetStatusMessage("Ready.", false);
                    this.IsEnabled = true;
                    return;
                }
                // A client is created and connected only once. On later presses the existing
                // connection is reused and only its sensor list is refreshed.
                if(clientPCs[i] == null)
                {
                    // Each client gets its own port, 7001 + 10 × (i + 1), so panel 0 uses 7011 and
                    // panel 1 uses 7021.
                    clientPCs[i] = new ClientPC(IP, 7001 + 10 * (i + 1), i, clients[i].ClientName, parameters);
                    var connected = await clientPCs[i].Connect(SelectedSensors[i]);
                    // On failure the slot is reset to null after its Error text is logged, so the
                    // next Connect builds a fresh ClientPC.
                    if (connected == false)
                    {
                        MessageBox.Show("Connection with " + clients[i].ClientName + " failed.", "Connect and Check Devices", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        lock (statusLock)
                        {
                            this.appState = ApplicationState.Idle;
                        }
                        clients[i].tbxLog.AppendText(" > Aborted.\r\n");
                        clients[i].tbxLog.AppendText(clientPCs[i].Error + "\r\n");
                        clientPCs[i] = null;
                        SetStatusMessage("Ready.", false);
                        this.IsEnabled = true;
                        return;
                    }
                    // The IP box is locked once a connection exists, because a reused ClientPC
                    // keeps the address it was built with.
                    clients[i].tbxClientIP.IsEnabled = false;
                }
                else
                {
                    // A renamed panel is passed on to the existing client.
                    if(clients[i].ClientName != clientPCs[i].Name)
                    {
                        clientPCs[i].UpdateName(clients[i].ClientName);
                    }
                    try
                    {
                        // Refreshes AvailableSensors with the current selection and parameters
                        // over the existing connection.
                        await clientPCs[i].GetSensors(SelectedSensors[i], parameters);
                    }
                    catch (Exception ex)
                    {
                        // A lost connection fails the refresh: it is ended here and reported below.
                        clientPCs[i].Disconnect();
                        clients[i].tbxLog.AppendText(ex.Message + "\r\n");
                    }
                }

                // Covers both new and reused clients. A refresh that disconnected the client falls
                // to the else branch.
                if (clientPCs[i].IsConnected)
                {
                    clients[i].tbxLog.AppendText("Kinect: \t\t" + clientPCs[i].AvailableSensors[SensorType.Kinect].ToString() + "\r\n");
                    clients[i].tbxLog.AppendText("Localization: \t\t" + clientPCs[i].AvailableSensors[SensorType.Localization].ToString() + "\r\n");
                    clients[i].tbxLog.AppendText("SleepSensor: \t\t" + clientPCs[i].AvailableSensors[SensorType.SleepSensor].ToString() + "\r\n");
                    clients[i].tbxLog.AppendText("PillDispenser: \t\t" + clientPCs[i].AvailableSensors[SensorType.PillDispenser].ToString() + "\r\n");
                    clients[i].tbxLog.AppendText("Wristband: \t\t" + clientPCs[i].AvailableSensors[SensorType.Wristband].ToString() + "\r\n");
                    clients[i].tbxLog.AppendText("VoiceTracker: \t\t" + clientPCs[i].AvailableSensors[SensorType.VoiceTracker].ToString() + "\r\n");
                    // The client-server clock offset measured while connecting. The Kinect handler
                    // adds it to frame timestamps before saving.
                    clients[i].tbxLog.AppendText("\r\n > Measured client-server time difference: " + clientPCs[i].TimeDifference.ToString("G") + "\r\n");
                    clients[i].tbxLog.ScrollToEnd();
                    // Each checkbox now shows whether the client found that type; a ticked but
                    // missing sensor becomes unticked.
                    for(var j = 0; j < SensorUtils.EnumSensors(); j++)
                    {
                        checkboxPC[i, j].IsChecked = (clientPCs[i].AvailableSensors[(SensorType)j] > 0);
                    }
                    // Sums the counts of every type, so one client with two wristbands adds 2.
                    foreach(var d in clientPCs[i].AvailableSensors.Values)
                    {
                        deviceSum += d;
                    }
                }
                else
                {
                    clients[i].tbxLog.AppendText("An error occurred while attempting to get the devices: \r\n" + clientPCs[i].Error + "\r\n");
                    clients[i].tbxLog.ScrollToEnd();
                    // A client that failed the refresh is dropped and must be connected again.
                    clientPCs[i] = null;
                }
            }
            // One device anywhere is enough to allow acquisition.
            if (deviceSum > 0)
            {
                btnBeginAcquisition.IsEnabled = true;
                lock (statusLock)
                {
                    this.appState = ApplicationState.Connected;
                }
            }
            else
            {
                btnBeginAcquisition.IsEnabled = false;
                lock (statusLock)
                {
                    this.appState = ApplicationState.Idle;
                }
            }
            SetStatusMessage("Ready.", false);
            this.IsEnabled = true;

            // Auto start acquisition
            if (AutoStart)
            {
                // Snapshot after the checkboxes were overwritten with the available sensors.
                var sensorsAfter = new Boolean[,]
                {
                    {
                        UIclient1.cbxKinect.IsChecked == true,
                        UIclient1.cbxLocalization.IsChecked == true,
                        UIclient1.cbxSleepSensor.IsChecked == true,
                        UIclient1.cbxPillDispenser.IsChecked == true,
                        UIclient1.cbxWristband.IsChecked == true,
                        UIclient1.cbxVoiceTracker.IsChecked == true
                    },
                    {
                        UIclient2.cbxKinect.IsChecked == true,
                        UIclient2.cbxLocalization.IsChecked == true,
                        UIclient2.cbxSleepSensor.IsChecked == true,
                        UIclient2.cbxPillDispenser.IsChecked == true,
                        UIclient2.cbxWristband.IsChecked == true,
                        UIclient2.cbxVoiceTracker.IsChecked == true
                    }
                };
                // Any difference between the two snapshots, a ticked sensor that was not found or
                // an unticked one that was, blocks the automatic start.
                AutoStartOK[0] = true;
                for (var i = 0; i < maxPCs; i++)
                {
                    for (var j = 0; j < SensorUtils.EnumSensors(); j++)
                    {
                        if (sensorsBefore[i, j] != sensorsAfter[i, j])
                        {
                            AutoStartOK[0] = false;
                        }
                    }
                }
                // Begin Acquisition is enabled only when at least one device was found, so both
                // conditions have to hold.
                if(AutoStartOK[0] && btnBeginAcquisition.IsEnabled)
                {
                    btnBeginAcquisition_Click(new Object(), new RoutedEventArgs());
                }
                else
                {
                    // Cleared so that the later database step, which also requires AutoStartOK[0],
                    // does not run.
                    AutoStartOK[0] = false;
                    MessageBox.Show("Failed to initiate the acquisition process because at least one of the selected sensors was not found.", "Automated Start", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }

        }
        /// <summary>
        /// Builds the sensor selection and per-sensor parameters for each connected client, creates
        /// one server per selected sensor, wires up the frame handlers, and moves to Acquiring.
        /// When AutoStart and its Save to database option are set, it goes on to database saving.
        /// </summary>
        private void btnBeginAcquisition_Click(object sender, RoutedEventArgs e)
        {
            ClientUI[] clients = { UIclient1, UIclient2 };
            CheckBox[,] checkboxKinectStream =
            {
                {
                    UIclient1.cbxKinect_Color,
                    UIclient1.cbxKinect_Depth,
                    UIclient1.cbxKinect_Infra,
                    UIclient1.cbxKinect_Body,
                    UIclient1.cbxKinect_SkeletonFace
                },
                {
                    UIclient2.cbxKinect_Color,
                    UIclient2.cbxKinect_Depth,
                    UIclient2.cbxKinect_Infra,
                    UIclient2.cbxKinect_Body,
                    UIclient2.cbxKinect_SkeletonFace
                }
            };

            // Requested server counts per client and type, seeded below from the counts the
            // clients reported.
            var SelectedSensors = new Dictionary<SensorType, Int32>[]
            {
                SensorUtils.SensorDictionary(0),
                SensorUtils.SensorDictionary(0)
            };
            // parameters[i][t] is built only for clients that will run at least one server; the
            // rest stay null.
            var parameters = new Dictionary<String, String>[maxPCs][];
            parameters[0] = new Dictionary<String, String>[SensorUtils.EnumSensors()];
            parameters[1] = new Dictionary<String, String>[SensorUtils.EnumSensors()];

            var kinectOptions = new KinectSelection[maxPCs];
            var serverCounter = new Int32[maxPCs];
            var totalCounter = 0;

            // Reset first, so any early return leaves the automatic database step off.
            AutoStartOK[1] = false;
            lock (statusLock)
            {
                this.appState = ApplicationState.BeginAcquisition;
            }
            // The window stays disabled until the end of this method, including every early
            // return.
            this.IsEnabled = false;
            for (var i = 0; i < maxPCs; i++)
            {
                if(clientPCs[i] != null)
                {
                    // Copies each reported count, so a checked type asks for every device of that
                    // type the client found.
                    for(var j = 0; j < clientPCs[i].AvailableSensors.Count; j++)
                    {
                        SelectedSensors[i][(SensorType)j] = clientPCs[i].AvailableSensors[(SensorType)j];
                    }
                }
                // Only one Kinect server per client is requested, whatever the reported count, and
                // only with at least one stream ticked.
                if(clientPCs[i] != null && clients[i].cbxKinect.IsChecked.Value)
                {
                    // A zero count means the client has reported none of this type, so the ticked
                    // box was never backed by a found device.
                    if (SelectedSensors[i][SensorType.Kinect] == 0)
                    {
                        MessageBox.Show("Kinect is selected in " + clients[i].ClientName + ", but it was never checked if it is available.", "Begin Acquisition", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        lock (statusLock)
                        {
                            this.appState = ApplicationState.Connected;
                        }
                        this.IsEnabled = true;
                        return;
                    }
                    // Converts each stream box to 1 or 0 so the sum counts the ticked streams.
                    var streams = new Int32[5];
                    for(var j = 0; j < 5; j++)
                    {
                        streams[j] = System.Convert.ToInt32(checkboxKinectStream[i, j].IsChecked);
                    }
                    if(streams.Sum() == 0)
                    {
                        MessageBox.Show("Kinect is available in " + clients[i].ClientName + ", but there are no streams selected.", "Begin Acquisition", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        lock (statusLock)
                        {
                            this.appState = ApplicationState.Connected;
                        }
                        this.IsEnabled = true;
                        return;
                    }
                    kinectOptions[i].ColorImage = checkboxKinectStream[i, 0].IsChecked.Value;
                    kinectOptions[i].DepthImage = checkboxKinectStream[i, 1].IsChecked.Value;
                    kinectOptions[i].InfraredImage = checkboxKinectStream[i, 2].IsChecked.Value;
                    kinectOptions[i].BodyImage = checkboxKinectStream[i, 3].IsChecked.Value;
                    kinectOptions[i].BodyAndFace = checkboxKinectStream[i, 4].IsChecked.Value;
                    // Forces a count of one Kinect, even if the client reported more.
                    SelectedSensors[i][SensorType.Kinect] = 1;
                }
                else
                {
                    SelectedSensors[i][SensorType.Kinect] = 0;
                }

                // For the other types the reported count is kept, so a client with three
                // wristbands starts three Wristband servers.
                if(clientPCs[i] != null && clients[i].cbxLocalization.IsChecked.Value)
                {
                    if (SelectedSensors[i][SensorType.Localization] == 0)
                    {
                        MessageBox.Show("Localization is selected in " + clients[i].ClientName
                            + ", but it was never checked if it is available.", "Begin Acquisition", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        lock (statusLock)
                        {
                            this.appState = ApplicationState.Connected;
                        }
                        this.IsEnabled = true;
                        return;
                    }
                }
                else
                {
                    // An unticked type, or any type on an unconnected client, asks for no servers.
                    SelectedSensors[i][SensorType.Localization] = 0;
                }

                if (clientPCs[i] != null && clients[i].cbxSleepSensor.IsChecked.Value)
                {
                    if (SelectedSensors[i][SensorType.SleepSensor] == 0)
                    {
                        MessageBox.Show("SleepSensor is selected in " + clients[i].ClientName
                            + ", but it was never checked if it is available.", "Begin Acquisition", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        lock (statusLock)
                        {
                            this.appState = ApplicationState.Connected;
                        }
                        this.IsEnabled = true;
                        return;
                    }
                }
                else
                {
                    SelectedSensors[i][SensorType.SleepSensor] = 0;
                }

                if (clientPCs[i] != null && clients[i].cbxPillDispenser.IsChecked.Value)
                {
                    if (SelectedSensors[i][SensorType.PillDispenser] == 0)
                    {
                        MessageBox.Show("PillDispenser is selected in " + clients[i].ClientName 
                            + ", but it was never checked if it is available.", "Begin Acquisition", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        lock (statusLock)
                        {
                            this.appState = ApplicationState.Connected;
                        }
                        this.IsEnabled = true;
                        return;
                    }
                }
                else
                {
                    SelectedSensors[i][SensorType.PillDispenser] = 0;
                }

                if (clientPCs[i] != null && clients[i].cbxWristband.IsChecked.Value)
                {
                    if (SelectedSensors[i][SensorType.Wristband] == 0)
                    {
                        MessageBox.Show("Wristband is selected in " + clients[i].ClientName 
                            + ", but it was never checked if it is available.", "Begin Acquisition", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        lock (statusLock)
                        {
                            this.appState = ApplicationState.Connected;
                        }
                        this.IsEnabled = true;
                        return;
                    }
                }
                else
                {
                    SelectedSensors[i][SensorType.Wristband] = 0;
                }

                if (clientPCs[i] != null && clients[i].cbxVoiceTracker.IsChecked.Value)
                {
                    if (SelectedSensors[i][SensorType.VoiceTracker] == 0)
                    {
                        MessageBox.Show("VoiceTracker is selected in " + clients[i].ClientName
                            + ", but it was never checked if it is available.", "Begin Acquisition", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        lock (statusLock)
                        {
                            this.appState = ApplicationState.Connected;
                        }
                        this.IsEnabled = true;
                        return;
                    }
                }
                else
                {
                    SelectedSensors[i][SensorType.VoiceTracker] = 0;
                }

                // serverCounter[i] is the number of servers client i will run. For example, Kinect
                // 1 plus 2 wristbands gives 3, with server indices 0 to 2.
                foreach(var n in SelectedSensors[i].Values)
                {
                    serverCounter[i] += n;
                }
                totalCounter += serverCounter[i];

                // Parse the parameters
                if(serverCounter[i] > 0)
                {
                    // Rebuilt on every acquisition start, so slider and textbox changes made since
                    // Connect take effect.
                    for(var j = 0; j < SensorUtils.EnumSensors(); j++)
                    {
                        parameters[i][j] = new Dictionary<String, String>(5);
                    }
                    // Slot 0 carries the Kinect image scaling and compression taken from the
                    // sliders.
                    parameters[i][0].Add("ColorScale", clients[i].ColorScaleKinect.ToString());
                    parameters[i][0].Add("GrayScale", clients[i].GrayScaleKinect.ToString());
                    parameters[i][0].Add("ColorCompress", clients[i].ColorCompressKinect.ToString());
                    parameters[i][0].Add("GrayCompress", clients[i].GrayCompressKinect.ToString());

                    parameters[i][1].Add("Address", clients[i].tbxLocalizationAddress.Text);
                    parameters[i][1].Add("Frequency", clients[i].tbxLocalizationFreq.Text);

                    parameters[i][2].Add("Address", clients[i].tbxSleepSensorAddress.Text);
                    parameters[i][2].Add("Frequency", clients[i].tbxSleepSensorFreq.Text);

                    parameters[i][3].Add("Address", clients[i].tbxPillDispenserAddress.Text);
                    parameters[i][3].Add("Frequency", clients[i].tbxPillDispenserFreq.Text);

                    parameters[i][4].Add("Address", clients[i].tbxWristbandAddress.Text);
                    parameters[i][4].Add("Frequency", clients[i].tbxWristbandFreq.Text);
                }
            }

            // Servers are created only when at least one client has something to acquire.
            for(var i = 0; i < maxPCs; i++)
            {
                if(clientPCs[i] != null && totalCounter > 0)
                {
                    // CreateServers adds (client, server) entries to sensorHolder, which is passed
                    // by ref, for each server it starts.
                    // A connected client with nothing to acquire gets an empty Servers array.
                    clientPCs[i].CreateServers(SelectedSensors[i], kinectOptions[i], parameters[i], ref sensorHolder);
                    clients[i].tbxLog.AppendText(" > Beginning acquisition (" + DateTime.Now.ToString() + ") \r\n");
                    clients[i].tbxLog.ScrollToEnd();

                    // Server indices 0 to serverCounter[i] − 1 are the keys used by the
                    // band-person tables and by the display lookups in the handlers.
                    for(var j = 0; j < serverCounter[i]; j++)
                    {
                        if (clientPCs[i].Servers[j].sensorType == SensorType.Wristband)
                        {
                            // A new relation per Wristband server, keyed by (client, server).
                            // Prompting stays off until the Band-Person menu turns it on.
                            askBandPersonIDs[Tuple.Create(i, j)] = false;
                            BandPersonIDs[Tuple.Create(i, j)] = new BandPersonRelation();
                        }
                        // The handler is chosen by the server's type, so each server's frames
                        // reach the matching srv…_PropertyChanged method.
                        clientPCs[i].Servers[j].PropertyChanged += sensorEventHandler[clientPCs[i].Servers[j].sensorType];
                    }
                }
            }

            // Nothing changes state when no server was requested; the app stays Connected.
            if(totalCounter > 0)
            {
                for(Int32 i = 0; i < sensorHolder.Length; i++)
                {
                    for(var j = 0; j < sensorHolder[i].Count; j++)
                    {
                        // Item1 is the client index, so each server's entry gets its own client's
                        // IP from that panel's textbox.
                        ipHolder[i].Add(IPAddress.Parse(clients[sensorHolder[i][j].Item1].tbxClientIP.Text));
                    }
                }

                lock (statusLock)
                {
                    this.appState = ApplicationState.Acquiring;
                }
                this.SetStatusMessage("Acquiring data...", false);
                // The once-per-second monitoring starts here and stops in
                // btnStopAcquisition_Click.
                this.fpsTimer.Start();
                // Connect is locked while acquiring; Stop turns it back on.
                btnConnect.IsEnabled = false;
                btnBeginAcquisition.IsEnabled = false;
                btnPauseAcquisition.IsEnabled = true;
                btnStopAcquisition.IsEnabled = true;
                btnBeginSaveToFile.IsEnabled = true;
                btnBeginSaveToDB.IsEnabled = true;
                menuBandPersonIDs.IsEnabled = true;
                for (var i = 0; i < maxPCs; i++)
                {
                    clients[i].cbxClient.IsEnabled = false;
                }
                // Together with AutoStartOK[0] from Connect, this lets the automatic run continue
                // into database saving.
                AutoStartOK[1] = true;
            }
            else
            {
                // The checks passed, but no server was requested anywhere.
                MessageBox.Show("No device is selected.", "Begin Acquisition", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                lock (statusLock)
                {
                    appState = ApplicationState.Connected;
                }
            }
            // Re-enabled before the automatic database step, because btnBeginSaveToDB_Click
            // disables and re-enables the window itself.
            this.IsEnabled = true;

            // Auto save to DB
            if (AutoStart && AutoStartSaveToDB && AutoStartOK[0] && AutoStartOK[1] && btnBeginSaveToDB.IsEnabled)
            {
                btnBeginSaveToDB_Click(new Object(), new RoutedEventArgs());
            }
        }
        /// <summary>
        /// Toggles all servers between paused and running, using the button label to tell which way
        /// to go. Stop is unavailable while paused, so a paused acquisition has to be resumed
        /// before it can be stopped.
        /// </summary>
        private void btnPauseAcquisition_Click(object sender, RoutedEventArgs e)
        {
            ClientUI[] clients = { UIclient1, UIclient2 };
            // The label doubles as the state of the toggle.
            if ((String)btnPauseAcquisitionLabel.Content == "Pause Acquisition")
            {
                // Disabled before pausing and re-enabled on resume.
                btnStopAcquisition.IsEnabled = false;
                for (var i = 0; i < maxPCs; i++)
                {
                    if (clientPCs[i] != null)
                    {
                        foreach (var server in clientPCs[i].Servers)
                        {
                            if (server != null)
                            {
                                // The label and icon are set inside the loop, so with no server at
                                // all the button keeps saying Pause although the state becomes
                                // Paused.
                                server.Pause();
                                clients[i].tbxLog.AppendText(" > Acquisition is paused \r\n");
                                clients[i].tbxLog.ScrollToEnd();
                                btnPauseAcquisitionLabel.Content = "Resume Acquisition";
                                btnPauseAcquisitionImage.Source = new BitmapImage(new Uri("Images\\Resume.png", UriKind.Relative));
                            }
                        }
                    }
                }
                lock (statusLock)
                {
                    this.appState = ApplicationState.Paused;
                }
                SetStatusMessage("Acquisition is paused.", false);
            }
            else
            {
                for (var i = 0; i < maxPCs; i++)
                {
                    // Only the first pass finds a different name, so the note appears in the first
                    // client's log. Frames saved to the database after this use the new session.
                    if(Session != tbxSession.Text)
                    {
                        Session = tbxSession.Text;
                        clients[i].tbxLog.AppendText(" > Updated session name \r\n");
                        clients[i].tbxLog.ScrollToEnd();
                    }
                    if (clientPCs[i] != null)
                    {
                        foreach (var server in clientPCs[i].Servers)
                        {
                            if (server != null)
                            {
                                server.Resume();
                                clients[i].tbxLog.AppendText(" > Acquisition resumed (" + DateTime.Now.ToString() + ") \r\n");
                                clients[i].tbxLog.ScrollToEnd();
                                btnPauseAcquisitionLabel.Content = "Pause Acquisition";
                                btnPauseAcquisitionImage.Source = new BitmapImage(new Uri("Images\\Pause.png", UriKind.Relative));
                            }
                        }
                    }
                }
                // Set after every server has been resumed, so the time-based timer sees Acquiring
                // only then.
                lock (statusLock)
                {
                    this.appState = ApplicationState.Acquiring;
                }
                btnStopAcquisition.IsEnabled = true;
                SetStatusMessage("Acquiring data...", false);
            }
        }
        /// <summary>
        /// Stops every server and waits up to 20 seconds for each to close, then deletes the
        /// servers, stops any saving, clears the shared holders and resets the window to Idle. The
        /// window is disabled throughout, because the method awaits between servers.
        /// </summary>
        private async void btnStopAcquisition_Click(object sender, RoutedEventArgs e)
        {
            this.IsEnabled = false;
            SetStatusMessage("Stopping Acquisition...", false);
            // Stopped first, so the monitoring tick no longer reads Servers while they are being
            // deleted.
            fpsTimer.Stop();
            ClientUI[] clients = { UIclient1, UIclient2 };
            for (var i = 0; i < maxPCs; i++)
            {
                if (clientPCs[i] != null)
                {
                    foreach (var server in clientPCs[i].Servers)
                    {
                        if(server != null)
                        {
                            server.Stop();
                            // Detached after Stop, so any later notification from this server no
                            // longer reaches the save or display code.
                            server.PropertyChanged -= sensorEventHandler[server.sensorType];
                            var timeCounter = 0;
                            // Polls HasClosed every maxErrors (100) ms, for at most 100 × 200 =
                            // 20000 ms, that is 200 polls.
                            while (server.HasClosed == false && timeCounter < (maxErrors*200))
                            {
                                // Wait until the process has stopped and times out after N secs
                                await Task.Delay(maxErrors);
                                timeCounter += maxErrors;
                            }
                            if (timeCounter >= (maxErrors * 200))
                            {
                                clients[i].tbxLog.AppendText(" > *** " + server.sensorType.ToString() + " sensor in " + clientPCs[i].Name + " did not respond within " + (maxErrors * 200 / 1000) + " seconds. The process might still be running. *** \r\n");
                            }
                        }
                    }
                    // Runs even when a server did not confirm it closed; the log notes that its
                    // process might still be running.
                    clientPCs[i].DeleteServers();
                    clients[i].ClearInterface();
                    clients[i].tbxLog.AppendText(" > Acquisition has stopped. \r\n");
                    clients[i].tbxLog.ScrollToEnd();
                }
                // The panel's enable box unlocks for every panel, connected or not.
                clients[i].cbxClient.IsEnabled = true;
            }

            // Saving ends with the acquisition: the writers are closed and the relations written.
            if (writeDataToFile)
            {
                btnStopSaveToFile_Click(sender, e);
            }
            if (writeDataToDB)
            {
                btnStopSaveToDB_Click(sender, e);
            }

            // Cleared after the Stop Saving calls above. FinalizeBandPersonRelations, started from
            // there, has already walked BandPersonIDs before its first await.
            for (var i = 0; i < SensorUtils.EnumSensors(); i++)
            {
                sensorHolder[i].Clear();
                ipHolder[i].Clear();
            }
            // The band-person flags and relations only last for one acquisition and are built
            // again on the next Begin.
            askBandPersonIDs.Clear();
            BandPersonIDs.Clear();

            lock (statusLock)
            {
                this.appState = ApplicationState.Idle;
            }
            // Only Connect is enabled again. Acquisition needs a new Connect, even though
            // clientPCs stay connected.
            btnConnect.IsEnabled = true;
            btnBeginAcquisition.IsEnabled = false;
            btnPauseAcquisition.IsEnabled = false;
            btnStopAcquisition.IsEnabled = false;
            btnBeginSaveToFile.IsEnabled = false;
            btnStopSaveToFile.IsEnabled = false;
            btnBeginSaveToDB.IsEnabled = false;
            btnStopSaveToDB.IsEnabled = false;
            menuBandPersonIDs.IsEnabled = false;
            pbServerCPU.Value = 0;
            lblServerCPU.Content = "";
            pbTotalCPU.Value = 0;
            lblTotalCPU.Content = "";
            imgCPU.Source = null;
            pbTotalNET.Value = 0;
            lblTotalNET.Content = "";
            imgNET.Source = null;
            pbTotalDisk.Value = 0;
            lblTotalDisk.Content = "";
            imgDisk.Source = null;
            SetStatusMessage("Ready.", false);
            this.IsEnabled = true;
        }
        /// <summary>
        /// Opens one FileWriter per sensor type that has running servers, in the save directory.
        /// Any failure closes the writers opened so far and leaves saving off. On success file
        /// saving begins and the database buttons are locked.
        /// </summary>
        private void btnBeginSaveToFile_Click(object sender, RoutedEventArgs e)
        {
            for (var i = 0; i < SensorUtils.EnumSensors(); i++)
            {
                // Types without servers get no writer, and their frames never reach writerFile.
                if (sensorHolder[i].Count > 0)
                {
                    if (Directory.Exists(tbxSaveFilePath.Text))
                    {
                        // Writers opened before a failure are closed again. Only the button
                        // state decides whether frames are written.
                        try
                        { writerFile[i] = new FileWriter(tbxSaveFilePath.Text, (SensorType)i, "", true); }
                        catch (Exception ex)
                        {
                            // Only types before i can have opened a writer in this pass, so those
                            // are closed again.
                            for (var k = 0; k < i; k++)
                            {
                                if (sensorHolder[k].Count > 0) writerFile[k].Close();
                            }
                            MessageBox.Show("The text file for " + ((SensorType)i).ToString() + " could not be created.\r\n" + ex.Message, "Save to File", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Save directory not found.", "Save to File", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                }
            }

            // At least one writer has to exist. With no servers the method ends without turning
            // saving on.
            if (writerFile.Any(p => p != null))
            {
                writeDataToFile = true;
                btnBeginSaveToFile.IsEnabled = false;
                btnStopSaveToFile.IsEnabled = true;
                // File and database saving are exclusive: both database buttons stay off while
                // files are written.
                btnBeginSaveToDB.IsEnabled = false;
                btnStopSaveToDB.IsEnabled = false;
            }
        }
        /// <summary>
        /// Turns saving off first, so handlers stop queueing writes, then closes every writer that
        /// exists and re-enables both begin buttons.
        /// </summary>
        private void btnStopSaveToFile_Click(object sender, RoutedEventArgs e)
        {
            writeDataToFile = false;
            if(writerFile != null)
            {
                for (var i = 0; i < SensorUtils.EnumSensors(); i++)
                {
                    if (writerFile[i] != null)
                    {
                        writerFile[i].Close();
                    }
                }
            }
            btnBeginSaveToFile.IsEnabled = true;
            btnStopSaveToFile.IsEnabled = false;
            btnBeginSaveToDB.IsEnabled = true;
            btnStopSaveToDB.IsEnabled = false;
        }
        /// <summary>
        /// Connects a DBWriter to the path in the textbox and, once IsConnected(5000) returns true,
        /// fixes Session and turns database saving on. The window is disabled during the await and
        /// enabled again whatever the outcome.
        /// </summary>
        private async void btnBeginSaveToDB_Click(object sender, RoutedEventArgs e)
        {
            this.IsEnabled = false;
            try
            {
                // A new writer replaces any previous one on every press.
                writerDB = new DBWriter(tbxSaveDBPath.Text);
                if (await writerDB.IsConnected(5000))
                {
                    // Session is taken once here and sent with every database write until a resume
                    // with a changed name.
                    Session = tbxSession.Text;
                    writeDataToDB = true;
                    btnBeginSaveToFile.IsEnabled = false;
                    btnStopSaveToFile.IsEnabled = false;
                    btnBeginSaveToDB.IsEnabled = false;
                    btnStopSaveToDB.IsEnabled = true;
                }
                else
                {
                    MessageBox.Show("Could not connect to the database.", "Save to Database", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred while connecting to the database.\r\n" + ex.Message, "Save to Database", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            this.IsEnabled = true;
        }
        /// <summary>
        /// Turns database saving off, then starts FinalizeBandPersonRelations without awaiting it.
        /// Its writes are all started before it returns, while their results and the message arrive
        /// later.
        /// </summary>
        private void btnStopSaveToDB_Click(object sender, RoutedEventArgs e)
        {
            writeDataToDB = false;
            FinalizeBandPersonRelations();
            btnBeginSaveToFile.IsEnabled = true;
            btnStopSaveToFile.IsEnabled = false;
            btnBeginSaveToDB.IsEnabled = true;
            btnStopSaveToDB.IsEnabled = false;
        }

        /// <summary>
        /// Adds one slot to each output list for a newly seen Kinect sensor: a video writer for
        /// each image type the frame carries, else null, plus a skeleton text writer and a
        /// frame-correspondence list. Every list grows by exactly one, so one index from dictID
        /// addresses the same sensor in all of them.
        /// </summary>
        private void AddWriter(KinectFrame frame, String filename, ref List<VideoWriter> color, ref List<VideoWriter> depth, ref List<VideoWriter> infra,
            ref List<VideoWriter> body, ref List<FileWriter> skeleton, ref List<List<String>> frameCorrespondence)
        {
            if (frame.ColorImage != null)
            {
                color.Add(new VideoWriter(filename + "_" + frame.SensorID + "_Color.avi", frame.WidthColor, frame.HeightColor, ColorTypes.Color, 30));
                // The correspondence list is added in both branches to keep the lists aligned even
                // for a sensor without color.
                frameCorrespondence.Add(new List<string>());
            }
            else
            {
                color.Add(null);
                frameCorrespondence.Add(new List<string>());
            }
            if (frame.DepthImage != null)
            {
                depth.Add(new VideoWriter(filename + "_" + frame.SensorID + "_Depth.avi", frame.WidthGray, frame.HeightGray, ColorTypes.Gray, 30));
            }
            else
            {
                depth.Add(null);
            }
            if (frame.InfraImage != null)
            {
                infra.Add(new VideoWriter(filename + "_" + frame.SensorID + "_Infrared.avi", frame.WidthGray, frame.HeightGray, ColorTypes.Gray, 30));
            }
            else
            {
                infra.Add(null);
            }
            if (frame.BodyImage != null)
            {
                body.Add(new VideoWriter(filename + "_" + frame.SensorID + "_Body.avi", frame.WidthGray, frame.HeightGray, ColorTypes.GrayRange, 30));
            }
            else
            {
                body.Add(null);
            }
            // Every sensor gets a skeleton file, even when its frames carry no skeleton data.
            skeleton.Add(new FileWriter(filename + "_" + frame.SensorID + "_Skeleton.txt", false));
        }
        /// <summary>
        /// Converts a recorded Kinect file into AVI videos per sensor and stream, a skeleton text
        /// file per sensor and a "FrameIDs" file that pairs each color timestamp with its frame
        /// number. Frames are read on a worker task, and each frame's image work runs in parallel
        /// tasks that are all awaited before the next frame. Writers are closed at the end, even
        /// after an error.
        /// </summary>
        private async void btnVideoFromFile_Click(object sender, RoutedEventArgs e)
        {
            FileReader reader = null;
            var dictID = new Dictionary<String, Int32>();
            var indexWriter = -1;
            var counter = 0;
            var videoWriterColor = new List<VideoWriter>();
            var videoWriterDepth = new List<VideoWriter>();
            var videoWriterInfra = new List<VideoWriter>();
            var videoWriterBody = new List<VideoWriter>();
            var writerSkeleton = new List<FileWriter>();
            var videoFrameCorrespondence = new List<List<String>>();
            var tasks = new List<Task>(4);

            var dialog = new OpenFileDialog();
            dialog.Filter = "Text files (*.txt) | *.txt";
            if (dialog.ShowDialog() == true)
            {
                // The input path without its extension; every output file name starts with it.
                var filename = Path.GetDirectoryName(dialog.FileName) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(dialog.FileName);
                var sensor = new KinectSenseLib();
                Byte[] data = null;
                KinectFrame frame = null;
                var timestamp = "";

                pbVideoFromFile.Value = 0;

                try
                { reader = new FileReader(dialog.FileName, 25000000, 0, 0); }
                catch(Exception ex)
                {
                    MessageBox.Show("The file could not be read. \r\n" + ex.Message, "Read from File.", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                this.IsEnabled = false;
                SetStatusMessage("Scanning file...", false);

                // Counts the frames first, only to scale the progress bar; zero still lets reading
                // be tried.
                long nFrames = await Task.Run(() => reader.EnumFrames());
                if(nFrames > 0)
                {
                    pbVideoFromFile.Maximum = nFrames;
                    SetStatusMessage(nFrames.ToString() + " frames were found. Reading data...", false);
                }
                else
                {
                    SetStatusMessage("The file appears to be corrupted. Trying to read data...", false);
                }

                try
                {
                    await Task.Run(() =>
                    {
                        // Skips unreadable frames until one decodes or the end is reached.
                        // ReadFrame returning null falls back to TryReadFrame.
                        while (data == null || frame == null)
                        {
                            data = reader.ReadFrame();
                            if (data == null)
                            {
                                data = reader.TryReadFrame();
                            }
                            // EoF is the marker the reader returns at the end, compared by
                            // reference.
                            if (data == reader.EoF)
                            {
                                return;
                            }
                            if (data != null)
                            {
                                frame = sensor.BytesToFrame(data);
                                // When the frame gives no gray size, 512 by 424 is filled in for
                                // the video writers.
                                if (frame.WidthGray == 0) frame.WidthGray = 512;
                                if (frame.HeightGray == 0) frame.HeightGray = 424;
                            }
                        }
                    });
                    if (data != reader.EoF && data != null)
                    {
                        // The first sensor gets index 0 and its writers are created before the
                        // main loop.
                        dictID.Add(frame.SensorID, dictID.Count);
                        AddWriter(frame, filename, ref videoWriterColor, ref videoWriterDepth, ref videoWriterInfra, ref videoWriterBody, ref writerSkeleton, ref videoFrameCorrespondence);
                    }
                    else
                    {
                        MessageBox.Show("Could not retrieve any frames from the file.", "Read from File.", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        reader.Close();
                        SetStatusMessage("Ready.", false);
                        this.IsEnabled = true;
                        return;
                    }
                    // The main loop works on the frame decoded in the previous step, then reads
                    // the next one at the end of each pass.
                    await Task.Run(() =>
                    {
                        while (data != reader.EoF && data != null)
                        {
                            if (frame != null)
                            {
                                // A sensor ID not seen before gets the next index and new writers.
                                if (!dictID.ContainsKey(frame.SensorID))
                                {
                                    dictID.Add(frame.SensorID, dictID.Count);
                                    AddWriter(frame, filename, ref videoWriterColor, ref videoWriterDepth, ref videoWriterInfra, ref videoWriterBody, ref writerSkeleton, ref videoFrameCorrespondence);
                                }
                                // The index tells every stream task below which writers belong to
                                // this frame's sensor.
                                indexWriter = dictID[frame.SensorID];
                                if (videoWriterColor[indexWriter] != null)
                                {
                                    // Each stream task changes a different image field of the same
                                    // frame, so they can run at the same time.
                                    tasks.Add(Task.Run(() =>
                                    {
                                        frame.ColorImage = Transform.SkeletonToColor(frame, ColorTypes.Color, true, 3);
                                        frame.ColorImage = Transform.FlipLR(frame.ColorImage, frame.WidthColor, frame.HeightColor, ColorTypes.Color);
                                        frame.ColorImage = Transform.TextToColor(frame.ColorImage, frame, "Person ", true, 0.5, false);
                                        // UTC timestamp in "yyyy-MM-dd HH:mm:ss:fff", the exact
                                        // format btnUpdateDB_Click parses back.
                                        timestamp = frame.Timestamp.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss:fff");
                                        videoWriterColor[indexWriter].WriteFrame(frame.ColorImage, timestamp);
                                        // Lines read "timestamp @ frame number". The number counts
                                        // every frame in the file, not only this sensor's, and it
                                        // is safe to read here because the tasks finish before
                                        // counter++.
                                        videoFrameCorrespondence[indexWriter].Add(timestamp + " @ " + counter.ToString());
                                    }));
                                }
                                if (videoWriterDepth[indexWriter] != null)
                                {
                                    tasks.Add(Task.Run(() =>
                                    {
                                        frame.DepthImage = Transform.FlipLR(frame.DepthImage, frame.WidthGray, frame.HeightGray, ColorTypes.Gray);
                                        videoWriterDepth[indexWriter].WriteFrame(frame.DepthImage);
                                    }));
                                }
                                if (videoWriterInfra[indexWriter] != null)
                                {
                                    tasks.Add(Task.Run(() =>
                                    {
                                        frame.InfraImage = Transform.FlipLR(frame.InfraImage, frame.WidthGray, frame.HeightGray, ColorTypes.Gray);
                                        frame.InfraImage = Transform.GammaCorrection(frame.InfraImage, frame.WidthGray, frame.HeightGray, 0.6);
                                        videoWriterInfra[indexWriter].WriteFrame(frame.InfraImage);
                                    }));
                                }
                                if (videoWriterBody[indexWriter] != null)
                                {
                                    tasks.Add(Task.Run(() =>
                                    {
                                        frame.BodyImage = Transform.FlipLR(frame.BodyImage, frame.WidthGray, frame.HeightGray, ColorTypes.GrayRange);
                                        videoWriterBody[indexWriter].WriteFrame(frame.BodyImage);
                                    }));
                                }
                                // The skeleton text is written for every frame, with or without
                                // color.
                                tasks.Add(Task.Run(() =>
                                {
                                    writerSkeleton[indexWriter].WriteData(ExtractSkeleton(frame));
                                }));
                                // All tasks of this frame must finish before the frame variable is
                                // replaced by the next one.
                                foreach(var task in tasks)
                                {
                                    task.Wait();
                                }
                                tasks.Clear();
                            }
                            // counter is the zero-based number of the frame just processed plus
                            // one, which makes it the next frame's number.
                            counter++;
                            data = reader.ReadFrame();
                            if (data == null)
                            {
                                data = reader.TryReadFrame();
                            }
                            if (data != reader.EoF && data != null)
                            {
                                frame = sensor.BytesToFrame(data);
                                if (frame.WidthGray == 0) frame.WidthGray = 512;
                                if (frame.HeightGray == 0) frame.HeightGray = 424;
                            }
                            // The progress bar is updated every 100 frames, to limit dispatcher
                            // traffic, with the count of that moment.
                            var progress = counter;
                            if (progress % maxErrors == 0)
                            {
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    pbVideoFromFile.Value = progress;
                                }), DispatcherPriority.Background);
                            }
                        }
                        // One FrameIDs file per sensor, named "<input>_<SensorID> FrameIDs.txt";
                        // sensors without color get an empty file.
                        foreach (var Id in dictID.Keys.ToArray())
                        {
                            indexWriter = dictID[Id];
                            File.WriteAllLines(filename + "_" + Id + " FrameIDs.txt", videoFrameCorrespondence[indexWriter].ToArray());
                        }
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("An error occurred while reading the file. \r\n" + ex.Message + "\r\n" + new StackTrace(ex, true).ToString(), "Read from File.", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Runs after an error too, so every writer that was opened gets closed.
                reader.Close();
                foreach (var Id in dictID.Keys.ToArray())
                {
                    indexWriter = dictID[Id];
                    if (videoWriterColor[indexWriter] != null) videoWriterColor[indexWriter].Close();
                    if (videoWriterDepth[indexWriter] != null) videoWriterDepth[indexWriter].Close();
                    if (videoWriterInfra[indexWriter] != null) videoWriterInfra[indexWriter].Close();
                    if (videoWriterBody[indexWriter] != null) videoWriterBody[indexWriter].Close();
                    videoFrameCorrespondence[indexWriter].Clear();
                    writerSkeleton[indexWriter].Close();
                }
                pbVideoFromFile.Value = 0;
                SetStatusMessage("Ready.", false);
                this.IsEnabled = true;
            }
        }
        /// <summary>
        /// Opens the export dialog with the current database path and save directory already filled
        /// in.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            var window = new Export();
            window.tbxDatabase.Text = tbxSaveDBPath.Text;
            window.tbxDirectory.Text = tbxSaveFilePath.Text;
            window.ShowDialog();
        }
        /// <summary>
        /// Applies annotation labels to database records. A FrameIDs file maps frame numbers to
        /// timestamps, and a labels file gives blocks of five lines: start frame, end frame, body
        /// ID, person ID and label. Each block becomes one UpdateDocument call over that time
        /// range, and the updated counts are summed per sensor type and shown.
        /// </summary>
        private async void btnUpdateDB_Click(object sender, RoutedEventArgs e)
        {
            var dialogIDs = new OpenFileDialog();
            var dialogLabels = new OpenFileDialog();

            dialogIDs.Title = "Select the frame IDs file";
            dialogIDs.Filter = "Text files (*.txt) | *.txt";
            dialogLabels.Title = "Select the annotations file";
            dialogLabels.Filter = "Text files (*.txt) | *.txt";

            if (dialogIDs.ShowDialog() == true && dialogLabels.ShowDialog() == true)
            {
                SetStatusMessage("Updating database...", false);

                try
                {
                    var reader = new DBReader(tbxSaveDBPath.Text);
                    // A failed connection only changes the status text and returns without a
                    // message box.
                    if(await reader.IsConnected(5000) == false)
                    {
                        SetStatusMessage("Connection to database failed.", false);
                        return;
                    }
                    var ids = File.ReadAllLines(dialogIDs.FileName);
                    var labels = File.ReadAllLines(dialogLabels.FileName);
                    // The Kinect ID is the file name with "Kinect " and " FrameIDs.txt" removed, and
                    // for a Video from File one ("<input name>_<SensorID> FrameIDs.txt") all up to
                    // the last "_".
                    var kinectID = dialogIDs.SafeFileName.Replace("Kinect ", "").Replace(" FrameIDs.txt", "");
                    kinectID = kinectID.Substring(kinectID.LastIndexOf('_') + 1);
                    var dictLabelsToIDs = new Dictionary<Int32, DateTime>();
                    // Each line "timestamp @ N" becomes N mapped to its timestamp, parsed in the
                    // format the video conversion writes.
                    foreach(var l in ids)
                    {
                        var holder = l.Split(new char[] { '@' });
                        dictLabelsToIDs.Add(Int32.Parse(holder[1].Trim()),
                            DateTime.ParseExact(holder[0].Trim(), "yyyy-MM-dd HH:mm:ss:fff", CultureInfo.InvariantCulture));
                    }
                    // Running per-type totals of updated records, started from
                    // SensorDictionary(0).
                    var counter = SensorUtils.SensorDictionary(0);
                    // Steps five lines at a time. A file whose length is not a multiple of five
                    // makes labels[i + k] throw on the last block, and the catch reports it.
                    for (var i = 0; i < labels.Length; i += 5)
                    {
                        var frameStart = Int32.Parse(labels[i]);
                        var frameEnd = Int32.Parse(labels[i + 1]);
                        var kinectBodyID = labels[i + 2];
                        var personID = labels[i + 3];
                        var label = labels[i + 4];
                        // A block with an empty person ID is skipped with a warning and the loop
                        // goes on.
                        if (personID != "")
                        {
                            var result = await reader.UpdateDocument(dictLabelsToIDs[frameStart], dictLabelsToIDs[frameEnd], label, personID, kinectID, kinectBodyID);
                            for (var j = 0; j < SensorUtils.EnumSensors(); j++)
                            {
                                counter[(SensorType)j] += result[(SensorType)j];
                            }
                        }
                        else
                        {
                            // One warning is shown per skipped block.
                            MessageBox.Show("Found an empty user ID.", "Update Database", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    var message = "";
                    for (var i = 0; i < SensorUtils.EnumSensors(); i++)
                    {
                        message += ((SensorType)i).ToString() + ": " + counter[(SensorType)i] + ", ";
                    }
                    // The total is SensorDictionaryCount over the per-type counts.
                    message += "Total: " + SensorUtils.SensorDictionaryCount(counter);
                    MessageBox.Show("The following tables have been updated. \r\n\r\n" + message, "Update Database", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("An error occurred while updating the database. \r\n" + ex.Message, "Update Database", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                SetStatusMessage("Ready.", false);
            }
        }
        /// <summary>
        /// Turns on the person prompt for every Wristband server now running. Each server asks
        /// once, on its next frame, and then its flag clears itself again.
        /// </summary>
        private void menuBandPersonIDs_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("When a frame arrives from a band sensor, you will be asked to enter the person ID it corresponds to. The information will be written to the database when you press Stop Saving.", "Define Band-Person Relation", MessageBoxButton.OK, MessageBoxImage.Information);
            foreach(var key in askBandPersonIDs.Keys.ToArray())
            {
                askBandPersonIDs[key] = true;
            }
        }
        /// <summary>
        /// Edits the automation settings in a dialog and applies them only when it closes with
        /// closeOK. Turning AutoStart off here also cancels a running countdown, because each tick
        /// checks AutoStart, whereas the countdown timer itself is only created in the constructor.
        /// </summary>
        private void menuAutomation_Click(object sender, RoutedEventArgs e)
        {
            var window = new Automation();
            window.AutoStart = AutoStart;
            window.TimeBasedAcquisition = TimeBasedAcquisition;
            if(AutoStart)
            {
                window.AutoStartDelay = AutoStartDelay;
                window.AutoStartSaveToDB = AutoStartSaveToDB;
            }
            if(TimeBasedAcquisition)
            {
                window.TimeBasedAcquisitionStop = TimeBasedAcquisitionStop;
                window.TimeBasedAcquisitionRestart = TimeBasedAcquisitionRestart;
            }
            window.ShowDialog();
            // Cancelling the dialog leaves every setting unchanged.
            if(window.closeOK == false)
            {
                return;
            }
            else
            {
                AutoStart = window.AutoStart;
                TimeBasedAcquisition = window.TimeBasedAcquisition;
                if(AutoStart)
                {
                    AutoStartDelay = window.AutoStartDelay;
                    AutoStartSaveToDB = window.AutoStartSaveToDB;
                    this.lblAutoStart.Content = "ON";
                    this.lblAutoStart.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF06B025"));
                }
                else
                {
                    // When off, the delay becomes −1 and SaveSettings omits the delay and
                    // database-save lines.
                    AutoStartDelay = -1;
                    AutoStartSaveToDB = false;
                    this.lblAutoStart.Content = "OFF";
                    this.lblAutoStart.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFF3C29"));
                }
                if(TimeBasedAcquisition)
                {
                    this.TimeBasedAcquisitionStop = window.TimeBasedAcquisitionStop;
                    this.TimeBasedAcquisitionRestart = window.TimeBasedAcquisitionRestart;
                    this.lblTimeBasedAcquisition.Content = "ON";
                    this.lblTimeBasedAcquisition.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF06B025"));
                    // Starting an already running timer keeps it running, and the next tick uses
                    // the new times.
                    this.TimeBasedAcquisitionTimer.Start();
                }
                else
                {
                    // Cleared to the default DateTime while off; the timer is stopped, so these
                    // values are not read.
                    this.TimeBasedAcquisitionStop = new DateTime();
                    this.TimeBasedAcquisitionRestart = new DateTime();
                    this.lblTimeBasedAcquisition.Content = "OFF";
                    this.lblTimeBasedAcquisition.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFF3C29"));
                    this.TimeBasedAcquisitionTimer.Stop();
                    this.lblTimeBasedAcquisitionInfo.Content = "";
                }
            }
        }
        /// <summary>
        /// Runs once a second during acquisition. It updates the CPU, network and disk bars, sends
        /// a keep-alive to each client, moves server errors into Errors.txt and shows each sensor's
        /// frame and byte rates before resetting the server counters.
        /// </summary>
        private void FpsTimer_Tick(object sender, EventArgs e)
        {
            ClientUI[] clients = { UIclient1, UIclient2 };

            // Monitor the server's CPU
            pbServerCPU.Value = perfCPUServer.NextValue() / Environment.ProcessorCount;
            // The value above is the process's CPU summed over all cores, so dividing by the core
            // count puts it on a 0–100 scale; 200 on 8 cores shows 25.
            lblServerCPU.Content = Math.Round(pbServerCPU.Value, 0);

            // Monitor the total CPU
            pbTotalCPU.Value = perfCPU.NextValue();
            lblTotalCPU.Content = Math.Round(pbTotalCPU.Value, 0);
            // At 95 or more the warning icon is shown, the same threshold pb_ValueChanged uses for
            // its top color band.
            if (pbTotalCPU.Value >= 95)
            {
                imgCPU.Source = new BitmapImage(new Uri("Images\\Warning.png", UriKind.Relative));
            }
            else
            {
                imgCPU.Source = new BitmapImage(new Uri("Images\\OK.png", UriKind.Relative));
            }

            // Monitor the network
            var checkNetwork = CheckNetwork();
            // The network bar is updated only when traffic is expected and the counters exist.
            if(checkNetwork && perfNETSent != null)
            {
                var sentvalue = Math.Round(perfNETSent.NextValue(), 0);
                var receivevalue = Math.Round(perfNETReceived.NextValue(), 0);
                // Current Bandwidth is in bits per second and the other two counters are in bytes,
                // so it is divided by 8 first. A 1 Gbit link gives 125,000,000 B/s.
                var capacity = Math.Round(perfNETCapacity.NextValue() / 8, 0);
                // Send plus receive as a percentage of capacity: 12,500,000 B/s over 125,000,000
                // gives 10.
                pbTotalNET.Value = Math.Round(100 * (sentvalue + receivevalue) / capacity, 0);
                lblTotalNET.Content = pbTotalNET.Value;
                if (pbTotalNET.Value >= 95)
                {
                    imgNET.Source = new BitmapImage(new Uri("Images\\Warning.png", UriKind.Relative));
                }
                else
                {
                    imgNET.Source = new BitmapImage(new Uri("Images\\OK.png", UriKind.Relative));
                }
            }

            // Monitor the Disk
            if (this.writeDataToDB || this.writeDataToFile)
            {
                // Disk load is only read while something is being written.
                pbTotalDisk.Value = perfDisk.NextValue();
                lblTotalDisk.Content = Math.Round(pbTotalDisk.Value);
                if (pbTotalDisk.Value >= 95)
                {
                    imgDisk.Source = new BitmapImage(new Uri("Images\\Warning.png", UriKind.Relative));
                }
                else
                {
                    imgDisk.Source = new BitmapImage(new Uri("Images\\OK.png", UriKind.Relative));
                }
            }
            else
            {
                // Store 0
                pbTotalDisk.Value = 0;
                // Without saving the bar is set to 0 and its label and icon are cleared.
                lblTotalDisk.Content = "";
                imgDisk.Source = null;
            }

            for (var i = 0; i < maxPCs; i++)
            {
                if(clientPCs[i] != null)
                {
                    // A client PC that went away fails its keep-alive; the error is logged like
                    // the servers' ones below, and the timer goes on.
                    try
                    { clientPCs[i].SendKeepAlive(); }
                    catch(Exception ex)
                    {
                        try
                        { errorLog.Add(ex); }
                        catch(Exception) { }
                    }
                    // Shows the CPU figure the client reports.
                    clients[i].pbCPU.Value = clientPCs[i].ClientCPU;
                    clients[i].lblCPU.Content = clientPCs[i].ClientCPU;

                    // Each server's errors are collected into the same log on every tick.
                    for(var j = 0; j < clientPCs[i].Servers.Length; j++)
                    {
                        // Errors
                        var errors = clientPCs[i].Servers[j].GetErrors();
                        // A null error list means nothing new to log.
                        if(errors != null)
                        {
                            foreach(var error in errors)
                            {
                                try
                                { errorLog.Add(error); }
                                catch(Exception) { }
                            }
                            clientPCs[i].Servers[j].ClearErrors();
                        }

                        // Update the GUI
                        if (clientPCs[i].Servers[j].sensorType == SensorType.Kinect)
                        {
                            // "{0:00.0}" pads to two integer digits, so 5 shows as "05.0".
                            clients[i].lblKinectFPS.Content = "Network FPS: " + String.Format("{0:00.0}", clientPCs[i].Servers[j].SensorFrameCounter);
                            // "{0:#,#}" groups thousands with the culture's separator, and commas
                            // are turned into dots. 1234567 shows as "1.234.567" where the culture
                            // groups with commas, and 0 shows as an empty string.
                            clients[i].lblKinectBPS.Content = "Network B/s: " + String.Format("{0:#,#}", clientPCs[i].Servers[j].SensorFrameSizeCounter).Replace(',', '.');
                        }
                        else if (clientPCs[i].Servers[j].sensorType == SensorType.Localization)
                        {
                            clients[i].lblLocalizationFPS.Content = "Network FPS: " + String.Format("{0:00.0}", clientPCs[i].Servers[j].SensorFrameCounter);
                            clients[i].lblLocalizationBPS.Content = "Network B/s: " + String.Format("{0:#,#}", clientPCs[i].Servers[j].SensorFrameSizeCounter).Replace(',', '.');
                        }
                        else if (clientPCs[i].Servers[j].sensorType == SensorType.SleepSensor)
                        {
                            clients[i].lblSleepSensorFPS.Content = "Network FPS: " + String.Format("{0:00.0}", clientPCs[i].Servers[j].SensorFrameCounter);
                            clients[i].lblSleepSensorBPS.Content = "Network B/s: " + String.Format("{0:#,#}", clientPCs[i].Servers[j].SensorFrameSizeCounter).Replace(',', '.');
                        }
                        else if (clientPCs[i].Servers[j].sensorType == SensorType.PillDispenser)
                        {
                            clients[i].lblPillDispenserFPS.Content = "Network FPS: " + String.Format("{0:00.0}", clientPCs[i].Servers[j].SensorFrameCounter);
                            clients[i].lblPillDispenserBPS.Content = "Network B/s: " + String.Format("{0:#,#}", clientPCs[i].Servers[j].SensorFrameSizeCounter).Replace(',', '.');
                        }
                        else if (clientPCs[i].Servers[j].sensorType == SensorType.Wristband)
                        {
                            clients[i].lblWristbandFPS.Content = "Network FPS: " + String.Format("{0:00.0}", clientPCs[i].Servers[j].SensorFrameCounter);
                            clients[i].lblWristbandBPS.Content = "Network B/s: " + String.Format("{0:#,#}", clientPCs[i].Servers[j].SensorFrameSizeCounter).Replace(',', '.');
                        }
                        else if (clientPCs[i].Servers[j].sensorType == SensorType.VoiceTracker)
                        {
                            clients[i].lblVoiceTrackerFPS.Content = "Network FPS: " + String.Format("{0:00.0}", clientPCs[i].Servers[j].SensorFrameCounter);
                            clients[i].lblVoiceTrackerBPS.Content = "Network B/s: " + String.Format("{0:#,#}", clientPCs[i].Servers[j].SensorFrameSizeCounter).Replace(',', '.');
                        }
                        // Counters restart after each one-second display, so the shown values
                        // cover the last second.
                        clientPCs[i].Servers[j].ResetCounters();
                    }
                }
            }
        }
        /// <summary>
        /// True when any enabled panel is expected to use the network: it has a non-Kinect sensor
        /// ticked or its IP is outside 127.0.0.x. A Kinect on the same machine alone does not
        /// count.
        /// </summary>
        private Boolean CheckNetwork()
        {
            ClientUI[] clients = { UIclient1, UIclient2 };
            return clients.Any(p =>
            {
                if(p.ClientIsEnabled)
                {
                    if(p.cbxLocalization.IsChecked == true || 
                        p.cbxSleepSensor.IsChecked == true ||
                        p.cbxPillDispenser.IsChecked == true ||
                        p.cbxWristband.IsChecked == true ||
                        p.cbxVoiceTracker.IsChecked == true ||
                        !p.ClientIP.StartsWith("127.0.0."))
                    {
                        // The first panel that qualifies is enough; Any stops there.
                        return true;
                    }
                }
                return false;
            });
        }
        /// <summary>
        /// Colors a load bar in three bands: below 80, 80 to under 95, and 95 or more.
        /// </summary>
        private void pb_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if(e.NewValue < 80)
            {
                ((ProgressBar)sender).Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF06B025"));
            }
            else if (e.NewValue < 95)
            {
                ((ProgressBar)sender).Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFA522"));
            }
            else
            {
                ((ProgressBar)sender).Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFF3C29"));
            }
        }

        /// <summary>
        /// Handles a new Kinect frame from one server. It queues a file write with the timestamp
        /// shifted by the client's clock offset, queues a database write with the same shifted
        /// time, and, when that client's Kinect tab is shown, draws the chosen stream at Background
        /// priority.
        /// </summary>
        private void srvKinectBytes_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var pcIndex = ((SensorServer)sender).parentPCindex;
            var frameBytes = ((SensorServer)sender).FrameKinectBytes;
            var srvIndex = ((SensorServer)sender).Index;
            // The client name is read now, so the database writes below use the name current at
            // this frame.
            var clientName = clientPCs[pcIndex].Name;

            // Save the data
            if (this.writeDataToFile)
            {
                // The file and the database tasks take the notified frame's bytes, not the
                // server's buffer, which may by then hold a newer frame.
                Task.Run(() =>
                {
                    var data = frameBytes;
                    var frame = Serialization.Deserialize<KinectFrame>(data);
                    // Shifting the timestamp means deserializing and reserializing, so the file
                    // gets the server-time version of the frame.
                    frame.Timestamp = frame.Timestamp.Add(clientPCs[pcIndex].TimeDifference);
                    data = Serialization.Serialize(frame);
                    this.writerFile[(Int32)SensorType.Kinect].WriteData(data);
                    CheckFileErrors(SensorType.Kinect);
                });
            }
            if (writeDataToDB)
            {
                Task.Run(async () =>
                {
                    var frame = Serialization.Deserialize<KinectFrame>(frameBytes);
                    await this.writerDB.WriteData(SensorType.Kinect, frame.Timestamp.Add(clientPCs[pcIndex].TimeDifference), Session, clientName, frame);
                    CheckDatabaseErrors();
                });
            }

            // The display reads the server's current buffer rather than frameBytes, so it may show
            // a newer frame than the one that triggered this call.
            ClientUI[] clients = { UIclient1, UIclient2 };
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only drawn when Display is ticked and tab 1, the Kinect tab, is selected.
                if (clients[pcIndex].cbxDisplay.IsChecked.Value == true && clients[pcIndex].tbClient.SelectedIndex == 1)
                {
                    try
                    {
                        var data = this.clientPCs[pcIndex].Servers[srvIndex].FrameKinectBytes;
                        var frame = this.clientPCs[pcIndex].Servers[srvIndex].kinectSensor.BytesToFrame(data);
                        // The combo box index picks the stream: 0 color, 1 depth, 2 infrared, 3
                        // body.
                        if (clients[pcIndex].comboBoxKinect.SelectedIndex == 0)
                        {
                            if(frame.ColorImage != null)
                            {
                                var result = SenseLib.Utils.FrameOperations.Convert.BytesToBitmap(frame.ColorImage, frame.WidthColor, frame.HeightColor, System.Windows.Media.PixelFormats.Bgra32);
                                clients[pcIndex].imgKinect.Source = result;
                            }
                        }
                        if (clients[pcIndex].comboBoxKinect.SelectedIndex == 1)
                        {
                            if(frame.DepthImage != null)
                            {
                                // Gamma 0.5 for depth and 0.35 for infrared below, applied only to
                                // the displayed copy and not to saved data.
                                frame.DepthImage = Transform.GammaCorrection(frame.DepthImage, frame.WidthGray, frame.HeightGray, 0.5);
                                var result = SenseLib.Utils.FrameOperations.Convert.BytesToBitmap(frame.DepthImage, frame.WidthGray, frame.HeightGray, System.Windows.Media.PixelFormats.Gray16);
                                clients[pcIndex].imgKinect.Source = result;
                            }
                        }
                        if (clients[pcIndex].comboBoxKinect.SelectedIndex == 2)
                        {
                            if(frame.InfraImage != null)
                            {
                                frame.InfraImage = Transform.GammaCorrection(frame.InfraImage, frame.WidthGray, frame.HeightGray, 0.35);
                                var result = SenseLib.Utils.FrameOperations.Convert.BytesToBitmap(frame.InfraImage, frame.WidthGray, frame.HeightGray, System.Windows.Media.PixelFormats.Gray16);
                                clients[pcIndex].imgKinect.Source = result;
                            }
                        }
                        if (clients[pcIndex].comboBoxKinect.SelectedIndex == 3)
                        {
                            if(frame.BodyImage != null)
                            {
                                // The body image is shown as 8-bit gray, unlike depth and
                                // infrared, which are 16-bit.
                                var result = SenseLib.Utils.FrameOperations.Convert.BytesToBitmap(frame.BodyImage, frame.WidthGray, frame.HeightGray, System.Windows.Media.PixelFormats.Gray8);
                                clients[pcIndex].imgKinect.Source = result;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Display errors go to the console only; saving is not affected.
                        Console.WriteLine(ex.Message);
                    }
                }
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// Handles a Localization frame: raw bytes to the file writer, a deserialized frame to the
        /// database stamped with the server's DateTime.Now, and the output text into tab 2 when it
        /// is shown.
        /// </summary>
        private void srvLocalizationBytes_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var pcIndex = ((SensorServer)sender).parentPCindex;
            var frameBytes = ((SensorServer)sender).FrameLocalizationBytes;
            var srvIndex = ((SensorServer)sender).Index;
            var clientName = clientPCs[pcIndex].Name;

            // Save the data
            if(this.writeDataToFile)
            {
                Task.Run(() =>
                {
                    // Raw bytes as received, with no timestamp shift, unlike Kinect frames.
                    this.writerFile[(Int32)SensorType.Localization].WriteData(frameBytes);
                    CheckFileErrors(SensorType.Localization);
                });
            }
            if (writeDataToDB)
            {
                Task.Run(async () =>
                {
                    var frame = Serialization.Deserialize<LocalizationFrame>(frameBytes);
                    // The database time is the server's time when the task runs, not a timestamp
                    // from the frame.
                    await this.writerDB.WriteData(SensorType.Localization, DateTime.Now, Session, clientName, frame);
                    CheckDatabaseErrors();
                });
            }

            ClientUI[] clients = { UIclient1, UIclient2 };
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Tab 2 is the Localization tab; a frame with no output text leaves the box as it
                // was.
                if (clients[pcIndex].cbxDisplay.IsChecked.Value == true && clients[pcIndex].tbClient.SelectedIndex == 2)
                {
                    try
                    {
                        var data = this.clientPCs[pcIndex].Servers[srvIndex].FrameLocalizationBytes;
                        var frame = this.clientPCs[pcIndex].Servers[srvIndex].localizationSensor.BytesToFrame(data);
                        if(frame.LocalizationOutput != null)
                        {
                            clients[pcIndex].tbxLocalizationData.Text = frame.LocalizationOutput;
                        } 
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// Same flow as the Localization handler for SleepSensor frames, shown on tab 3.
        /// </summary>
        private void srvSleepSensorBytes_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var pcIndex = ((SensorServer)sender).parentPCindex;
            var frameBytes = ((SensorServer)sender).FrameSleepSensorBytes;
            var srvIndex = ((SensorServer)sender).Index;
            var clientName = clientPCs[pcIndex].Name;

            // Save the data
            if (this.writeDataToFile)
            {
                Task.Run(() =>
                {
                    this.writerFile[(Int32)SensorType.SleepSensor].WriteData(frameBytes);
                    CheckFileErrors(SensorType.SleepSensor);
                });
            }
            if (writeDataToDB)
            {
                Task.Run(async () =>
                {
                    var frame = Serialization.Deserialize<SleepSensorFrame>(frameBytes);
                    await this.writerDB.WriteData(SensorType.SleepSensor, DateTime.Now, Session, clientName, frame);
                    CheckDatabaseErrors();
                });
            }

            ClientUI[] clients = { UIclient1, UIclient2 };
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Tab 3 shows SleepSensor output.
                if (clients[pcIndex].cbxDisplay.IsChecked.Value == true && clients[pcIndex].tbClient.SelectedIndex == 3)
                {
                    try
                    {
                        var data = this.clientPCs[pcIndex].Servers[srvIndex].FrameSleepSensorBytes;
                        var frame = this.clientPCs[pcIndex].Servers[srvIndex].sleepSensorSensor.BytesToFrame(data);
                        if (frame.SleepSensorOutput != null)
                        {
                            clients[pcIndex].tbxSleepSensorData.Text = frame.SleepSensorOutput;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// Same flow as the Localization handler for PillDispenser frames, shown on tab 4.
        /// </summary>
        private void srvPillDispenserBytes_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var pcIndex = ((SensorServer)sender).parentPCindex;
            var frameBytes = ((SensorServer)sender).FramePillDispenserBytes;
            var srvIndex = ((SensorServer)sender).Index;
            var clientName = clientPCs[pcIndex].Name;

            // Save the data
            if (this.writeDataToFile)
            {
                Task.Run(() =>
                {
                    this.writerFile[(Int32)SensorType.PillDispenser].WriteData(frameBytes);
                    CheckFileErrors(SensorType.PillDispenser);
                });
            }
            if (writeDataToDB)
            {
                Task.Run(async () =>
                {
                    var frame = Serialization.Deserialize<PillDispenserFrame>(frameBytes);
                    await this.writerDB.WriteData(SensorType.PillDispenser, DateTime.Now, Session, clientName, frame);
                    CheckDatabaseErrors();
                });
            }

            ClientUI[] clients = { UIclient1, UIclient2 };
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Tab 4 shows PillDispenser output.
                if (clients[pcIndex].cbxDisplay.IsChecked.Value == true && clients[pcIndex].tbClient.SelectedIndex == 4)
                {
                    try
                    {
                        var data = this.clientPCs[pcIndex].Servers[srvIndex].FramePillDispenserBytes;
                        var frame = this.clientPCs[pcIndex].Servers[srvIndex].pillDispenserSensor.BytesToFrame(data);
                        if (frame.PillDispenserOutput != null)
                        {
                            clients[pcIndex].tbxPillDispenserData.Text = frame.PillDispenserOutput;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// Same flow as the other non-Kinect handlers, plus the band-person prompt, for Wristband
        /// frames shown on tab 5.
        /// </summary>
        private void srvWristbandBytes_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var pcIndex = ((SensorServer)sender).parentPCindex;
            var frameBytes = ((SensorServer)sender).FrameWristbandBytes;
            var srvIndex = ((SensorServer)sender).Index;
            var clientName = clientPCs[pcIndex].Name;

            // Save the data
            if (this.writeDataToFile)
            {
                Task.Run(() =>
                {
                    this.writerFile[(Int32)SensorType.Wristband].WriteData(frameBytes);
                    CheckFileErrors(SensorType.Wristband);
                });
            }
            // Only servers that have a relation entry and whose prompt flag is on ask for a
            // person; DefineBandPersonRelation then clears the flag.
            if (askBandPersonIDs.TryGetValue(Tuple.Create(pcIndex, srvIndex), out var ask) && ask)
            {
                // The sensor ID inside the frame decides which wristband the person is linked to.
                var band = Serialization.Deserialize<WristbandFrame>(frameBytes);
                DefineBandPersonRelation(SensorType.Wristband, band.SensorID, pcIndex, srvIndex);
            }
            if (writeDataToDB)
            {
                Task.Run(async () =>
                {
                    var frame = Serialization.Deserialize<WristbandFrame>(frameBytes);
                    await this.writerDB.WriteData(SensorType.Wristband, DateTime.Now, Session, clientName, frame);
                    CheckDatabaseErrors();
                });
            }

            ClientUI[] clients = { UIclient1, UIclient2 };
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Tab 5 shows Wristband output.
                if (clients[pcIndex].cbxDisplay.IsChecked.Value == true && clients[pcIndex].tbClient.SelectedIndex == 5)
                {
                    try
                    {
                        var data = this.clientPCs[pcIndex].Servers[srvIndex].FrameWristbandBytes;
                        var frame = this.clientPCs[pcIndex].Servers[srvIndex].wristbandSensor.BytesToFrame(data);
                        if (frame.WristbandOutput != null)
                        {
                            clients[pcIndex].tbxWristbandData.Text = frame.WristbandOutput;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// Same flow as the Localization handler for VoiceTracker frames, shown on tab 6.
        /// </summary>
        private void srvVoiceTrackerBytes_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var pcIndex = ((SensorServer)sender).parentPCindex;
            var frameBytes = ((SensorServer)sender).FrameVoiceTrackerBytes;
            var srvIndex = ((SensorServer)sender).Index;
            var clientName = clientPCs[pcIndex].Name;

            // Save the data
            if (this.writeDataToFile)
            {
                Task.Run(() =>
                {
                    this.writerFile[(Int32)SensorType.VoiceTracker].WriteData(frameBytes);
                    CheckFileErrors(SensorType.VoiceTracker);
                });
            }
            if (writeDataToDB)
            {
                Task.Run(async () =>
                {
                    var frame = Serialization.Deserialize<VoiceTrackerFrame>(frameBytes);
                    await this.writerDB.WriteData(SensorType.VoiceTracker, DateTime.Now, Session, clientName, frame);
                    CheckDatabaseErrors();
                });
            }

            ClientUI[] clients = { UIclient1, UIclient2 };
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Tab 6 shows VoiceTracker output.
                if (clients[pcIndex].cbxDisplay.IsChecked.Value == true && clients[pcIndex].tbClient.SelectedIndex == 6)
                {
                    try
                    {
                        var data = this.clientPCs[pcIndex].Servers[srvIndex].FrameVoiceTrackerBytes;
                        var frame = this.clientPCs[pcIndex].Servers[srvIndex].voiceTrackerSensor.BytesToFrame(data);
                        if (frame.VoiceTrackerSensorOutput != null)
                        {
                            clients[pcIndex].tbxVoiceTrackerData.Text = frame.VoiceTrackerSensorOutput;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }), DispatcherPriority.Background);
        }
        #endregion
    }
}
