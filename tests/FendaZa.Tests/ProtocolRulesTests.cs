/*
 * Checks the byte-level rules of the garment protocol with no device involved. These cover the
 * little-endian helpers, the 32-bit checksum, DBDate's day count, and the byte layouts of
 * FileSystemCommand and AnimationCommand. It also checks the battery and firmware logic on an LW-0
 * profile. TestLW0 sets the battery fields and the latest firmware info directly, and WithFirmware
 * sets the garment's own version through reflection.
 */
using System;
using FendaZa;
using Xunit;

namespace FendaZa.Tests
{
    /// <summary>
    /// An LW-0 profile whose battery and firmware state the tests set, as the garment's reads would.
    /// </summary>
    class TestLW0 : BLEDeviceLW0
    {
        /// <summary>
        /// Sets the fields a garment read would fill; latest may stay null when firmware is not
        /// under test.
        /// </summary>
        public TestLW0(int batteryLevel, int batteryCapacity, FirmwareInfo latest = null)
        {
            BatteryCurrentLevel = batteryLevel;
            BatteryCapacity = batteryCapacity;
            FirmwareLatestVersion = latest;
        }

        /// <summary>
        /// Returns the same instance so it can be chained after construction.
        /// </summary>
        public TestLW0 WithFirmware(int major, int minor)
        {
            // The versions have private setters, filled only from the garment's firmware read.
            typeof(BLEDevice).GetProperty(nameof(FirmwareMajorVersion)).SetValue(this, major);
            // GetProperty on BLEDevice finds the public property, and SetValue reaches its private
            // setter.
            typeof(BLEDevice).GetProperty(nameof(FirmwareMinorVersion)).SetValue(this, minor);
            return this;
        }
    }

    public class ProtocolRulesTests
    {
        /// <summary>
        /// Two's-complement negation in 32 bits, so a word sum plus its checksum wraps to 0.
        /// </summary>
        static uint Negate(uint sum) { return unchecked(0u - sum); }

        [Fact]
        public void UInt16HelpersAreLittleEndianAndAdvanceTheOffset()
        {
            var data = new byte[3];
            int offset = 1;
            ByteArrayUtils.WriteUInt16ToByteArray(0x1234, ref data, ref offset);
            Assert.Equal(3, offset);
            // 0x1234 is stored low byte first at offsets 1 and 2, and the offset moves past both.
            Assert.Equal(new byte[] { 0, 0x34, 0x12 }, data);

            offset = 1;
            Assert.Equal((ushort)0x1234, ByteArrayUtils.ReadUInt16FromByteArray(data, ref offset));
            Assert.Equal(3, offset);
        }

        [Fact]
        public void ChecksumIsTheNegatedWordSumWithZeroPaddedTail()
        {
            // An empty buffer sums to 0, and so does its negation.
            Assert.Equal(0u, ChecksumUtils.CalculateChecksum32(new byte[0]));
            Assert.Equal(Negate(0x04030201), ChecksumUtils.CalculateChecksum32(new byte[] { 1, 2, 3, 4 }));
            // A 1 to 3 byte tail is read as the low bytes of a zero-padded word: 5 becomes
            // 0x00000005.
            Assert.Equal(Negate(0x04030201 + 0x05), ChecksumUtils.CalculateChecksum32(new byte[] { 1, 2, 3, 4, 5 }));
            Assert.Equal(Negate(0x04030201 + 0x0605), ChecksumUtils.CalculateChecksum32(new byte[] { 1, 2, 3, 4, 5, 6 }));
            Assert.Equal(Negate(0x04030201 + 0x070605), ChecksumUtils.CalculateChecksum32(new byte[] { 1, 2, 3, 4, 5, 6, 7 }));
            // The sum wraps modulo 2^32.
            Assert.Equal(0u, ChecksumUtils.CalculateChecksum32(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 1, 0, 0, 0 }));
        }

