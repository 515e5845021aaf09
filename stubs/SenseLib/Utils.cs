// Stand-in for SenseLib.Utils (the real sensor library cannot be had): sensor types, serialization,
// logging and port look-ups, written from what the program's files call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace SenseLib.Utils
{
    public enum SensorType
    {
        Kinect, Localization, SleepSensor, PillDispenser, Wristband, VoiceTracker
    }

    public static class SensorUtils
    {
        public static int EnumSensors()
        {
            return Enum.GetValues<SensorType>().Length;
        }

        public static Dictionary<SensorType, int> SensorDictionary(int value)
        {
            var dict = new Dictionary<SensorType, int>();
            for (int i = 0; i < EnumSensors(); i++)
            {
                dict[(SensorType)i] = value;
            }
            return dict;
        }

        public static int SensorDictionaryCount(Dictionary<SensorType, int> dict)
        {
            return dict.Values.Sum();
        }
    }

    public static class Serialization
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static byte[] Serialize(object obj)
        {
            return JsonSerializer.SerializeToUtf8Bytes(obj, obj.GetType(), options);
        }

        public static T Deserialize<T>(byte[] data)
        {
            return JsonSerializer.Deserialize<T>(data, options);
        }

        /// <summary>4-byte little-endian length, then the bytes.</summary>
        public static byte[] PackageMessage(byte[] data)
        {
            var package = new byte[4 + data.Length];
            BitConverter.TryWriteBytes(package.AsSpan(0, 4), data.Length);
            data.CopyTo(package, 4);
            return package;
        }

        public static byte[] DeepCopy(byte[] data)
        {
            return (byte[])data.Clone();
        }
    }

    /// <summary>
    /// Holds time-stamped events. With a file name, the held events go to the file when the
    /// capacity is reached and on Close; without one, at most capacity events are kept.
    /// </summary>
    public class Logger
    {
        private readonly int capacity;
        private readonly string file;
        private bool append;
        private readonly Queue<string> events = new Queue<string>();

        public Logger(int capacity, string file, bool append)
        {
            this.capacity = capacity;
            this.file = file;
            this.append = append;
        }

        public void Add(string message)
        {
            lock (events)
            {
                events.Enqueue(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
                if (file != "" && events.Count >= capacity) Flush();
                else if (events.Count > capacity) events.Dequeue();
            }
        }

        public void Add(Exception e)
        {
            Add(e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace);
        }

        public string[] GetEvents()
        {
            lock (events)
            {
                return events.Count == 0 ? null : events.ToArray();
            }
        }

        public void Clear()
        {
            lock (events)
            {
                events.Clear();
            }
        }

        public void Close()
        {
            lock (events)
            {
                if (file != "") Flush();
            }
        }

        private void Flush()
        {
            if (append) File.AppendAllLines(file, events);
            else File.WriteAllLines(file, events);
            append = true;
            events.Clear();
        }
    }

    public static class ConnectionInfo
    {
        /// <summary>Local TCP ports in use, by listeners and connections.</summary>
        public static List<int> GetConnections()
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            return properties.GetActiveTcpListeners().Select(p => p.Port)
                .Concat(properties.GetActiveTcpConnections().Select(c => c.LocalEndPoint.Port))
                .Distinct().ToList();
        }

        /// <summary>count distinct free ports in [min, max].</summary>
        public static int[] GetRandomPort(int count, int min, int max)
        {
            var used = new HashSet<int>(GetConnections());
            var ports = new List<int>(count);
            while (ports.Count < count)
            {
                int port = Random.Shared.Next(min, max + 1);
                if (used.Add(port)) ports.Add(port);
            }
            return ports.ToArray();
        }
    }
}
