// Stand-in for the garments in Bluetooth range: loads them from Ble/devices.json (or $BLE_DEVICES) and runs the host's `garment` commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Plugin.BLE
{
    public static class GarmentSimulator
    {
        const string Usage = "usage: garment list | garment NAME on|off|link | garment NAME battery LEVEL [CAPACITY] [charging] | garment NAME brightness VALUE";

        static List<Garment> _garments;

        internal static List<Garment> Garments
        {
            get
            {
                if (_garments == null)
                {
                    var path = Environment.GetEnvironmentVariable("BLE_DEVICES");
                    if (string.IsNullOrEmpty(path)) path = Path.Combine(AppContext.BaseDirectory, "Ble", "devices.json");
                    _garments = JsonConvert.DeserializeObject<List<Garment>>(File.ReadAllText(path));
                }
                return _garments;
            }
        }

        /// <summary>
        /// The garment's physical side; args is the typed line after "garment". A garment is named by a piece of
        /// its personal name or a prefix of its id. Returns one line to print.
        /// </summary>
        public static string Command(string args)
        {
            var words = (args ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 1 && words[0] == "list") return string.Join("; ", Garments);
            if (words.Length < 2) return Usage;

            var found = Garments.Where(x => x.PersonalName.IndexOf(words[0], StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            x.Id.ToString().StartsWith(words[0], StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count != 1) return (found.Count == 0 ? "garment: none is named " : "garment: several are named ") + words[0];
            var g = found[0];

            var numbers = words.Skip(2).Where(w => w != "charging").Select(w => uint.TryParse(w, out var n) ? n : (uint?)null).ToList();
            if (numbers.Contains(null)) return Usage;
            switch (words[1])
            {
                case "on" when words.Length == 2:
                    g.On = true;
                    break;
                case "off" when words.Length == 2:
                    g.On = false;
                    g.Drop();
                    break;
                case "link" when words.Length == 2:
                    g.BondingOpen = true;
                    break;
                case "brightness" when words.Length == 3 && numbers[0] <= 255:
                    g.Brightness = (byte)numbers[0];
                    g.NotifyBrightness();
                    break;
                case "battery" when numbers.Count == 1 || numbers.Count == 2:
                    g.BatteryLevel = numbers[0].Value;
                    if (numbers.Count == 2) g.BatteryCapacity = numbers[1].Value;
                    g.Charging = words.Contains("charging");
                    g.NotifyBattery();
                    break;
                default:
                    return Usage;
            }
            return g.ToString();
        }
    }
}
