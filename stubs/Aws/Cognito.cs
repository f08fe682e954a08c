// Stand-in for AWSSDK.CognitoIdentity's CognitoAWSCredentials: an identity derived from the logins added, and keys for it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Amazon.Runtime;

namespace Amazon.CognitoIdentity
{
    public class CognitoAWSCredentials : AWSCredentials
    {
        readonly string _identityPoolId;
        readonly RegionEndpoint _region;
        readonly SortedDictionary<string, string> _logins = new SortedDictionary<string, string>(StringComparer.Ordinal);
        string _identityId;

        public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region)
        {
            _identityPoolId = identityPoolId;
            _region = region;
        }

        /// <summary>Forgets the logins and the identity found for them.</summary>
        public void Clear()
        {
            _logins.Clear();
            _identityId = null;
        }

        public void AddLogin(string providerName, string token)
        {
            _logins[providerName] = token;
            _identityId = null;
        }

        /// <summary>
        /// The same provider user always gets the same identity: it is a hash of the pool and, per login, the provider
        /// and the user that the sign-in service issued the token to.
        /// </summary>
        public async Task<string> GetIdentityIdAsync()
        {
            await Task.Yield();
            if (_logins.Count == 0)
                throw new AmazonServiceException("Unauthenticated access is not supported for this identity pool.",
                    ErrorType.Sender, "NotAuthorizedException", null, HttpStatusCode.BadRequest);

            var users = _logins.Select(l => l.Key + "=" + (Xamarin.Auth.SignInService.UserOf(l.Value.Split(';')[0]) ?? l.Value));
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(_identityPoolId + "|" + string.Join("|", users)));
            _identityId = _region.SystemName + ":" + new Guid(hash);
            return _identityId;
        }

        /// <summary>The identity found by GetIdentityIdAsync; the services refuse callers without one.</summary>
        internal string RequireIdentity()
        {
            if (_identityId == null)
                throw new AmazonServiceException("No identity: GetIdentityIdAsync has not been called with a login.",
                    ErrorType.Sender, "NotAuthorizedException", null, HttpStatusCode.BadRequest);
            return _identityId;
        }

        /// <summary>Keys for the identity; the local S3 replacement accepts any.</summary>
        public override ImmutableCredentials GetCredentials()
        {
            var key = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(RequireIdentity())));
            return new ImmutableCredentials("ASIA" + key.Substring(0, 16), key, null);
        }
    }
}
