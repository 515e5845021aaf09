using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SenseLib.Acquisition.Kinect;
using SenseLib.DataFrames.Localization;
using SenseLib.DataFrames.Wristband;
using SenseLib.Utils;
using SensorClient;
using Xunit;

namespace TalleVo.Tests
{
    /// <summary>ClientPC and SensorServer driven as MainWindow drives them, against the sensor PC stand-in; each test on its own address.</summary>
    public class AcquisitionTests
    {
        /// <summary>
        /// One dictionary per sensor type, indexed by the enum's int value, so index 0 is Kinect.
        /// The sizes asserted for Kinect frames follow from the percentages here: colour 1920 × 10%
        /// = 192 by 1080 × 10% = 108, gray 512 × 50% = 256 by 424 × 50% = 212.
        /// </summary>
        private static Dictionary<string, string>[] Parameters()
        {
            var parameters = new Dictionary<string, string>[SensorUtils.EnumSensors()];
            for (int j = 0; j < parameters.Length; j++)
            {
                parameters[j] = new Dictionary<string, string>();
            }
            parameters[0].Add("ColorScale", "10");
            parameters[0].Add("GrayScale", "50");
            parameters[0].Add("ColorCompress", "80");
            parameters[0].Add("GrayCompress", "0");
            // Indices 1 to 4 are Localization, SleepSensor, PillDispenser and Wristband;
            // VoiceTracker (5) keeps an empty dictionary.
            for (int j = 1; j < 5; j++)
            {
                parameters[j].Add("Address", "COM3");
                parameters[j].Add("Frequency", "20");
            }
            return parameters;
        }

        /// <summary>
        /// Starts every type at zero and adds one per argument, so a repeated type counts twice,
        /// e.g. two Wristband give Wristband = 2.
        /// </summary>
        private static Dictionary<SensorType, int> Devices(params SensorType[] types)
        {
            var devices = SensorUtils.SensorDictionary(0);
            foreach (var type in types) devices[type]++;
            return devices;
        }

        /// <summary>
        /// One empty list per sensor type, passed by ref to CreateServers; the tests expect one
        /// pair in it for each server made, such as (0, 0) and (0, 1) for two wristbands.
        /// </summary>
        private static List<Tuple<int, int>>[] Table()
        {
            return Enumerable.Range(0, SensorUtils.EnumSensors()).Select(i => new List<Tuple<int, int>>()).ToArray();
        }

        private static async Task<ClientPC> Connect(string ip, int basePort)
        {
            var client = new ClientPC(IPAddress.Parse(ip), basePort, 0, "Test client", Parameters());
            // Asks for one of every sensor type; on failure client.Error becomes the assertion
            // message.
            Assert.True(await client.Connect(SensorUtils.SensorDictionary(1)), client.Error);
            return client;
        }

        /// <summary>The frames a server hands on through PropertyChanged, read as MainWindow's handlers read them.</summary>
        private static ConcurrentQueue<byte[]> Collect(SensorServer server)
        {
            var frames = new ConcurrentQueue<byte[]>();
            // Each PropertyChanged event queues one byte array, whatever property name it carries;
            // the queue is concurrent because the handler runs while the test thread sleeps in
            // WaitFor and reads Count.
            server.PropertyChanged += (s, e) =>
            {
                var srv = (SensorServer)s;
                frames.Enqueue(srv.sensorType switch
                {
                    SensorType.Kinect => srv.FrameKinectBytes,
                    SensorType.Localization => srv.FrameLocalizationBytes,
                    SensorType.SleepSensor => srv.FrameSleepSensorBytes,
                    SensorType.PillDispenser => srv.FramePillDispenserBytes,
                    SensorType.Wristband => srv.FrameWristbandBytes,
                    _ => srv.FrameVoiceTrackerBytes
                });
            };
            return frames;
        }

