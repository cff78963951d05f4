using System.Net;
using Zenvatix.Matter.Core.Pase.Connection.Management;

namespace Midalio.Tests.Transport
{
    public class ConnectionManagerTests
    {
        [Fact]
        public void ALinkLocalAddressIsScopedOnACopyLeavingTheCallersAsGiven()
        {
            var address = IPAddress.Parse("fe80::1");

            using var connection = ConnectionManager.CreateConnection(address, 5540);

            Assert.NotEqual(0, ((IPEndPoint)connection.RemoteEndPoint).Address.ScopeId);
            Assert.Equal(0, address.ScopeId);
        }
    }
}
