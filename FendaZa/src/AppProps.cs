/*
 * Keeps small pieces of app state in two stores. Application.Current.Properties holds the database
 * language, last sleep time and last connected device id, and its getters return a default when a
 * key is missing or holds the wrong type. A Xamarin.Auth AccountStore holds a per-install device
 * identifier, the set of known device ids and the last login account. Each store method looks up
 * the first account saved under a service name, reads or edits that account's Properties
 * dictionary, and saves it back under the same service name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

using Xamarin.Auth;

using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;


namespace FendaZa
{
    public class AppProps
    {
        static readonly String APP_PROP_LAST_CONNECTED_GUID_KEY = "LW_Last_Connected_Guid";
        static readonly String APP_PROP_LAST_SLEEP_KEY = "LW_Last_Sleep";

        static readonly String APP_PROP_DB_LANGUAGE = "LW_DB_Language";

        public static String DatabaseLanguage
        {
            get
            {
                // On first read the default "EN" is stored as well as returned, so later reads
                // find a saved value.
                if (Application.Current.Properties.ContainsKey(APP_PROP_DB_LANGUAGE)) 
                { 
                    return Application.Current.Properties[APP_PROP_DB_LANGUAGE].ToString();
                }
                else
                {
                    Application.Current.Properties[APP_PROP_DB_LANGUAGE] = "EN";
                    return Application.Current.Properties[APP_PROP_DB_LANGUAGE].ToString();
                }
            }
            set
            {
                Application.Current.Properties[APP_PROP_DB_LANGUAGE] = value;
            }
        }
        public static DateTime LastSleep
        {
            get
            {
                // Both the key and the stored type are checked, so a value of any other type
                // yields DateTime.MinValue instead of a cast error.
                if (Application.Current.Properties.ContainsKey(APP_PROP_LAST_SLEEP_KEY) &&
                   Application.Current.Properties[APP_PROP_LAST_SLEEP_KEY] is DateTime)
                {
                    return (DateTime)Application.Current.Properties[APP_PROP_LAST_SLEEP_KEY];
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
            set
            {
                Application.Current.Properties[APP_PROP_LAST_SLEEP_KEY] = value;
            }
        }
        public static Guid LastConnectedGuid
        {
            get
            {
                // Guid.Empty is returned when no device id has been stored.
                if (Application.Current.Properties.ContainsKey(APP_PROP_LAST_CONNECTED_GUID_KEY) &&
                   Application.Current.Properties[APP_PROP_LAST_CONNECTED_GUID_KEY] is Guid)
                {
                    return (Guid)Application.Current.Properties[APP_PROP_LAST_CONNECTED_GUID_KEY];
                }
                else
                {
                    return Guid.Empty;
                }
            }
            set
            {
                Application.Current.Properties[APP_PROP_LAST_CONNECTED_GUID_KEY] = value;
            }
        }

        /// <summary>
        /// Created once when the class is initialized and shared by every method below.
        /// </summary>
        static AccountStore AccountStoreInstance = AccountStore.Create();

        public const String SERVICE_LAST_LOGIN_CREDENTIALS = "LastLoginCredentials";

        public const String SERVICE_DEVICE_UUID = "DeviceUuid";
        /// <summary>
        /// The first call creates a random Guid and saves it, and later calls read the saved one
        /// back, so every call returns the same identifier.
        /// </summary>
        public static byte[] GetDeviceUuid()
        {
            String guidStr;
            var acct = AccountStoreInstance.FindAccountsForService(SERVICE_DEVICE_UUID).FirstOrDefault();
            if (acct != null && acct.Properties != null && acct.Properties.ContainsKey(SERVICE_DEVICE_UUID))
            {
                Plugin.BLE.Abstractions.Trace.Message("Found uuid");
                guidStr = acct.Properties[SERVICE_DEVICE_UUID];
            }
            else
            {
                guidStr = Guid.NewGuid().ToString();
                acct = new Account();
                acct.Properties.Add(SERVICE_DEVICE_UUID, guidStr);
                AccountStoreInstance.Save(acct, SERVICE_DEVICE_UUID);
            }

            byte[] guidBytes = Guid.Parse(guidStr).ToByteArray();
            // Only the first 8 of the Guid's 16 bytes are returned.
            byte[] target = new byte[8];  //store the first 8 bytes
            Array.Copy(guidBytes, target, target.Length);

            String str = "";
            // Builds a log line with each byte as a decimal number followed by a space.
            for (int i = 0; i < 8; i++)
                str += target[i].ToString() + " ";
            
            Plugin.BLE.Abstractions.Trace.Message("Found/Created Guid: " + str);
            return target;
        }

        public const String SERVICE_KNOWN_DEVICES = "KnownDevices";
        /// <summary>
        /// AddKnownDevice stores each guid string as both key and value, so reading Values yields
        /// the device ids. An empty list is returned when no account exists yet.
        /// </summary>
        public static List<Guid> GetKnownDevices()
        {
            List<Guid> guids = new List<Guid>();
            var acct = AccountStoreInstance.FindAccountsForService(SERVICE_KNOWN_DEVICES).FirstOrDefault();
            if (acct != null && acct.Properties != null)
            {
                foreach (String val in acct.Properties.Values)
                {
                    Plugin.BLE.Abstractions.Trace.Message("Found known device: " + val);
                    guids.Add(Guid.Parse(val));
                }
            }
            return guids;
        }
        public static void AddKnownDevice(Guid guid)
        {
            String guidStr = guid.ToString();
            var account = AccountStoreInstance.FindAccountsForService(SERVICE_KNOWN_DEVICES).FirstOrDefault();
            // The account is created on first use and saved at the end, even when the guid was
            // already present.
            if(account == null)
            {
                account = new Account();
            }

            // Using the guid string as the key is what keeps each device in the set only once.
            if(account.Properties.ContainsKey(guidStr) == false)
            {
                Plugin.BLE.Abstractions.Trace.Message("Adding known device: " + guidStr);
                account.Properties.Add(guidStr, guidStr);
            }
            AccountStoreInstance.Save(account, SERVICE_KNOWN_DEVICES);
        }
        public static void RemoveKnownDevice(Guid guid)
        {
            String guidStr = guid.ToString();
            var account = AccountStoreInstance.FindAccountsForService(SERVICE_KNOWN_DEVICES).FirstOrDefault();
            // With no stored account there is nothing to remove, so nothing is saved.
            if (account == null)
            {
                return;
            }

            if (account.Properties.ContainsKey(guidStr))
            {
                Plugin.BLE.Abstractions.Trace.Message("Removing known device: " + guidStr);
                account.Properties.Remove(guidStr);
            }
            AccountStoreInstance.Save(account, SERVICE_KNOWN_DEVICES);
        }

        public static Account GetLastLoginAccount()
        {
            return AccountStoreInstance.FindAccountsForService(SERVICE_LAST_LOGIN_CREDENTIALS).FirstOrDefault();
        }
        /// <summary>
        /// Returns null when no login account is stored. App.OnResume reads the "lastlogin" key
        /// from this account and parses it as ticks.
        /// </summary>
        public static String GetLastLoginAccountProperty(String key)
        {
            var account = AccountStoreInstance.FindAccountsForService(SERVICE_LAST_LOGIN_CREDENTIALS).FirstOrDefault();
            if(account != null)
            {
                return account.Properties[key];
            }
            return null;
        }
        public static void SaveLastLoginAccount(Account account)
        {
            Plugin.BLE.Abstractions.Trace.Message("Deleting all accounts");
            // Every account under this service is deleted before saving, so at most one remains
            // and GetLastLoginAccount's FirstOrDefault returns the new one.
            foreach (var acct in AccountStoreInstance.FindAccountsForService(SERVICE_LAST_LOGIN_CREDENTIALS))
            {
                AccountStoreInstance.Delete(acct, SERVICE_LAST_LOGIN_CREDENTIALS);
            }

            Plugin.BLE.Abstractions.Trace.Message("Storing account for future use");
            AccountStoreInstance.Save(account, SERVICE_LAST_LOGIN_CREDENTIALS);
        }
    }
}
