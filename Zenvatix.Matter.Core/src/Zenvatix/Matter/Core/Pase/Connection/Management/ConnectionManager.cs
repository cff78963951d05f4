/*
 * Creates UDP connections to an address and port, and resolves mDNS device names to IP addresses
 * using a shared static cache. CreateConnection fills in a missing IPv6 link-local scope, wraps
 * the endpoint in a UdpConnection, routes its error event to the logger, starts connecting and
 * returns it. Name lookup uses the cached device list, which a full Matter service browse fills
 * when it is empty and refreshes once when a name is missing. Failures during creation are logged
 * and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Discovery.Clients;
using Zenvatix.Matter.Core.Discovery.Models;
using Zenvatix.Matter.Core.Pase.Connection.Events;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Pase.Connection.Management
{

    public static class ConnectionManager
    {
        #region Events

        public static event EventHandler<ConnectionCreatedEventArgs> ConnectionCreated;
        public static event EventHandler<ConnectionRemovedEventArgs> ConnectionRemoved;
        /// <summary>
        /// GetIpFromMdnsName shares this cache across every call. Each browse replaces the whole
        /// list rather than merging into it, so a refresh drops devices that the latest browse no
        /// longer reports.
        /// </summary>
        private static List<DiscoveredDevice> _discoveredDevices = new();

        #endregion

        #region Static Connection Management Methods

        /// <summary>
        /// A null address throws before the try block, so it is not logged as a creation failure.
        /// Any later exception is logged with the target and rethrown unchanged.
        /// </summary>
        public static IConnection CreateConnection(IPAddress ipAddress, int port)
        {
            if (ipAddress is null)
            {
                throw new ArgumentNullException(nameof(ipAddress));
            }

            try
            {
                Logger.Debug(
                    "ConnectionManager.CreateConnection",
                    "Input validated in libs",
                    $"Creating connection to {ipAddress}:{port}"
                );

                IPAddress targetAddress = ipAddress;

                // Smart IPv6 handling based on address type
                if (targetAddress.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // Only link-local addresses with ScopeId 0 are rewritten. For example, fe80::1
                    // with no scope takes the scope of a local link-local interface, while
                    // fe80::1%3 or a global IPv6 address passes through unchanged.
                    if (targetAddress.IsIPv6LinkLocal && targetAddress.ScopeId == 0)
                    {
                        // For link-local without a scope: detect and set scope ID for correct routing,
                        // on a copy, so the caller's address stays as given
                        long scopeId = DetectIPv6LinkLocalScopeId();
                        targetAddress = new IPAddress(targetAddress.GetAddressBytes(), scopeId);

                        Logger.Debug(
                            "ConnectionManager.CreateConnection",
                            "Configured IPv6 scope ID for routing",
                            $@"Scope ID: {scopeId}{targetAddress}"
                        );
                    }
                }

                var connection = new UdpConnection(new IPEndPoint(targetAddress, port));
                // The handler is attached before the connect call, so any error the connection
                // raises while connecting reaches the logging handler.
                SubscribeToConnectionEvents(connection);
                // Start connection
                connection.ConnectAsync();

                GetConnectionKey(targetAddress, port);

                Logger.Debug(
                    nameof(CreateConnection),
                    "Successfully created UDP connection",
                    $@"Target: {targetAddress}{port}"
                );

                return connection;
            }
            catch (Exception ex)
            {
                Logger.Error(
                    nameof(CreateConnection),
                    "Connection creation failed",
                    $@"{ipAddress}{port}{System.Environment.NewLine}{ex.Message}"
                );

                throw;
            }
        }
        /// <summary>
        /// Matching is an exact, case-sensitive comparison against DeviceName. A call runs at most
        /// two browses, and none when the cache already holds the name. It returns null when the
        /// name is still absent after a fresh browse.
        /// </summary>
        public static async Task<IPAddress?> GetIpFromMdnsName(MdnsClient mdnsClient ,string mdnsName)
        {
            if (_discoveredDevices == null || _discoveredDevices.Count == 0)
            {
                _discoveredDevices = (await mdnsClient.BrowseAllMatterServicesAsync()).ToList();
            }

            DiscoveredDevice? device = _discoveredDevices.FirstOrDefault(device => device.DeviceName == mdnsName);
            if (device == null)
            {
                // A device that appeared since the last browse is not in the cache yet.
                _discoveredDevices = (await mdnsClient.BrowseAllMatterServicesAsync()).ToList();
                device = _discoveredDevices.FirstOrDefault(device => device.DeviceName == mdnsName);
            }

            return device?.IpAddress;
        }
        /// <summary>
        /// A null connection is ignored instead of throwing.
        /// </summary>
        private static void SubscribeToConnectionEvents(IConnection connection)
        {
            if (connection == null)
            {
                return;
            }

            connection.ConnectionError += OnConnectionError;
        }

        private static void OnConnectionError(object sender, ConnectionErrorEventArgs e)
        {
            Logger.Error(
                "ConnectionManager",
                "Connection Error",
                "Connection Error: " + e.Error.Message
            );
        }

        private static string GetConnectionKey(IPAddress ipAddress, int port)
        {
            return $"{ipAddress}:{port}";
        }

        /// <summary>
        /// Takes the scope ID of the first link-local IPv6 unicast address on an interface that is
        /// up, in the order GetAllNetworkInterfaces lists them. If no such address exists it throws
        /// InvalidOperationException, which CreateConnection logs and rethrows.
        /// </summary>
        private static long DetectIPv6LinkLocalScopeId()
        {
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface? ni in networkInterfaces)
            {
                if (ni.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                IPInterfaceProperties ipProps = ni.GetIPProperties();
                foreach (UnicastIPAddressInformation? addr in ipProps.UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == AddressFamily.InterNetworkV6 &&
                        addr.Address.IsIPv6LinkLocal)
                    {
                        return addr.Address.ScopeId;
                    }
                }
            }

            throw new InvalidOperationException("No IPv6 link-local interface found");
        }
        #endregion
    }
}
