/*
 * Makes a bare TcpListener the peer of a ConsumerServer and checks two things: a prepared payload
 * arrives as an Int32 length followed by the bytes, and one byte 200 from the peer raises
 * PropertyChanged named "stop," plus the consumer's id.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SenseLib.Utils;
using Xunit;

namespace TalleVo.Tests
{
    public class ConsumerServerTests
    {
        [Fact]
        public void AStopMessageEndsTheTransferWithoutAnotherFrame()
        {
            var listener = new TcpListener(IPAddress.Parse("127.0.0.9"), 0);
            listener.Start();
            // Port 0 lets the listener pick a free port, and the consumer gets that real port;
            // AcceptSocket below blocks until the consumer has connected.
            var consumer = new ConsumerServer(IPAddress.Parse("127.0.0.9"), ((IPEndPoint)listener.LocalEndpoint).Port, SensorType.Wristband, 3);
            var stopped = new ManualResetEventSlim();
            consumer.PropertyChanged += (s, e) => { if (e.PropertyName == "stop,3") stopped.Set(); };
            using (var peer = new NetworkStream(listener.AcceptSocket(), true))
            {
                listener.Stop();
                var reader = new BinaryReader(peer);
                consumer.PrepareTransmition(new byte[] { 1, 2, 3 });
                Assert.Equal(new byte[] { 1, 2, 3 }, reader.ReadBytes(reader.ReadInt32()));

                peer.WriteByte(200);
                Assert.True(stopped.Wait(10000), "no stop after the stop message");
            }
        }
    }
}
