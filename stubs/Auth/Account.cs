// Stand-in for Xamarin.Auth's Account and AccountStore: accounts per service kept in a JSON file in the Personal folder.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Xamarin.Auth
{
    public class Account
    {
        public Account() : this(null, null)
        {
        }

        public Account(string username, IDictionary<string, string> properties)
        {
            Username = username;
            Properties = properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties);
        }

        public string Username { get; set; }

        public Dictionary<string, string> Properties { get; set; }
    }

    /// <summary>The file is read again on every call, so what was saved survives a restart of the app.</summary>
    public class AccountStore
    {
        static readonly object FileLock = new object();

        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "auth-accounts.json"); }
        }

        AccountStore()
        {
        }

        /// <summary>
        /// Create gives a store that writes all services' accounts to one JSON file, unlike
        /// Xamarin.Auth, where Create returns the platform's own account store (the Keychain on
        /// iOS, a KeyStore on Android).
        /// </summary>
        public static AccountStore Create()
        {
            return new AccountStore();
        }

        public IEnumerable<Account> FindAccountsForService(string serviceId)
        {
            lock (FileLock)
            {
                List<Account> accounts;
                return Load().TryGetValue(serviceId, out accounts) ? accounts : new List<Account>();
            }
        }

        /// <summary>Replaces the service's account that has the same user name.</summary>
        public void Save(Account account, string serviceId)
        {
            Change(serviceId, list =>
            {
                list.RemoveAll(a => a.Username == account.Username);
                list.Add(new Account(account.Username, account.Properties));
            });
        }

        public void Delete(Account account, string serviceId)
        {
            Change(serviceId, list => list.RemoveAll(a => a.Username == account.Username));
        }

        void Change(string serviceId, Action<List<Account>> change)
        {
            lock (FileLock)
            {
                var all = Load();
                List<Account> list;
                if (!all.TryGetValue(serviceId, out list))
                    all[serviceId] = list = new List<Account>();
                change(list);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(all, Formatting.Indented));
            }
        }

        static Dictionary<string, List<Account>> Load()
        {
            return File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, List<Account>>>(File.ReadAllText(FilePath))
                : new Dictionary<string, List<Account>>();
        }
    }
}
