// Stand-in for a Plugin.BLE device: a simulated LW-0 garment that answers the LW-0 service in memory.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Extensions;
using Xamarin.Forms;

namespace Plugin.BLE
{
    /// <summary>
    /// One garment: the public fields come from devices.json; the rest is its memory (paired apps, tables,
    /// flash, firmware image) for the life of the process.
    /// </summary>
    class Garment : IDevice
    {
        static readonly Guid ServiceUuid = new Guid("00005AB000001000800000805F9B34FB"),
            LockUuid = new Guid("FB5B3173B871447F8E84AB22F17879E3"),
            OptionsUuid = new Guid("E3C93A48E4254679BA414CDEBF487EEF"),
            BrightnessUuid = new Guid("0000EC0500001000800000805F9B34FB"),
            NameUuid = new Guid("A1056DD9957245A6949CFFF9D66E4995"),
            BatteryUuid = new Guid("81D71A30D5C1442280855618FC0AED27"),
            PlaylistUuid = new Guid("0000220900001000800000805F9B34FB"),
            FileSystemUuid = new Guid("CF5E0B8DE6974AFE945FEB59E7162CE9"),
            LargeUuid = new Guid("050E71C14F4E4CF3910069A251FCFC5D"),
            SmallUuid = new Guid("19AD79236A3149218804235021B0E2D4"),
            FirmwareUuid = new Guid("F8F565C92CA74A64B31ACE2F66D96F3B"),
            SleepUuid = new Guid("1ACB26384E9C43A9A3483D4947C81781");

        internal static readonly Guid[] Characteristics = { LockUuid, OptionsUuid, BrightnessUuid, NameUuid, BatteryUuid,
            PlaylistUuid, FileSystemUuid, LargeUuid, SmallUuid, FirmwareUuid, SleepUuid };

        // File system states as the app numbers them.
        const byte FsIdle = 0, FsFileTableRead = 1, FsFileTableWrite = 2, FsPlaylistRead = 3, FsPlaylistWrite = 4,
            FsFlashRead = 5, FsFlashWrite = 6, FsFirmwareWrite = 7, FsExecute = 9;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool BondingOpen;
        public uint BatteryLevel, BatteryCapacity;
        public bool Charging;
        public ushort FirmwareMajor, FirmwareMinor;
        public byte Brightness;
        public ushort SleepTime, PowerOffTime;
        public bool On;

        byte[] _name = new byte[16];
        readonly HashSet<string> _pairedApps = new HashSet<string>();
        bool _unlocked, _rebooting;
        byte[] _options = new byte[12], _playState = new byte[2], _outgoing = new byte[128], _firmware = new byte[0];
        readonly byte[] _fileTable = new byte[768], _playlist = new byte[768], _flash = new byte[4 << 20];
        byte _fsState;
        uint _fsAddress, _fsSize, _fsDone;
        bool _fsGood, _firmwareGood;
        readonly List<byte> _incoming = new List<byte>();

        /// <summary>The characteristics handed out on the current connection.</summary>
        internal readonly List<Characteristic> Live = new List<Characteristic>();

        public string PersonalName
        {
            get { return Encoding.Latin1.GetString(_name).TrimEnd('\0', ' '); }
            set { _name = Fit(Encoding.Latin1.GetBytes(value), 16); }
        }

        public DeviceState State { get; internal set; }
        internal bool Reachable { get { return On && !_rebooting; } }

        /// <summary>Manufacturer record: company id, bonding flag, personal name padded with spaces, zero.</summary>
        public IList<AdvertisementRecord> AdvertisementRecords
        {
            get
            {
                // Built afresh on each read from the current bonding flag and name, whereas
                // Plugin.BLE keeps the records received with the last advertisement.
                var data = new byte[20];
                data[0] = data[1] = 0xFF;
                data[2] = (byte)(BondingOpen ? 1 : 0);
                for (var i = 0; i < 16; i++) data[3 + i] = _name[i] == 0 ? (byte)' ' : _name[i];
                return new[] { new AdvertisementRecord(AdvertisementRecordType.ManufacturerSpecificData, data) };
            }
        }