        [Fact]
        public void ChecksumVerifiesABufferWithItsChecksumWordAppended()
        {
            var data = new byte[12] { 0xDE, 0xAD, 0xBE, 0xEF, 0x80, 0x00, 0x00, 0x81, 9, 0, 0, 0 };
            int offset = 8;
            // The checksum of the first 8 bytes overwrites bytes 8 to 11 in little-endian order,
            // so the 12-byte buffer verifies.
            ByteArrayUtils.WriteUInt32ToByteArray(ChecksumUtils.CalculateChecksum32(new ArraySegment<byte>(data, 0, 8).ToArray()), ref data, ref offset);
            Assert.True(ChecksumUtils.VerifyChecksum32(data));
            // Flipping one bit moves the second word by 0x1000, and verification fails.
            data[5] ^= 0x10;
            Assert.False(ChecksumUtils.VerifyChecksum32(data));
        }

        [Fact]
        public void DBDateCountsHundredthsOfADaySince1900()
        {
            // 1.5 days is 150 hundredths.
            Assert.Equal(150, DBDate.FromDateTime(new DateTime(1900, 1, 2, 12, 0, 0)));
            // Truncated, not rounded: 20 minutes is 1.39 hundredths.
            Assert.Equal(1, DBDate.FromDateTime(new DateTime(1900, 1, 1, 0, 20, 0)));
            Assert.Equal(0, DBDate.FromDateTime(new DateTime(1900, 1, 1)));
            // Dates before 1900 come out as 0.
            Assert.Equal(0, DBDate.FromDateTime(new DateTime(1850, 6, 1)));
            Assert.Equal(new DateTime(1900, 1, 2, 12, 0, 0), DBDate.ToDateTime(150));
            // A midnight date is a whole number of days, so it round-trips exactly.
            Assert.Equal(new DateTime(2020, 6, 15), DBDate.ToDateTime(DBDate.FromDateTime(new DateTime(2020, 6, 15))));
        }

        [Fact]
        public void FileSystemCommandHas14ByteLayoutAndRoundTrips()
        {
            var cmd = new FileSystemCommand(BLEDevice.FileSystemState.FileSystemExecuteWrite, 0x80001000, 0x01020304)
            {
                BytesProcessed = 0xA0B0C0D0,
                FileGood = true,
            };
            var bytes = cmd.ToBytes();
            // Command 9 at byte 0, then the address, transaction size and bytes processed as
            // little-endian 32-bit values at bytes 1, 5 and 9, then FileGood as byte 13.
            Assert.Equal(new byte[] { 9, 0x00, 0x10, 0x00, 0x80, 0x04, 0x03, 0x02, 0x01, 0xD0, 0xC0, 0xB0, 0xA0, 1 }, bytes);

            var back = new FileSystemCommand(bytes);
            Assert.Equal(BLEDevice.FileSystemState.FileSystemExecuteWrite, back.Command);
            Assert.Equal(0x80001000u, back.Address);
            Assert.Equal(0x01020304u, back.TransactionSize);
            Assert.Equal(0xA0B0C0D0u, back.BytesProcessed);
            Assert.True(back.FileGood);

            // FileGood depends only on byte 13.
            bytes[13] = 0;
            Assert.False(new FileSystemCommand(bytes).FileGood);
        }

        [Fact]
        public void AnimationCommandIsStateThenFileIndex()
        {
            Assert.Equal(new byte[] { 2, 7 }, new AnimationCommand(BLEDevice.AnimationState.AnimationStatePlayingPlaylist, 7).ToBytes());

            // Bytes after the first two are ignored, and fewer than two throw.
            var cmd = new AnimationCommand(new byte[] { 1, 42, 99 });
            Assert.Equal(BLEDevice.AnimationState.AnimationStatePlayingFile, cmd.Command);
            Assert.Equal((byte)42, cmd.FileIndex);

            Assert.Throws<ArgumentException>(() => new AnimationCommand(new byte[] { 1 }));
        }

