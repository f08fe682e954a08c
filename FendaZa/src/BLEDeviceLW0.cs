/*
 * Supplies the LW-0 model's fixed values by overriding BLEDevice members: service and
 * characteristic GUIDs, table sizes, flash size and write buffer size. It also estimates battery
 * run time from colour and brightness. None of these members hold state.
 */
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using System;

namespace FendaZa
{
    class BLEDeviceLW0 : BLEDevice
    {
        public static string ConnectionString { get { return "LW-0"; } }

        protected override Guid ServiceGuid { get { return new Guid("00005AB000001000800000805F9B34FB"); } }

        protected override Guid CharacteristicLockControlGuid { get { return new Guid("FB5B3173B871447F8E84AB22F17879E3"); } }
        protected override Guid CharacteristicPlayOptionsGuid { get { return new Guid("E3C93A48E4254679BA414CDEBF487EEF"); } }
        protected override Guid CharacteristicBrightnessGuid { get { return new Guid("0000EC0500001000800000805F9B34FB"); } }

        protected override Guid CharacteristicDeviceNameGuid { get { return new Guid("A1056DD9957245A6949CFFF9D66E4995"); } }
        protected override Guid CharacteristicBatteryLevelGuid { get { return new Guid("81D71A30D5C1442280855618FC0AED27"); } }
        protected override Guid CharacteristicPlaylistControlGuid { get { return new Guid("0000220900001000800000805F9B34FB"); } }
        protected override Guid CharacteristicFileSystemControlGuid { get { return new Guid("CF5E0B8DE6974AFE945FEB59E7162CE9"); } }
        protected override Guid CharacteristicDataTransferLargeGuid { get { return new Guid("050E71C14F4E4CF3910069A251FCFC5D"); } }
        protected override Guid CharacteristicDataTransferSmallGuid { get { return new Guid("19AD79236A3149218804235021B0E2D4"); } }
        protected override Guid CharacteristicFirmwareControlGuid { get { return new Guid("F8F565C92CA74A64B31ACE2F66D96F3B"); } }
        protected override Guid CharacteristicSleepTimerControlGuid { get { return new Guid("1ACB26384E9C43A9A3483D4947C81781"); } }


        /// <summary>
        /// At 12 bytes per entry, 63 entries take 756 of the 768 table bytes, and GetByteArray in
        /// FileTable and PlaylistTable stores its checksum in the last 4 bytes.
        /// </summary>
        public override int PlaylistTableNumEntries { get { return 63; } }
        public override int PlaylistTableNumBytes { get { return 768; } }

        public override int FileTableNumEntries { get { return 63; } }
        public override int FileTableNumBytes { get { return 768; } }

        /// <summary>
        /// Equal to 991 blocks of 4096 bytes, matching the 4096-byte alignment FileTable uses when
        /// placing files.
        /// </summary>
        public override int FlashUsableSize { get { return 4059136; } }

        public override int WriteBufferSize { get { return 1024; } }

        public BLEDeviceLW0()
        {
        }


        /// <summary>
        /// Returns rated capacity divided by modelled consumption, times 3600, truncated by the int
        /// cast. With the flag false and red, green, blue and brightness all 255, capacity is
        /// 4.75*7.25/5*0.88*1000 = 6061. Each channel adds 255/256*255/256*11.31*234 ≈ 2625.9, so
        /// consumption ≈ 175 + 3*2625.9 ≈ 8052.7, and the result is (int)(6061/8052.7*3600) = 2709.
        /// With all colours at 0, only the 175 overhead remains, giving 124683.
        /// </summary>
        public override int CalcDesignDuration(bool useCurrentBatteryLevel, double redContent, double greenContent, double blueContent, double brightness)
        {
            double totalRemainingAmpHours;
            if (useCurrentBatteryLevel)
            {
                // Derived from BatteryCurrentLevel. BatteryCapacity appears only in the trace
                // below and does not affect the result.
                totalRemainingAmpHours = BatteryCurrentLevel / 10.0 / 60.0 / 60.0 / 2048.0 * 3.3 / 0.085;
            }
            else
            {
                totalRemainingAmpHours = 4.75;
            }

            Trace.Message("BatteryCapacity: " + BatteryCapacity + "BatteryCurrent: " + BatteryCurrentLevel + "RemainingAmpHours: " + totalRemainingAmpHours);
                
            const double MilliAmpChannels = 234.0; // guesstimate of consumption per channel at full brightness
            double derateFactor = 0.88; // guesstimate of how much charge is actually available from charged battery
            double ratedCapacity = totalRemainingAmpHours * 7.25 / 5.0 * derateFactor * 1000;
            const double fudgeMilliA = 175.0; // overhead for processor

            const double maxConsumption = 11.31; // milliAmps measured for full color, 100% brightness

            // for now, start with minimal consumption
            double consumption = fudgeMilliA;

            // Channel and brightness inputs are divided by 256, so 255 counts as 255/256 of full
            // scale, and values above 255 are not clamped. The fixed 175 overhead keeps
            // consumption nonzero for non-negative inputs.
            consumption += redContent / 256 * brightness / 256 * maxConsumption * MilliAmpChannels;
            consumption += greenContent / 256 * brightness / 256 * maxConsumption * MilliAmpChannels;
            consumption += blueContent / 256 * brightness / 256 * maxConsumption * MilliAmpChannels;
            
            Trace.Message("Battery: " + ratedCapacity + " Consumption: " + consumption + 
                          " Red: " + redContent +
                          " Green: " + greenContent +
                          " Blue: " + blueContent +
                          " Brightness: " + brightness);
            return (int)((ratedCapacity / consumption) * 60.0 * 60.0);

        }
    }
}
