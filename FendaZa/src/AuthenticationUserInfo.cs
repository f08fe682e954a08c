/*
 * JSON model for user profile data, filled by Newtonsoft.Json. Several properties map different
 * JSON names onto the same backing field, so one class can read profiles that use different names
 * for the id, verified flag and first and last names. Gender and Email each have a single name.
 */
using Newtonsoft.Json;

namespace FendaZa
{
    [JsonObject]
    public class AuthenticationUserInfo
    {
        /// <summary>
        /// Shared by Id, IdTwitter and IdAWS. If the JSON holds more than one of "id", "id_str" or
        /// "username", the one read last overwrites the others.
        /// </summary>
        string _id;
        string _email;
        /// <summary>
        /// Shared by Verified, VerifiedFacebook and VerifiedAWS, and it stays false when none of
        /// those keys is present.
        /// </summary>
        bool _verified;
        string _name;
        /// <summary>
        /// Shared by FirstName and FirstNameFacebook, so either "given_name" or "first_name" fills
        /// it.
        /// </summary>
        string _firstName;
        /// <summary>
        /// Shared by LastName and LastNameFacebook, so either "family_name" or "last_name" fills
        /// it.
        /// </summary>
        string _lastName;
        string _gender;

        [JsonProperty("id")]
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [JsonProperty("email")]
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }

        [JsonProperty("verified_email")]
        public bool Verified
        {
            get { return _verified; }
            set { _verified = value; }
        }

        [JsonProperty("name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [JsonProperty("given_name")]
        public string FirstName
        {
            get { return _firstName; }
            set { _firstName = value; }
        }

        [JsonProperty("family_name")]
        public string LastName
        {
            get { return _lastName; }
            set { _lastName = value; }
        }

        [JsonProperty("gender")]
        public string Gender
        {
            get { return _gender; }
            set { _gender = value; }
        }



        /// <summary>
        /// On serialization, every alias writes its field's value again under its own name, so
        /// "verified" and "verified_email" always carry the same value.
        /// </summary>
        [JsonProperty("verified")]
        public bool VerifiedFacebook
        {
            get { return _verified; }
            set { _verified = value; }
        }

        [JsonProperty("first_name")]
        public string FirstNameFacebook
        {
            get { return _firstName; }
            set { _firstName = value; }
        }

        [JsonProperty("last_name")]
        public string LastNameFacebook
        {
            get { return _lastName; }
            set { _lastName = value; }
        }

        [JsonProperty("id_str")]
        public string IdTwitter
        {
            get { return _id; }
            set { _id = value; }
        }

        [JsonProperty("username")]
        public string IdAWS
        {
            get { return _id; }
            set { _id = value; }
        }

        [JsonProperty("email_verified")]
        public bool VerifiedAWS
        {
            get { return _verified; }
            set { _verified = value; }
        }
    }    
}
