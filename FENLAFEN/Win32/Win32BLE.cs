/*
 * Mirrors the GATT structures and constants of BluetoothApis.dll in managed layouts so they can be
 * marshaled to and from the native calls declared in Win32Device. Explicit layouts pin fields at
 * the native byte offsets, including unions where two fields share an offset, while sequential
 * layouts rely on default alignment matching the native headers. Service, characteristic and
 * descriptor records are read into native buffers, and the value-changed event hands back pointers
 * that the receiver reads itself.
 */
using System;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32.Win32BLE
{
	// The BluetoothApis.dll types of bthledef.h that BLEDevice uses.
	internal enum BthLeGattEventType
	{
		/// <summary>
		/// Zero selects value-change notifications for BluetoothGATTRegisterEvent, whose event
		/// parameter is then a BluetoothGattValueChangedEvent.
		/// </summary>
		CharacteristicValueChangedEvent = 0
	}

	internal enum BthLeGattDescriptorType
	{
		/// <summary>
		/// Value 2 marks the Client Characteristic Configuration descriptor, the one written to
		/// turn notifications on.
		/// </summary>
		ClientCharacteristicConfiguration = 2
	}

	// Passed as the flags of BluetoothGATTSetDescriptorValue when the plain write fails.
	internal enum BthLeGattServiceType : uint
	{
		Primary = 1
	}

	[Flags]
	internal enum BthLeGattFlag : uint
	{
		/// <summary>
		/// Bypasses the cached value and reads the characteristic from the device.
		/// </summary>
		GattFlagForceReadFromDevice = 0x04,
		/// <summary>
		/// Writes without waiting for the device's acknowledgement.
		/// </summary>
		GattFlagWriteWithoutResponse = 0x20
	}

	/// <summary>
	/// StdCall matches how BluetoothApis.dll calls back; the delegate instance has to stay
	/// referenced for as long as the registration lasts, because the garbage collector does not see
	/// the native copy.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	internal delegate void BthLeGattEventCallback(BthLeGattEventType EventType, IntPtr EventOutParameter, IntPtr Context);

	[StructLayout(LayoutKind.Explicit)]
	internal struct BthLeUuid
	{
		/// <summary>
		/// Nonzero means ShortUuid holds a 16-bit UUID, otherwise LongUuid holds the full one; both
		/// start at offset 4, so the struct is 20 bytes.
		/// </summary>
		[FieldOffset(0)] public byte IsShortUuid;
		[FieldOffset(4)] public ushort ShortUuid;
		[FieldOffset(4)] public Guid LongUuid;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct BthLeGattService
	{
		public BthLeUuid ServiceUuid;
		public ushort AttributeHandle;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct BthLeGattCharacteristic
	{
		public ushort ServiceHandle;
		public BthLeUuid CharacteristicUuid;
		public ushort AttributeHandle;
		public ushort CharacteristicValueHandle;
		public byte IsBroadcastable;
		public byte IsReadable;
		public byte IsWritable;
		public byte IsWritableWithoutResponse;
		public byte IsSignedWritable;
		public byte IsNotifiable;
		public byte IsIndicatable;
		public byte HasExtendedProperties;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct BthLeGattCharacteristicValue
	{
		public uint DataSize;
		/// <summary>
		/// Fixed 512-byte inline buffer; only the first DataSize bytes are meaningful.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
		public byte[] Data;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct BthLeGattDescriptor
	{
		public ushort ServiceHandle;
		public ushort CharacteristicHandle;
		public BthLeGattDescriptorType DescriptorType;
		public BthLeUuid DescriptorUuid;
		public ushort AttributeHandle;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct BthLeGattClientCharacteristicConfiguration
	{
		public byte IsSubscribeToNotification;
		public byte IsSubscribeToIndication;
	}

	// BTH_LE_GATT_DESCRIPTOR_VALUE: its union is 48 bytes, then DataSize and Data[1].
	[StructLayout(LayoutKind.Explicit, Size = 80)]
	internal struct BthLeGattDescriptorValue
	{
		[FieldOffset(0)] public BthLeGattDescriptorType DescriptorType;
		[FieldOffset(4)] public BthLeUuid DescriptorUuid;
		/// <summary>
		/// The union's client-configuration member: setting IsSubscribeToNotification to 1 asks the
		/// device to send notifications for the characteristic.
		/// </summary>
		[FieldOffset(24)] public BthLeGattClientCharacteristicConfiguration ClientCharacteristicConfiguration;
		/// <summary>
		/// Data[1] follows at offset 76, which is why Size is 80.
		/// </summary>
		[FieldOffset(72)] public uint DataSize;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct BluetoothGattValueChangedEvent
	{
		public ushort ChangedAttributeHandle;
		/// <summary>
		/// SIZE_T in native code, so it widens with the pointer size: 4 bytes on 32-bit, 8 on
		/// 64-bit.
		/// </summary>
		public IntPtr CharacteristicValueDataSize;
		/// <summary>
		/// Points at a native BTH_LE_GATT_CHARACTERISTIC_VALUE: DataSize and then the bytes.
		/// </summary>
		public IntPtr CharacteristicValue;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct BluetoothGattValueChangedEventRegistration
	{
		/// <summary>
		/// The native array is declared with one element, so this layout registers at most one
		/// characteristic.
		/// </summary>
		public ushort NumCharacteristics;
		public BthLeGattCharacteristic Characteristics;
	}
}
