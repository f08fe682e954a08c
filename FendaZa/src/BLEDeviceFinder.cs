/*
 * Finds, connects to and disconnects from supported Bluetooth LE devices through one shared
 * instance wrapping the platform adapter. StartSearchForDevicesAsync loads the known device ids
 * and the supported names, then scans with a filter that keeps only devices whose name exactly
 * matches one of those names. Each discovery reaches _adapter_DeviceDiscovered, which parses the
 * manufacturer record and raises DeviceListUpdate with bonding, known-device and name details.
 * ConnectToDeviceThrows connects within a time limit, tunes the link and hands the device to
 * BLEDevice.CreateBLEDeviceThrows. The discovery handler reads _knownDevices, which only the
 * search method fills.
 */
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Extensions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FendaZa
{
    class BLEDeviceFinder
    {
        /// <summary>
        /// Carries one discovery to DeviceListUpdate subscribers: the raw event, whether the device
        /// advertises open bonding, whether its id is among the stored known devices, and the name
        /// read from its manufacturer data.
        /// </summary>
        public class DeviceListUpdateArgs : EventArgs
        {
            public DeviceListUpdateArgs(DeviceEventArgs deviceEvent, bool openConnect, bool knownDevice, string personalName)
            {
                Args = deviceEvent;
                OpenBonding = openConnect;
                KnownDevice = knownDevice;
                PersonalName = personalName;
            }

            public DeviceEventArgs Args { get; set; }
            public bool OpenBonding { get; set; }
            public bool KnownDevice { get; set; }
            public string PersonalName { get; set; }
        }

        /// <summary>
        /// Created eagerly when the type is first used, so the constructor and its DeviceDiscovered
        /// subscription run only once.
        /// </summary>
        private static BLEDeviceFinder _defaultInstance = new BLEDeviceFinder();
        public static BLEDeviceFinder Instance { get { return _defaultInstance; } }

        private IBluetoothLE _bluetooth;
        private IAdapter _adapter;

        private List<Guid> _knownDevices;

        // Adapter Events
        public event EventHandler<DeviceListUpdateArgs> DeviceListUpdate;
        /// <summary>
        /// Subscriptions pass straight through to the adapter, so handlers receive the adapter's
        /// own sender and arguments.
        /// </summary>
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost
        {
            add { _adapter.DeviceConnectionLost += value; }
            remove { _adapter.DeviceConnectionLost -= value; }
        }



        private BLEDeviceFinder()
        {
            _bluetooth = CrossBluetoothLE.Current;
            _adapter = _bluetooth.Adapter;

            _adapter.DeviceDiscovered += _adapter_DeviceDiscovered;
        }

        // Very important to call this function (or connect will throw an exception)
        public async Task StartSearchForDevicesAsync(CancellationToken cancellationToken)
        {
            // The adapter stops scanning on its own after 15000 milliseconds unless it is stopped
            // or cancelled sooner.
            _adapter.ScanMode = ScanMode.LowLatency;
            _adapter.ScanTimeout = 15000;

            _knownDevices = AppProps.GetKnownDevices();

            Trace.Message("Found known devies " + _knownDevices.Count);

            var supportedDeviceNames = DeviceInfo.GetSupportedDeviceNames();


            Trace.Message("Found " + supportedDeviceNames.Count + " supported devices.");

            // The filter rejects null and unnamed devices and keeps a device only when its name
            // equals a supported name by ordinal, case-sensitive comparison, so a name that
            // differs only in letter case is dropped.
            await _adapter.StartScanningForDevicesAsync((d) =>
            {
                if (d == null)
                    return false;
                if (d.Name == null)
                    return false;
                if (!supportedDeviceNames.Exists((s) => { return s.Equals(d.Name); }))
                    return false;

                return true;
            }, cancellationToken);
        }

        public async Task StopSearchingForDevicesAsync()
        {
            await _adapter.StopScanningForDevicesAsync();
        }


        private void _adapter_DeviceDiscovered(object sender, DeviceEventArgs e)
        {
            Trace.Message("Found device " + e.Device.Name);
            // Only manufacturer-specific records are used, so a device with none raises no event,
            // and one with several valid records raises one event for each.
            foreach (var ar in e.Device.AdvertisementRecords)
            {
                if (ar.Type == AdvertisementRecordType.ManufacturerSpecificData)
                {
                    // Such a record must hold exactly 20 bytes, with byte 2 as the bonding field
                    // and bytes 3 to 18 as the name. Any other length returns at once, so later
                    // records of this device are not examined.
                    if (ar.Data.Length != 20)
                        return;

                    bool openBondingDevice = false;
                    bool knownDevice = false;
                    string personalName = "Default";

                    // Each of the 16 bytes becomes one char, and no trimming is done here, so a
                    // shorter name keeps its trailing bytes in the string.
                    char[] personalNameChar = new char[16];
                    Array.Copy(ar.Data, 3, personalNameChar, 0, personalNameChar.Length);
                    personalName = new string(personalNameChar);

                    // bonding open protocol field is manual bonding (1)
                    if (ar.Data[2] == 1)
                    {
                        Trace.Message("Found device with open bonding");
                        openBondingDevice = true;
                    }

                    if (_knownDevices.Contains(e.Device.Id))
                    {
                        Trace.Message("Found device we are already paired to");
                        knownDevice = true;
                    }
                     
                    // Raised once per qualifying record, from inside the adapter's discovery
                    // callback.
                    DeviceListUpdate.Invoke(this, new DeviceListUpdateArgs(e, openBondingDevice, knownDevice, personalName));
                }
            }
        }

        


        public async Task<BLEDevice> ConnectToDeviceThrows(IDevice device, DeviceInfo dbDevice)
        {
            CancellationTokenSource ts = new CancellationTokenSource();

            // A fresh token source per call lets the timeout below cancel only this connect
            // attempt.
            Task connectTask = _adapter.ConnectToDeviceAsync(device, connectParameters: new ConnectParameters(), cancellationToken: ts.Token);
            
            // The connect call is cancelled on timeout. A connect that ended within the limit is
            // awaited, so its failure surfaces here.
            if (await Task.WhenAny(connectTask, Task.Delay(10000)) != connectTask)
            {
                ts.Cancel();
                throw new TimeoutException("Connection to device timed out");
            }
            await connectTask;

            // Once the link is up, an MTU of 131 is requested and a high connection-interval
            // priority is set, both before the device wrapper is built.
            await device.RequestMtuAsync(131);
            device.UpdateConnectionInterval(ConnectionInterval.High);

            // The model-specific wrapper is built last, and any of its failures propagate to the
            // caller.
            return await BLEDevice.CreateBLEDeviceThrows(device, dbDevice);
        }


        public async Task DisconnectFromDevice(IDevice device)
        {
            // Devices that are not in the Connected state are left alone. Failures while
            // disconnecting are only traced, so this method does not throw for them.
            if (device.State == DeviceState.Connected)
            {
                try
                {
                    await _adapter.DisconnectDeviceAsync(device);
                }
                catch (Exception e)
                {
                    Trace.Message("Disconnect from device failed: " + e.Message);
                }
            }
        }


        public bool IsBluetoothEnabled()
        {
            return _bluetooth.IsOn;
        }

    }
}
