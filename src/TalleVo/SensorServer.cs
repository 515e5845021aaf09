/*
 * Client side of one sensor stream. It connects to a port on the given IP, tells the peer which
 * sensor type to start, and then, on a long-running thread, repeatedly requests frames and
 * publishes each received frame through the property for its sensor type, which raises
 * PropertyChanged. Pause, Resume and Stop change flags that the loop checks. When the loop ends it
 * sends a closing byte, disposes all six sensor library objects, closes the stream and sets
 * HasClosed. Errors are collected in a Logger that is read through GetErrors and cleared through
 * ClearErrors.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.IO;
using System.ComponentModel;

using SenseLib.Utils;
using SenseLib.Utils.DataIO;

using SenseLib.Acquisition.Kinect;
using SenseLib.Acquisition.Localization;
using SenseLib.Acquisition.SleepSensor;
using SenseLib.Acquisition.PillDispenser;
using SenseLib.Acquisition.Wristband;
using SenseLib.Acquisition.VoiceTracker;

namespace TalleVo
{
    class SensorServer : INotifyPropertyChanged
    {
        private NetworkStream netStream;
        private Socket s;
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// All six sensor library objects are created in the constructor whatever the sensor type,
        /// and all six are disposed when acquisition ends.
        /// </summary>
        public KinectSenseLib kinectSensor;
        public LocalizationSenseLib localizationSensor;
        public SleepSensorSenseLib sleepSensorSensor;
        public PillDispenserSenseLib pillDispenserSensor;
        public WristbandSenseLib wristbandSensor;
        public VoiceTrackerSenseLib voiceTrackerSensor;

        /// <summary>
        /// Only the field that matches sensorType is written by the acquisition loop.
        /// </summary>
        private byte[] kinectFrameBytes;
        private byte[] localizationFrameBytes;
        private byte[] sleepSensorFrameBytes;
        private byte[] pillDispenserFrameBytes;
        private byte[] wristbandFrameBytes;
        private byte[] voiceTrackerFrameBytes;

        /// <summary>
        /// The setters raise PropertyChanged with strings such as "KinectFrameBytes"; listeners
        /// match on these strings, not on the property names.
        /// </summary>
        public byte[] FrameKinectBytes
        {
            get
            {
                return kinectFrameBytes;
            }

            private set
            {
                kinectFrameBytes = value;
                OnPropertyChangedBytes("KinectFrameBytes");
            }
        }

        public byte[] FrameLocalizationBytes
        {
            get
            {
                return localizationFrameBytes;
            }

            private set
            {
                localizationFrameBytes = value;
                OnPropertyChangedBytes("LocalizationFrameBytes");
            }
        }

        public byte[] FrameSleepSensorBytes
        {
            get
            {
                return sleepSensorFrameBytes;
            }

            private set
            {
                sleepSensorFrameBytes = value;
                OnPropertyChangedBytes("SleepSensorFrameBytes");
            }
        }

        public byte[] FramePillDispenserBytes
        {
            get
            {
                return pillDispenserFrameBytes;
            }

            private set
            {
                pillDispenserFrameBytes = value;
                OnPropertyChangedBytes("PillDispenserFrameBytes");
            }
        }

        public byte[] FrameWristbandBytes
        {
            get
            {
                return wristbandFrameBytes;
            }

            private set
            {
                wristbandFrameBytes = value;
                OnPropertyChangedBytes("WristbandFrameBytes");
            }
        }

        public byte[] FrameVoiceTrackerBytes
        {
            get
            {
                return voiceTrackerFrameBytes;
            }

            private set
            {
                voiceTrackerFrameBytes = value;
                OnPropertyChangedBytes("VoiceTrackerFrameBytes");
            }
        }

        /// <summary>
        /// Taken by Pause and Resume when they set isPaused.
        /// </summary>
        private readonly object myLock;

        /// <summary>
        /// isAlive is cleared by Stop or by an IOException in the loop; isPaused holds the loop
        /// between sending the 200 and 201 bytes.
        /// </summary>
        private bool isAlive;
        private bool isPaused;
        
        public int Index;
        public bool isReady;
        public SensorType sensorType;

        /// <summary>
        /// Becomes true once acquisition has fully ended, or at once if the connection fails in the
        /// constructor.
        /// </summary>
        public bool HasClosed { get; private set; }

        public int parentPCindex;

        /// <summary>
        /// Count of frames and total bytes received since creation or the last reset; for example,
        /// three frames of 500 bytes give 3 and 1500.
        /// </summary>
        public int SensorFrameCounter { get; private set; }
        public int SensorFrameSizeCounter { get; private set; }

        private Logger errorLog;

        private void OnPropertyChangedBytes(string args)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(args));
            }
        }

        public SensorServer(IPAddress IP, int portNumber, int anIndex, SensorType sensor, int sensorIndex, object selection)
        {
            //initialize
            kinectSensor = new KinectSenseLib();
            localizationSensor = new LocalizationSenseLib();
            sleepSensorSensor = new SleepSensorSenseLib();
            pillDispenserSensor = new PillDispenserSenseLib();
            wristbandSensor = new WristbandSenseLib();
            voiceTrackerSensor = new VoiceTrackerSenseLib();
            myLock = new object();
            isAlive = true;
            isPaused = false;
            isReady = false;
            HasClosed = false;

            s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sensorType = sensor;

            errorLog = new Logger(25, "", true);

            //connect to server
            try
            {
                IPEndPoint EPhost = new IPEndPoint(IP, portNumber);
                s.Connect(EPhost);
                // Index is assigned only after the connection succeeds, so a server that failed to
                // connect keeps 0.
                Index = anIndex;

                netStream = new NetworkStream(s, true); //closing the stream closes the socket
                // The sensor start message is written before the acquisition thread starts, so the
                // peer gets it before the first frame request.
                InitializeSensor(sensorIndex, selection);

                Task.Factory.StartNew(() => AcquireFrame(), TaskCreationOptions.LongRunning); //a thread of its own: the loop waits on the network
            }
            catch (SocketException e)
            {
                System.Console.WriteLine("SensorServer: " + e.Message);
                errorLog.Add(e);
                // On a SocketException the acquisition loop is never started, so HasClosed is set
                // here instead.
                HasClosed = true;
            }
        }

        public void Pause()
        {
            lock (myLock)
            {
                isPaused = true;
            }
            // Counters restart at zero, so after Resume they count only the frames received since
            // the pause.
            ResetCounters();
        }

        public void Resume()
        {
            lock (myLock)
            {
                isPaused = false;
            }
        }

        public void Stop()
        {
            // Only clears the flag; the loop notices it at its next check, which can come after a
            // blocking read returns.
            isAlive = false;
        }

        public void ResetCounters()
        {
            SensorFrameCounter = 0;
            SensorFrameSizeCounter = 0;
        }

        public string[] GetErrors()
        {
            if (errorLog != null)
                return errorLog.GetEvents();
            else
            { return null; }
        }

        public void ClearErrors()
        {
            errorLog?.Clear();
        }

        /// <summary>
        /// Sends the start byte for the sensor type (151 to 156, in the order of the switch);
        /// Kinect also sends the serialized selection wrapped by PackageMessage. A type not in the
        /// switch sends nothing.
        /// </summary>
        private void InitializeSensor(int sensorIndex, object selection)
        {
            switch (this.sensorType)
            {
                case SensorType.Kinect:
                    byte[] selectionBytes = Serialization.Serialize(selection);
                    this.netStream.WriteByte(151);
                    selectionBytes = Serialization.PackageMessage(selectionBytes);
                    this.netStream.Write(selectionBytes, 0, selectionBytes.Length);
                    break;
                case SensorType.Localization:
                    this.netStream.WriteByte(152);
                    break;
                case SensorType.SleepSensor:
                    this.netStream.WriteByte(153);
                    break;
                case SensorType.PillDispenser:
                    this.netStream.WriteByte(154);
                    break;
                case SensorType.Wristband:
                    this.netStream.WriteByte(155);
                    break;
                case SensorType.VoiceTracker:
                    this.netStream.WriteByte(156);
                    break;
            }

        }

        public void AcquireFrame()
        {
            // Stays true while a request is outstanding, so no new request is sent until the read
            // task for the current frame clears it.
            bool msgSent = false; //frame request has not been sent yet
            int size = -1;
            byte[] receivedBytes = null;

            // Holds the one in-flight frame read; starting with a completed empty task lets the
            // first Task.WaitAll return at once.
            Task[] task = new Task[1];
            task[0] = Task.Run(() => { });

            using (BinaryReader reader = new BinaryReader(netStream))
            {
                while (isAlive && !task[0].IsFaulted) //a failed frame read ends the acquisition
                {
                    try
                    {
                        // While paused, 200 is sent once, the thread sleeps in 1-second steps, and
                        // 201 is sent when Resume clears the flag.
                        if (isPaused)
                        {
                            netStream.WriteByte(200);
                            while (isPaused)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                            netStream.WriteByte(201);
                        }

                        if (!msgSent)
                        {
                            // One request byte per sensor type, 171 to 176, in the same order as
                            // the start bytes.
                            switch (sensorType)
                            {
                                case SensorType.Kinect:
                                    netStream.WriteByte(171);
                                    break;
                                case SensorType.Localization:
                                    netStream.WriteByte(172);
                                    break;
                                case SensorType.SleepSensor:
                                    netStream.WriteByte(173);
                                    break;
                                case SensorType.PillDispenser:
                                    netStream.WriteByte(174);
                                    break;
                                case SensorType.Wristband:
                                    netStream.WriteByte(175);
                                    break;
                                case SensorType.VoiceTracker:
                                    netStream.WriteByte(176);
                                    break;
                            }
                            msgSent = true;

                            // The peer answers each request with a 4-byte size; a size above zero
                            // is followed by that many bytes of frame data.
                            size = reader.ReadInt32();

                            if (size > 0)
                            {
                                SensorFrameCounter++;
                                SensorFrameSizeCounter += size;
                                // Waits for the previous body read before starting another, so two
                                // reads never use the reader at the same time; the body is then
                                // read on a new task so this thread can loop back.
                                Task.WaitAll(task);

                                task[0] = Task.Run(() =>
                                {
                                    // Clearing msgSent after the bytes arrive lets the loop send
                                    // the next request; the frame setter raises its event on this
                                    // task's thread.
                                    receivedBytes = reader.ReadBytes(size);
                                    msgSent = false;

                                    switch (sensorType)
                                    {
                                        case SensorType.Kinect:
                                            FrameKinectBytes = receivedBytes;
                                            break;
                                        case SensorType.Localization:
                                            FrameLocalizationBytes = receivedBytes;
                                            break;
                                        case SensorType.SleepSensor:
                                            FrameSleepSensorBytes = receivedBytes;
                                            break;
                                        case SensorType.PillDispenser:
                                            FramePillDispenserBytes = receivedBytes;
                                            break;
                                        case SensorType.Wristband:
                                            FrameWristbandBytes = receivedBytes;
                                            break;
                                        case SensorType.VoiceTracker:
                                            FrameVoiceTrackerBytes = receivedBytes;
                                            break;
                                    }
                                });
                            }
                            else
                            {
                                msgSent = false; //no frame this time: ask again
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Only an IOException ends the loop; any other exception is logged and the
                        // loop carries on.
                        if (e is IOException) //the connection ended or failed
                        {
                            isAlive = false;
                        }
                        errorLog.Add(e);
                    }
                }

                //finish acquistion
                try
                {
                    // Waits for the last frame read, then sends 222 and reads one reply byte
                    // before teardown; a fault in that last read surfaces as an
                    // AggregateException, whose inner exception is logged.
                    Task.WaitAll(task);
                    netStream.WriteByte(222);
                    receivedBytes = reader.ReadBytes(1);
                }
                catch (AggregateException e) //the last frame read failed
                {
                    errorLog.Add(e.InnerException);
                }
                catch (IOException)
                {
                    //ignore
                }

                // Teardown disposes every sensor library object and clears every frame buffer, not
                // only the ones for sensorType.
                errorLog.Close();
                kinectSensor.DisposeKinectSenseLib();
                kinectSensor = null;
                kinectFrameBytes = null;

                localizationSensor.DisposeLocalizationSenseLib();
                localizationSensor = null;
                localizationFrameBytes = null;

                sleepSensorSensor.DisposeSleepSensorSenseLib();
                sleepSensorSensor = null;
                sleepSensorFrameBytes = null;

                pillDispenserSensor.DisposePillDispenserSenseLib();
                pillDispenserSensor = null;
                pillDispenserFrameBytes = null;

                wristbandSensor.DisposeWristbandSenseLib();
                wristbandSensor = null;
                wristbandFrameBytes = null;

                voiceTrackerSensor.DisposeVoiceTrackerSenseLib();
                voiceTrackerSensor = null;
                voiceTrackerFrameBytes = null;
            }

            // The stream was created owning the socket, so closing it also closes the socket.
            netStream.Close();
            netStream.Dispose();

            // Set last, after the stream is closed, so callers polling HasClosed see a fully
            // finished server.
            HasClosed = true;
        }
    }
}
