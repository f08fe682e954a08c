/*
 * Receives the browser's OAuth redirect through the intent filter on the custom scheme and
 * /oauth2redirect path, then hands the URL to the shared authenticator and closes at once. With
 * NoHistory set, the activity never stays in the back stack.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace FendaZa.Droid
{
    [Activity( Label = "GoogleOAuthUrlSchemeInterceptorActivity", NoHistory = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTop )]
    [IntentFilter(
       new[] { Android.Content.Intent.ActionView },
       Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable },
       DataSchemes = new[] { "com.googleusercontent.apps.YOUR_GOOGLE_CLIENT_ID" },
       DataPath = "/oauth2redirect")]

    public class GoogleOAuthUrlSchemeInterceptorActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // AuthenticationState.Authenticator has to be set up by the sign-in flow before the
            // browser returns here.
            Uri u = new Uri( Intent.Data.ToString() );
            AuthenticationState.Authenticator.OnPageLoading( u );
            // Finish runs right away so the user goes back to the screen beneath without seeing
            // this activity.
            Finish();
        }
    }
}
