// Stand-in for Plugin.BLE's abstractions: the contracts, event args, enums, exceptions and Trace the app uses.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions
{
    public enum DeviceState { Disconnected, Connecting, Connected }

    public enum ScanMode { LowPower, Balanced, LowLatency }

    public enum ConnectionInterval { Normal, High, Low }

    /// <summary>
    /// Only the manufacturer-data record type is defined in this stub, unlike Plugin.BLE, which
    /// lists every advertisement record type.
    /// </summary>
    public enum AdvertisementRecordType { ManufacturerSpecificData = 0xFF }

    /// <summary>
    /// This stub's ConnectParameters has no members, unlike Plugin.BLE's, which carries connection
    /// options such as AutoConnect; nothing here reads them.
    /// </summary>
    public struct ConnectParameters { }

    public class AdvertisementRecord
    {
        public AdvertisementRecord(AdvertisementRecordType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public AdvertisementRecordType Type { get; }
        public byte[] Data { get; }
    }

    /// <summary>Debug output: silent until TraceImplementation is set.</summary>
    public static class Trace
    {
        public static Action<string, object[]> TraceImplementation { get; set; }

        public static void Message(string format, params object[] args)
        {
            var trace = TraceImplementation;
            if (trace != null)
            {
                trace(args != null && args.Length > 0 ? string.Format(format, args) : format, args);
            }
        }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        bool IsOn { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        ScanMode ScanMode { get; set; }
        int ScanTimeout { get; set; }
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        Task StartScanningForDevicesAsync(Func<IDevice, bool> deviceFilter, CancellationToken cancellationToken = default(CancellationToken));
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default(ConnectParameters), CancellationToken cancellationToken = default(CancellationToken));
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        DeviceState State { get; }
        IList<AdvertisementRecord> AdvertisementRecords { get; }
        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken));
        Task<int> RequestMtuAsync(int requestValue);
        bool UpdateConnectionInterval(ConnectionInterval interval);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task<byte[]> ReadAsync(CancellationToken cancellationToken = default(CancellationToken));
        Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken));
        Task StartUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public string ErrorMessage { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
        }

        public Guid DeviceId { get; }
        public string DeviceName { get; }
    }
}

namespace Plugin.BLE.Abstractions.Extensions
{
    public static class ByteArrayExtensions
    {
        public static string ToHexString(this byte[] bytes)
        {
            return BitConverter.ToString(bytes);
        }
    }
}