        /// <summary>
        /// Polls every 20 ms; once ten seconds have passed the failed Assert throws and ends the
        /// test with the given text.
        /// </summary>
        private static void WaitFor(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// All servers are told to stop before any is waited on, so they close side by side;
        /// DeleteServers runs only once every non-null server reports HasClosed.
        /// </summary>
        private static void StopAll(ClientPC client)
        {
            foreach (var server in client.Servers.Where(s => s != null))
            {
                server.Stop();
            }
            foreach (var server in client.Servers.Where(s => s != null))
            {
                WaitFor(() => server.HasClosed, "the server to close");
            }
            client.DeleteServers();
            client.Disconnect();
        }

        /// <summary>A localization server on a port that the test itself answers.</summary>
        private static async Task<(SensorServer, NetworkStream)> FakeSensorPort()
        {
            var listener = new TcpListener(IPAddress.Parse("127.0.0.9"), 0);
            listener.Start();
            var accept = listener.AcceptSocketAsync();
            var server = new SensorServer(IPAddress.Parse("127.0.0.9"), ((IPEndPoint)listener.LocalEndpoint).Port, 0, SensorType.Localization, 0, new KinectSelection());
            var socket = await accept;
            // Only the one connection is wanted; the accepted socket stays open after the listener
            // stops.
            listener.Stop();
            // With a receive timeout a ReadByte that never gets a byte throws after ten seconds
            // instead of hanging the test.
            socket.ReceiveTimeout = 10000;
            var stream = new NetworkStream(socket, true);
            Assert.Equal(152, stream.ReadByte());
            Assert.Equal(172, stream.ReadByte());
            return (server, stream);
        }

        [Fact]
        public async Task AnEmptyReplyIsAskedAgain()
        {
            var (server, stream) = await FakeSensorPort();
            var frames = Collect(server);
            using (stream)
            {
                // A length prefix of 0 with no body; the server is expected to ask again with
                // another 172 before the real frame is sent.
                stream.Write(BitConverter.GetBytes(0));
                Assert.Equal(172, stream.ReadByte());
                stream.Write(Serialization.PackageMessage(Serialization.Serialize(new LocalizationFrame { SensorID = "L1" })));
                WaitFor(() => frames.Count == 1, "the frame");
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task AResetConnectionClosesTheServer(bool midFrame)
        {
            var (server, stream) = await FakeSensorPort();
            if (midFrame)
            {
                // Announces 1000 bytes but sends only 10, and waits so the server is left inside a
                // partial frame when the reset comes.
                stream.Write(BitConverter.GetBytes(1000));
                stream.Write(new byte[10]);
                Thread.Sleep(300);
            }
            // Linger on with a zero timeout makes Close abort the connection with a reset instead
            // of a normal end.
            stream.Socket.LingerState = new LingerOption(true, 0);
            stream.Socket.Close(); // a reset, not an orderly end

            // In both cases the server must close on its own and keep an error.
            WaitFor(() => server.HasClosed, "the server to close");
            Assert.NotNull(server.GetErrors());
        }

        [Fact]
        public async Task ConnectReportsTheSensorsOfThePC()
        {
            using (var pc = new SensorPC(IPAddress.Parse("127.0.0.2"), new[] { SensorType.Kinect, SensorType.Wristband, SensorType.Wristband }))
            {
                pc.Start();
                var client = await Connect("127.0.0.2", 7011);

                Assert.True(client.IsConnected);
                Assert.Equal(Devices(SensorType.Kinect, SensorType.Wristband, SensorType.Wristband), client.AvailableSensors);
                Assert.True(Math.Abs(client.TimeDifference.TotalSeconds) < 1);

                // a second Connect and Check Devices only asks again, over the same connection
                await client.GetSensors(Devices(SensorType.Kinect), Parameters());
                Assert.Equal(Devices(SensorType.Kinect), client.AvailableSensors);
                client.Disconnect();
            }
        }

        [Fact]
        public async Task KinectServerSendsOnlyTheSelectedStreams()
        {
            using (var pc = new SensorPC(IPAddress.Parse("127.0.0.3"), new[] { SensorType.Kinect }))
            {
                pc.Start();
                var client = await Connect("127.0.0.3", 7011);
                var table = Table();
                var selection = new KinectSelection { ColorImage = true, BodyImage = true };

                client.CreateServers(Devices(SensorType.Kinect), selection, Parameters(), ref table);
                var frames = Collect(client.Servers[0]);
                WaitFor(() => frames.Count >= 3, "Kinect frames");

                // One Kinect gives exactly one table entry, (0, 0).
                Assert.Equal(Tuple.Create(0, 0), Assert.Single(table[(int)SensorType.Kinect]));
                frames.TryDequeue(out var data);
                var frame = new KinectSenseLib().BytesToFrame(data);
                // Bgra32 at 192 × 108 is 192 × 108 × 4 = 82944 bytes; the body image is one byte
                // per pixel, 256 × 212 = 54272.
                Assert.Equal(192 * 108 * 4, frame.ColorImage.Length);
                Assert.Equal(256 * 212, frame.BodyImage.Length);
                Assert.Null(frame.DepthImage);
                Assert.Null(frame.InfraImage);
                Assert.Equal(frame.MaxJoints, frame.BodyFrame[0].skeletonData.jointsRaw.Length);
                Assert.True(client.Servers[0].SensorFrameCounter > 0);

                client.SendKeepAlive();
                Assert.InRange(client.ClientCPU, 1, 100);
                StopAll(client);
            }
        }

        [Fact]
        public async Task EachWristbandGetsItsOwnServerAndFrames()
        {
            using (var pc = new SensorPC(IPAddress.Parse("127.0.0.4"), new[] { SensorType.Wristband, SensorType.Wristband }))
            {
                pc.Start();
                // A different base port, 7021, here.
                var client = await Connect("127.0.0.4", 7021);
                var table = Table();

                client.CreateServers(Devices(SensorType.Wristband, SensorType.Wristband), new KinectSelection(), Parameters(), ref table);
                var frames = client.Servers.Select(Collect).ToArray();
                WaitFor(() => frames.All(f => f.Count >= 2), "wristband frames");

                Assert.Equal(new[] { Tuple.Create(0, 0), Tuple.Create(0, 1) }, table[(int)SensorType.Wristband]);
                var ids = frames.Select(f => { f.TryDequeue(out var data); return Serialization.Deserialize<WristbandFrame>(data); })
                    .Select(f => { Assert.False(string.IsNullOrEmpty(f.WristbandOutput)); return f.SensorID; });
                Assert.Equal(2, ids.Distinct().Count());
                StopAll(client);
            }
        }

        [Fact]
        public async Task PauseStopsTheFramesAndResumeBringsThemBack()
        {
            using (var pc = new SensorPC(IPAddress.Parse("127.0.0.5"), new[] { SensorType.Localization }))
            {
                pc.Start();
                var client = await Connect("127.0.0.5", 7011);
                var table = Table();
                client.CreateServers(Devices(SensorType.Localization), new KinectSelection(), Parameters(), ref table);
                var server = client.Servers[0];
                var frames = Collect(server);
                WaitFor(() => frames.Count >= 2, "localization frames");

                server.Pause();
                Thread.Sleep(300);
                int paused = frames.Count;
                Thread.Sleep(1500);
                Assert.Equal(paused, frames.Count);

                server.Resume();
                WaitFor(() => frames.Count > paused + 2, "frames after resume");
                Assert.NotNull(Serialization.Deserialize<LocalizationFrame>(frames.Last()).LocalizationOutput);
                StopAll(client);
            }
        }

        [Fact]
        public async Task ServerClosesAndKeepsTheErrorWhenThePCGoesAway()
        {
            // Not in a using block, because the test disposes the PC halfway through.
            var pc = new SensorPC(IPAddress.Parse("127.0.0.6"), new[] { SensorType.Wristband });
            pc.Start();
            var client = await Connect("127.0.0.6", 7011);
            var table = Table();
            client.CreateServers(Devices(SensorType.Wristband), new KinectSelection(), Parameters(), ref table);
            var frames = Collect(client.Servers[0]);
            WaitFor(() => frames.Count >= 1, "wristband frames");

            pc.Dispose();

            WaitFor(() => client.Servers[0].HasClosed, "the server to close");
            Assert.NotNull(client.Servers[0].GetErrors());
            client.Disconnect();
        }

        [Fact]
        public async Task BusyBasePortsAreSkippedAndEachServerGetsAPortOfItsOwn()
        {
            var address = IPAddress.Parse("127.0.0.7");
            // A free port from 20000 to 30000 and the one after it are held by listeners on the
            // same address, then passed as the base port, so the client has to pick other ports.
            int busy = ConnectionInfo.GetRandomPort(1, 20000, 30000)[0];
            var blockers = new[] { new TcpListener(address, busy), new TcpListener(address, busy + 1) };
            foreach (var blocker in blockers) blocker.Start();
            try
            {
                using (var pc = new SensorPC(address, new[] { SensorType.Wristband, SensorType.Wristband }))
                {
                    pc.Start();
                    var client = await Connect("127.0.0.7", busy);
                    var table = Table();

                    client.CreateServers(Devices(SensorType.Wristband, SensorType.Wristband), new KinectSelection(), Parameters(), ref table);

                    Assert.Equal(2, table[(int)SensorType.Wristband].Count);
                    var frames = client.Servers.Select(Collect).ToArray();
                    WaitFor(() => frames.All(f => f.Count >= 1), "frames on the other ports");
                    var ports = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                        .Where(c => c.State == TcpState.Established && c.RemoteEndPoint.Address.Equals(address) && c.RemoteEndPoint.Port != SensorPC.ControlPort)
                        .Select(c => c.RemoteEndPoint.Port).ToList();
                    Assert.Equal(2, ports.Distinct().Count());
                    Assert.DoesNotContain(busy, ports);
                    Assert.DoesNotContain(busy + 1, ports);
                    StopAll(client);
                }
            }
            finally
            {
                // The blocking listeners are stopped even when an assertion fails, so the ports
                // are freed.
                foreach (var blocker in blockers) blocker.Stop();
            }
        }
    }
}
