// Stand-in for the client program on a sensor PC (it and its devices cannot be had here): answers the
// control protocol on port 7001 and serves one sensor per port it is told to listen on, with frames
// made up from the clock and a counter.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SenseLib.Acquisition.Kinect;
using SenseLib.DataFrames.Kinect;
using SenseLib.DataFrames.Localization;
using SenseLib.DataFrames.PillDispenser;
using SenseLib.DataFrames.SleepSensor;
using SenseLib.DataFrames.VoiceTracker;
using SenseLib.DataFrames.Wristband;
using SenseLib.Utils;

namespace SensorClient
{
    public class SensorPC : IDisposable
    {
        public const int ControlPort = 7001;

        // Kinect v2 joints of a standing person (metres from the spine base), in joint order.
        private static readonly float[,] pose =
        {
            { 0f, -0.1f }, { 0f, 0.15f }, { 0f, 0.45f }, { 0f, 0.6f }, { -0.18f, 0.38f }, { -0.25f, 0.12f }, { -0.28f, -0.1f },
            { -0.29f, -0.17f }, { 0.18f, 0.38f }, { 0.25f, 0.12f }, { 0.28f, -0.1f }, { 0.29f, -0.17f }, { -0.1f, -0.15f },
            { -0.11f, -0.55f }, { -0.12f, -0.9f }, { -0.12f, -0.95f }, { 0.1f, -0.15f }, { 0.11f, -0.55f }, { 0.12f, -0.9f },
            { 0.12f, -0.95f }, { 0f, 0.38f }, { -0.3f, -0.25f }, { -0.26f, -0.18f }, { 0.3f, -0.25f }, { 0.26f, -0.18f }
        };

        private readonly IPAddress address;
        private readonly Dictionary<SensorType, int> sensors = SensorUtils.SensorDictionary(0);
        private readonly Dictionary<SensorType, int> served = SensorUtils.SensorDictionary(0);
        private readonly List<IDisposable> open = new List<IDisposable>();
        private TcpListener control;
        private TimeSpan lastCpu;
        private DateTime lastCpuTime = DateTime.UtcNow;

        public SensorPC(IPAddress address, IEnumerable<SensorType> attached)
        {
            this.address = address;
            foreach (var type in attached)
            {
                sensors[type]++;
            }
        }

        public void Start()
        {
            control = new TcpListener(address, ControlPort);
            control.Start();
            Keep(control.Server);
            Task.Run(() => Accept(control, ServeControl));
        }

        public void Dispose()
        {
            control?.Stop();
            lock (open)
            {
                foreach (var item in open) item.Dispose();
                open.Clear();
            }
        }

        private void Keep(IDisposable item)
        {
            lock (open) open.Add(item);
        }