        [Fact]
        public void DesignDurationWithoutBatteryLevelUsesFixedCapacity()
        {
            // 4.75 Ah * 7.25 / 5 * 0.88 = 6061 mAh. With nothing lit only the 175 mA overhead
            // draws: 6061 / 175 h = 124683 s. The garment's own level is ignored.
            var lw0 = new TestLW0(10000000, 20000000);
            // The first argument false selects the fixed capacity, so the 10000000 level plays no
            // part.
            Assert.Equal(124683, lw0.CalcDesignDuration(false, 0, 0, 0, 255));
            // Full white at full brightness adds 3 * 255/256 * 255/256 * 11.31 * 234 mA.
            Assert.Equal(2709, lw0.CalcDesignDuration(false, 255, 255, 255, 255));
            // Half brightness of a half-red, quarter-green design.
            Assert.Equal(18689, lw0.CalcDesignDuration(false, 128, 64, 0, 128));
        }

        [Fact]
        public void DesignDurationWithBatteryLevelScalesTheRawLevel()
        {
            // 10000000 / 10 / 3600 / 2048 * 3.3 / 0.085 = 5.2658 Ah, so 6719.13 mAh.
            var lw0 = new TestLW0(10000000, 20000000);
            // 6719.13 mAh / 175 mA = 38.395 h, which is 138222 s after truncation.
            Assert.Equal(138222, lw0.CalcDesignDuration(true, 0, 0, 0, 255));
            // 3 * (255/256)^2 * 11.31 * 234 is about 7877.7 mA. With the 175 mA overhead, 6719.13
            // / 8052.7 h is 3003 s.
            Assert.Equal(3003, lw0.CalcDesignDuration(true, 255, 255, 255, 255));
        }

        [Fact]
        public void BatteryLevelIsTheRatioClampedToOne()
        {
            Assert.Equal(0.25, new TestLW0(250, 1000).BatteryLevel);
            Assert.Equal(1.0, new TestLW0(1000, 1000).BatteryLevel);
            // 1200 / 1000 is 1.2, held to 1.0.
            Assert.Equal(1.0, new TestLW0(1200, 1000).BatteryLevel);
        }

        [Fact]
        public void FirmwareMajorOrMandatoryMinorMismatchRequiresAndAnyMismatchOffersUpdate()
        {
            var latest = new FirmwareInfo { FirmwareMajorVersion = 2, FirmwareMinorVersion = 3 };
            var mandatory = new FirmwareInfo { FirmwareMajorVersion = 2, FirmwareMinorVersion = 3, FirmwareMandatory = true };

            var same = new TestLW0(0, 1, latest).WithFirmware(2, 3);
            // Matching versions neither require nor offer an update.
            Assert.False(same.FirmwareUpdateRequired);
            Assert.False(same.FirmwareUpdateAvailable);

            var olderMinor = new TestLW0(0, 1, latest).WithFirmware(2, 1);
            Assert.False(olderMinor.FirmwareUpdateRequired);
            Assert.True(olderMinor.FirmwareUpdateAvailable);

            // Any difference counts, a newer minor on the garment too.
            Assert.True(new TestLW0(0, 1, latest).WithFirmware(2, 5).FirmwareUpdateAvailable);

            var olderMajor = new TestLW0(0, 1, latest).WithFirmware(1, 3);
            // A different major version requires the update.
            Assert.True(olderMajor.FirmwareUpdateRequired);
            Assert.True(olderMajor.FirmwareUpdateAvailable);

            // A mandatory latest version turns a minor difference into a required update.
            Assert.True(new TestLW0(0, 1, mandatory).WithFirmware(2, 1).FirmwareUpdateRequired);
            // Mandatory has no effect when the versions match.
            Assert.False(new TestLW0(0, 1, mandatory).WithFirmware(2, 3).FirmwareUpdateRequired);
        }
    }
}
