/*
 * Represents a Bluetooth LE peer as an EndPoint keyed by a 64-bit device address. Two instances
 * are equal exactly when their addresses match, and the hash comes from that same address, so
 * equal endpoints collide as dictionary keys.
 */
using System.Net;
using System.Net.Sockets;

namespace Zenvatix.Matter.Core.Pase.Connection.Transport
{
    public class BleEndPoint : EndPoint
    {
        private readonly ulong _deviceAddress;

        public BleEndPoint(ulong deviceAddress)
        {
            _deviceAddress = deviceAddress;
        }

        public ulong DeviceAddress => _deviceAddress;

        public override AddressFamily AddressFamily => AddressFamily.Unspecified; // BLE doesn't have an address family

        public override string ToString()
        {
            // Prints the address in decimal, for example BLE:255 for address 0xFF.
            return $"BLE:{DeviceAddress}";
        }

        public override bool Equals(object comparand)
        {
            var other = comparand as BleEndPoint;
            return other != null && other.DeviceAddress == DeviceAddress;
        }

        public override int GetHashCode()
        {
            return DeviceAddress.GetHashCode();
        }
    }
}
