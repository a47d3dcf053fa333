/*
 * Holds one enumerated device interface as FindDevices fills it: its path plus setup identifiers
 * that link it to its parent.
 */
using System.Runtime.InteropServices.ComTypes;

namespace FENLAFEN.WindowsBLE
{
	internal class BLEDeviceInformation
	{
		internal string DevicePath { get; set; }



		internal string FriendlyName { get; set; }
		internal string HardwareId { get; set; }
		internal string InstanceId { get; set; }
		internal string ParentInstanceId { get; set; }
	}
}
