/*
 * Declares the native calls and constants that find BLE devices and talk GATT to them.
 * setupapi.dll enumerates device-information sets for an interface class, yielding device-info and
 * interface records whose paths and properties Win32DeviceHelper reads. CreateFile opens such a
 * path, and the resulting handle feeds the BluetoothApis calls that list services, characteristics
 * and descriptors, read and write values and register for change events. Device-info sets are
 * freed with SetupDiDestroyDeviceInfoList, while file handles close through SafeFileHandle.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using FENLAFEN.Win32.Win32BLE;

namespace FENLAFEN.Win32
{
	// setupapi.dll, kernel32.dll and BluetoothApis.dll, as Windows declares them: these exist only on Windows.
	internal class Win32Device
	{
		/// <summary>
		/// Bit of the device node status, read through DEVPKEY_Device_Node_Status, that is set when
		/// the device is disconnected; test it with a bitwise AND.
		/// </summary>
		internal const int DN_DEVICE_DISCONNECTED = 0x02000000;

		[Flags]
		internal enum DIGCF : uint
		{
			/// <summary>
			/// Only devices currently present in the system.
			/// </summary>
			PRESENT = 0x02,
			/// <summary>
			/// The class GUID passed to SetupDiGetClassDevsW then names a device interface class,
			/// not a setup class.
			/// </summary>
			DEVICEINTERFACE = 0x10
		}

		internal enum RegistryProperty : uint
		{
			SpdrpHardwareid = 0x01,
			SpdrpFriendlyname = 0x0C
		}

		[Flags]
		internal enum FileAccess : uint
		{
			/// <summary>
			/// GENERIC_READ combined with GENERIC_WRITE.
			/// </summary>
			ReadWrite = 0xC0000000
		}

		// Share mode and creation disposition of CreateFile.
		internal enum FileOpenMode : uint
		{
			/// <summary>
			/// Share mode 0 lets no other open share the handle, so a second open of the same
			/// device fails until this handle closes.
			/// </summary>
			Exclusive = 0,
			/// <summary>
			/// OPEN_EXISTING: fail rather than create when the path does not exist.
			/// </summary>
			Existing = 3
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct DevInfoData
		{
			/// <summary>
			/// Must be set to Marshal.SizeOf of this struct before any call that fills it: 32 on
			/// 64-bit, 28 on 32-bit, because Reserved is pointer-sized.
			/// </summary>
			public uint Size;
			public Guid ClassGuid;
			public uint DevInst;
			public IntPtr Reserved;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct DeviceInterfaceData
		{
			/// <summary>
			/// Set like DevInfoData.Size: 32 on 64-bit, 28 on 32-bit.
			/// </summary>
			public int Size;
			public Guid InterfaceClassGuid;
			public int Flags;
			public IntPtr Reserved;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct DevPropKey
		{
			public Guid fmtid;
			public uint pid;

			/// <summary>
			/// Parses the format ID from its string form; an ill-formed string makes the Guid
			/// constructor throw FormatException.
			/// </summary>
			public DevPropKey(string fmtid, uint pid)
			{
				this.fmtid = new Guid(fmtid);
				this.pid = pid;
			}
		}

		/// <summary>
		/// Both keys share one property set and are told apart by pid: 2 is the node status flags,
		/// 8 the parent's instance ID.
		/// </summary>
		internal static readonly DevPropKey DEVPKEY_Device_Node_Status = new DevPropKey("4340A6C5-93FA-4706-972C-7B648008A5A7", 2);
		internal static readonly DevPropKey DEVPKEY_Device_Parent_InstanceId = new DevPropKey("4340A6C5-93FA-4706-972C-7B648008A5A7", 8);

		/// <summary>
		/// Returns INVALID_HANDLE_VALUE on failure; a valid set stays allocated until
		/// SetupDiDestroyDeviceInfoList.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		internal static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, string enumerator, IntPtr hwndParent, DIGCF flags);

		/// <summary>
		/// Returns false once memberIndex passes the last device, so enumeration counts up from 0
		/// until it fails.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref DevInfoData deviceInfoData);

		/// <summary>
		/// ANSI variant into a raw buffer: the ID comes back as single-byte characters, and
		/// requiredSize counts them including the terminator.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "SetupDiGetDeviceInstanceIdA")]
		internal static extern bool SetupDiGetDeviceInstanceId(IntPtr deviceInfoSet, ref DevInfoData deviceInfoData, IntPtr deviceInstanceId, uint deviceInstanceIdSize, ref uint requiredSize);

		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, ref DevInfoData deviceInfoData, ref Guid interfaceClassGuid, uint memberIndex, ref DeviceInterfaceData deviceInterfaceData);

		/// <summary>
		/// Called twice: first with a null buffer to learn requiredSize, then with a buffer of that
		/// size.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceInterfaceDetailW")]
		internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref DeviceInterfaceData deviceInterfaceData, IntPtr deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, ref uint requiredSize, IntPtr deviceInfoData);

		[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceRegistryPropertyW")]
		internal static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref DevInfoData deviceInfoData, RegistryProperty property, out uint propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize);

		[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDevicePropertyW")]
		internal static extern bool SetupDiGetDeviceProperty(IntPtr deviceInfoSet, ref DevInfoData deviceInfoData, ref DevPropKey propertyKey, out uint propertyType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize, uint flags);

		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

		/// <summary>
		/// On failure the returned SafeFileHandle is invalid rather than null; check IsInvalid and
		/// Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
		internal static extern SafeFileHandle CreateFile(string fileName, FileAccess desiredAccess, FileOpenMode shareMode, IntPtr securityAttributes, FileOpenMode creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		/// <summary>
		/// The GATT calls return an HRESULT that is 0 on success; given a zero count and a null
		/// buffer, they report the needed count in the ref argument.
		/// </summary>
		[DllImport("BluetoothApis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetServices(SafeFileHandle hDevice, ushort servicesBufferCount, IntPtr servicesBuffer, ref ushort servicesBufferActual, uint flags);

		[DllImport("BluetoothApis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetCharacteristics(SafeFileHandle hDevice, IntPtr service, ushort characteristicsBufferCount, IntPtr characteristicsBuffer, ref ushort characteristicsBufferActual, uint flags);

		[DllImport("BluetoothApis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetDescriptors(SafeFileHandle hDevice, IntPtr characteristic, ushort descriptorsBufferCount, IntPtr descriptorsBuffer, ref ushort descriptorsBufferActual, uint flags);

		[DllImport("BluetoothApis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTSetDescriptorValue(SafeFileHandle hDevice, ref BthLeGattDescriptor descriptor, ref BthLeGattDescriptorValue descriptorValue, uint flags);

		/// <summary>
		/// characteristic points at a native BthLeGattCharacteristic record; the value buffer
		/// receives a BthLeGattCharacteristicValue header followed by the data.
		/// </summary>
		[DllImport("BluetoothApis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetCharacteristicValue(SafeFileHandle hDevice, IntPtr characteristic, uint characteristicValueDataSize, IntPtr characteristicValue, ref ushort characteristicValueSizeRequired, uint flags);

		/// <summary>
		/// reliableWriteContext 0 writes outside any reliable-write transaction; flags can carry
		/// BthLeGattFlag values.
		/// </summary>
		[DllImport("BluetoothApis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTSetCharacteristicValue(SafeFileHandle hDevice, ref BthLeGattCharacteristic characteristic, IntPtr characteristicValue, ulong reliableWriteContext, uint flags);

		/// <summary>
		/// pEventHandle receives the handle that BluetoothGATTUnregisterEvent later needs, and
		/// callbackContext comes back unchanged as the callback's Context.
		/// </summary>
		[DllImport("BluetoothApis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTRegisterEvent(SafeFileHandle hService, BthLeGattEventType eventType, ref BluetoothGattValueChangedEventRegistration eventParameterIn, BthLeGattEventCallback callback, IntPtr callbackContext, ref IntPtr pEventHandle, uint flags);

		[DllImport("BluetoothApis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTUnregisterEvent(IntPtr eventHandle, uint flags);
	}
}
