/*
 * Static fields that share the current web authenticator and provider name app-wide.
 */
using System;

using Xamarin.Auth;

namespace FendaZa
{
    public class AuthenticationState
    {
        public static WebAuthenticator Authenticator;
        public static String AuthenticationProvider;
    }
}
