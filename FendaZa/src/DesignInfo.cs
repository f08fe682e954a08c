/*
 * Holds one design record as a SQLite row, built from a SimpleDB attribute list whose data and
 * image blobs can be downloaded from S3 while parsing. Static queries read the local table by
 * device, name, primary flag or key. Instance methods turn the stored image bytes into
 * Xamarin.Forms image sources: unchanged, passed through a platform color profiler with caching,
 * or recolored by a hue byte. GetCorrectedRGBContent adjusts the stored red, green and blue
 * content for a color byte according to DesignEncodingType. Identity is DesignKey alone, used by
 * both GetHashCode and Equals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon.SimpleDB.Model;
using Plugin.BLE.Abstractions;
using SQLite;
using Xamarin.Forms;

namespace FendaZa
{
    public class DesignInfo
    {
        [SQLite.PrimaryKey]
        public int DesignKey { get; set; }
        public int DesignDateUpdated { get; set; }
        public int DesignDeviceKey { get; set; }
        public string DesignName { get; set; }
        public bool DesignPrimary { get; set; }
        public string DesignDescription { get; set; }
        public byte[] DesignData { get; set; }
        public byte[] DesignImage { get; set; }
        public decimal DesignRedContent { get; set; }
        public decimal DesignGreenContent { get; set; }
        public decimal DesignBlueContent { get; set; }
        public int DesignBasePrice { get; set; }
        public int DesignEncodingType { get; set; }

        // store the 3 possible conversions here
        ImageSource[] _cachedImages = new ImageSource[3];

        /// <summary>
        /// Attributes are matched by exact name, and unknown names are ignored. A later duplicate
        /// overwrites an earlier one, and a malformed int, bool or decimal value makes its Parse
        /// throw, which fails the whole call. With downloadS3DataFiles false, the location
        /// attributes fall through and DesignData and DesignImage stay null.
        /// </summary>
        public static async Task<DesignInfo> CreateDesignAsync(List<Amazon.SimpleDB.Model.Attribute> data, bool downloadS3DataFiles = true)
        {
            var retval = new DesignInfo();

            foreach (var attr in data)
            {
                if (attr.Name.Equals("DESIGN_Key"))
                {
                    retval.DesignKey = int.Parse(attr.Value);
                }
                else if (attr.Name.Equals("DESIGN_DateUpdated"))
                {
                    retval.DesignDateUpdated = int.Parse(attr.Value);
                }
                else if (attr.Name.Equals("DESIGN_DEVICE_Key"))
                {
                    retval.DesignDeviceKey = int.Parse(attr.Value);
                }
                else if (attr.Name.Equals("DESIGN_Name"))
                {
                    retval.DesignName = attr.Value;
                }
                else if (attr.Name.Equals("DESIGN_Primary"))
                {
                    retval.DesignPrimary = Boolean.Parse(attr.Value);
                }
                else if (attr.Name.Equals("DESIGN_Description"))
                {
                    retval.DesignDescription = attr.Value;
                }
                else if (attr.Name.Equals("DESIGN_S3_DataLocation") && downloadS3DataFiles)
                {

                    retval.DesignData = await S3Manager.DownloadAsync(attr.Value);
                }
                else if (attr.Name.Equals("DESIGN_S3_ImageLocation") && downloadS3DataFiles)
                {

                    retval.DesignImage = await S3Manager.DownloadAsync(attr.Value);

                }
                else if (attr.Name.Equals("DESIGN_RedContent"))
                {
                    // Invariant culture keeps '.' as the decimal separator whatever the device
                    // locale, so "0.25" parses the same everywhere.
                    retval.DesignRedContent = decimal.Parse(attr.Value, CultureInfo.InvariantCulture);
                }
                else if (attr.Name.Equals("DESIGN_GreenContent"))
                {
                    retval.DesignGreenContent = decimal.Parse(attr.Value, CultureInfo.InvariantCulture);
                }
                else if (attr.Name.Equals("DESIGN_BlueContent"))
                {
                    retval.DesignBlueContent = decimal.Parse(attr.Value, CultureInfo.InvariantCulture);
                }
                else if (attr.Name.Equals("DESIGN_BasePrice"))
                {
                    retval.DesignBasePrice = int.Parse(attr.Value);
                }
                else if (attr.Name.Equals("DESIGN_EncodingType"))
                {
                    retval.DesignEncodingType = int.Parse(attr.Value);
                }

            }

            return retval;
        }

        /// <summary>
        /// Returns null for a null device, otherwise a new list of every design whose
        /// DesignDeviceKey matches, which may be empty.
        /// </summary>
        public static List<DesignInfo> GetDesignsForDevice(DeviceInfo d)
        {
            if (d == null)
                return null;

            var list = App.GarroViaDataBase.Table<DesignInfo>().Where(v => v.DesignDeviceKey.Equals(d.DeviceKey));

            return new List<DesignInfo>(list);
        }

        public static List<DesignInfo> GetPrimaryDesignsForDevice(DeviceInfo d)
        {
            if (d == null)
                return null;

            // Same device filter as GetDesignsForDevice, narrowed to rows with DesignPrimary set.
            var list = App.GarroViaDataBase.Table<DesignInfo>().Where(v => v.DesignDeviceKey.Equals(d.DeviceKey) && v.DesignPrimary == true);
            return new List<DesignInfo>(list);
        }

        public static List<DesignInfo> GetDesignsByNameForDevice(string name, DeviceInfo d)
        {
            if (d == null)
                return null;

            // On top of the device key, DesignName must equal the given name.
            var list = App.GarroViaDataBase.Table<DesignInfo>().Where(v => v.DesignDeviceKey.Equals(d.DeviceKey) && v.DesignName.Equals(name));
            return new List<DesignInfo>(list);
        }

        public static DesignInfo GetDesignByID(int key)
        {
            var list = App.GarroViaDataBase.Table<DesignInfo>().Where(v => v.DesignKey.Equals(key));

            // Returns null when no row has the key, else the first match; DesignKey is the primary
            // key, so there is at most one.
            if (list.Count() == 0)
                return null;

            return list.First();
        }

        public static void DumpTable()
        {
            Trace.Message("+------------------------------------------------------------------");
            Trace.Message("+---------------------- Dumping Table Design ----------------------");
            Trace.Message("+------------------------------------------------------------------");

            foreach (var data in App.GarroViaDataBase.Table<DesignInfo>())
            {
                Trace.Message("| " + data.ToString());
            }
            Trace.Message("+------------------------------------------------------------------");
        }

        public ImageSource GetDesignImage()
        {
            return GetColorProfiledDesignImage(0);
        }

        /// <summary>
        /// Returns the design image converted with the given color profile; 0 is the unchanged image.
        /// </summary>
        /// <returns>The color profiled design image.</returns>
        /// <param name="profile">Profile.</param>
        public ImageSource GetColorProfiledDesignImage(int profile)
        {
            // Profiles above 3 fall back to the unchanged image, because the cache has three slots
            // for profiles 1 to 3.
            if (profile > 3)
                profile = 0; 

            if (profile == 0)
            {
                // The unchanged image is not cached; each call makes a new source over
                // DesignImage.
                return ImageSource.FromStream(() => { return new MemoryStream(DesignImage); });
            }

            var profileIndex = profile - 1;

            if (_cachedImages[profileIndex] == null)
            {
                // The cached item is the ImageSource holding the stream factory, so repeated calls
                // return the same instance. The platform profiler runs inside the factory when the
                // stream is opened, with the original profile number 1 to 3.
                _cachedImages[profileIndex] = ImageSource.FromStream(() =>
                {
                    return new MemoryStream(DependencyService.Get<IPlatformDependentService>().ImageColorProfiler(DesignImage, profile));
                });
            }

            return _cachedImages[profileIndex];
        }



        public ImageSource GetColoredDesignImage(ColorConverter.HueByte hueByte)
        {
            // Not cached: each call builds a fresh source for the given hue.
            var color = ColorConverter.HueByteToRGBColor(hueByte);

            return ImageSource.FromStream(() =>
            {
                // Channels run 0..1 and are scaled to bytes with truncation, so 0.5 becomes 127
                // and 1.0 becomes 255.
                return new MemoryStream(DependencyService.Get<IPlatformDependentService>().
                                    ImageColorizer(DesignImage, (byte)(color.R * 255), 
                                                                (byte)(color.G * 255), 
                                                                (byte)(color.B*255)));
            });

        }

        public override string ToString()
        {
            return string.Format("[Device: Key={0}, Device={1}, Name={2}]", DesignKey, DesignDeviceKey, DesignName);
        }

        public override int GetHashCode()
        {
            return DesignKey;
        }

        public override bool Equals(object obj)
        {
            // Any object whose GetHashCode equals DesignKey compares equal, which matches
            // GetHashCode above.
            return obj != null && obj.GetHashCode() == DesignKey;
        }

        /// <summary>
        /// Starts from the stored content values and reorders or scales them by color. Encoding
        /// types other than 0 and 1 return the stored values unchanged.
        /// </summary>
        public void GetCorrectedRGBContent(byte color, out double red, out double green, out double blue)
        {
            red = (double)DesignRedContent;
            green = (double)DesignGreenContent;
            blue = (double)DesignBlueContent;

            switch (DesignEncodingType)
            {
                case 0:
                    // Only the low two bits pick a swap: 1 exchanges red and green, 2 red and
                    // blue, 3 green and blue. For example, color 0x06 gives 2 and swaps red and
                    // blue.
                    switch (color & 0x3)
                    {
                        case 0:
                            break;
                        case 1:
                            var x = red;
                            red = green;
                            green = x;
                            break;
                        case 2:
                            x = red;
                            red = blue;
                            blue = x;
                            break;
                        case 3:
                            x = green;
                            green = blue;
                            blue = x;
                            break;
                    }
                    break;
                case 1:
                    // Each content value is scaled by the matching channel of the hue byte's RGB
                    // color.
                    var rgb = ColorConverter.HueByteToRGBColor(new ColorConverter.HueByte() { Value = color });
                    red *= rgb.R;
                    green *= rgb.G;
                    blue *= rgb.B;
                    break;
            }


        }
    }
}
