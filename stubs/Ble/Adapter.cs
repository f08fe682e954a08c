// Stand-in for Plugin.BLE's entry point, adapter, service and characteristic, working over the simulated garments.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Xamarin.Forms;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new BluetoothLE();
    }

    class BluetoothLE : IBluetoothLE
    {
        /// <summary>
        /// Always true in this stub, where Plugin.BLE reports whether the phone's Bluetooth is
        /// actually on.
        /// </summary>
        public bool IsOn { get { return true; } }
        public IAdapter Adapter { get; } = new Adapter();
    }

    class Adapter : IAdapter
    {
        CancellationTokenSource _scan;

        public ScanMode ScanMode { get; set; }
        public int ScanTimeout { get; set; } = 10000;
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        /// <summary>
        /// Runs for ScanTimeout ms or until stopped (ends normally) or cancelled (ends cancelled). Each garment in
        /// range is offered to the filter once, 200 ms plus 150 ms per place in the list after the start, or when
        /// it comes into range later.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Func<IDevice, bool> deviceFilter, CancellationToken cancellationToken = default(CancellationToken))
        {
            _scan?.Cancel();
            var scan = _scan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var seen = new System.Collections.Generic.List<Garment>();
            var start = DateTime.UtcNow;
            try
            {
                while ((DateTime.UtcNow - start).TotalMilliseconds < ScanTimeout)
                {
                    await Task.Delay(50, scan.Token);
                    var elapsed = (DateTime.UtcNow - start).TotalMilliseconds;
                    var garments = GarmentSimulator.Garments;
                    for (var i = 0; i < garments.Count; i++)
                    {
                        var g = garments[i];
                        if (!g.Reachable || seen.Contains(g) || elapsed < 200 + 150 * i) continue;
                        seen.Add(g);
                        if (deviceFilter != null && !deviceFilter(g)) continue;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (!scan.IsCancellationRequested) DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = g });
                        });
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Stopped by StopScanningForDevicesAsync or a newer scan.
            }
            finally
            {
                if (_scan == scan) _scan = null;
            }
        }

        public async Task StopScanningForDevicesAsync()
        {
            _scan?.Cancel();
            await Task.Yield();
        }

        /// <summary>Completes once the garment is switched on and in range; until then only cancelling ends it.</summary>
        public async Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default(ConnectParameters), CancellationToken cancellationToken = default(CancellationToken))
        {
            // The connect parameters are ignored here, where Plugin.BLE passes them to the
            // platform's connect call.
            var g = device as Garment;
            // A null device fails here with a NullReferenceException from device.Id, unlike
            // Plugin.BLE, which throws ArgumentNullException.
            if (g == null) throw new DeviceConnectionException(device.Id, device.Name, "Not a device of this adapter.");
            if (g.State == DeviceState.Connected) return;
            g.State = DeviceState.Connecting;
            try
            {
                do
                {
                    await Task.Delay(100, cancellationToken);
                } while (!g.Reachable);
            }
            catch
            {
                g.State = DeviceState.Disconnected;
                throw;
            }
            g.State = DeviceState.Connected;
        }

        public async Task DisconnectDeviceAsync(IDevice device)
        {
            await Task.Yield();
            (device as Garment)?.Disconnect();
        }

        internal void RaiseConnectionLost(Garment g)
        {
            Device.BeginInvokeOnMainThread(() =>
                DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = g, ErrorMessage = "Connection lost." }));
        }
    }

    class Service : IService
    {
        readonly Garment _garment;

        public Service(Garment garment)
        {
            _garment = garment;
        }

        public async Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            await Task.Yield();
            if (_garment.State != DeviceState.Connected || Array.IndexOf(Garment.Characteristics, id) < 0) return null;
            var c = new Characteristic(_garment, id);
            _garment.Live.Add(c);
            return c;
        }
    }

    /// <summary>One characteristic of the current connection; it stops working when the link goes.</summary>
    class Characteristic : ICharacteristic
    {
        readonly Garment _garment;
        internal readonly Guid Uuid;
        internal bool Notifying;

        public Characteristic(Garment garment, Guid uuid)
        {
            _garment = garment;
            Uuid = uuid;
        }

        public byte[] Value { get; private set; } = new byte[0];
        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public async Task<byte[]> ReadAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            await Link();
            return Value = _garment.Read(Uuid);
        }

        public async Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The cancellation token is ignored, the write type is never checked, and the result
            // is always true, where Plugin.BLE returns the platform's write result.
            await Link();
            _garment.Write(Uuid, data);
            return true;
        }

        public async Task StartUpdatesAsync()
        {
            await Link();
            Notifying = true;
        }

        internal void Update(byte[] value)
        {
            Value = value;
            ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
        }

        async Task Link()
        {
            await Task.Yield();
            if (!_garment.Live.Contains(this)) throw new InvalidOperationException("Device is not connected.");
        }
    }
}
