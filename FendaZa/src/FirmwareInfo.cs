/*
 * Holds one firmware release as a SQLite row, built from a SimpleDB attribute list whose data blob
 * can be downloaded from S3 while parsing. GetLatestFirmwareForDevice picks, among the stored
 * releases for a device, the highest minor version within the app's major version, which it reads
 * from the resource dictionary. DumpTable logs each row to the trace log. Identity is FirmwareKey
 * alone, used by both GetHashCode and Equals.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.SimpleDB.Model;
using Plugin.BLE.Abstractions;

namespace FendaZa
{
    public class FirmwareInfo
    {
        [SQLite.PrimaryKey]
        public int FirmwareKey { get; set; }
        public int FirmwareDateReleased { get; set; }
        public int FirmwareDeviceKey { get; set; }
        public string FirmwareName { get; set; }
        public bool FirmwareBetaOnly { get; set; }
        public string FirmwareDescription { get; set; }
        public byte[] FirmwareData { get; set; }
        public int FirmwareMajorVersion { get; set; }
        public int FirmwareMinorVersion { get; set; }
        public bool FirmwareMandatory { get; set; }


        /// <summary>
        /// Unknown attribute names are ignored, and a later duplicate overwrites an earlier one.
        /// Malformed int or bool values make Parse throw, which fails the whole call. With
        /// downloadS3DataFiles false, FirmwareData stays null.
        /// </summary>
        public static async Task<FirmwareInfo> CreateFirmwareAsync(List<Amazon.SimpleDB.Model.Attribute> data, bool downloadS3DataFiles = true)
        {
            var retval = new FirmwareInfo();

            foreach (var attr in data)
            {
                if (attr.Name.Equals("FIRMWARE_Key"))
                {
                    retval.FirmwareKey = int.Parse(attr.Value);
                }
                else if (attr.Name.Equals("FIRMWARE_DateReleased"))
                {
                    retval.FirmwareDateReleased = int.Parse(attr.Value);
                }
                else if (attr.Name.Equals("FIRMWARE_DEVICE_Key"))
                {
                    retval.FirmwareDeviceKey = int.Parse(attr.Value);
                }
                else if (attr.Name.Equals("FIRMWARE_Name"))
                {
                    retval.FirmwareName = attr.Value;
                }
                else if (attr.Name.Equals("FIRMWARE_BetaOnly"))
                {
                    // Boolean.Parse accepts only "True" or "False", ignoring case and surrounding
                    // white space.
                    retval.FirmwareBetaOnly = Boolean.Parse(attr.Value);
                }
                else if (attr.Name.Equals("FIRMWARE_Description"))
                {
                    retval.FirmwareDescription = attr.Value;
                }
                else if (attr.Name.Equals("FIRMWARE_S3_DataLocation") && downloadS3DataFiles)
                {
                    retval.FirmwareData = await S3Manager.DownloadAsync(attr.Value);
                }
                else if (attr.Name.Equals("FIRMWARE_MajorVersion"))
                {
                    retval.FirmwareMajorVersion = int.Parse(attr.Value);
                }
                else if (attr.Name.Equals("FIRMWARE_MinorVersion"))
                {
                    retval.FirmwareMinorVersion = int.Parse(attr.Value);
                }
                else if (attr.Name.Equals("FIRMWARE_Mandatory"))
                {
                    retval.FirmwareMandatory = Boolean.Parse(attr.Value);
                }

            }

            return retval;
        }

        public static FirmwareInfo GetLatestFirmwareForDevice(DeviceInfo d)
        {
            if (d == null)
                return null;

            // major_version must be a string resource holding an int; the cast or int.Parse throws
            // otherwise.
            var currentMajorVersion = int.Parse((string)App.ResourceDictionary["major_version"]); // set this value based on the apps current 'major' version

            // Only releases for this device with exactly the app's major version are candidates.
            // FirmwareBetaOnly and FirmwareMandatory play no part in the choice.
            var list = new List<FirmwareInfo>(App.GarroViaDataBase.Table<FirmwareInfo>()
                                           .Where(v => v.FirmwareDeviceKey.Equals(d.DeviceKey) &&
                                                       v.FirmwareMajorVersion == currentMajorVersion));

            // Sorts descending by minor version: minors 2, 5, 3 become 5, 3, 2, and 5 is returned.
            // List.Sort is not stable, so which of several equal minors is returned is not fixed.
            list.Sort((a, b) => { return b.FirmwareMinorVersion - a.FirmwareMinorVersion; });

            // Returns null when nothing matches, including when the table has no rows for this
            // device or major version.
            if (list.Count > 0)
                return list[0];

            return null;
        }


        public static void DumpTable()
        {
            Trace.Message("+------------------------------------------------------------------");
            Trace.Message("+---------------------- Dumping Table Firmware --------------------");
            Trace.Message("+------------------------------------------------------------------");

            foreach (var data in App.GarroViaDataBase.Table<FirmwareInfo>())
            {
                Trace.Message("| " + data.ToString());
            }
            Trace.Message("+------------------------------------------------------------------");
        }

        public override string ToString()
        {
            return string.Format("[Device: Key={0}, Device={1}, Name={2}]", FirmwareKey, FirmwareDeviceKey, FirmwareName);
        }

        public override int GetHashCode()
        {
            return FirmwareKey;
        }

        public override bool Equals(object obj)
        {
            // Any object whose hash code is FirmwareKey compares equal.
            return obj != null && obj.GetHashCode() == FirmwareKey;
        }
    }
}
