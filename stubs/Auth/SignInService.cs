// Stand-in for the sign-in providers behind Xamarin.Auth: the user each signs in, the tokens it issues, its answers.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Xamarin.Auth
{
    /// <summary>
    /// The providers' side. Each provider signs in one user, and every token it issues is "user:nonce", so the user
    /// is read back from any token and stays the same from one sign-in to the next.
    /// </summary>
    static class SignInService
    {
        internal static string ProviderName(Uri authorizeUrl)
        {
            var labels = authorizeUrl.Host.Split('.');
            var name = labels.Length > 1 ? labels[labels.Length - 2] : labels[0];
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        internal static string UserFor(Uri authorizeUrl)
        {
            switch (ProviderName(authorizeUrl))
            {
                case "Twitter": return "ada-lovelace";
                case "Facebook": return "grace-hopper";
                default: return "alan-turing";
            }
        }

        internal static string Issue(string user)
        {
            return user + ":" + Guid.NewGuid().ToString("N");
        }

        /// <summary>The user a token was issued to, or null when this service did not issue it.</summary>
        internal static string UserOf(string token)
        {
            var parts = (token ?? "").Split(':');
            return parts.Length == 2 && parts[0].Length > 0 && parts[1].Length == 32 ? parts[0] : null;
        }

        internal static string[] Names(string user)
        {
            return user.Split('-').Select(n => char.ToUpperInvariant(n[0]) + n.Substring(1)).ToArray();
        }

        const string FacebookMe = "GET https://graph.facebook.com/me";
        const string TwitterCredentials = "GET https://api.twitter.com/1.1/account/verify_credentials.json";

        internal static string Answer(Request request)
        {
            var endpoint = request.Method + " " + request.Url.GetLeftPart(UriPartial.Path);
            if (endpoint != FacebookMe && endpoint != TwitterCredentials)
                throw new Exception("404 Not Found: " + endpoint);
            var user = UserOf(request.Token);
            if (user == null)
                throw new Exception("401 Unauthorized: " + endpoint);

            var names = Names(user);
            var name = string.Join(" ", names);
            var email = user.Replace('-', '.') + "@example.com";
            Dictionary<string, object> info;
            if (endpoint == FacebookMe)
            {
                info = new Dictionary<string, object>
                {
                    { "id", user }, { "name", name }, { "first_name", names[0] }, { "last_name", names.Last() }, { "email", email }, { "verified", true },
                };
                var fields = request.Parameter("fields");
                if (fields != null)
                    info = info.Where(f => fields.Split(',').Contains(f.Key)).ToDictionary(f => f.Key, f => f.Value);
            }
            else
            {
                info = new Dictionary<string, object> { { "id_str", user }, { "name", name }, { "screen_name", user } };
                if (request.Parameter("include_email") == "true")
                    info["email"] = email;
            }
            return JsonConvert.SerializeObject(info);
        }
    }
}
