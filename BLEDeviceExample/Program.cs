using System;
using System.Collections.Generic;
using FENLAFEN;
using FENLAFEN.WindowsBLE;

namespace BLEDeviceExample
{
    // Finds BLE readers, connects the first, prints card data and notifications as they arrive and disconnects on Enter.
    // Windows only: setupapi.dll and BluetoothApis.dll do not exist elsewhere.
    class Program
    {
        // The reader's GATT service: not published in the eDynamo manual, taken as the base of its characteristics' series.
        static readonly Guid ServiceGuid = new Guid("0508E6F8-AD82-898F-F843-E3410CB60200");

        /// <summary>
        /// Returns 1 when the Windows DLLs are missing or no reader is found, and 0 after a
        /// disconnect.
        /// </summary>
        static int Main(string[] args)
        {
            List<BLEDeviceInformation> devices;
            try
            {
                devices = MTBLEDevice.GetDevices(ServiceGuid);
            }
            catch (DllNotFoundException e)
            {
                Console.WriteLine("Windows Bluetooth LE is not available here: " + e.Message);
                return 1;
            }
            if (devices.Count == 0)
            {
                Console.WriteLine("No BLE reader found.");
                return 1;
            }
            foreach (BLEDeviceInformation info in devices)
                Console.WriteLine("Found " + info.FriendlyName + " " + info.DevicePath);

            MTBLEDevice device = new MTBLEDevice();
            // Only the first reader found is connected. Its path and instance id come from the
            // same enumeration.
            device.connect(ServiceGuid, devices[0].DevicePath, devices[0].InstanceId,
                connected => Console.WriteLine(connected ? "Connected" : "Disconnected"),
                cardData => Console.WriteLine("Card data: " + MTParser.getHexString(cardData)),
                notification =>
                {
                    Console.WriteLine("Notification: " + MTParser.getHexString(notification));
                    // Every notification starts its own read of the card data, through the device
                    // captured above.
                    Console.WriteLine("Card data: " + MTParser.getHexString(device.ReadCardData()));
                });
            Console.WriteLine("Press Enter to disconnect.");
            Console.ReadLine();
            device.disconnect();
            return 0;
        }
    }
}
