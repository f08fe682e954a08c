/*
 * Stores name/value user settings in a local SQLite table keyed by name, mirrors them from a
 * Lambda-backed cloud store, and caches them in a static dictionary. GetUserProperties builds the
 * cache from the table on first use or when asked to. RefreshUserPropertiesTableFromCloud replaces
 * both the table and the cache with the cloud copy. SetUserProperty writes to the cloud first,
 * then to the table, and then rebuilds the cache.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

using Newtonsoft.Json;

using SQLite;

using System.Collections.Generic;

namespace FendaZa
{
    public class UserProperties
    {
        /// <summary>
        /// Null until the first load; GetUserProperties returns this same instance, so a caller
        /// that changes it changes the cache.
        /// </summary>
        private static Dictionary<String, String> _ourProperties;

        [PrimaryKey]
        public string UserPropertyName { get; set; }

        public string UserPropertyValue { get; set; }

        public static void DumpTable()
        {
            Plugin.BLE.Abstractions.Trace.Message("+------------------------------------------------------------------");
            Plugin.BLE.Abstractions.Trace.Message("+------------------ Dumping Table UserProperties ------------------");
            Plugin.BLE.Abstractions.Trace.Message("+------------------------------------------------------------------");
            foreach (UserProperties up in App.GarroViaDataBase.Table<UserProperties>())
            {
                Plugin.BLE.Abstractions.Trace.Message("| " + up.ToString());
            }
            Plugin.BLE.Abstractions.Trace.Message("+------------------------------------------------------------------");
        }

        public override string ToString()
        {
            return string.Format("[UserProperty: Name={0}, Value={1}]", UserPropertyName, UserPropertyValue);
        }

        public static Dictionary<String, String> GetUserProperties(Boolean overwriteCache = false)
        {
            if (overwriteCache || (_ourProperties == null))
            {
                List<UserProperties> propertyList = new List<UserProperties>(App.GarroViaDataBase.Table<UserProperties>());
                _ourProperties = new Dictionary<string, string>();
                foreach (UserProperties up in propertyList)
                {
                    Plugin.BLE.Abstractions.Trace.Message("Local User Property: " + up.UserPropertyName + " " + up.UserPropertyValue);
                    // Add would throw on a repeated name, but the primary key keeps names unique
                    // in the table.
                    _ourProperties.Add(up.UserPropertyName, up.UserPropertyValue);
                }
            }


            return _ourProperties;

        }

        public static async Task RefreshUserPropertiesTableFromCloud()
        {
            // The cloud call comes before the delete, so if it throws, the local table and cache
            // stay as they were.
            Dictionary<String, String> properties = await LambdaManager.Instance.LambdaProperties();

            Plugin.BLE.Abstractions.Trace.Message("Deleting current user properties and downloading cloud copy");
            App.GarroViaDataBase.DeleteAll<UserProperties>();
            foreach (String propertyKey in properties.Keys)
            {
                UserProperties p = new UserProperties
                {
                    UserPropertyName = propertyKey,
                    UserPropertyValue = properties[propertyKey],
                };

                Plugin.BLE.Abstractions.Trace.Message("Inserting local user property: " + p.UserPropertyName + " " + p.UserPropertyValue);
                App.GarroViaDataBase.InsertOrReplace(p);
            }

            // The cache becomes the dictionary returned by the cloud call rather than one read
            // back from the table.
            _ourProperties = properties;
        }

        public static async Task SetUserProperty(String name, String value)
        {

            UserProperties p = new UserProperties
            {
                UserPropertyName = name,
                UserPropertyValue = value,
            };

            Dictionary<String, String> update = new Dictionary<string, string>
            {
                { p.UserPropertyName, p.UserPropertyValue }
            };

            // The cloud is updated first, so if this call throws, nothing local changes; a null
            // value is sent as it is.
            await LambdaManager.Instance.LambdaSetProperties(update);

            if (value != null)
            {
                Plugin.BLE.Abstractions.Trace.Message("Inserting User Property: " + p.UserPropertyName + " " + p.UserPropertyValue);
                App.GarroViaDataBase.InsertOrReplace(p);
            }
            else
            {
                Plugin.BLE.Abstractions.Trace.Message("Deleting User Property: " + p.UserPropertyName);
                // A null value removes the local row; Delete matches it by its primary key, the
                // property name.
                App.GarroViaDataBase.Delete(p);
            }


            // Reloads the cache from the table so that it reflects the insert or delete just made.
            GetUserProperties(true);
        }

    }
}
