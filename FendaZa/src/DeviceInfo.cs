/*
 * Holds one device record as a SQLite row keyed by DeviceKey, with a unique BLE name, built from a
 * SimpleDB attribute list whose image can be downloaded from S3 while parsing. Static helpers look
 * a device up by BLE name, list the BLE names of all stored devices and dump the table to the
 * trace log. GetDeviceImage wraps the stored image bytes for Xamarin.Forms. Equality and hashing
 * use DeviceKey alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon.SimpleDB.Model;
using Plugin.BLE.Abstractions;
using Xamarin.Forms;

namespace FendaZa
{
    public class DeviceInfo
    {
        [SQLite.PrimaryKey]
        public int DeviceKey { get; set; }
        public int DeviceDateUpdated { get; set; }
        /// <summary>
        /// The unique index means a second row with the same BLE name cannot be stored.
        /// </summary>
        [SQLite.Unique]
        public string DeviceBleName { get; set; }
        public string DeviceName { get; set; }
        public string DeviceDescription { get; set; }
        public byte[] DeviceImage { get; set; }

        /// <summary>
        /// Unknown attribute names are ignored, and a malformed DEVICE_Key or DEVICE_DateUpdated
        /// makes int.Parse throw. With downloadS3DataFiles false, DeviceImage stays null.
        /// </summary>
        public static async Task<DeviceInfo> CreateDeviceAsync(List<Amazon.SimpleDB.Model.Attribute> data, bool downloadS3DataFiles = true)
        {
            var retval = new DeviceInfo();

            foreach (var attr in data)
            {
                if (attr.Name.Equals("DEVICE_Key"))
                {
                    retval.DeviceKey = int.Parse(attr.Value);
                }
                else if (attr.Name.Equals("DEVICE_DateUpdated"))
                {
                    retval.DeviceDateUpdated = int.Parse(attr.Value);
                }
                else if (attr.Name.Equals("DEVICE_BLE_Name"))
                {
                    retval.DeviceBleName = attr.Value;
                }
                else if (attr.Name.Equals("DEVICE_Name"))
                {
                    retval.DeviceName = attr.Value;
                }
                else if (attr.Name.Equals("DEVICE_Description"))
                {
                    retval.DeviceDescription = attr.Value;
                }
                else if (attr.Name.Equals("DEVICE_S3_ImageLocation") && downloadS3DataFiles)
                {
                    retval.DeviceImage = await S3Manager.DownloadAsync(attr.Value);
                }
            }

            return retval;
        }


        public static void DumpTable()
        {
            Trace.Message("+------------------------------------------------------------------");
            Trace.Message("+---------------------- Dumping Table Device ----------------------");
            Trace.Message("+------------------------------------------------------------------");

            foreach (var data in App.GarroViaDataBase.Table<DeviceInfo>())
            {
                Trace.Message("| " + data.ToString());
            }
            Trace.Message("+------------------------------------------------------------------");
        }

        public static DeviceInfo GetDeviceByBLEName(string bleName)
        {
            // A null name returns null before the table is queried.
            if (bleName == null)
                return null;

            // Returns the first match or null; the column is unique, so there is at most one
            // match.
            var list = App.GarroViaDataBase.Table<DeviceInfo>().Where(v => v.DeviceBleName.Equals(bleName));

            if (list.Count() > 0)
                return list.First();

            return null;
        }

        public static List<string> GetSupportedDeviceNames()
        {
            var deviceNames = new List<string>();

            // Loads every row, image bytes included, to read one column. The result holds one name
            // per stored device.
            var deviceList = App.GarroViaDataBase.Table<DeviceInfo>().ToList();

            foreach (var b in deviceList)
            {
                deviceNames.Add(b.DeviceBleName);
            }

            return deviceNames;
        }

        public ImageSource GetDeviceImage()
        {
            // A new source per call. DeviceImage must be non-null when the stream is opened, since
            // MemoryStream rejects a null buffer.
            return ImageSource.FromStream(()=> { return new System.IO.MemoryStream(DeviceImage); });
        }

        public override string ToString()
        {
            return string.Format("[Device: Key={0}, BLE Name={1}, Name={2}]", DeviceKey, DeviceBleName, DeviceName);
        }

        public override int GetHashCode()
        {
            return DeviceKey;
        }

        public override bool Equals(object obj)
        {
            // Any object whose hash code equals DeviceKey compares equal.
            return obj != null && obj.GetHashCode() == DeviceKey;
        }
    }
}
