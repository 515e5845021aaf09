// Stand-in for the client program on a sensor PC (it and its devices cannot be had here).
// Usage: SensorClient <address> <sensor type>...   e.g. SensorClient 127.0.0.2 Kinect Wristband Wristband
using System;
using System.Linq;
using System.Net;
using System.Threading;
using SenseLib.Utils;

namespace SensorClient
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !IPAddress.TryParse(args[0], out var address))
            {
                Console.Error.WriteLine("Usage: SensorClient <address> <sensor type>...  (types: Kinect Localization SleepSensor PillDispenser Wristband VoiceTracker)");
                return 1;
            }
            var sensors = args.Skip(1).Select(a => Enum.Parse<SensorType>(a, true)).ToArray();
            using (var pc = new SensorPC(address, sensors))
            {
                pc.Start();
                Console.WriteLine("Sensor PC stand-in on " + address + ":" + SensorPC.ControlPort + " with " + string.Join(", ", sensors) + ". Ctrl+C ends it.");
                var end = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; end.Set(); };
                end.Wait();
            }
            return 0;
        }
    }
}
