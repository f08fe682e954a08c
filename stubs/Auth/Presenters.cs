// Stand-in for Xamarin.Auth's login presenter: the provider's sign-in page is a dialog on the host's screen.
using System;
using Acr.UserDialogs;
using Android.App;
using Android.OS;

namespace Xamarin.Auth.Presenters
{
    public class OAuthLoginPresenter
    {
        /// <summary>
        /// Asks the user on the provider's behalf, then loads the provider's redirect in the authenticator: fresh
        /// tokens on "Sign in", error=access_denied on "Cancel".
        /// </summary>
        public async void Login(WebAuthenticator authenticator)
        {
            var provider = SignInService.ProviderName(authenticator.AuthorizeUrl);
            var user = SignInService.UserFor(authenticator.AuthorizeUrl);
            var signIn = await UserDialogs.Instance.ConfirmAsync(
                "Sign in to " + provider + " as " + string.Join(" ", SignInService.Names(user)) + " and let this app use your account?",
                provider, "Sign in", "Cancel");

            string answer;
            if (!signIn)
                answer = "?error=access_denied";
            else if (authenticator is OAuth1Authenticator)
                answer = "?oauth_token=" + SignInService.Issue(user) + "&oauth_token_secret=" + SignInService.Issue(user);
            else
                answer = "#access_token=" + SignInService.Issue(user) + "&token_type=bearer&expires_in=3600";

            var redirect = new Uri(authenticator.RedirectUrl.OriginalString + answer);
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => authenticator.OnPageLoading(redirect));
        }
    }
}

namespace Xamarin.Auth.Presenters.XamarinAndroid
{
    public static class AuthenticationConfiguration
    {
        /// <summary>Nothing to set up: the presenter needs no activity to show its dialog.</summary>
        public static void Init(Activity activity, Bundle bundle)
        {
        }
    }
}
