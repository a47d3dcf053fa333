/*
 * Finds Bluetooth LE device interfaces through the Windows SetupAPI and runs one GATT connection
 * through the Windows Bluetooth GATT functions. Open takes a device handle; GetGattService finds
 * the service that holds four known characteristics and opens a service handle;
 * RegisterGattNotificationCallback hooks value-change events; SetupCharacteristicNotification
 * writes client configuration descriptors. A false result from any step runs Close. Command writes
 * go through a locked queue that a worker task drains. StartConnectionWatcher polls the parent
 * device's node status until it reads disconnected or m_state drops, then closes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FENLAFEN.Win32;
using FENLAFEN.Win32.Win32BLE;

namespace FENLAFEN.WindowsBLE
{
	internal abstract class BLEDevice : Win32Device, IDisposable
	{
		/// <summary>
		/// Builds one record for each interface of the given interface class that has a non-blank
		/// path. A device that exposes several such interfaces yields several records that share
		/// its instance id, friendly name and hardware id. If no device of the class is present,
		/// the outer loop ends at once and the list comes back empty. The device info list is
		/// destroyed in finally, even if a helper throws.
		/// </summary>
		public static List<BLEDeviceInformation> FindDevices(Guid interfaceUUID)
		{
			List<BLEDeviceInformation> listDevices = new List<BLEDeviceInformation>();
			int devIndex = 0;

			// Call SetupDiGetClassDevsW once to retrieve a list of all devices
			IntPtr hDevList = SetupDiGetClassDevsW(ref interfaceUUID,
				null,
				IntPtr.Zero,
				DIGCF.PRESENT | DIGCF.DEVICEINTERFACE); try
			{
				Win32Device.DevInfoData deviceInfoData =
					new Win32Device.DevInfoData(); deviceInfoData.Size = (uint)Marshal.SizeOf(deviceInfoData);
				Win32Device.DeviceInterfaceData interfaceData = new DeviceInterfaceData();
				interfaceData.Size = Marshal.SizeOf(interfaceData);

				string strInstanceId = "";
				while (SetupDiEnumDeviceInfo(hDevList, (uint)devIndex, ref deviceInfoData))
				{
					// now enumerate all the devices by index
					// pass in the Device info set, index
					// and instance data
					uint requiredSize = 0;
					// requiredSize counts characters plus the terminator, so requiredSize - 1
					// leaves the terminator out. For example, a 20-character id gives requiredSize
					// 21, and 20 characters are read. The buffer is freed whether or not the call
					// succeeded.
					int DeviceInstanceIdSize = 2048;
					IntPtr DeviceInstanceId = Marshal.AllocHGlobal(DeviceInstanceIdSize);
					if (SetupDiGetDeviceInstanceId(hDevList, ref deviceInfoData, DeviceInstanceId, (uint)DeviceInstanceIdSize, ref requiredSize) == true)
					{
						if (requiredSize > 0)
						{
							strInstanceId = Marshal.PtrToStringAnsi(DeviceInstanceId, (int)requiredSize - 1);
						}
					}
					Marshal.FreeHGlobal(DeviceInstanceId);

					
					// The member index restarts at zero for each device. The inner loop ends when
					// the index passes this device's last interface of the class.
					int memberIndex = 0;
					while (SetupDiEnumDeviceInterfaces(hDevList, ref deviceInfoData, ref interfaceUUID, (uint)memberIndex, ref interfaceData))
					{
						string DevicePath = Win32DeviceHelper.GetDevicePath(hDevList, ref interfaceData);
						
						if (string.IsNullOrWhiteSpace(DevicePath) == false)
						{
							BLEDeviceInformation bleDevice = new BLEDeviceInformation();
							bleDevice.DevicePath = DevicePath;
							bleDevice.FriendlyName = Win32DeviceHelper.GetDeviceRegistryProperty(hDevList, ref deviceInfoData, RegistryProperty.SpdrpFriendlyname);
							bleDevice.HardwareId = Win32DeviceHelper.GetDeviceRegistryProperty(hDevList, ref deviceInfoData, RegistryProperty.SpdrpHardwareid);
							bleDevice.InstanceId = strInstanceId;

							// The parent instance id is what getDeviceInstanceId later matches
							// against records of the parent interface class.
							Win32Device.DevPropKey devBLEParent = Win32Device.DEVPKEY_Device_Parent_InstanceId;
							bleDevice.ParentInstanceId = Win32DeviceHelper.GetDeviceProperty(hDevList, ref deviceInfoData, ref devBLEParent);

							listDevices.Add(bleDevice);

						}

						memberIndex++;
					}

					// The device index advances until SetupDiEnumDeviceInfo runs out of devices.
					devIndex++;
				}
			}
			finally
			{
				SetupDiDestroyDeviceInfoList(hDevList);
			}
			return listDevices;
		}



		/// <summary>
		/// This is the number of one-second sleeps between status polls in StartConnectionWatcher,
		/// so 15 gives a poll about every 15 seconds. It does not limit Open.
		/// </summary>
		private const int CONNECTION_TIMEOUT_IN_SECONDS = 15;

		/// <summary>
		/// m_state turns true only when every step of Open succeeds. m_closing is set while Close
		/// runs. isConnected needs m_state true and m_closing false.
		/// </summary>
		private bool m_state;
		private String m_devicePath;
		private String m_deviceID;
		private bool m_closing;

		/// <summary>
		/// Both handles are opened on m_devicePath. The service handle is opened only after
		/// GetGattService finds a matching service, and every GATT call below uses it.
		/// </summary>
		private Microsoft.Win32.SafeHandles.SafeFileHandle m_hDevice;
		private Microsoft.Win32.SafeHandles.SafeFileHandle m_hGattService;

		private Guid m_serviceUUID;

		/// <summary>
		/// Holds the notification characteristic's attribute handle after registration succeeds.
		/// GattNotificationEventCallback compares incoming events against it, and Open treats
		/// non-zero as registered.
		/// </summary>
		private uint m_hNotificationCharacteristic = 0;
		private uint m_hCardDataCharacteristic = 0;

		private BthLeGattCharacteristic m_notificationCharacteristic;
		private BthLeGattCharacteristic m_cardDataCharacteristic;
		private BthLeGattCharacteristic m_readStatusCharacteristic;
		private BthLeGattCharacteristic m_commandDataCharacteristic;

		/// <summary>
		/// The delegate is kept in a field so the garbage collector cannot reclaim it while native
		/// code holds it as a callback.
		/// </summary>
		public BthLeGattEventCallback m_gattNotificationEventCallBack;

		/// <summary>
		/// Non-zero means a value-change registration is active. Dispose and Close unregister it
		/// and reset it to zero before closing the handles.
		/// </summary>
		private IntPtr m_hGattNotificationEvent = IntPtr.Zero;

		protected Action<bool> m_stateChangedEventHandler;
		protected Action<byte[]> m_cardDataReceivedEventHandler;
		protected Action<byte[]> m_notificationReceivedEventHandler;


		/// <summary>
		/// m_queueLock guards m_writeCommandQueue and serialises the drain tasks. m_closingLock
		/// serialises Close.
		/// </summary>
		private object m_queueLock = new object();
		private object m_closingLock = new object();
		private Queue<byte[]> m_writeCommandQueue = new Queue<byte[]>();
		




		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Releases resources the same way whatever bDisposing is. It unregisters the event before
		/// closing the service handle it was registered on, then closes the device handle. Unlike
		/// Close, it neither waits nor reports a state change.
		/// </summary>
		protected virtual void Dispose(bool bDisposing)
		{
			if (m_hGattNotificationEvent != IntPtr.Zero)
			{
				BluetoothGATTUnregisterEvent(m_hGattNotificationEvent, 0);
				m_hGattNotificationEvent = IntPtr.Zero;
			}
			if (m_hGattService != null)
			{
				if (m_hGattService.IsInvalid == false)
				{
					m_hGattService.Close();
				}
				m_hGattService = null;
			}
			if (m_hDevice != null)
			{
				if (m_hDevice.IsInvalid == false)
				{
					m_hDevice.Close();
				}
				m_hDevice = null;
			}
		}


		internal BLEDevice()
		{
	

			m_state = false;
			m_closing = false;
		}

		/// <summary>
		/// The lock makes concurrent calls run one after another. m_closing catches a nested call
		/// on the same thread, such as one from the state handler run by SetState(false), which
		/// returns true at once. The shown paths always return true.
		/// </summary>
		internal bool Close()
		{
			lock (m_closingLock)
			{
				if (m_closing)
				{
					return true;
				}
				m_closing = true;
				if (m_hGattNotificationEvent != IntPtr.Zero)
				{
					uint flags = 0;
					try
					{
						// Exceptions from unregistering are swallowed, so the handle closes below
						// still run.
						BluetoothGATTUnregisterEvent(m_hGattNotificationEvent, flags);
						Thread.Sleep(100);
					}
					catch (Exception)
					{

					}
					m_hGattNotificationEvent = IntPtr.Zero;
				}

				if (m_hGattService != null)
				{
					if (m_hGattService.IsInvalid == false)
					{
						m_hGattService.Close();
						m_hGattService = null;

						System.Threading.Thread.Sleep(500);
					}
					m_hGattService = null;
				}
				if (m_hDevice != null)
				{
					if (m_hDevice.IsInvalid == false)
					{
						m_hDevice.Close();
						m_hDevice = null;

						System.Threading.Thread.Sleep(500);
					}
					m_hDevice = null;

				}
				// The handler hears false even when Open never succeeded, because a failed Open
				// ends here.
				SetState(false);
				m_closing = false;

				GC.Collect();
			}
			return true;
		}


		/// <summary>
		/// Runs the steps in order, and each one runs only if the last succeeded: open the device,
		/// find and open the service, register the callback, enable notifications, then write the
		/// card data descriptor. Returns true only after SetState(true) has told the handler. Any
		/// false step runs Close, which reports false.
		/// </summary>
		internal bool Open(Guid serviceGuid, String devicePath, String deviceID, Action<bool> stateChangedEventHandler, Action<byte[]> cardDataReceivedEventHandler, Action<byte[]> notificationReceivedEventHandler)
		{
			bool bResult = false;
			m_serviceUUID = serviceGuid;
			       
			m_devicePath = devicePath;
	        m_deviceID = deviceID;
			
			this.m_stateChangedEventHandler = stateChangedEventHandler;
			this.m_cardDataReceivedEventHandler = cardDataReceivedEventHandler;
			this.m_notificationReceivedEventHandler = notificationReceivedEventHandler;

			try
			{
				// Open an handle to the device.
				m_hDevice = OpenFile(m_devicePath);

				// A failed CreateFile comes back as an invalid handle rather than an exception, so
				// IsInvalid is the failure check.
				if (m_hDevice.IsInvalid == false)
				{
					bResult = true;
				}

				if (bResult)
				{
					bResult = GetGattService(m_hDevice, m_deviceID);
				}

				if (bResult)
				{
					bResult = RegisterGattNotificationCallback();

					// Only a successful registration sets this handle, so notifications are
					// enabled only once the callback is in place.
					if (m_hNotificationCharacteristic != 0)
					{
						bResult = SetupCharacteristicNotification(m_notificationCharacteristic, true);
					}
				}

				if (bResult)
				{
					// The card data characteristic's descriptor is written with notifications off.
					// A failed write still fails Open.
					bResult = SetupCharacteristicNotification(m_cardDataCharacteristic, false);
				}
                
				if (bResult)
				{
					SetState(bResult);
				}
				else
				{
					// Something failed along the way.  Invalidate the device
					Close();
				}
			}

			catch (Exception)
			{
			}
			return bResult;
		}


		/// <summary>
		/// Looks up the parent instance id once, then checks up to 11 times and sleeps 5 s after
		/// each failed check up to the tenth. If the device never shows as connected, that is 11
		/// checks and about 50 s before it returns false. The first success returns true at once.
		/// </summary>
		internal bool CheckDeviceConnection()
		{
			bool result = false;
			bool check = true;
			string instanceID = getDeviceInstanceId();
			int i = 0;
			while (check)
			{
				i++;
				result = isDeviceConnected(instanceID);
				if (result == false)
				{
					if (i > 10)
					{
						check = false;
					}
					else 
					{
						Thread.Sleep(5000);
					}
				}
				else
				{
					check = false;
				}
			}
			return result;
		}
		internal void StartConnectionWatcher()
		{
			// The object is passed in as task state. Close runs after the loop whichever way it
			// ended: a disconnected status, or isConnected turning false during the sleeps.
			Task.Factory.StartNew((obj) =>
			{
				BLEDevice device = obj as BLEDevice;
				if (device == null) return;

				bool check = true;

				string instanceID = device.getDeviceInstanceId();
				while (check && isConnected())
				{
					bool result = device.isDeviceConnected(instanceID);

					if (result == false)
					{
						check = false;
					}
					else
					{
						for (int nSec = 0; nSec < CONNECTION_TIMEOUT_IN_SECONDS; nSec++)
						{
							Thread.Sleep(1000);
							if (isConnected() == false)
							{
								check = false;
								break;
							}
						}
					}
				}
				device.Close();

			}, this);
		}

		/// <summary>
		/// Reads both flags without taking a lock, so the watcher sees a Close that is in progress
		/// as a disconnection.
		/// </summary>
		internal bool isConnected()
		{

			if (m_state == false)
			{
				return false;
			}
			if (m_closing == true)
			{
				return false;
			}

			return true;
		}


		/// <summary>
		/// Runs two full enumerations. It takes the service-interface record whose path matches
		/// m_devicePath, then returns the instance id of the parent-class record whose instance id
		/// equals that record's ParentInstanceId, ignoring case. Only the first path match is
		/// tried. Returns an empty string if there is no path match or no parent.
		/// </summary>
		internal String getDeviceInstanceId()
		{
			List<BLEDeviceInformation> deviceParents = BLEDevice.FindDevices(MTDeviceConstants.UUID_SCRA_BLE_DEVICE_INTERFACE);
			
			List<BLEDeviceInformation> devs = BLEDevice.FindDevices(m_serviceUUID);

			if (devs.Count > 0)
			{
				foreach (BLEDeviceInformation dev in devs)
				{
					if (dev != null && m_devicePath.CompareTo(dev.DevicePath) == 0)
					{
						foreach (BLEDeviceInformation dParent in deviceParents)
						{
							if (dParent != null && String.Compare(dParent.InstanceId, dev.ParentInstanceId, true) == 0) return dParent.InstanceId;
						}
						break;
					}
				}
			}

			return "";
		}

		

		/// <summary>
		/// With DEVICEINTERFACE set, the instanceId passed as enumerator narrows the list to that
		/// device instance. Only index 0 is checked. The result is true only when that device
		/// exists and its node status lacks the DN_DEVICE_DISCONNECTED bit. A status with that bit
		/// set, or an empty list, gives false.
		/// </summary>
		internal bool isDeviceConnected(String instanceId)
		{
			bool retVal = false;
			Guid blueToothInterfaceGuid = MTDeviceConstants.UUID_SCRA_BLE_DEVICE_INTERFACE;

			int memberIndex = 0;
			IntPtr hDevList = FENLAFEN.Win32.Win32Device.SetupDiGetClassDevsW(ref blueToothInterfaceGuid,
			instanceId,
			IntPtr.Zero,
			(FENLAFEN.Win32.Win32Device.DIGCF.PRESENT | FENLAFEN.Win32.Win32Device.DIGCF.DEVICEINTERFACE));

			try
			{
				FENLAFEN.Win32.Win32Device.DevInfoData bluetoothDevInfoData = new FENLAFEN.Win32.Win32Device.DevInfoData();
				bluetoothDevInfoData.Size = (UInt32)Marshal.SizeOf(bluetoothDevInfoData);

				if (FENLAFEN.Win32.Win32Device.SetupDiEnumDeviceInfo(hDevList, (uint)memberIndex, ref bluetoothDevInfoData))
				{
					// Check device is still present.
					FENLAFEN.Win32.Win32Device.DevPropKey key = FENLAFEN.Win32.Win32Device.DEVPKEY_Device_Node_Status;
					if ((FENLAFEN.Win32.Win32DeviceHelper.GetDevicePropertyInt(hDevList, ref bluetoothDevInfoData, ref key) &
					DN_DEVICE_DISCONNECTED) != DN_DEVICE_DISCONNECTED)
					{
						retVal = true;
					}
				}
			}
			finally
			{
				FENLAFEN.Win32.Win32Device.SetupDiDestroyDeviceInfoList(hDevList);
			}
			return retVal;
		}

		/// <summary>
		/// Invokes the handler on the caller's thread. From Close, that happens while m_closingLock
		/// is held.
		/// </summary>
		private void SetState(bool state)
		{
			this.m_state = state;
			if (m_stateChangedEventHandler != null)
			{
				m_stateChangedEventHandler.Invoke(m_state);
			}
		}

		/// <summary>
		/// Opens an existing path for read and write with exclusive sharing. Callers must check the
		/// result for IsInvalid.
		/// </summary>
		protected Microsoft.Win32.SafeHandles.SafeFileHandle OpenFile(String path)
		{
			Microsoft.Win32.SafeHandles.SafeFileHandle h = CreateFile(path,
				FileAccess.ReadWrite,
				FileOpenMode.Exclusive,
				IntPtr.Zero,
				FileOpenMode.Existing,
				0,
				IntPtr.Zero);
			return h;
		}

		/// <summary>
		/// Both enumerations use the two-call pattern: first a zero-size query for the count, then
		/// an allocated buffer. Services are walked from last to first, so with 3 services the
		/// order is 2, 1, 0. Each match for the four UUIDs overwrites the characteristic fields.
		/// The first service that holds all four gets the service handle, and the scan stops there.
		/// </summary>
		protected bool GetGattService(Microsoft.Win32.SafeHandles.SafeFileHandle hDevice, String deviceID)
		{
			bool bRet = false;
			UInt16 ServicesBufferCount = 0;
			// The result of this size query is not checked; only the count it fills in is used.
			var hError = BluetoothGATTGetServices(hDevice, 0, IntPtr.Zero, ref ServicesBufferCount, 0);
			if (ServicesBufferCount > 0)
			{
				UInt16 ServicesCount = 0;
				BthLeGattService[] servicesBuffer = new BthLeGattService[ServicesBufferCount];

				IntPtr pSvcBuf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BthLeGattService)) * ServicesBufferCount);
				try
				{
					hError = BluetoothGATTGetServices(hDevice, ServicesBufferCount, pSvcBuf, ref ServicesCount, 0);
					if (hError == 0 && ServicesCount > 0)
					{
						for (int i = 0; i < ServicesCount; i++)
						{
							IntPtr currSvcPtr = pSvcBuf + Marshal.SizeOf(typeof(BthLeGattService)) * i;
							servicesBuffer[i] = (BthLeGattService)Marshal.PtrToStructure(currSvcPtr, typeof(BthLeGattService));
						}
					}
					if (ServicesCount > 0)
					{
						String sDevicePath = "";
						for (int i = ServicesCount - 1; i >= 0; i--)
						{
							sDevicePath = m_devicePath;
							if (string.IsNullOrEmpty(sDevicePath) == false)
							{
								UInt16 characteristicsBufferCount = 0;
								// Characteristics are queried with pointers into the native
								// service buffer, so pSvcBuf must stay allocated until the scan
								// ends, which the outer finally ensures.
								IntPtr pSvcStructAtIndex = pSvcBuf + Marshal.SizeOf(typeof(BthLeGattService)) * i;
								hError = BluetoothGATTGetCharacteristics(hDevice, pSvcStructAtIndex, 0, IntPtr.Zero, ref characteristicsBufferCount, 0);

								if (characteristicsBufferCount > 0)
								{
									BthLeGattCharacteristic[] characteristicBuffer = new BthLeGattCharacteristic[characteristicsBufferCount];

									UInt16 characteristicsCount = 0;
									IntPtr pCharBuf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BthLeGattCharacteristic)) * characteristicsBufferCount);
									try
									{
										hError = BluetoothGATTGetCharacteristics(hDevice, pSvcStructAtIndex, characteristicsBufferCount, pCharBuf, ref characteristicsCount, 0);
										if (hError == 0 && characteristicsCount > 0)
										{
											bool bNotificationFound = false;
											bool bCardDataFound = false;
											bool bCommandDataFound = false;
											bool bReadStatusFound = false;

											for (int x = 0; x < characteristicsCount; x++)
											{
												IntPtr currCharPtr = pCharBuf + Marshal.SizeOf(typeof(BthLeGattCharacteristic)) * x;
												characteristicBuffer[x] = (BthLeGattCharacteristic)Marshal.PtrToStructure(currCharPtr, typeof(BthLeGattCharacteristic));

												if (characteristicBuffer[x].CharacteristicUuid.LongUuid == MTDeviceConstants.UUID_SCRA_BLE_DEVICE_COMMAND_DATA)
												{
													m_commandDataCharacteristic = characteristicBuffer[x];
													bCommandDataFound = true;
												}
												if (characteristicBuffer[x].CharacteristicUuid.LongUuid == MTDeviceConstants.UUID_SCRA_BLE_DEVICE_CARD_DATA)
												{
													m_cardDataCharacteristic = characteristicBuffer[x];
													bCardDataFound = true;
												}
												if (characteristicBuffer[x].CharacteristicUuid.LongUuid == MTDeviceConstants.UUID_SCRA_BLE_DEVICE_NOTIFY_DATA)
												{
													m_notificationCharacteristic = characteristicBuffer[x];
													bNotificationFound = true;
												}
												if (characteristicBuffer[x].CharacteristicUuid.LongUuid == MTDeviceConstants.UUID_SCRA_BLE_DEVICE_READ_STATUS)
												{
													m_readStatusCharacteristic = characteristicBuffer[x];
													bReadStatusFound = true;
												}

											}


											if (bCommandDataFound & bCardDataFound & bNotificationFound & bReadStatusFound)
											{
												// On success, break leaves the service loop, and
												// both finally blocks free their buffers.
												m_hGattService = OpenFile(sDevicePath);

												if (checkSafeFileHandle(m_hGattService))
												{
													bRet = true;
													break;
												}
											}
										}
									}
									finally
									{
										Marshal.FreeHGlobal(pCharBuf);
									}
								}
							}
						}
					}
				}
				finally
				{
					Marshal.FreeHGlobal(pSvcBuf);
				}
			}
			return bRet;
		}

		/// <summary>
		/// Registers value-change events for the single notification characteristic on the service
		/// handle and stores the resulting registration handle and attribute handle. The context
		/// pointer is zero, so the callback receives no context. Returns false if the service
		/// handle is not usable or the call returns non-zero.
		/// </summary>
		protected bool RegisterGattNotificationCallback()
		{
			bool bRet = false;
			BthLeGattCharacteristic notificationCharacteristic = m_notificationCharacteristic;

			int regStructSize = Marshal.SizeOf(typeof(BluetoothGattValueChangedEventRegistration));
			int charStructSize = Marshal.SizeOf(typeof(BthLeGattCharacteristic));

			BluetoothGattValueChangedEventRegistration eventRegistration = new BluetoothGattValueChangedEventRegistration();

			eventRegistration.NumCharacteristics = 1;
			eventRegistration.Characteristics = notificationCharacteristic;

			IntPtr pGattContext = new IntPtr(0);
			IntPtr pGattNotificationEvent = new IntPtr(0);
			uint flags = 0;




			// The delegate must be stored in the field before registration, because the native
			// side keeps calling it afterwards.
			m_gattNotificationEventCallBack =  this.GattNotificationEventCallback;


			if (checkSafeFileHandle(m_hGattService))
			{
				uint hr = BluetoothGATTRegisterEvent(m_hGattService,
					BthLeGattEventType.CharacteristicValueChangedEvent,
					ref eventRegistration,
					m_gattNotificationEventCallBack,
					pGattContext,
					ref pGattNotificationEvent,
					flags);

				if (hr == 0)
				{
					m_hGattNotificationEvent = pGattNotificationEvent;
					m_hNotificationCharacteristic = notificationCharacteristic.AttributeHandle;
					bRet = true;
				}
				else
				{
					uint errCode = (uint)Marshal.GetLastWin32Error();
				}
			}

			return bRet;
		}






		/// <summary>
		/// Copies the characteristic into native memory and fetches its client characteristic
		/// configuration descriptors with the two-call pattern. On the first descriptor it sets
		/// notification to enable and indication off. If the write with flags 0 fails, it is
		/// retried once with the flags shown. Returns true only when a write returns zero.
		/// </summary>
		protected bool SetupCharacteristicNotification(BthLeGattCharacteristic characteristic, bool enable)
		{
			bool bRet = false;
			ushort descriptorBufferCount = 0;
			IntPtr nPtr = new IntPtr(0);
			IntPtr currCharPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BthLeGattCharacteristic)));

			

			Marshal.StructureToPtr(characteristic, currCharPtr, false);

			if (checkSafeFileHandle(m_hGattService))
			{
				uint hr = BluetoothGATTGetDescriptors(m_hGattService,
					currCharPtr,
					0,
					nPtr,
					ref descriptorBufferCount,
					(uint)BthLeGattDescriptorType.ClientCharacteristicConfiguration);

				if (descriptorBufferCount > 0)
				{
					BthLeGattDescriptor[] descriptorBuf = new BthLeGattDescriptor[descriptorBufferCount];

					IntPtr descriptorBufPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BthLeGattDescriptor)) * descriptorBufferCount); ;
					ushort updatedDescriptorCount = 0;
					hr = BluetoothGATTGetDescriptors(m_hGattService,
						currCharPtr,
						descriptorBufferCount,
						descriptorBufPtr,
						ref updatedDescriptorCount,
						(uint)BthLeGattDescriptorType.ClientCharacteristicConfiguration);

					if (updatedDescriptorCount > 0)
					{
						descriptorBuf[0] = (BthLeGattDescriptor)Marshal.PtrToStructure(descriptorBufPtr, typeof(BthLeGattDescriptor));

						BthLeGattDescriptorValue descriptorValueBuf = new BthLeGattDescriptorValue();

						descriptorValueBuf.DescriptorType = BthLeGattDescriptorType.ClientCharacteristicConfiguration;
						descriptorValueBuf.ClientCharacteristicConfiguration.IsSubscribeToNotification = (byte)(enable ? 1 : 0);
						descriptorValueBuf.ClientCharacteristicConfiguration.IsSubscribeToIndication = 0;

						hr = BluetoothGATTSetDescriptorValue(m_hGattService, ref descriptorBuf[0], ref descriptorValueBuf, 0);
						if (hr != 0)
						{
							hr = BluetoothGATTSetDescriptorValue(m_hGattService, ref descriptorBuf[0], ref descriptorValueBuf, (uint)BthLeGattServiceType.Primary);
						}
						if (hr == 0)
						{
							bRet = true;
						}
					}
					Marshal.FreeHGlobal(descriptorBufPtr);
				}
			}
			Marshal.FreeHGlobal(currCharPtr);
			return bRet;
		}

		/// <summary>
		/// The force-read flag makes the stack read from the device rather than its cache. The
		/// first call only sizes the buffer, and the value's DataSize decides how many bytes are
		/// copied out. Returns null when the service handle is unusable or the reported size is
		/// zero.
		/// </summary>
		public byte[] ReadCharacteristicValue(BthLeGattCharacteristic characteristic)
		{
			byte[] bRet = null;

			UInt16 charValueDataSize = 0;
			IntPtr nPtr = new IntPtr(0);
			
			IntPtr currCharPtr = Marshal.AllocHGlobal(Marshal.SizeOf(characteristic));

			Marshal.StructureToPtr(characteristic, currCharPtr, false);

			if (checkSafeFileHandle(m_hGattService))
			{
				uint hr = BluetoothGATTGetCharacteristicValue(m_hGattService,
				currCharPtr,
				0,
				nPtr,
				ref charValueDataSize,
				(uint)(BthLeGattFlag.GattFlagForceReadFromDevice));

				if (charValueDataSize > 0)
				{

					IntPtr charValuesBuffer = Marshal.AllocHGlobal(charValueDataSize);
					try
					{
						UInt16 charValueDataSize2 = 0;

						hr = BluetoothGATTGetCharacteristicValue(m_hGattService,
																currCharPtr,
																charValueDataSize,
																charValuesBuffer,
																ref charValueDataSize2,
																(uint)(BthLeGattFlag.GattFlagForceReadFromDevice));

						BthLeGattCharacteristicValue currentCharValue = (BthLeGattCharacteristicValue)Marshal.PtrToStructure(charValuesBuffer, typeof(BthLeGattCharacteristicValue));

						UInt16 dataSize = (UInt16)currentCharValue.DataSize;

						bRet = new byte[dataSize];
						Array.Copy(currentCharValue.Data, 0, bRet, 0, dataSize);	
					}
					finally
					{
						Marshal.FreeHGlobal(charValuesBuffer);
					}
				}
			}
			Marshal.FreeHGlobal(currCharPtr);
			return bRet;
		}


		/// <summary>
		/// The data is cloned so the caller may reuse its array. Each call starts a drain task, and
		/// the tasks take turns on m_queueLock. One task may send several commands queued by
		/// earlier calls, and later tasks then find the queue empty. Writes keep FIFO order.
		/// Returns true whatever the writes do.
		/// </summary>
		public bool QueueWriteCommandCharacteristicValue(byte[] data)
		{
			lock (m_queueLock)
			{
				m_writeCommandQueue.Enqueue((byte[])data.Clone());

				DoWriteCommandQueue();
			}
			return true;
		}
		
		public void DoWriteCommandQueue()
		{
			Task.Factory.StartNew(()=>
			{
				lock (m_queueLock)
				{
					while (m_writeCommandQueue.Count > 0)
					{
						byte[] data = m_writeCommandQueue.Dequeue();
						WriteCharacteristicValue(m_commandDataCharacteristic, data);
					}
				}
			});
		}	
		
		private bool checkSafeFileHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
		{
			if (handle == null || handle.IsClosed || handle.IsInvalid)
			{
				return false;
			}
			return true;
		}


		/// <summary>
		/// Builds the native value as a 4-byte length followed by the bytes. For example, 3 bytes
		/// make a 7-byte buffer whose first 4 bytes hold 3. The value is written without response,
		/// and a successful write pauses 100 ms, which spaces out queued commands. Returns false
		/// for null or empty data, an unusable handle or a non-zero result.
		/// </summary>
		public bool WriteCharacteristicValue(BthLeGattCharacteristic characteristic, byte[] data)
		{
			bool bRet = false;

			if ((data != null) && (data.Length > 0))
			{
				int dataSize = data.Length; 

				IntPtr charValueBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(System.UInt32)) + dataSize);
				try
				{
					Marshal.WriteInt32(charValueBuffer, dataSize);

					IntPtr pData = charValueBuffer + Marshal.SizeOf(typeof(System.UInt32));
					Marshal.Copy(data, 0, pData, dataSize);

					// A local copy keeps a Close that nulls the field between the check and the
					// call from passing null to the call.
					SafeFileHandle hGattService = m_hGattService;
					if (checkSafeFileHandle(hGattService))
					{
						uint nResult = BluetoothGATTSetCharacteristicValue(hGattService,
							ref characteristic,
							charValueBuffer,
							0,
							(uint)(BthLeGattFlag.GattFlagWriteWithoutResponse));
						if (nResult == 0)
						{
							bRet =  true;
							Thread.Sleep(100);
						}
					}
				}
				finally
				{
					Marshal.FreeHGlobal(charValueBuffer);
				}

			}
			return bRet;
		}

		public byte[] ReadCardData()
		{
			return ReadCharacteristicValue(m_cardDataCharacteristic);
		}

		public byte[] ReadCommandData()
		{
			return ReadCharacteristicValue(m_commandDataCharacteristic);
		}

		/// <summary>
		/// Status writes go straight to the device, while WriteData below goes through the command
		/// queue.
		/// </summary>
		public bool WriteStatus(byte[] data)
		{
			return WriteCharacteristicValue(m_readStatusCharacteristic, data);
		}

		public bool WriteData(byte[] data)
		{
			return QueueWriteCommandCharacteristicValue(data);
		}

		protected void HandleDeviceRemoved()
		{

		}

		/// <summary>
		/// Runs on whatever thread the Bluetooth stack calls back on. The size pointer is only
		/// tested for non-zero; the bytes come from the Data member of the marshalled value. The
		/// handler is skipped for null or empty data.
		/// </summary>
		protected void NotificationCharacteristicValueChanged(IntPtr dataValueSize, IntPtr lpDataValue)
		{
			if (dataValueSize != IntPtr.Zero)
			{
				if (lpDataValue != IntPtr.Zero)
				{
					BthLeGattCharacteristicValue value = (BthLeGattCharacteristicValue)Marshal.PtrToStructure(lpDataValue, typeof(BthLeGattCharacteristicValue));
					byte[] data = value.Data;

					if (m_notificationReceivedEventHandler != null && data != null && data.Length > 0)
					{
						m_notificationReceivedEventHandler.Invoke(data);
					}
				}
			}
		}

		/// <summary>
		/// Only value-changed events whose attribute handle matches the notification characteristic
		/// reach the notification handler; every other event is ignored.
		/// </summary>
		internal void GattNotificationEventCallback(BthLeGattEventType nEventType, IntPtr lpEventOutParameter, IntPtr lpContext)
		{
			switch (nEventType)
			{
				case BthLeGattEventType.CharacteristicValueChangedEvent:
					{
						BluetoothGattValueChangedEvent eventOut = (BluetoothGattValueChangedEvent)Marshal.PtrToStructure(lpEventOutParameter, typeof(BluetoothGattValueChangedEvent));

						if (eventOut.ChangedAttributeHandle == m_hNotificationCharacteristic)
						{
							NotificationCharacteristicValueChanged(eventOut.CharacteristicValueDataSize, eventOut.CharacteristicValue);
						}
					}
					break;
				default:
					break;
			}
		}
	}
}
