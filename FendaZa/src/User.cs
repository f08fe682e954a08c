/*
 * Holds a user's identity fields for JSON serialization with Newtonsoft.Json. Each JsonProperty
 * names the key used in the JSON, so FirstName is written as "First" and LastName as "Last". The
 * properties only read and write their backing fields.
 */
using System;

using Xamarin.Forms;
using Xamarin.Auth;

using Amazon;
using Amazon.CognitoIdentity;
using Amazon.SimpleDB;

using Plugin.BLE.Abstractions;

using Newtonsoft.Json;


using Amazon.Lambda;
using SQLite;

namespace FendaZa
{
    public class User
    {
        [JsonProperty(PropertyName = "id")]
        public string Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        /// <summary>
        /// Has no JsonProperty attribute, so it is serialized under its own name, "Version".
        /// </summary>
        public byte[] Version { get; set; }

        private string _Id;
        private string _SignInId;
        private string _FirstName;
        private string _LastName;
        private string _Email;

        [JsonProperty(PropertyName = "SignInId")]
        public string SignInId
        {
            get { return _SignInId; }
            set { _SignInId = value; }
        }

        [JsonProperty(PropertyName = "First")]
        public string FirstName
        {
            get { return _FirstName; }
            set { _FirstName = value; }
        }

        [JsonProperty(PropertyName = "Last")]
        public string LastName
        {
            get { return _LastName; }
            set { _LastName = value; }
        }

        [JsonProperty(PropertyName = "Email")]
        public string Email
        {
            get { return _Email; }
            set { _Email = value; }
        }

    }
}
