/*
 * Runs BLEDevice.CreateBLEDeviceThrows against an in-memory garment, so the connect rules can be
 * checked without a radio. FakeGarment serves as both the device and every service, and each
 * characteristic it hands out reads from the shared Values dictionary. Each test gets a fresh HOME
 * folder, so the known-device list kept by AppProps starts empty and nothing leaks between tests.
 * One test leaves the lock byte at 0 and expects a refusal; the other unlocks the garment and
 * feeds table data that fails its checksum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xunit;

namespace FendaZa.Tests
{
    /// <summary>An LW-0 in memory: each characteristic reads its set value, or 16 zero bytes (idle, nothing playing).</summary>
    class FakeGarment : IDevice, IService
    {
        /// <summary>
        /// The characteristic ids the tests seed values for; any other id reads as 16 zero bytes.
        /// </summary>
        public static readonly Guid Lock = new Guid("FB5B3173B871447F8E84AB22F17879E3"),
            Brightness = new Guid("0000EC0500001000800000805F9B34FB"),
            LargeTransfer = new Guid("050E71C14F4E4CF3910069A251FCFC5D");

        /// <summary>
        /// Keyed by characteristic id and shared by every Characteristic the garment creates, so a
        /// value set before or after a lookup is what the next read returns.
        /// </summary>
        public readonly Dictionary<Guid, byte[]> Values = new Dictionary<Guid, byte[]>();

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get { return "LW-0"; } }
        public DeviceState State { get { return DeviceState.Connected; } }
        public IList<AdvertisementRecord> AdvertisementRecords { get { return new AdvertisementRecord[0]; } }
        /// <summary>
        /// Every service id resolves to the garment itself, so all characteristic lookups go
        /// through the one Values dictionary.
        /// </summary>
        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken)) { return Task.FromResult<IService>(this); }
        /// <summary>
        /// Grants whatever MTU was asked for.
        /// </summary>
        public Task<int> RequestMtuAsync(int requestValue) { return Task.FromResult(requestValue); }
        public bool UpdateConnectionInterval(ConnectionInterval interval) { return true; }
        /// <summary>
        /// Returns a new wrapper on each call, but all wrappers read the same garment state.
        /// </summary>
        public Task<ICharacteristic> GetCharacteristicAsync(Guid id) { return Task.FromResult<ICharacteristic>(new Characteristic(this, id)); }

        class Characteristic : ICharacteristic
        {
            readonly FakeGarment _garment;
            readonly Guid _id;
            public Characteristic(FakeGarment garment, Guid id) { _garment = garment; _id = id; }
            public byte[] Value { get; private set; }
            /// <summary>
            /// The accessors do nothing, so no update notification is ever raised.
            /// </summary>
            public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated { add { } remove { } }
            public Task StartUpdatesAsync() { return Task.CompletedTask; }
            /// <summary>
            /// Writes report success and are dropped. Values never changes, so the lock in the
            /// refusal test still reads 0 whatever the connect code writes.
            /// </summary>
            public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken)) { return Task.FromResult(true); }

            public Task<byte[]> ReadAsync(CancellationToken cancellationToken = default(CancellationToken))
            {
                // Also stores the result in Value, so Value holds the last read. Unset ids get a
                // new 16-byte zero array on each read.
                return Task.FromResult(Value = _garment.Values.TryGetValue(_id, out var value) ? value : new byte[16]);
            }
        }
    }

    /// <summary>Runs alone: it points HOME (the Personal folder of the account store) at its own folder.</summary>
    [CollectionDefinition(nameof(GarmentRulesTests), DisableParallelization = true)]
    [Collection(nameof(GarmentRulesTests))]
    public class GarmentRulesTests : IDisposable
    {
        /// <summary>
        /// Captured before the constructor replaces HOME, so Dispose can put it back.
        /// </summary>
        readonly string _home = Environment.GetEnvironmentVariable("HOME");

        public GarmentRulesTests()
        {
            // A new temporary folder for each test, with a Documents subfolder created inside it.
            var home = Directory.CreateTempSubdirectory("fendaza-").FullName;
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
            Acr.UserDialogs.UserDialogs.Init(null);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", _home);
        }

        [Fact]
        public async Task AGarmentThatStaysLockedIsRefusedWithTheUnlockMessageAndForgotten()
        {
            var garment = new FakeGarment();
            // A lock byte of 0 with writes ignored means the garment never reads as unlocked.
            garment.Values[FakeGarment.Lock] = new byte[] { 0 };
            // Registered first so the test can see the refusal remove it.
            AppProps.AddKnownDevice(garment.Id);

            var refusal = await Assert.ThrowsAsync<BLEException>(() => BLEDevice.CreateBLEDeviceThrows(garment, null));
            Assert.Equal("Unable to unlock device.  Try pressing link button.", refusal.Message);
            Assert.DoesNotContain(garment.Id, AppProps.GetKnownDevices());
        }

        [Fact]
        public async Task TablesWhoseChecksumFailsAreReadAsEmptyAndTheGarmentConnects()
        {
            var garment = new FakeGarment();
            garment.Values[FakeGarment.Lock] = new byte[] { 1 };
            // Read back as device.Brightness below.
            garment.Values[FakeGarment.Brightness] = new byte[] { 77 };
            garment.Values[FakeGarment.LargeTransfer] = new byte[128];
            // Byte 5 falls in the second little-endian 32-bit word, adding 0x100. The same 128
            // bytes come back for every read.
            garment.Values[FakeGarment.LargeTransfer][5] = 1; // every 128-byte chunk of both tables: sum is not 0

            var device = await BLEDevice.CreateBLEDeviceThrows(garment, null);
            Assert.Empty(device.GetFileTableEntryList());
            Assert.Empty(device.GetPlaylistTableEntryList());
            Assert.Equal(77, device.Brightness);
            Assert.Contains(garment.Id, AppProps.GetKnownDevices());
        }
    }
}
