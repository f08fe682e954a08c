// Stand-in for Xamarin.Auth's authenticators: each finishes when the provider's redirect reaches OnPageLoading.
using System;
using System.Collections.Generic;

namespace Xamarin.Auth
{
    public class AuthenticatorCompletedEventArgs : EventArgs
    {
        public AuthenticatorCompletedEventArgs(Account account)
        {
            Account = account;
        }

        public Account Account { get; private set; }

        public bool IsAuthenticated
        {
            get { return Account != null; }
        }
    }

    public class AuthenticatorErrorEventArgs : EventArgs
    {
        public AuthenticatorErrorEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public abstract class WebAuthenticator
    {
        public event EventHandler<AuthenticatorCompletedEventArgs> Completed;
        public event EventHandler<AuthenticatorErrorEventArgs> Error;

        internal Uri AuthorizeUrl { get; set; }
        internal Uri RedirectUrl { get; set; }

        /// <summary>
        /// A page of the sign-in flow starts loading. Only the redirect counts: its query and fragment hold
        /// either the provider's tokens or an error.
        /// </summary>
        public virtual void OnPageLoading(Uri url)
        {
            if (url.GetLeftPart(UriPartial.Path) != RedirectUrl.GetLeftPart(UriPartial.Path))
                return;

            var values = new Dictionary<string, string>();
            foreach (var part in (url.Query.TrimStart('?') + "&" + url.Fragment.TrimStart('#')).Split('&'))
            {
                var pair = part.Split(new[] { '=' }, 2);
                if (pair[0].Length > 0)
                    values[Decode(pair[0])] = pair.Length > 1 ? Decode(pair[1]) : "";
            }

            string error;
            if (values.TryGetValue("error", out error))
                OnError("Sign-in failed: " + error);
            else
                OnRedirect(values);
        }

        /// <summary>Builds the account from the redirect's values, or raises Error when they lack the tokens.</summary>
        protected abstract void OnRedirect(Dictionary<string, string> values);

        protected void OnSucceeded(Account account)
        {
            Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(account));
        }

        protected void OnError(string message)
        {
            Error?.Invoke(this, new AuthenticatorErrorEventArgs(message));
        }

        static string Decode(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }
    }

    public abstract class WebRedirectAuthenticator : WebAuthenticator
    {
        /// <summary>Pages here only load through OnPageLoading, so there is no page-loaded step to skip.</summary>
        public bool ShouldEncounterOnPageLoaded { get; set; } = true;
    }

    public class OAuth2Authenticator : WebRedirectAuthenticator
    {
        /// <summary>Implicit flow: the tokens come in the redirect's fragment.</summary>
        public OAuth2Authenticator(string clientId, string scope, Uri authorizeUrl, Uri redirectUrl)
        {
            AuthorizeUrl = authorizeUrl;
            RedirectUrl = redirectUrl;
        }

        /// <summary>
        /// The secret and access-token URL are ignored, so the tokens must already be in the
        /// redirect, unlike Xamarin.Auth, which with an access-token URL trades the redirect's code
        /// for tokens there.
        /// </summary>
        public OAuth2Authenticator(string clientId, string clientSecret, string scope, Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl, bool isUsingNativeUI = false)
            : this(clientId, scope, authorizeUrl, redirectUrl)
        {
        }

        protected override void OnRedirect(Dictionary<string, string> values)
        {
            if (values.ContainsKey("access_token"))
                OnSucceeded(new Account(null, values));
            else
                OnError("Sign-in failed: the provider sent no access_token");
        }
    }

    public class OAuth1Authenticator : WebAuthenticator
    {
        /// <summary>
        /// The request-token and access-token URLs are ignored, so the redirect itself must carry
        /// oauth_token and oauth_token_secret, unlike Xamarin.Auth, which fetches a request token
        /// first and trades the redirect's oauth_verifier for the access token afterwards.
        /// </summary>
        public OAuth1Authenticator(string consumerKey, string consumerSecret, Uri requestTokenUrl, Uri authorizeUrl, Uri accessTokenUrl, Uri redirectUrl)
        {
            AuthorizeUrl = authorizeUrl;
            RedirectUrl = redirectUrl;
        }

        protected override void OnRedirect(Dictionary<string, string> values)
        {
            if (!values.ContainsKey("oauth_token") || !values.ContainsKey("oauth_token_secret"))
            {
                OnError("Sign-in failed: the provider sent no oauth_token");
                return;
            }
            OnSucceeded(new Account(null, values));
        }
    }
}
