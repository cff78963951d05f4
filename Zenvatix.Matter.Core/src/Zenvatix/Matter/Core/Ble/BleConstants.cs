using System;

namespace Zenvatix.Matter.Core.Ble
{
    /// <summary>
    /// The Matter BLE GATT service and its two characteristics (C1 for writes, C2 for indications).
    /// </summary>
    public static class BleConstants
    {
        public static readonly Guid MATTER_SERVICE_UUID = new Guid("0000FFF6-0000-1000-8000-00805F9B34FB");
        public static readonly Guid C1_WRITE_UUID = new Guid("18EE2EF5-263D-4559-959F-4F9C429F9D11");
        public static readonly Guid C2_INDICATE_UUID = new Guid("18EE2EF5-263D-4559-959F-4F9C429F9D12");
    }
}
