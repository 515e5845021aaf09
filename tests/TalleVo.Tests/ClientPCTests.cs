using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using SenseLib.Utils;
using Xunit;

namespace TalleVo.Tests
{
    public class ClientPCTests
    {
        [Fact]
        public async Task ConnectWhereNothingListensFailsWithError()
        {
            var client = new ClientPC(IPAddress.Parse("127.0.0.8"), 7011, 0, "Nobody", new Dictionary<string, string>[SensorUtils.EnumSensors()]);

            Assert.False(await client.Connect(SensorUtils.SensorDictionary(1)));
            Assert.NotEqual("", client.Error);
            Assert.False(client.IsConnected);
        }
    }
}
