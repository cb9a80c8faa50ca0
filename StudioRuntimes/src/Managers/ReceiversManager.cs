/*
 * Owns every data receiver used at runtime: the optional WiFi and USB managers, a face-capture
 * receiver and an entity-world receiver over UDP, and any plugin receivers registered later. All
 * of them go into one list that StopAllReceivers aborts and Dispose disposes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DeviceLibrary.Interfaces;
using Entities.Connection.DataTransport;
using Entities.Connection.Receivers;
using Entities.Helper;
using Entities.Persistence.Serializer;

namespace StudioRuntimes.Managers
{   
	public class ReceiversManager : IDisposable
	{
		/// <summary>
		/// Keyed by plugin ID; Dictionary.Add throws on a duplicate ID before the receiver reaches
		/// _receivers, so the two collections stay in step.
		/// </summary>
		public readonly Dictionary<int, IDataReceiver> PluginReceivers = new Dictionary<int, IDataReceiver>();
		public readonly IWiFiManager WifiManager;
		public readonly IUSBManager USBManager;
		public readonly FaceCaptureReceiver FaceCaptureReceiver;
		public readonly EntityWorldReceiver EntityWorldReceiver;
		/// <summary>
		/// Every receiver, built-in or plugin, is listed here; this list drives abort and dispose.
		/// </summary>
		readonly List<IReceiver> _receivers = new List<IReceiver>();
		bool _disposedValue;

		public ReceiversManager(IWiFiManager wifiManager, IUSBManager usbManager)
		{
			// Either manager may be null (the factories pass null where no device is used).
			WifiManager = wifiManager;
			USBManager = usbManager;

			if (WifiManager != null) _receivers.Add(WifiManager);
			if (USBManager != null) _receivers.Add(USBManager);
			FaceCaptureReceiver = new FaceCaptureReceiver(new UdpTransport());
			EntityWorldReceiver = new EntityWorldReceiver(new HeaderLZ4MessagePackDataSerializer(), new UdpTransport());
			_receivers.Add(FaceCaptureReceiver);
			_receivers.Add(EntityWorldReceiver);
		}

		public IDataReceiver AddANewPluginReceiver(int pluginID, IDataReceiver dataReceiver)
		{
			if (dataReceiver == null)
				throw new ArgumentNullException(nameof(dataReceiver));

			PluginReceivers.Add(pluginID, dataReceiver);
			_receivers.Add(dataReceiver);
			return dataReceiver;
		}

		/// <summary>
		/// Aborts one receiver at a time; if one Abort throws, the receivers after it are not
		/// aborted.
		/// </summary>
		public async Task StopAllReceivers()
		{
			foreach (var receiver in _receivers)
			{
				await receiver.Abort();
			}
		}

		#region IDisposable Support

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposedValue)
			{
				if (disposing)
				{
					// The aborts are not awaited, so receivers may be disposed below while their
					// aborts are still running.
					TaskHelper.FireAndForgetExecute(StopAllReceivers());

					foreach (var receiver in _receivers)
					{
						receiver.Dispose();
					}
				}

				// Set even when disposing is false, so a second Dispose call does nothing.
				_disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