        private static async Task Accept(TcpListener listener, Action<NetworkStream> serve)
        {
            try
            {
                while (true)
                {
                    var socket = await listener.AcceptSocketAsync();
                    // a thread of its own per connection: the serving blocks on reads and on the frame pacing
                    new Thread(() =>
                    {
                        using (var stream = new NetworkStream(socket, true))
                        {
                            try { serve(stream); }
                            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
                        }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // listener stopped
            }
        }

        private static byte[] ReadPackage(BinaryReader reader)
        {
            return reader.ReadBytes(reader.ReadInt32());
        }

        private static void Reply(Stream stream, object value)
        {
            var bytes = Serialization.PackageMessage(Serialization.Serialize(value));
            stream.Write(bytes, 0, bytes.Length);
        }

        private void ServeControl(NetworkStream stream)
        {
            Keep(stream);
            var reader = new BinaryReader(stream);
            while (true)
            {
                int command = stream.ReadByte();
                switch (command)
                {
                    case -1:
                        return;
                    case 0:
                        Reply(stream, DateTime.Now);
                        break;
                    case 1:
                        Console.WriteLine("Server name: " + Serialization.Deserialize<string>(ReadPackage(reader)));
                        break;
                    case 2:
                        var wanted = Serialization.Deserialize<Dictionary<SensorType, int>>(ReadPackage(reader));
                        ReadPackage(reader);
                        var found = SensorUtils.SensorDictionary(0);
                        foreach (var type in wanted.Keys.Where(t => wanted[t] > 0))
                        {
                            found[type] = sensors[type];
                        }
                        Reply(stream, found);
                        break;
                    case 3:
                        ReadPackage(reader);
                        break;
                    case 4:
                        int port = reader.ReadInt32();
                        var sensorType = (SensorType)reader.ReadInt32();
                        var parameters = Serialization.Deserialize<Dictionary<string, string>[]>(ReadPackage(reader));
                        int index;
                        lock (served) index = served[sensorType]++ % Math.Max(1, sensors[sensorType]); // the same IDs at every acquisition
                        var listener = new TcpListener(address, port);
                        listener.Start();
                        Keep(listener.Server);
                        Task.Run(() => Accept(listener, s => { listener.Stop(); ServeSensor(s, sensorType, index, parameters); }));
                        stream.WriteByte(4);
                        break;
                    case 5:
                        stream.WriteByte(CpuPercent());
                        break;
                }
            }
        }

        private byte CpuPercent()
        {
            var now = DateTime.UtcNow;
            var cpu = Process.GetCurrentProcess().TotalProcessorTime;
            double share = (cpu - lastCpu).TotalMilliseconds / Math.Max(1, (now - lastCpuTime).TotalMilliseconds) / Environment.ProcessorCount;
            lastCpu = cpu;
            lastCpuTime = now;
            return (byte)Math.Clamp(Math.Round(share * 100), 0, 100);
        }

        private void ServeSensor(NetworkStream stream, SensorType type, int index, Dictionary<string, string>[] parameters)
        {
            Keep(stream);
            var reader = new BinaryReader(stream);
            int first = stream.ReadByte();
            var selection = first == 151 ? Serialization.Deserialize<KinectSelection>(ReadPackage(reader)) : new KinectSelection();
            string id = type + (index + 1).ToString() + "-" + address;
            double hz = type == SensorType.Kinect ? 30 : 10;
            if (parameters[(int)type] != null && parameters[(int)type].TryGetValue("Frequency", out var text)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var frequency) && frequency > 0)
            {
                hz = frequency;
            }
            var clock = Stopwatch.StartNew();
            long counter = 0;
            while (true)
            {
                int command = stream.ReadByte();
                if (command == -1) return;
                if (command == 222)
                {
                    stream.WriteByte(222);
                    return;
                }
                if (command < 171 || command > 176) continue; // 200 pause and 201 resume: frames are only sent when asked
                if (clock.Elapsed.TotalSeconds * hz > counter + 1) counter = (long)(clock.Elapsed.TotalSeconds * hz); // behind by more than a period (a pause, a late request): skip ahead, owe nothing
                var due = TimeSpan.FromSeconds(counter / hz);
                if (due > clock.Elapsed) Thread.Sleep(due - clock.Elapsed);
                var frame = Serialization.Serialize(MakeFrame(type, id, index, counter++, selection, parameters[0]));
                var bytes = new byte[4 + frame.Length];
                BitConverter.TryWriteBytes(bytes.AsSpan(0, 4), frame.Length);
                frame.CopyTo(bytes, 4);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private static object MakeFrame(SensorType type, string id, int index, long n, KinectSelection selection, Dictionary<string, string> kinect)
        {
            var now = DateTime.Now;
            double phase = n / 30.0;
            switch (type)
            {
                case SensorType.Kinect:
                    return MakeKinectFrame(id, index, n, now, selection, Scale(kinect, "ColorScale", 50), Scale(kinect, "GrayScale", 100));
                case SensorType.Localization:
                    double x = 2 + Math.Sin(phase), y = 1 + Math.Cos(phase);
                    string room = x < 2 ? "Kitchen" : "Living room";
                    return new LocalizationFrame { SensorID = id, Timestamp = now, X = x, Y = y, Room = room,
                        LocalizationOutput = string.Format(CultureInfo.InvariantCulture, "X: {0:0.00} m  Y: {1:0.00} m  Room: {2}", x, y, room) };
                case SensorType.SleepSensor:
                    int heart = 55 + (int)(n % 10), breath = 12 + (int)(n % 4);
                    return new SleepSensorFrame { SensorID = id, Timestamp = now, HeartRate = heart, RespirationRate = breath, InBed = n % 100 < 90,
                        SleepSensorOutput = "Heart rate: " + heart + " bpm  Respiration: " + breath + " /min  In bed: " + (n % 100 < 90) };
                case SensorType.PillDispenser:
                    int compartment = (int)(n / 10 % 7) + 1;
                    return new PillDispenserFrame { SensorID = id, Timestamp = now, Compartment = compartment, Taken = n % 10 == 9,
                        PillDispenserOutput = "Compartment: " + compartment + "  Taken: " + (n % 10 == 9) };
                case SensorType.Wristband:
                    int pulse = 70 + (int)(n % 15);
                    double acceleration = Math.Abs(Math.Sin(phase)) * 2;
                    return new WristbandFrame { SensorID = id, Timestamp = now, HeartRate = pulse, Steps = (int)n * 2, Acceleration = acceleration,
                        WristbandOutput = string.Format(CultureInfo.InvariantCulture, "Heart rate: {0} bpm  Steps: {1}  Acceleration: {2:0.00} g", pulse, n * 2, acceleration) };
                default:
                    double angle = (n * 10 % 360) - 180, level = -40 + n % 20;
                    return new VoiceTrackerFrame { SensorID = id, Timestamp = now, Angle = angle, Level = level,
                        VoiceTrackerSensorOutput = "Angle: " + angle + " deg  Level: " + level + " dB" };
            }
        }

        private static float Scale(Dictionary<string, string> kinect, string key, int percent)
        {
            if (kinect != null && kinect.TryGetValue(key, out var text)) int.TryParse(text, out percent);
            return Math.Clamp(percent, 1, 100) / 100f;
        }

        /// <summary>The selected streams, compressed, with one person walking to and fro.</summary>
        private static KinectFrame MakeKinectFrame(string id, int index, long n, DateTime now, KinectSelection selection, float colorScale, float grayScale)
        {
            var frame = new KinectFrame(colorScale, grayScale) { SensorID = id, Timestamp = now };
            float walk = (float)Math.Sin(n / 30.0) * 0.8f;
            var joints = new Joint[frame.MaxJoints];
            for (int j = 0; j < joints.Length; j++)
            {
                joints[j] = new Joint { x = walk + pose[j, 0], y = pose[j, 1], z = 2.5f, confidence = 1f };
            }
            frame.BodyFrame[0].trackingId = (ulong)(index + 1);
            frame.BodyFrame[0].skeletonData.jointsRaw = joints;

            int cw = frame.WidthColor, ch = frame.HeightColor, gw = frame.WidthGray, gh = frame.HeightGray;
            // the person's columns in the depth image (365.5 px per metre at 2.5 m for the full 512 width)
            int left = (int)(gw / 2 + (walk - 0.3f) * 365.5f / 2.5f * gw / 512), right = (int)(gw / 2 + (walk + 0.3f) * 365.5f / 2.5f * gw / 512);
            if (selection.ColorImage)
            {
                var color = new byte[cw * ch * 4];
                for (int i = 0; i < cw * ch; i++)
                {
                    color[4 * i] = (byte)(i % cw + n * 8);
                    color[4 * i + 1] = (byte)(i / cw + n * 4);
                    color[4 * i + 2] = (byte)(n * 2);
                    color[4 * i + 3] = 255;
                }
                frame.ColorImage = Compress(color, cw, ch);
            }
            if (selection.DepthImage || selection.InfraredImage || selection.BodyImage)
            {
                var depth = new byte[gw * gh * 2];
                var infra = new byte[gw * gh * 2];
                var body = new byte[gw * gh];
                for (int i = 0; i < gw * gh; i++)
                {
                    int x = i % gw, y = i / gw;
                    bool person = x >= left && x <= right && y > gh / 8;
                    BitConverter.TryWriteBytes(depth.AsSpan(2 * i, 2), (ushort)(person ? 2500 : 4000 + y * 8));
                    BitConverter.TryWriteBytes(infra.AsSpan(2 * i, 2), (ushort)((x * 97 + y * 31 + n * 500) % 65536));
                    body[i] = person ? (byte)0 : (byte)255;
                }
                if (selection.DepthImage) frame.DepthImage = Compress(depth, gw, gh);
                if (selection.InfraredImage) frame.InfraImage = Compress(infra, gw, gh);
                if (selection.BodyImage) frame.BodyImage = Compress(body, gw, gh);
            }
            return frame;
        }

        /// <summary>Width and height, then the pixels in zlib form: what Decompress.DecompressImage reads.</summary>
        private static byte[] Compress(byte[] pixels, int width, int height)
        {
            var output = new MemoryStream();
            output.Write(BitConverter.GetBytes(width));
            output.Write(BitConverter.GetBytes(height));
            using (var zlib = new ZLibStream(output, CompressionLevel.Fastest, true))
            {
                zlib.Write(pixels);
            }
            return output.ToArray();
        }
    }
}
