using System.Net;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Pase.Connection.Management;
using Zenvatix.Matter.Core.Pase.Connection.Transport;

namespace Zenvatix.Matter.Core.Commissioning.SessionKeyApproval
{
    /// <summary>
    /// Approves the session keys by opening one more, short PASE session with the device's passcode.
    /// </summary>
    public class SessionKeyApprovalManager
    {
        public async Task<bool> ApproveSessionKeysAsync(ExchangeManager exchangeManager, IPAddress address, ushort port, string passcode)
        {
            using IConnection connection = ConnectionManager.CreateConnection(address, port);
            try
            {
                return await SessionManager.EstablishPaseSessionAsync(exchangeManager, connection, address, port, passcode).ConfigureAwait(false) != null;
            }
            finally
            {
                SessionManager.ReleaseConnection(connection);
            }
        }
    }
}
