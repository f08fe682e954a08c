// Stand-in for Xamarin.Auth's OAuth requests, answered by the sign-in service stand-in: user info.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Auth
{
    public class Response
    {
        readonly string _text;

        internal Response(string text)
        {
            _text = text;
        }

        public string GetResponseText()
        {
            return _text;
        }

        public Task<string> GetResponseTextAsync()
        {
            return Task.FromResult(_text);
        }
    }

    public abstract class Request
    {
        protected Request(string method, Uri url, IDictionary<string, string> parameters, Account account)
        {
            Method = method;
            Url = url;
            Parameters = parameters ?? new Dictionary<string, string>();
            Account = account;
        }

        public string Method { get; private set; }
        public Uri Url { get; private set; }
        public IDictionary<string, string> Parameters { get; private set; }
        public Account Account { get; private set; }

        internal string Parameter(string name)
        {
            string value;
            return Parameters.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>The account's token that signs this kind of request.</summary>
        internal abstract string Token { get; }

        /// <summary>
        /// The answer comes from SignInService in the same process, unlike Xamarin.Auth, which
        /// sends an HTTP request to Url, signed with the account's token.
        /// </summary>
        public async Task<Response> GetResponseAsync()
        {
            await Task.Yield();
            return new Response(SignInService.Answer(this));
        }
    }

    public class OAuth1Request : Request
    {
        public OAuth1Request(string method, Uri url, IDictionary<string, string> parameters, Account account, bool includeMultipartsInSignature = false)
            : base(method, url, parameters, account)
        {
        }

        internal override string Token
        {
            get { return Account?.Properties.GetValueOrDefault("oauth_token"); }
        }
    }

    public class OAuth2Request : Request
    {
        public OAuth2Request(string method, Uri url, IDictionary<string, string> parameters, Account account)
            : base(method, url, parameters, account)
        {
        }

        internal override string Token
        {
            get { return Account?.Properties.GetValueOrDefault("access_token"); }
        }
    }
}
