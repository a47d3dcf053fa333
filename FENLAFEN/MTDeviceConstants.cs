using System;

namespace FENLAFEN
{
    /// <summary>
    /// BLEDevice.GetGattService matches characteristics by LongUuid. A service is chosen only when
    /// all four of these are present.
    /// </summary>
    internal static class MTDeviceConstants
    {
        // Windows' GUID_BLUETOOTHLE_DEVICE_INTERFACE: the BLE devices a GATT service belongs to.
        internal static readonly Guid UUID_SCRA_BLE_DEVICE_INTERFACE = new Guid("781AEE18-7733-4CE4-ADD0-91F41C67B592");

        // eDynamo programmer's manual D998200115.
        internal static readonly Guid UUID_SCRA_BLE_DEVICE_CARD_DATA = new Guid("0508E6F8-AD82-898F-F843-E3410CB60201");
        internal static readonly Guid UUID_SCRA_BLE_DEVICE_NOTIFY_DATA = new Guid("0508E6F8-AD82-898F-F843-E3410CB60202");
        internal static readonly Guid UUID_SCRA_BLE_DEVICE_READ_STATUS = new Guid("0508E6F8-AD82-898F-F843-E3410CB60203");

        // Not published in that manual: taken as the next characteristic of the same series.
        internal static readonly Guid UUID_SCRA_BLE_DEVICE_COMMAND_DATA = new Guid("0508E6F8-AD82-898F-F843-E3410CB60204");
    }
}
