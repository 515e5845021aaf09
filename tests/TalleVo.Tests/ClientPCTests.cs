/*
 * Checks that ClientPC.Connect on a loopback address with nothing listening returns false, sets a
 * non-empty Error and stays disconnected, and that the same client then connects once a SensorPC
 * has started.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using SenseLib.Utils;
using SensorClient;
using Xunit;

namespace TalleVo.Tests
{
    public class ClientPCTests
    {
        [Fact]
        public async Task ConnectWhereNothingListensFailsWithErrorAndWorksOnceThePCIsThere()
        {
            var client = new ClientPC(IPAddress.Parse("127.0.0.8"), 7011, 0, "Nobody", new Dictionary<string, string>[SensorUtils.EnumSensors()]);

            Assert.False(await client.Connect(SensorUtils.SensorDictionary(1)));
            Assert.NotEqual("", client.Error);
            Assert.False(client.IsConnected);

            using (var pc = new SensorPC(IPAddress.Parse("127.0.0.8"), new[] { SensorType.Kinect }))
            {
                pc.Start();
                // The client's Error text is the failure message, so a refused retry shows its
                // reason.
                Assert.True(await client.Connect(SensorUtils.SensorDictionary(1)), client.Error);
                client.Disconnect();
            }
        }
    }
}
