/*
 * Wraps a connected BLE light device behind one abstract class. A subclass supplies the service
 * and characteristic GUIDs and the table sizes. CreateBLEDeviceThrows picks the subclass by
 * advertised name, resolves every characteristic, unlocks the device with the app's UUID, and
 * loads the file table, playlist table, brightness, battery, name, firmware and sleep settings.
 * Cached properties then mirror the device, and three notification handlers keep brightness,
 * battery and the playing entry current, raising the matching events. File-system transfers go
 * through ReadGeneral and WriteGeneral, which pause any running animation, send commands over the
 * file-system control characteristic, move data in chunks and then resume the animation.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Text;

using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions;
using System.Runtime.InteropServices;

using Newtonsoft.Json;
using Acr.UserDialogs;
using System.Threading;

namespace FendaZa
{
    /// <summary>
    /// Holds cached device state that is only valid once CreateBLEDeviceThrows has filled it; the
    /// constructor is protected, and the factory sets the connection, service and characteristics
    /// that every other member uses.
    /// </summary>
    public abstract class BLEDevice
    {
        /// <summary>
        /// Raised from the brightness notification with the value before and after it, so listeners
        /// can compare both.
        /// </summary>
        public event EventHandler<BrightnessChangeArgs> BrightnessChangeEvent;

        public class BrightnessChangeArgs:EventArgs
        {
            public byte LastBrightness { get; private set; }
            public byte NewBrightness { get; private set; }
            public BrightnessChangeArgs(byte lastBrightness, byte newBrightness)
            {
                this.LastBrightness = lastBrightness;
                this.NewBrightness = newBrightness;
            }
        }

        /// <summary>
        /// Raised each time the playlist control notification arrives, even if the index did not
        /// change; -1 means no playlist entry is playing.
        /// </summary>
        public event EventHandler<CurrentlyPlayingFileChangeArgs> CurrentlyPlayingFileChangeEvent;

        public class CurrentlyPlayingFileChangeArgs : EventArgs
        {
            public int LastIndex { get; private set; }
            public int NewIndex{ get; private set; }
            public CurrentlyPlayingFileChangeArgs(int lastIndex, int newIndex)
            {
                this.LastIndex = lastIndex;
                this.NewIndex = newIndex;
            }
        }

        /// <summary>
        /// Raised on every battery notification with the fraction from BatteryLevel, the charging
        /// flag and the raw warning bits.
        /// </summary>
        public event EventHandler<BatteryLevelChangeArgs> BatteryLevelChangeEvent;

        public class BatteryLevelChangeArgs : EventArgs
        {
            public double BatteryLevel { get; private set; }
            public bool BatteryCharging { get; private set; }
            public byte SystemWarnings { get; private set; }
            public BatteryLevelChangeArgs(double newLevel, bool charge, byte warn)
            {
                this.BatteryLevel = newLevel;
                this.BatteryCharging = charge;
                this.SystemWarnings = warn;
            }
        }

        /// <summary>
        /// Bits of SystemWarnings; several can be set at once, e.g. 0x05 means low battery voltage
        /// and switcher high temperature together, so test each with a bitwise AND.
        /// </summary>
        public const int SYSTEM_WARNING_BATTERY_LOW_VOLTAGE_BITMASK = 0x01;
        public const int SYSTEM_WARNING_BATTERY_HIGH_TEMP_BITMASK = 0x02;
        public const int SYSTEM_WARNING_SWITCHER_HIGH_TEMP_BITMASK = 0x04;
        public const int SYSTEM_WARNING_DIE_HIGH_TEMP_BITMASK = 0x08;

        /// <summary>
        /// Set by CreateBLEDeviceThrows; Connected, IDevice and the service lookup all read it, so
        /// they need an instance built by the factory.
        /// </summary>
        protected IDevice _device = null;
        protected IService _service = null;

        /// <summary>
        /// Sizes of the device tables and flash, defined by the concrete model; reading and
        /// rebuilding the tables and the per-page commit in WriteGeneral all depend on them.
        /// </summary>
        public abstract int PlaylistTableNumEntries { get; }
        public abstract int PlaylistTableNumBytes { get; }
        public abstract int FileTableNumEntries { get; }
        public abstract int FileTableNumBytes { get; }
        public abstract int FlashUsableSize { get; }
        public abstract int WriteBufferSize { get; } // This value must be RFLASH_BUFFER_SIZE * RFLASH_BLOCK_SIZE in lw0_service.h
        /// <summary>
        /// Holds the last value read, written or notified; it is not re-read from the device on
        /// access.
        /// </summary>
        public byte Brightness { get; private set; } // 0-255
        public int CurrentlyPlaying { get; private set; }
        /// <summary>
        /// Raw counters parsed from the battery payload; BatteryLevel divides one by the other.
        /// </summary>
        protected int BatteryCurrentLevel { get; set; }
        protected int BatteryCapacity { get; set; }
        public double BatteryLevel
        {
            get
            {
                // Returns the charge as a fraction capped at 1: current 1500 with capacity 2000
                // gives 0.75, while current 2100 over capacity 2000 gives 1 instead of 1.05.
                if (BatteryCurrentLevel <= BatteryCapacity)
                    return (double)BatteryCurrentLevel / (double)BatteryCapacity;
                else
                    return 1;
            }
        }
        public bool BatteryCharging { get; private set; }
        public byte SystemWarnings { get; private set; }
        public string DeviceName { get; private set; }
        public DeviceInfo DBDevice { get; private set; }

        public abstract int CalcDesignDuration(bool useCurrentBatteryLevel, double redContent, double greenContent, double blueContent, double brightness);
        /// <summary>
        /// Reads the live state of the underlying device on every access rather than a cached flag.
        /// </summary>
        public bool Connected { get { return (_device.State == Plugin.BLE.Abstractions.DeviceState.Connected); } }

        public int FirmwareMajorVersion { get; private set; }
        public int FirmwareMinorVersion { get; private set; }
        
        protected FirmwareInfo FirmwareLatestVersion { get; set; }
        /// <summary>
        /// Required when the major version differs in either direction, or when the latest release
        /// is mandatory and the minor differs; e.g. device 2.3 against a mandatory 2.5 is required,
        /// against a non-mandatory 2.5 it is only available.
        /// </summary>
        public bool FirmwareUpdateRequired
        {
            get
            {
                return ((FirmwareMajorVersion != FirmwareLatestVersion.FirmwareMajorVersion) ||
                        ((FirmwareLatestVersion.FirmwareMandatory) && (FirmwareMinorVersion != FirmwareLatestVersion.FirmwareMinorVersion)));
            }
        }
        /// <summary>
        /// True for any required update or any minor mismatch, so a device whose minor version is
        /// newer than the latest also counts.
        /// </summary>
        public bool FirmwareUpdateAvailable
        {
            get
            {
                return ((FirmwareUpdateRequired) || (FirmwareMinorVersion != FirmwareLatestVersion.FirmwareMinorVersion));
            }
        }
        
        public int SleepTime { get; private set; }
        public int PowerOffTime { get; private set; }

        /// <summary>
        /// Set from the firmware version read; it chooses between the 128-byte large and 16-byte
        /// small data characteristics in WriteGeneral.
        /// </summary>
        protected bool SupportsLargeWrite { get; private set; }

        /// <summary>
        /// Each GUID comes from the concrete model and is resolved to a TimeoutCharacteristic
        /// during creation.
        /// </summary>
        protected abstract Guid ServiceGuid { get; }
        protected abstract Guid CharacteristicLockControlGuid { get; }
        protected abstract Guid CharacteristicPlayOptionsGuid { get; }
        protected abstract Guid CharacteristicDeviceNameGuid { get; }
        protected abstract Guid CharacteristicBrightnessGuid { get; }
        protected abstract Guid CharacteristicBatteryLevelGuid { get; }
        protected abstract Guid CharacteristicPlaylistControlGuid { get; }
        protected abstract Guid CharacteristicFileSystemControlGuid { get; }
        protected abstract Guid CharacteristicDataTransferLargeGuid { get; }
        protected abstract Guid CharacteristicDataTransferSmallGuid { get; }
        protected abstract Guid CharacteristicFirmwareControlGuid { get; }
        protected abstract Guid CharacteristicSleepTimerControlGuid { get; }

        /// <summary>
        /// Wrappers whose reads and writes take a timeout in milliseconds; they stay null until
        /// CreateBLEDeviceThrows assigns them.
        /// </summary>
        protected TimeoutCharacteristic CharacteristicLockControl { get; private set; }
        protected TimeoutCharacteristic CharacteristicPlayOptions { get; private set; }
        protected TimeoutCharacteristic CharacteristicBrightness { get; private set; }
        protected TimeoutCharacteristic CharacteristicDeviceName { get; private set; }
        protected TimeoutCharacteristic CharacteristicBatteryLevel { get; private set; }
        protected TimeoutCharacteristic CharacteristicPlaylistControl { get; private set; }
        protected TimeoutCharacteristic CharacteristicFileSystemControl { get; private set; }
        protected TimeoutCharacteristic CharacteristicDataTransferLarge { get; private set; }
        protected TimeoutCharacteristic CharacteristicDataTransferSmall { get; private set; }
        protected TimeoutCharacteristic CharacteristicFirmwareControl { get; private set; }
        protected TimeoutCharacteristic CharacteristicSleepTimerControl { get; private set; }

        /// <summary>
        /// In-memory copies of the device tables, loaded on connect and edited locally before each
        /// full rewrite.
        /// </summary>
        private FileTable _fileTable = null;
        private PlaylistTable _playlistTable = null;

        /// <summary>
        /// Values are sent as the first byte of playlist control commands, so they must match the
        /// device's numbering.
        /// </summary>
        public enum AnimationState
        {
            AnimationStateIdle = 0,
            AnimationStatePlayingFile = 1,
            AnimationStatePlayingPlaylist = 2,
        }

        /// <summary>
        /// Command codes written to the file-system control characteristic: ReadGeneral uses the
        /// read codes, WriteGeneral the write codes, and ExecuteWrite commits a buffered page.
        /// </summary>
        public enum FileSystemState
        {
            FileSystemIdle = 0,
            FileSystemFileTableRead = 1,
            FileSystemFileTableWrite = 2,
            FileSystemPlaylistRead = 3,
            FileSystemPlaylistWrite = 4,
            FileSystemLargeFileRead = 5,
            FileSystemLargeFileWrite = 6,
            FileSystemFirmwareWrite = 7,
            FileSystemAnimationRead = 8,
            FileSystemExecuteWrite = 9,
        }

        public IDevice IDevice { get { return _device; } }

        /// <summary>
        /// Defaults until the device is read: nothing playing and full brightness.
        /// </summary>
        protected BLEDevice()
        {
            CurrentlyPlaying = -1;
            Brightness = 255;
        }
        /// <summary>
        /// Builds and initialises a device object in a fixed order: the service and all
        /// characteristics must exist before the unlock, and the unlock must succeed before any
        /// other read. Any failed step throws, so the caller gets no instance and notifications are
        /// never started.
        /// </summary>
        public static async Task<BLEDevice> CreateBLEDeviceThrows(IDevice device, DeviceInfo dbDevice)
        {
            var rvalue = default(BLEDevice);

            // Precondition: the caller has already connected; this method only checks the link
            // state.
            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
                throw new InvalidOperationException("Internal Error: Device not connected");

            // Only an exact name match selects a model; any other name leaves rvalue null, and the
            // next line throws.
            if (device.Name.Equals(BLEDeviceLW0.ConnectionString)) rvalue = new BLEDeviceLW0();

            if (rvalue == null) throw new InvalidOperationException("Unknown device type.  Please update application.");

            // Assigned before any lookup, because GetServiceAsync and GetCharacteristicAsync read
            // these fields.
            rvalue._device = device;
            rvalue.DBDevice = dbDevice;

            // The loading dialog stays up for the whole setup and is closed when the using block
            // ends, including when a step throws.
            using (var loadingDialog = UserDialogs.Instance.Loading("Finding services"))
            {
                // Get a service
                rvalue._service = await rvalue.GetServiceAsync(rvalue.ServiceGuid);

                // Get characteristics
                rvalue.CharacteristicLockControl = await rvalue.GetCharacteristicAsync(rvalue.CharacteristicLockControlGuid);
                rvalue.CharacteristicPlayOptions = await rvalue.GetCharacteristicAsync(rvalue.CharacteristicPlayOptionsGuid);
                rvalue.CharacteristicBrightness = await rvalue.GetCharacteristicAsync(rvalue.CharacteristicBrightnessGuid);
                rvalue.CharacteristicDeviceName = await rvalue.GetCharacteristicAsync(rvalue.CharacteristicDeviceNameGuid);
                rvalue.CharacteristicBatteryLevel = await rvalue.GetCharacteristicAsync(rvalue.CharacteristicBatteryLevelGuid);
                rvalue.CharacteristicPlaylistControl = await rvalue.GetCharacteristicAsync(rvalue.CharacteristicPlaylistControlGuid);
                rvalue.CharacteristicFileSystemControl = await rvalue.GetCharacteristicAsync(rvalue.CharacteristicFileSystemControlGuid);
                rvalue.CharacteristicDataTransferLarge = await rvalue.GetCharacteristicAsync(rvalue.CharacteristicDataTransferLargeGuid);
                rvalue.CharacteristicDataTransferSmall = await rvalue.GetCharacteristicAsync(rvalue.CharacteristicDataTransferSmallGuid);
                rvalue.CharacteristicFirmwareControl = await rvalue.GetCharacteristicAsync(rvalue.CharacteristicFirmwareControlGuid);
                rvalue.CharacteristicSleepTimerControl = await rvalue.GetCharacteristicAsync(rvalue.CharacteristicSleepTimerControlGuid);

                // Get UUID, the LW0 can optionally be unlocked for all, so we need to check this
                loadingDialog.Title = "Unlocking Device";
                // Writes this app's UUID to the lock characteristic and reads back one status
                // byte; only a value of 1 counts as unlocked.
                await rvalue.CharacteristicLockControl.WriteAsyncThrows(AppProps.GetDeviceUuid(), 2500);
                if ((await rvalue.CharacteristicLockControl.ReadAsyncThrows(2500))[0] != 1)
                {
                    // We failed to connect, remove the default UUID we assumed
                    AppProps.RemoveKnownDevice(device.Id);
                    throw new BLEException("Unable to unlock device.  Try pressing link button.");
                }

                // The device id is remembered only after a successful unlock.
                AppProps.AddKnownDevice(device.Id);

                loadingDialog.Title = "Reading Filesystem";
                // Loads both tables; this pauses and resumes any running animation around the
                // reads.
                await rvalue.ReadFileTableAndPlaylistTable();

                await rvalue.ReadBrightnessAsync();
                await rvalue.ReadBatteryLevelAsync();
                {
                    // Only a running playlist sets CurrentlyPlaying here; otherwise it stays -1
                    // from the constructor.
                    var playlistState = new AnimationCommand(await rvalue.CharacteristicPlaylistControl.ReadAsyncThrows(2500));
                    if (playlistState.Command == AnimationState.AnimationStatePlayingPlaylist)
                    {
                        rvalue.CurrentlyPlaying = playlistState.FileIndex;
                    }

                }

                await rvalue.ReadDeviceNameAsync();
                await rvalue.ReadFirmwareVersionAsync();
                // Looked up from the stored device record; FirmwareUpdateRequired and
                // FirmwareUpdateAvailable read this property, so it must be set before they are
                // used.
                rvalue.FirmwareLatestVersion = FirmwareInfo.GetLatestFirmwareForDevice(dbDevice);

                await rvalue.ReadSleepTimerValuesAsync();

                // Start our notifies
                await rvalue.CharacteristicPlaylistControl.StartUpdatesAsync();
                // Notifications start only after every initial read, so the handlers overwrite
                // values that are already set; Dispose detaches each of these three handlers.
                rvalue.CharacteristicPlaylistControl.ValueUpdated += rvalue.CharacteristicPlaylistControl_ValueUpdated;

                await rvalue.CharacteristicBatteryLevel.StartUpdatesAsync();
                rvalue.CharacteristicBatteryLevel.ValueUpdated += rvalue.CharacteristicBatteryLevel_ValueUpdated;

                await rvalue.CharacteristicBrightness.StartUpdatesAsync();
                rvalue.CharacteristicBrightness.ValueUpdated += rvalue.CharacteristicBrightness_ValueUpdated;
            }
            return rvalue;
        }

        /// <summary>
        /// Asynchronous teardown rather than IDisposable: it disconnects through the device finder
        /// and then detaches the three notification handlers, so callers must await it and not
        /// reuse the object.
        /// </summary>
        public async Task Dispose()
        {
            // Disconnect
            await BLEDeviceFinder.Instance.DisconnectFromDevice(IDevice);
            CharacteristicPlaylistControl.ValueUpdated -= CharacteristicPlaylistControl_ValueUpdated;
            CharacteristicBatteryLevel.ValueUpdated -= CharacteristicBatteryLevel_ValueUpdated;
            CharacteristicBrightness.ValueUpdated -= CharacteristicBrightness_ValueUpdated;

        }

        /// <summary>
        /// Parses the notified bytes into the battery properties first, so the event carries the
        /// new values.
        /// </summary>
        private void CharacteristicBatteryLevel_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            Plugin.BLE.Abstractions.Trace.Message("Notification:  Battery Level");
            ProcessBatteryLevel(e.Characteristic.Value);
            this.BatteryLevelChangeEvent?.Invoke(this, new BatteryLevelChangeArgs(this.BatteryLevel, this.BatteryCharging, this.SystemWarnings));
        }

        // This triggers when playlist control characteristic changes.  This occurs when the currently playing file changes.
        private void CharacteristicPlaylistControl_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            Plugin.BLE.Abstractions.Trace.Message("Notification:  Playlist Control");
            // Captured before the update so the event can report both the old and the new index.
            var lastIndex = this.CurrentlyPlaying;
            // As on connect, only a running playlist names an entry; a single file or idle is -1.
            var playlistState = new AnimationCommand(e.Characteristic.Value);
            this.CurrentlyPlaying = playlistState.Command == AnimationState.AnimationStatePlayingPlaylist ? playlistState.FileIndex : -1;
            this.CurrentlyPlayingFileChangeEvent?.Invoke(this, new CurrentlyPlayingFileChangeArgs(lastIndex, CurrentlyPlaying));
        }
        // This triggers when the brightness characteristic changes, most likely based on a press of the link button.
        private void CharacteristicBrightness_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            Plugin.BLE.Abstractions.Trace.Message("Notification:  Brightness change");
            // Only the first byte of the notification is the brightness; the old value is kept for
            // the event.
            var lastBrightness = this.Brightness;
            this.Brightness = e.Characteristic.Value[0];
            this.BrightnessChangeEvent?.Invoke(this, new BrightnessChangeArgs(lastBrightness, this.Brightness));
        }

        /// <summary>
        /// Tries up to five times, each attempt waiting at most two seconds for the lookup; an
        /// exception or a timeout just moves on to the next try. After five misses, about ten
        /// seconds in the worst case, it throws BLEException; on success it wraps the
        /// characteristic for timed reads and writes.
        /// </summary>
        private async Task<TimeoutCharacteristic> GetCharacteristicAsync(Guid guid)
        {
            ICharacteristic rvalue = null;

            for (var i = 0; i < 5; i++)
            {
                try
                {
                    var characteristicTask = _service.GetCharacteristicAsync(guid);
                    // Task.WhenAny returns whichever task finishes first; on timeout the lookup is
                    // left running and its result is ignored.
                    var completedTask = await Task.WhenAny(characteristicTask, Task.Delay(2000));
                    if (completedTask == characteristicTask)
                    {
                        rvalue = characteristicTask.Result;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.BLE.Abstractions.Trace.Message("Failed to get characteristic: " + ex.Message);
                }

                if (rvalue != null) break;
            }

            if (rvalue == null) throw new BLEException("Failed to get characteristic from device.  Try reconnecting.");

            return new TimeoutCharacteristic(rvalue);
        }

        /// <summary>
        /// Single attempt with a 20-second limit; a timeout, an exception or a null result all end
        /// in BLEException.
        /// </summary>
        private async Task<IService> GetServiceAsync(Guid guid)
        {
            IService rvalue = null;

            try
            {
                var serviceTask = _device.GetServiceAsync(guid);
                var completedTask = await Task.WhenAny(serviceTask, Task.Delay(20000));
                if (completedTask == serviceTask)
                {
                    rvalue = serviceTask.Result;
                }
            }
            catch (Exception ex)
            {
                Plugin.BLE.Abstractions.Trace.Message("Failed to get service: " + ex.Message);
            }

            if (rvalue == null) throw new BLEException("Failed to get service from device.  Try reconnecting.");

            return rvalue;
        }

        private async Task ReadBatteryLevelAsync()
        {
            Plugin.BLE.Abstractions.Trace.Message("BLE Request: Battery Level");

            // Uses the same parser as the notification handler, so both paths depend on the same
            // field layout.
            var data = await CharacteristicBatteryLevel.ReadAsyncThrows(2500);
            ProcessBatteryLevel(data);
        }

        /// <summary>
        /// The payload is two UInt16 values in order, sleep time then power-off time, read with a
        /// shared offset.
        /// </summary>
        private async Task ReadSleepTimerValuesAsync()
        {

            var data = await CharacteristicSleepTimerControl.ReadAsyncThrows(2500);
            var i = 0;

            SleepTime = ByteArrayUtils.ReadUInt16FromByteArray(data, ref i);
            PowerOffTime = ByteArrayUtils.ReadUInt16FromByteArray(data, ref i);

            Plugin.BLE.Abstractions.Trace.Message("Read sleep timer settings " + SleepTime + " " + PowerOffTime);
        }

        /// <summary>
        /// Sends the same four-byte layout that ReadSleepTimerValuesAsync parses, and updates the
        /// cached values only after the write returns without throwing. Casting to UInt16 wraps
        /// values above 65535, e.g. 70000 is sent as 4464, while the property keeps the int passed
        /// in.
        /// </summary>
        public async Task SetSleepTimerValuesAsyncThrows(int sleepTime, int powerOffTime)
        {
            Plugin.BLE.Abstractions.Trace.Message("Setting sleep time");

            var data = new byte[4];
            var i = 0;

            ByteArrayUtils.WriteUInt16ToByteArray((UInt16)sleepTime, ref data, ref i);
            ByteArrayUtils.WriteUInt16ToByteArray((UInt16)powerOffTime, ref data, ref i);

            await CharacteristicSleepTimerControl.WriteAsyncThrows(data, 2500);

            SleepTime = sleepTime;
            PowerOffTime = powerOffTime;
        }

        /// <summary>
        /// Expects ten bytes: a 32-bit current level, a 32-bit capacity, a charging byte where only
        /// 1 means charging, and a warning byte tested against the SYSTEM_WARNING masks. The shared
        /// offset i advances after each field, so the read order must match the device layout.
        /// </summary>
        private void ProcessBatteryLevel(byte[] data)
        {
            int i = 0;
            BatteryCurrentLevel = (int)ByteArrayUtils.ReadUInt32FromByteArray(data, ref i);
            BatteryCapacity = (int)ByteArrayUtils.ReadUInt32FromByteArray(data, ref i);
            BatteryCharging = (ByteArrayUtils.ReadByteFromByteArray(data, ref i) == 1);
            SystemWarnings = ByteArrayUtils.ReadByteFromByteArray(data, ref i);

            Plugin.BLE.Abstractions.Trace.Message("Processed battery level: Current: " + BatteryCurrentLevel + " Capacity: " + BatteryCapacity + " Charging: " + BatteryCharging.ToString() + " Warnings: 0x" + SystemWarnings.ToString("X"));
        }

        private async Task ReadBrightnessAsync()
        {
            Plugin.BLE.Abstractions.Trace.Message("BLE Request: Brightness");

            var data = await CharacteristicBrightness.ReadAsyncThrows(2500);
            // Only the first byte of the read is used.
            Brightness = data[0];

            Plugin.BLE.Abstractions.Trace.Message("Processed brightness: " + Brightness);
        }

        /// <summary>
        /// Reads major and minor as UInt16 values, then one flag byte; any non-zero flag enables
        /// the 128-byte write path.
        /// </summary>
        private async Task ReadFirmwareVersionAsync()
        {
            var data = await CharacteristicFirmwareControl.ReadAsyncThrows(2500);
            var i = 0;

            FirmwareMajorVersion = ByteArrayUtils.ReadUInt16FromByteArray(data, ref i);
            FirmwareMinorVersion = ByteArrayUtils.ReadUInt16FromByteArray(data, ref i);
            SupportsLargeWrite = ByteArrayUtils.ReadByteFromByteArray(data, ref i) != 0;
        }

        /// <summary>
        /// Cached only after the write succeeds, so a failed write leaves Brightness at the old
        /// value.
        /// </summary>
        public async Task SetBrightnessAsyncThrows(byte brightness)
        {
            await CharacteristicBrightness.WriteAsyncThrows(new byte[] { brightness }, 2500);
            Brightness = brightness;
        }

        /// <summary>
        /// Takes exactly the first 16 bytes and widens each byte to a char with the same code, so
        /// the read must return at least 16 bytes and multi-byte UTF-8 is not decoded. Whitespace
        /// is trimmed first, then trailing NUL padding.
        /// </summary>
        private async Task ReadDeviceNameAsync()
        {
            Plugin.BLE.Abstractions.Trace.Message("BLE Request: Device name");

            var data = await CharacteristicDeviceName.ReadAsyncThrows(2500);
            char[] value = new char[16];
            Array.Copy(data, 0, value, 0, value.Length);

            DeviceName = new string(value).Trim().Trim('\u0000');

            // Traces the numeric code of each character, one line per character.
            foreach (var c in DeviceName.ToCharArray())
            {
                Plugin.BLE.Abstractions.Trace.Message("'' : " + (Int32)c);
            }
            Plugin.BLE.Abstractions.Trace.Message("Read Device Name: '" + DeviceName + "'");
        }

        /// <summary>
        /// Encodes the trimmed name as UTF-8 and copies at most 16 bytes into a zero-filled 16-byte
        /// buffer, so shorter names are NUL-padded and longer ones are cut at byte 16, which can
        /// split a multi-byte character. The cached DeviceName keeps the string as passed,
        /// untrimmed and uncut.
        /// </summary>
        public async Task SetDeviceNameAsyncThrows(string newDeviceName)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(newDeviceName.Trim());
            byte[] value = new byte[16];

            Array.Copy(nameBytes, 0, value, 0, (nameBytes.Length > 16 ? 16 : nameBytes.Length));

            await CharacteristicDeviceName.WriteAsyncThrows(value, 2500);
            DeviceName = newDeviceName;
        }

        /// <summary>
        /// Serialises one playlist entry into a buffer of PlaylistTableEntry.NumBytes and writes it
        /// to the play-options characteristic; the entry is not added to the playlist table.
        /// </summary>
        public async Task SetPlayOptionsAsyncThrows(PlaylistTableEntry entry)
        {
            var value = new byte[PlaylistTableEntry.NumBytes];

            var datai = 0;
            entry.WriteToByteArray(ref value, ref datai);

            await CharacteristicPlayOptions.WriteAsyncThrows(value, 2500);
        }

        public async Task StartPlayingFileAsyncThrows(int file)
        {
            // Plays a single file. The index is cast to a byte, so values above 255 wrap.
            await CharacteristicPlaylistControl.WriteAsyncThrows(new byte[] { (byte)AnimationState.AnimationStatePlayingFile, (byte)file }, 2500);
        }

        public async Task StartPlayingPlaylistAsyncThrows(int startingPoint = 0)
        {
            // Starts the playlist at the given entry, which is also cast to a byte.
            await CharacteristicPlaylistControl.WriteAsyncThrows(new byte[] { (byte)AnimationState.AnimationStatePlayingPlaylist, (byte)startingPoint }, 2500);
        }

        /// <summary>
        /// Sends the idle command with index 0, built through AnimationCommand rather than a
        /// hand-written array.
        /// </summary>
        public async Task StopPlayingAllAsyncThrows()
        {
            await CharacteristicPlaylistControl.WriteAsyncThrows(new AnimationCommand(AnimationState.AnimationStateIdle, 0).ToBytes(), 2500);
        }

        /// <summary>
        /// Writes four 0x55 bytes to the firmware control characteristic with a zero timeout; a
        /// TimeoutException from that write is swallowed, so only other failures reach the caller.
        /// </summary>
        public async Task BootloadThrows()
        {
            byte[] data = new byte[4];
            data[0] = 0x55;
            data[1] = 0x55;
            data[2] = 0x55;
            data[3] = 0x55;

            try
            {
                await CharacteristicFirmwareControl.WriteAsyncThrows(data, 0);
            }
            catch (TimeoutException)
            {


            }

        }

        /// <summary>
        /// Returns the object to use afterwards: this when no update is available, otherwise a
        /// freshly connected instance, because the old connection is dropped during the install.
        /// The steps are: send the image, trigger the bootloader, wait one second, disconnect, wait
        /// nine seconds, then reconnect and confirm that no update is still pending.
        /// </summary>
        public async Task<BLEDevice> UpdateFirmwareThrows()
        {
            var newBLEDevice = this;
            if (this.FirmwareUpdateAvailable)
            {
                // Get the file and match our device
                try
                {
                    Plugin.BLE.Abstractions.Trace.Message("Updating firmware to V" + FirmwareLatestVersion.FirmwareMajorVersion + "." + FirmwareLatestVersion.FirmwareMinorVersion);

                    var deviceId = IDevice.Id;

                    using (var progressDialog = UserDialogs.Instance.Progress("Sending software to device"))
                    {
                        // The image goes through WriteGeneral at address 0, so it gets the same
                        // pause, verification and progress handling as file writes.
                        await WriteFirmwareThrows(FirmwareLatestVersion.FirmwareData, progressDialog);
                    }
                    using (var progressDialog = UserDialogs.Instance.Loading("Installing software on device"))
                    {
                        await BootloadThrows();

                        await Task.Delay(1000);
                        await BLEDeviceFinder.Instance.DisconnectFromDevice(IDevice);
                        await Task.Delay(9000);
                    }
                    // See if it's here now


                    newBLEDevice = await BLEDeviceFinder.Instance.ConnectToDeviceThrows(IDevice, DBDevice);
                    // A missing device and a device that still reports an available update are
                    // both treated as failures.
                    if (newBLEDevice == null) throw (new Exception("Device not found after software update."));
                    if (newBLEDevice.FirmwareUpdateAvailable) throw (new Exception("Software update failed!"));
                }
                catch (Exception)
                {
                    // Clears any loading dialog left on screen before rethrowing the original
                    // exception.
                    UserDialogs.Instance.HideLoading();
                    throw;
                }
            }
            return newBLEDevice;
        }

        /// <summary>
        /// Raised after a table rewrite: with (true, false) for the file table and (false, true)
        /// for the playlist table.
        /// </summary>
        public event EventHandler<FileSystemUpdateArgs> FileSystemUpdate;

        /// <summary>
        /// Reads transactionsize bytes from the region chosen by readtype, starting at addr. It
        /// pauses any running animation and forces the file system idle. For each 128-byte step it
        /// writes a read command with that step's address and reads the large data characteristic.
        /// It then trims the collected bytes to the requested size, resumes the animation and
        /// verifies a 32-bit checksum over the result. For 300 bytes it requests offsets 0, 128 and
        /// 256 and drops everything past byte 300.
        /// </summary>
        private async Task<byte[]> ReadGeneral(FileSystemState readtype, uint addr, uint transactionsize, CancellationToken cancelToken = default(CancellationToken))
        {
            var data = new List<byte>();
            {
                var currentState = new AnimationCommand(await CharacteristicPlaylistControl.ReadAsyncThrows(2500));
                if (currentState.Command != AnimationState.AnimationStateIdle)
                {
                    await CharacteristicPlaylistControl.WriteAsyncThrows(
                        new AnimationCommand(AnimationState.AnimationStateIdle, 0).ToBytes(), 2500);
                }
                var filesystemState = new FileSystemCommand(await CharacteristicFileSystemControl.ReadAsyncThrows(2500));
                // Unlike WriteGeneral, a busy file system is reset to idle here instead of raising
                // an error.
                if (filesystemState.Command != FileSystemState.FileSystemIdle)
                {
                    await CharacteristicFileSystemControl.WriteAsyncThrows(
                    new FileSystemCommand(FileSystemState.FileSystemIdle, 0, 0).ToBytes(), 2500);
                }

                for (var i = 0U; i < transactionsize; i += 128)
                {
                    // Checked before each chunk, so cancellation stops the read between requests.
                    cancelToken.ThrowIfCancellationRequested();
                    await CharacteristicFileSystemControl.WriteAsyncThrows(
                        new FileSystemCommand(readtype, addr + i, 128).ToBytes(), 2500);

                    data.AddRange(await CharacteristicDataTransferLarge.ReadAsyncThrows(2500));
                }

                // Drops the bytes past transactionsize that the last full 128-byte chunk brought
                // in.
                data.RemoveRange((int)transactionsize, (int)(data.Count - transactionsize));

                var rvalue = data.ToArray();

                // Writes back the exact command that was running before the read, so the saved
                // playback resumes.
                if (currentState.Command != AnimationState.AnimationStateIdle)
                {
                    await CharacteristicPlaylistControl.WriteAsyncThrows(currentState.ToBytes(), 2500);
                }

                // The checksum is checked after playback resumes, so a corrupt read still restores
                // the animation before it throws.
                if (!ChecksumUtils.VerifyChecksum32(rvalue))
                {
                    throw new CorruptDataException("File Read: Read file corrupt.");
                }

                return rvalue;
            }
        }

        /// <summary>
        /// Loads both tables with the animation paused. A corrupt playlist read yields an empty
        /// playlist table. A corrupt file-table read yields empty file and playlist tables, so no
        /// playlist entry is kept without its file table. Other exceptions propagate.
        /// </summary>
        private async Task ReadFileTableAndPlaylistTable()
        {
            {
                var datatemp = await CharacteristicPlaylistControl.ReadAsyncThrows(2500);
                var currentState = new AnimationCommand(datatemp);
                if (currentState.Command != AnimationState.AnimationStateIdle)
                {
                    await CharacteristicPlaylistControl.WriteAsyncThrows(
                        new AnimationCommand(AnimationState.AnimationStateIdle, 0).ToBytes(), 2500);
                }

                try
                {
                    // Each table is read from address 0 with the byte count the concrete model
                    // defines.
                    datatemp = await ReadGeneral(FileSystemState.FileSystemPlaylistRead, 0, (uint)PlaylistTableNumBytes);
                    _playlistTable = new PlaylistTable(datatemp, PlaylistTableNumEntries, PlaylistTableNumBytes);
                }
                catch (CorruptDataException)
                {
                    _playlistTable = new PlaylistTable(PlaylistTableNumEntries, PlaylistTableNumBytes);
                }

                try
                {
                    datatemp = await ReadGeneral(FileSystemState.FileSystemFileTableRead, 0, (uint)FileTableNumBytes);
                    _fileTable = new FileTable(datatemp, FileTableNumBytes, FileTableNumEntries, FlashUsableSize);
                }
                catch (CorruptDataException)
                {
                    _fileTable = new FileTable(FileTableNumBytes, FileTableNumEntries, FlashUsableSize);
                    _playlistTable = new PlaylistTable(PlaylistTableNumEntries, PlaylistTableNumBytes);
                }

                // Resumes playback with the command read before the tables were loaded.
                if (currentState.Command != AnimationState.AnimationStateIdle)
                {
                    await CharacteristicPlaylistControl.WriteAsyncThrows(currentState.ToBytes(), 2500);
                }
            }
        }

        /// <summary>
        /// Reads any region of the large-file area; cancellation is honoured between 128-byte
        /// chunks.
        /// </summary>
        public async Task<byte[]> ReadLargeFile(uint addr, uint numbytes, CancellationToken cancelToken = default(CancellationToken))
        {
            return await ReadGeneral(FileSystemState.FileSystemLargeFileRead, addr, numbytes, cancelToken);
        }

        /// <summary>
        /// Streams sourceData to the region chosen by writeType at addr. It pauses playback,
        /// requires an idle file system and sends one command with the total length. It then sends
        /// fixed-size packets, issuing ExecuteWrite each time WriteBufferSize bytes have been
        /// counted and once more for any remainder. Finally it reads the file-system state with a
        /// 20-second limit, requires idle, all bytes processed and a good file, and resumes
        /// playback.
        /// </summary>
        private async Task WriteGeneral(byte[] sourceData, FileSystemState writeType, uint addr, IProgressDialog progressDialog = null, CancellationToken cancelToken = default(CancellationToken))
        {
            var start = DateTime.Now;

            // Progress goes to 1 before the command, 2 after it, and 100 at the end.
            if (progressDialog != null) progressDialog.PercentComplete = 1;

            // Make sure the device is idle
            {
                // Remembers the running command so it can be restored after the write.
                var currentState = new AnimationCommand(await CharacteristicPlaylistControl.ReadAsyncThrows(2500));
                if (currentState.Command != AnimationState.AnimationStateIdle)
                {
                    await CharacteristicPlaylistControl.WriteAsyncThrows(
                        new AnimationCommand(AnimationState.AnimationStateIdle, 0).ToBytes(), 2500);
                }

                // Send the filesystem write command
                var filesystemState = new FileSystemCommand(await CharacteristicFileSystemControl.ReadAsyncThrows(2500));
                if (filesystemState.Command != FileSystemState.FileSystemIdle) throw new InvalidOperationException("Internal Error: FileSystem busy");

                // The total length goes in this one command; the packets that follow carry only
                // data.
                await CharacteristicFileSystemControl.WriteAsyncThrows(new FileSystemCommand(writeType, addr, (uint)sourceData.Length).ToBytes(), 5000);

                if (progressDialog != null) progressDialog.PercentComplete = 2;
                {
                    // Uses 128-byte packets on the large characteristic when the firmware reports
                    // support, and 16-byte packets on the small one otherwise.
                    var packetSize = SupportsLargeWrite ? 128 : 16;
                    var pageBytesWritten = 0;
                    var data = new byte[packetSize];

                    for (int i = 0; i < sourceData.Length; i += packetSize)
                    {
                        cancelToken.ThrowIfCancellationRequested();

                        // Only the remaining bytes are copied into the reused buffer, but the full
                        // packetSize buffer is written each time, so a short last packet still
                        // carries bytes from the previous packet after the new ones.
                        Array.Copy(sourceData, i, data, 0, Math.Min(packetSize, sourceData.Length - i));

                        if (SupportsLargeWrite)
                        {
                            await CharacteristicDataTransferLarge.WriteAsyncThrows(data, 10000);
                        }
                        else
                        {
                            await CharacteristicDataTransferSmall.WriteAsyncThrows(data, 10000);
                        }

                        // Counts whole packets, so with 128-byte packets and a WriteBufferSize of
                        // 1024, an ExecuteWrite goes out after every eighth packet.
                        pageBytesWritten += packetSize;
                        if (pageBytesWritten >= WriteBufferSize)
                        {
                            pageBytesWritten = 0;
                            await CharacteristicFileSystemControl.WriteAsyncThrows(new FileSystemCommand(FileSystemState.FileSystemExecuteWrite, 0, 0).ToBytes(), 5000);
                        }

                        // Maps the packet's start offset onto 2 to 100: for 1000 bytes, the packet
                        // at offset 500 gives 98*500/1000+2 = 51.
                        if (progressDialog != null) progressDialog.PercentComplete = ((98 * i) / sourceData.Length) + 2;
                    }

                    // Commits the last, partly filled page that never reached the threshold inside
                    // the loop.
                    if (pageBytesWritten > 0)
                    {
                        await CharacteristicFileSystemControl.WriteAsyncThrows(new FileSystemCommand(FileSystemState.FileSystemExecuteWrite, 0, 0).ToBytes(), 5000);
                    }
                }

                {
                    var filesystemState2 = new FileSystemCommand(await CharacteristicFileSystemControl.ReadAsyncThrows(20000));
                    // A mismatch between processed and expected bytes resets the file system to
                    // idle before throwing; a bad file result below throws without that reset.
                    if (filesystemState2.Command != FileSystemState.FileSystemIdle || filesystemState2.BytesProcessed != filesystemState2.TransactionSize)
                    {
                        await CharacteristicFileSystemControl.WriteAsyncThrows(new FileSystemCommand(FileSystemState.FileSystemIdle, 0, 0).ToBytes(), 2500);
                        throw new CorruptDataException("File Write Failed: Device did not receive all data.");
                    }

                    if (!filesystemState2.FileGood)
                    {
                        throw new CorruptDataException("File Write Failed: File corrupt.");
                    }
                }

                if (currentState.Command != AnimationState.AnimationStateIdle)
                {
                    await CharacteristicPlaylistControl.WriteAsyncThrows(currentState.ToBytes(), 2500);
                }

                if (progressDialog != null) progressDialog.PercentComplete = 100;

                var stop = DateTime.Now;
                // Seconds and Milliseconds are components of the elapsed span, not totals, so a
                // write longer than a minute logs only the leftover seconds.
                Plugin.BLE.Abstractions.Trace.Message("This write took: " + stop.Subtract(start).Seconds + "." + stop.Subtract(start).Milliseconds);
            }
        }

        /// <summary>
        /// Rewrites the whole file table from memory to address 0, then raises FileSystemUpdate; it
        /// is reached only through the public methods that change files.
        /// </summary>
        private async Task WriteFileTable(IProgressDialog progressDialog = null)
        {
            if (progressDialog != null) progressDialog.Title = "Updating Files";
            await WriteGeneral(_fileTable.GetByteArray(), FileSystemState.FileSystemFileTableWrite, 0, progressDialog);
            FileSystemUpdate?.Invoke(this, new FileSystemUpdateArgs(true, false));
        }

        /// <summary>
        /// Rewrites the whole in-memory playlist table to address 0 and raises FileSystemUpdate for
        /// the playlist only after the write succeeds.
        /// </summary>
        public async Task WritePlaylistTableThrows(IProgressDialog progressDialog = null)
        {
            if (progressDialog != null) progressDialog.Title = "Updating Playlist";
            await WriteGeneral(_playlistTable.GetByteArray(), FileSystemState.FileSystemPlaylistWrite, 0, progressDialog);
            FileSystemUpdate?.Invoke(this, new FileSystemUpdateArgs(false, true));
        }

        /// <summary>
        /// Gets a table entry with an address for the data, writes the data there, and only then
        /// adds the entry and rewrites the file table; if the data write throws, the entry is never
        /// added.
        /// </summary>
        public async Task WriteLargeFileThrows(byte[] sourceData, ushort id, ushort encodingType, IProgressDialog progressDialog = null, CancellationToken cancelToken = default(CancellationToken))
        {
            if (progressDialog != null) progressDialog.Title = "Sending to Device";
            var entry = _fileTable.CreateNewFileTableEntry(id, (uint)sourceData.Length, encodingType);
            await WriteGeneral(sourceData, FileSystemState.FileSystemLargeFileWrite, entry.Address, progressDialog, cancelToken);
            Plugin.BLE.Abstractions.Trace.Message("Adding file(" + entry.FileId + ") to file table at " + entry.Address + " through " + (entry.Address + sourceData.Length));
            _fileTable.AddFileTableEntry(entry);
            await WriteFileTable(progressDialog);
        }

        /// <summary>
        /// Sends the image to address 0 under the firmware-write code; it does not start the
        /// install, which BootloadThrows does.
        /// </summary>
        public async Task WriteFirmwareThrows(byte[] sourceData, IProgressDialog progressDialog = null, CancellationToken cancelToken = default(CancellationToken))
        {
            await WriteGeneral(sourceData, FileSystemState.FileSystemFirmwareWrite, 0, progressDialog, cancelToken);
        }

        /// <summary>
        /// Returns the table's own list property, as loaded at connect and changed by the methods
        /// below.
        /// </summary>
        public List<FileTableEntry> GetFileTableEntryList()
        {
            return _fileTable.FileTableList;
        }

        public List<PlaylistTableEntry> GetPlaylistTableEntryList()
        {
            return _playlistTable.PlaylistTableList;
        }

        /// <summary>
        /// Removes every entry with this id, taking a copy of the matches with ToList so the list
        /// is not changed while it is enumerated, then rewrites the file table. Playlist entries
        /// for the id are handled by DeletePlaylistTableEntriesMatchingIdThrows.
        /// </summary>
        public async Task DeleteFileThrows(ushort FileId, IProgressDialog progressDialog = null)
        {
            foreach (var entry in _fileTable.FileTableList.Where(x => x.FileId == FileId).ToList())
            {
                _fileTable.RemoveFileTableEntry(entry);
            }
            await WriteFileTable(progressDialog);
        }

        /// <summary>
        /// Empties both tables in memory, then writes the file table before the playlist table; if
        /// the first write throws, the second is not sent.
        /// </summary>
        public async Task ClearAllFilesThrows(IProgressDialog progressDialog = null)
        {
            _fileTable.ClearFileTable();
            _playlistTable.ClearPlaylistTable();
            await WriteFileTable(progressDialog);
            await WritePlaylistTableThrows(progressDialog);
        }

        /// <summary>
        /// Each playlist edit changes the table in memory first and then rewrites the whole
        /// playlist table.
        /// </summary>
        public async Task AddPlaylistTableEntryThrows(PlaylistTableEntry entry, IProgressDialog progressDialog = null)
        {
            _playlistTable.AddPlaylistTableEntry(entry);
            await WritePlaylistTableThrows(progressDialog);
        }

        public async Task DeletePlaylistTableEntryThrows(PlaylistTableEntry entry, IProgressDialog progressDialog = null)
        {
            _playlistTable.RemovePlaylistTableEntry(entry);
            await WritePlaylistTableThrows(progressDialog);
        }

        /// <summary>
        /// Removes all playlist entries that point at the file id, iterating over a copied list for
        /// the same reason as DeleteFileThrows.
        /// </summary>
        public async Task DeletePlaylistTableEntriesMatchingIdThrows(ushort FileId, IProgressDialog progressDialog = null)
        {
            foreach (var entry in _playlistTable.PlaylistTableList.Where(x => x.FileId == FileId).ToList())
            {
                _playlistTable.RemovePlaylistTableEntry(entry);
            }
            await WritePlaylistTableThrows(progressDialog);
        }
    }
}