        public async Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The cancellation token is ignored in this stub.
            await Task.Yield();
            if (State != DeviceState.Connected) throw new InvalidOperationException("Device is not connected.");
            return id == ServiceUuid ? new Service(this) : null;
        }

        public async Task<int> RequestMtuAsync(int requestValue)
        {
            // Grants the requested MTU, capped at 247, with no exchange over a link, where
            // Plugin.BLE returns what the platform negotiates.
            await Task.Yield();
            return Math.Min(requestValue, 247);
        }

        public bool UpdateConnectionInterval(ConnectionInterval interval)
        {
            // The requested interval is ignored, and the result only reflects whether the garment
            // is connected, where Plugin.BLE passes the request to the platform.
            return State == DeviceState.Connected;
        }

        internal byte[] Read(Guid c)
        {
            if (c == LockUuid) return new[] { (byte)(_unlocked ? 1 : 0) };
            if (c == OptionsUuid) return (byte[])_options.Clone();
            if (c == BrightnessUuid) return new[] { Brightness };
            if (c == NameUuid) return (byte[])_name.Clone();
            if (c == PlaylistUuid) return (byte[])_playState.Clone();
            if (c == LargeUuid || c == SmallUuid) return (byte[])_outgoing.Clone();
            var data = new byte[14];
            if (c == BatteryUuid)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(data, BatteryLevel);
                BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), BatteryCapacity);
                data[8] = (byte)(Charging ? 1 : 0);
                return data.Take(10).ToArray();
            }
            if (c == FirmwareUuid)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(data, FirmwareMajor);
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), FirmwareMinor);
                data[4] = 1; // takes 128-byte writes
                return data.Take(5).ToArray();
            }
            if (c == SleepUuid)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(data, SleepTime);
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), PowerOffTime);
                return data.Take(4).ToArray();
            }
            // File system status.
            data[0] = _fsState;
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1), _fsAddress);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(5), _fsSize);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(9), _fsDone);
            data[13] = (byte)(_fsGood ? 1 : 0);
            return data;
        }

        internal void Write(Guid c, byte[] data)
        {
            if (c == LockUuid) Unlock(data.ToHexString());
            else if (c == OptionsUuid) _options = Fit(data, 12);
            else if (c == BrightnessUuid) Brightness = data[0];
            else if (c == NameUuid) _name = Fit(data, 16);
            else if (c == PlaylistUuid)
            {
                _playState = Fit(data, 2);
                if (_playState[0] == 2) Notify(PlaylistUuid, _playState);
            }
            else if (c == FileSystemUuid) FileSystemCommand(data);
            else if (c == LargeUuid || c == SmallUuid) _incoming.AddRange(data);
            else if (c == FirmwareUuid && data.Length == 4 && BinaryPrimitives.ReadUInt32LittleEndian(data) == 0x55555555) _ = Reboot();
            else if (c == SleepUuid)
            {
                SleepTime = BinaryPrimitives.ReadUInt16LittleEndian(data);
                PowerOffTime = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2));
            }
        }

        /// <summary>Unlocks for a paired app, or pairs any app while bonding is open, which closes bonding.</summary>
        void Unlock(string app)
        {
            if (BondingOpen)
            {
                _pairedApps.Add(app);
                BondingOpen = false;
            }
            _unlocked = _pairedApps.Contains(app);
        }

        /// <summary>
        /// Reads serve one chunk on the transfer characteristics at once; writes gather packets until each
        /// execute commits them, and end idle with the file good when the transaction's checksum holds.
        /// </summary>
        void FileSystemCommand(byte[] command)
        {
            var state = command[0];
            if (state == FsExecute)
            {
                Commit();
                return;
            }
            _incoming.Clear();
            _fsState = FsIdle;
            _fsAddress = BinaryPrimitives.ReadUInt32LittleEndian(command.AsSpan(1));
            _fsSize = BinaryPrimitives.ReadUInt32LittleEndian(command.AsSpan(5));
            _fsDone = 0;
            _fsGood = false;
            if (state == FsFirmwareWrite) _firmware = new byte[_fsSize];
            var target = Target(state);
            if (target == null || (long)_fsAddress + _fsSize > target.Length) return;
            if (state == FsFileTableRead || state == FsPlaylistRead || state == FsFlashRead)
            {
                _outgoing = new byte[128];
                Array.Copy(target, _fsAddress, _outgoing, 0, Math.Min(_fsSize, 128));
                _fsDone = _fsSize;
                _fsGood = true;
            }
            else _fsState = state;
        }

        void Commit()
        {
            var target = Target(_fsState);
            if (target == null) return;
            var count = (int)Math.Min((uint)_incoming.Count, _fsSize - _fsDone);
            _incoming.CopyTo(0, target, (int)(_fsAddress + _fsDone), count);
            _incoming.Clear();
            _fsDone += (uint)count;
            if (_fsDone < _fsSize) return;
            uint sum = 0;
            for (var i = 0u; i < _fsSize; i++) sum += (uint)target[_fsAddress + i] << (int)(8 * (i % 4));
            _fsGood = sum == 0;
            if (_fsState == FsFirmwareWrite) _firmwareGood = _fsGood;
            _fsState = FsIdle;
        }

        byte[] Target(byte state)
        {
            switch (state)
            {
                case FsFileTableRead: case FsFileTableWrite: return _fileTable;
                case FsPlaylistRead: case FsPlaylistWrite: return _playlist;
                case FsFlashRead: case FsFlashWrite: return _flash;
                case FsFirmwareWrite: return _firmware;
                default: return null;
            }
        }

        /// <summary>Installs a good firmware image (version from its first four bytes), drops the link and comes back.</summary>
        async Task Reboot()
        {
            await Task.Delay(200);
            if (_firmwareGood)
            {
                FirmwareMajor = BinaryPrimitives.ReadUInt16LittleEndian(_firmware);
                FirmwareMinor = BinaryPrimitives.ReadUInt16LittleEndian(_firmware.AsSpan(2));
                _firmwareGood = false;
            }
            _rebooting = true;
            _playState = new byte[2];
            Drop();
            await Task.Delay(3000);
            _rebooting = false;
        }

        /// <summary>The garment ends the link: the phone sees the connection lost.</summary>
        internal void Drop()
        {
            if (State != DeviceState.Connected) return;
            Disconnect();
            ((Adapter)CrossBluetoothLE.Current.Adapter).RaiseConnectionLost(this);
        }

        internal void Disconnect()
        {
            State = DeviceState.Disconnected;
            Live.Clear();
            _unlocked = false;
            _fsState = FsIdle;
            _incoming.Clear();
        }

        /// <summary>Sends a notification to every characteristic of this connection that has updates started.</summary>
        internal void Notify(Guid c, byte[] value)
        {
            foreach (var ch in Live.Where(x => x.Uuid == c && x.Notifying))
            {
                Device.BeginInvokeOnMainThread(() => ch.Update(value));
            }
        }

        internal void NotifyBattery()
        {
            Notify(BatteryUuid, Read(BatteryUuid));
        }

        internal void NotifyBrightness()
        {
            Notify(BrightnessUuid, Read(BrightnessUuid));
        }

        static byte[] Fit(byte[] data, int length)
        {
            var result = new byte[length];
            Array.Copy(data, result, Math.Min(data.Length, length));
            return result;
        }

        public override string ToString()
        {
            return $"{PersonalName} ({Id.ToString().Substring(0, 8)}) {Name}: {(On ? "on" : "off")}, {State}, bonding {(BondingOpen ? "open" : "closed")}, " +
                $"firmware {FirmwareMajor}.{FirmwareMinor}, battery {BatteryLevel}/{BatteryCapacity}{(Charging ? " charging" : "")}, brightness {Brightness}";
        }
    }
}
