/*
 * Adds deferred connection on top of BLEDevice. connect with arguments saves them and calls Open
 * on a background task, and the parameterless connect reopens with whatever was last saved.
 * disconnect calls Close on the caller's thread.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FENLAFEN.Win32;

namespace FENLAFEN.WindowsBLE
{
	class MTBLEDevice : BLEDevice
	{
		internal class ConnectionSettings
		{
			public Guid ServiceGuid;
			public String DevicePath;
			public String DeviceID;
			public Action<bool> StateChangedEventHandler;
			public Action<byte[]> CardDataReceivedEventHandler;
			public Action<byte[]> NotificationReceivedEventHandler;
		}

		ConnectionSettings m_connectionSettings;
		internal static List<BLEDeviceInformation> GetDevices(Guid interfaceUUID)
		{
			return BLEDevice.FindDevices(interfaceUUID);
		}


		protected override void Dispose(bool bDisposing)
		{
			base.Dispose(bDisposing);
		}


		/// <summary>
		/// Does nothing until connect with arguments has saved settings. The result of Open is
		/// dropped, so the outcome reaches the caller only through the state handler.
		/// </summary>
		internal void connect()
		{
			if (m_connectionSettings != null)
			{
				this.Open(m_connectionSettings.ServiceGuid, m_connectionSettings.DevicePath, m_connectionSettings.DeviceID, m_connectionSettings.StateChangedEventHandler, m_connectionSettings.CardDataReceivedEventHandler, m_connectionSettings.NotificationReceivedEventHandler);
			}
		}




		/// <summary>
		/// Returns before the connection is attempted. Each call replaces the saved settings, so a
		/// later parameterless connect reuses these.
		/// </summary>
		internal void connect(Guid serviceGuid, String devicePath, String deviceID, Action<bool> stateChangedEventHandler, Action<byte[]> cardDataReceivedEventHandler, Action<byte[]> notificationReceivedEventHandler)
		{
			m_connectionSettings = new ConnectionSettings()
			{
				ServiceGuid = serviceGuid,
				DevicePath = devicePath,
				DeviceID = deviceID,
				StateChangedEventHandler = stateChangedEventHandler,
				CardDataReceivedEventHandler = cardDataReceivedEventHandler,
				NotificationReceivedEventHandler = notificationReceivedEventHandler
			};

			Task.Factory.StartNew((obj) =>
			{
				MTBLEDevice dev = obj as MTBLEDevice;
				if (dev == null) return;

				dev.connect();
			}, this);
		}

		internal void disconnect()
		{
			Close();
		}
	}
}
