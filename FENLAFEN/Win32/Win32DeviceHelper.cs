/*
 * Reads strings and integers about one device out of a setupapi device-information set: its
 * interface path, registry properties and unified device properties. Each method takes the set and
 * a record already filled by the enumeration calls in Win32Device.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FENLAFEN.Win32
{
	internal static class Win32DeviceHelper
	{
		internal static string GetDevicePath(IntPtr hDevList, ref Win32Device.DeviceInterfaceData interfaceData)
		{
			uint requiredSize = 0;
			// Sizing call: with a null buffer it fails but sets requiredSize, and a size of 0
			// means there is no detail to read, so the path is null.
			Win32Device.SetupDiGetDeviceInterfaceDetail(hDevList, ref interfaceData, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero);
			if (requiredSize == 0)
			{
				return null;
			}
			IntPtr detailData = Marshal.AllocHGlobal((int)requiredSize);
			try
			{
				// SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize, then the path
				Marshal.WriteInt32(detailData, IntPtr.Size == 8 ? 8 : 6);
				if (Win32Device.SetupDiGetDeviceInterfaceDetail(hDevList, ref interfaceData, detailData, requiredSize, ref requiredSize, IntPtr.Zero))
				{
					// The path starts right after the 4-byte cbSize and is copied into a managed
					// string before the buffer is freed.
					return Marshal.PtrToStringUni(detailData + 4);
				}
			}
			finally
			{
				Marshal.FreeHGlobal(detailData);
			}
			return null;
		}

		internal static string GetDeviceRegistryProperty(IntPtr hDevList, ref Win32Device.DevInfoData deviceInfoData, Win32Device.RegistryProperty property)
		{
			byte[] buffer = new byte[1024];
			// A 1024-byte buffer holds 512 UTF-16 characters; a longer property makes the call
			// fail and the method return null.
			if (Win32Device.SetupDiGetDeviceRegistryProperty(hDevList, ref deviceInfoData, property, out _, buffer, (uint)buffer.Length, out uint requiredSize))
			{
				// requiredSize is in bytes and includes the terminator, which TrimEnd removes; a
				// multi-string such as a hardware ID list keeps its inner nulls, so A\0B\0\0
				// becomes A\0B.
				return Encoding.Unicode.GetString(buffer, 0, (int)requiredSize).TrimEnd('\0');
			}
			return null;
		}

		internal static string GetDeviceProperty(IntPtr hDevList, ref Win32Device.DevInfoData deviceInfoData, ref Win32Device.DevPropKey propertyKey)
		{
			byte[] buffer = new byte[1024];
			if (Win32Device.SetupDiGetDeviceProperty(hDevList, ref deviceInfoData, ref propertyKey, out _, buffer, (uint)buffer.Length, out uint requiredSize, 0))
			{
				return Encoding.Unicode.GetString(buffer, 0, (int)requiredSize).TrimEnd('\0');
			}
			return null;
		}

		internal static int GetDevicePropertyInt(IntPtr hDevList, ref Win32Device.DevInfoData deviceInfoData, ref Win32Device.DevPropKey propertyKey)
		{
			byte[] buffer = new byte[4];
			// Failure returns 0, the same value as a status with no flags set.
			if (Win32Device.SetupDiGetDeviceProperty(hDevList, ref deviceInfoData, ref propertyKey, out _, buffer, (uint)buffer.Length, out _, 0))
			{
				return BitConverter.ToInt32(buffer, 0);
			}
			return 0;
		}
	}
}
