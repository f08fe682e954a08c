/*
 * Builds the sign-in screen, where the user can sign in through Twitter, Facebook or a Cognito
 * user pool, and tries once to sign in again silently with the saved account. A tap on a provider
 * image calls Login, which builds a Xamarin.Auth authenticator, records it and the provider name
 * in AuthenticationState, and presents it. OnAuthCompleted or OnAuthError then takes over. The
 * silent path in OnAppearing and the interactive path both end in
 * GetAWSCredentialsForAuthenticatedUser, which fetches the user's profile, exchanges the provider
 * token for Cognito identity credentials, hands them to the SimpleDB, S3 and Lambda managers,
 * synchronizes the database, saves the account and pushes DevicesPage. The shared flags
 * loginButtonsEnabled and firstAppearance gate taps and the silent attempt, and seven quick taps
 * on the logo toggle AppProps.DatabaseLanguage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Auth;

using FendaZa;

using Plugin.BLE.Abstractions;

using Amazon.CognitoIdentity;
using Amazon;

using Newtonsoft.Json;

using Xamarin.Auth.Presenters;

using Acr.UserDialogs;

using System.Net.Http;
using System.Net.Http.Headers;

namespace FendaZa
{
	public class LoginPage: ContentPage
	{
		/// <summary>
		/// Stays true from construction until OnAppearing tries a silent sign-in or Login starts an
		/// interactive one. After that, each later appearance, such as returning from DevicesPage,
		/// only re-enables the buttons.
		/// </summary>
		public bool firstAppearance;
        /// <summary>
        /// Starts false by default, so provider taps do nothing until OnAppearing finishes. Login
        /// clears it, and the completion handler, the error handler or the end of OnAppearing sets
        /// it again.
        /// </summary>
        public bool loginButtonsEnabled;

        /// <summary>
        /// Counts logo taps inside the one-second window that the first tap opens. isTimerSet marks
        /// that a window is running.
        /// </summary>
        int tapCount;
        bool isTimerSet;

        public LoginPage()
		{
            firstAppearance = true;

            // Colors come from the shared App.ResourceDictionary, and each cast assumes the key
            // holds a Color.
            BackgroundColor = (Color)App.ResourceDictionary["background_color"];

            var logoImage = new Image
            {
                Source = ImageSource.FromFile("milelinlogo.png"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(40, 10, 40, 30),
            };

            var signInLabel = new Label
            {
                Text = "You must sign in to continue:",
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                TextColor = (Color)App.ResourceDictionary["text_color"],
            };

            var twitterImage = new Image
            {
                Source = ImageSource.FromFile("LCW_0005_Login_Twitter.png"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(40, 0),
                Aspect = Aspect.AspectFit,
            };

            var facebookImage = new Image
            {
                Source = ImageSource.FromFile("LCW_0005_Login_Facebook.png"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(40, 0),
                Aspect = Aspect.AspectFit,
            };

            var awsImage = new Image
            {
                Source = ImageSource.FromFile("LCW_0005_Login_AWS.png"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(40, 0, 40, 30),
                Aspect = Aspect.AspectFit,
            };

            var privacyLabel = new Label
            {
                Text = "Privacy Policy",
                HorizontalOptions = LayoutOptions.Start,
                TextColor = (Color)App.ResourceDictionary["link_color"],
            };

            var termsLabel = new Label
            {
                Text = "Terms of Use",
                HorizontalOptions = LayoutOptions.Start,
                TextColor = (Color)App.ResourceDictionary["link_color"],
            };

            var helpLabel = new Label
            {
                Text = "Help",
                HorizontalOptions = LayoutOptions.Center,
                TextColor = (Color)App.ResourceDictionary["link_color"],
            };

            var guideLabel = new Label
            {
                Text = "Suggestions",
                HorizontalOptions = LayoutOptions.End,
                TextColor = (Color)App.ResourceDictionary["link_color"],
            };

            // Top to bottom: logo, prompt, the three provider images, then two centered rows of
            // text links, suggestions with help and privacy with terms.
            var loginStack = new StackLayout
            {
                Spacing = 10,
                Children =
                {
                    logoImage,
                    signInLabel,
                    twitterImage,
                    facebookImage,
                    awsImage,
                    new StackLayout
                    {
                        Children =
                        {
                            new StackLayout
                            {
                                Spacing = 25,
                                Orientation = StackOrientation.Horizontal,
                                HorizontalOptions = LayoutOptions.Center,
                                Children =
                                {
                                    guideLabel,
                                    helpLabel
                                }

                            },
                            new StackLayout
                            {
                                Spacing = 25,
                                Orientation = StackOrientation.Horizontal,
                                HorizontalOptions = LayoutOptions.Center,
                                Children =
                                {
                                    privacyLabel,
                                    termsLabel
                                }
                            }
                        }
                    },
                },
            };

            // The ScrollView lets the stack scroll when it is taller than the screen.
            Content = new ScrollView { Content = loginStack };
            Title = "Sign In";

            // Images have no click event, so each tappable view gets its own TapGestureRecognizer.
            // Provider taps go through handlers that check loginButtonsEnabled, while the link
            // labels below open their targets with Device.OpenUri and no gating.
            var facebookTapGestureRecognizer = new TapGestureRecognizer();
            facebookTapGestureRecognizer.Tapped += FacebookLogin_Clicked;
            facebookImage.GestureRecognizers.Add(facebookTapGestureRecognizer);

            var twitterTapGestureRecognizer = new TapGestureRecognizer();
            twitterTapGestureRecognizer.Tapped += TwitterLogin_Clicked;
            twitterImage.GestureRecognizers.Add(twitterTapGestureRecognizer);

            var awsTapGestureRecognizer = new TapGestureRecognizer();
            awsTapGestureRecognizer.Tapped += AwsLogin_Clicked;
            awsImage.GestureRecognizers.Add(awsTapGestureRecognizer);

            var privacyTapGestureRecognizer = new TapGestureRecognizer();
            privacyTapGestureRecognizer.Tapped += (x, y) => Device.OpenUri(new Uri("https://www.product.example/pages/privacy-policy"));
            privacyLabel.GestureRecognizers.Add(privacyTapGestureRecognizer);

            var guideTapGestureRecognizer = new TapGestureRecognizer();
            guideTapGestureRecognizer.Tapped += (x, y) => Device.OpenUri(new Uri("mailto:suggestions@product.example?subject=Suggestion For Improvement"));
            guideLabel.GestureRecognizers.Add(guideTapGestureRecognizer);

            var helpTapGestureRecognizer = new TapGestureRecognizer();
            helpTapGestureRecognizer.Tapped += (x, y) => Device.OpenUri(new Uri("https://www.product.example/pages/faq-app"));
            helpLabel.GestureRecognizers.Add(helpTapGestureRecognizer);

            var termsTapGestureRecognizer = new TapGestureRecognizer();
            termsTapGestureRecognizer.Tapped += (x, y) => Device.OpenUri(new Uri("https://www.product.example/pages/terms-of-use"));
            termsLabel.GestureRecognizers.Add(termsTapGestureRecognizer);

            // Logo taps feed the hidden database switch in SwitchDBTapGesture.
            var dbSwitchTapGestureRecognizer = new TapGestureRecognizer();
            dbSwitchTapGestureRecognizer.Tapped += SwitchDBTapGesture;
            logoImage.GestureRecognizers.Add(dbSwitchTapGestureRecognizer);

            // Keeps the Trace logging messages from going to the console
            Plugin.BLE.Abstractions.Trace.TraceImplementation = (format, param) => { };
        }

        /// <summary>
        /// The first tap starts a one-shot timer that resets the count after one second. Later taps
        /// do not restart it, so all seven taps must land within about a second of the first. For
        /// example, seven taps in 0.8 s toggle the setting, while six taps and a pause reset the
        /// count to 0.
        /// </summary>
        async void SwitchDBTapGesture(object sender, EventArgs e)
        {
            tapCount++;

            // On the seventh tap the count restarts at 0. A value of "TEST" becomes "EN", and any
            // other value becomes "TEST". An alert names the new mode.
            if (tapCount >= 7)
            {
                tapCount = 0;

                if (AppProps.DatabaseLanguage == "TEST")
                {
                    AppProps.DatabaseLanguage = "EN";
                    await UserDialogs.Instance.AlertAsync("Normal");
                }
                else
                {
                    AppProps.DatabaseLanguage = "TEST";
                    await UserDialogs.Instance.AlertAsync("Test");
                }
            }

            // A timer starts only when none is pending, so the window is measured from the first
            // tap, not the latest.
            if (!isTimerSet)
            {
                isTimerSet = true;

                // Returning false from the callback makes the timer fire only once.
                Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
                    {
                        isTimerSet = false;
                        tapCount = 0;
                        return false;
                    });
            }
        }

		/// <summary>
		/// Each provider handler ignores taps while loginButtonsEnabled is false. This keeps a
		/// second tap during a sign-in from presenting another authenticator.
		/// </summary>
		private void AwsLogin_Clicked(object sender, EventArgs e)
        {
            if (loginButtonsEnabled)
            {
                Login("aws");
            }
        }

        private void TwitterLogin_Clicked(object sender, EventArgs e)
        {
            if (loginButtonsEnabled)
            {
                Login("twitter");
            }
        }

        private void FacebookLogin_Clicked(object sender, EventArgs e)
        {
            if (loginButtonsEnabled)
            {
                Login("facebook");
            }
        }

        private void GoogleLogin_Clicked(object sender, EventArgs e)
        {
            if (loginButtonsEnabled)
            {
                Login("google");
            }
        }

		/// <summary>
		/// Runs on every appearance, but only the first one with a saved account that has a
		/// provider tries the silent sign-in. Each other case falls to the bottom, which enables
		/// the buttons.
		/// </summary>
		protected async override void OnAppearing()
		{
            Title = "Sign In";

            // Try to log in silently with saved tokens, if nonexistent or expired then just let user choose provider
            var account = AppProps.GetLastLoginAccount();
            if (firstAppearance && account != null && account.Properties["provider"] != null)
            {
                // Cleared before the first await, so the page appearing again while this attempt
                // runs cannot start a second one.
                firstAppearance = false;

                // The loading dialog is hidden on each exit: the early returns after a refresh,
                // the default case, and the closing lines.
                UserDialogs.Instance.ShowLoading("Signing in");

                try
                {
                    // Refresh tokens.  Only Google and Amazon need a refresh call, the other authentication
                    // providers maintain their existing tokens and they stay valid for a long time.  Once expired however you have to
                    // go back through the OAuth login process.

                    switch (account.Properties["provider"])
                    {
                        case "google":
                            // For Google, a refresh_token grant is posted to the token endpoint
                            // through an OAuth2Request tied to the saved account.
                            var query = new Dictionary<string, string>
					        {
						        {"refresh_token", account.Properties["refresh_token"]},
						        {"client_id", "your-google-ios-client-id.apps.googleusercontent.com"},
						        {"client_secret", ""},
						        { "grant_type", "refresh_token" }
					        };

                            Trace.Message("Sending refresh token request");
                            var refreshResponse = await new OAuth2Request("POST", new Uri("https://www.googleapis.com/oauth2/v4/token"), query, account).GetResponseAsync();
                            Trace.Message("Refresh response: " + refreshResponse);
                            // A null response skips to the break, and the closing lines leave the
                            // user to choose a provider.
                            if (refreshResponse != null)
                            {
                                Trace.Message("Evaluating token request response");
                                var refreshJson = await refreshResponse.GetResponseTextAsync();
                                // Each top-level field of the token response is copied into
                                // account.Properties as a string, overwriting older values. A
                                // numeric field such as 3600 is stored as "3600".
                                var accountProperties = (Dictionary<string, object>)JsonConvert.DeserializeObject(refreshJson, typeof(Dictionary<string, object>));

                                foreach (var key in accountProperties.Keys)
                                {
                                    account.Properties[key] = accountProperties[key].ToString();
                                }

                                // Passing false keeps a failed silent sign-in from showing alerts,
                                // so the user just stays on the sign-in page. On success this call
                                // pushes DevicesPage before returning.
                                await GetAWSCredentialsForAuthenticatedUser(account, false);

                                // This return skips the closing lines, so it repeats their two
                                // steps here.
                                loginButtonsEnabled = true;
                                UserDialogs.Instance.HideLoading();
                                return;
                            }
                            break;

                        // Facebook and Twitter tokens are used as saved, with no refresh request,
                        // and the break reaches the closing lines that enable the buttons.
                        case "facebook":
                            await GetAWSCredentialsForAuthenticatedUser(account, false);
                            break;

                        case "twitter":
                            await GetAWSCredentialsForAuthenticatedUser(account, false);
                            break;

                        case "aws":
                            // For the Cognito user pool, the refresh_token grant is sent as a
                            // form-encoded POST to the pool's token endpoint.
                            var awsQuery = new List<KeyValuePair<string, string>>
                            {
                                new KeyValuePair<string, string>("grant_type", "refresh_token"),
                                new KeyValuePair<string, string>("client_id", "YOUR_COGNITO_CLIENT_ID"),
                                new KeyValuePair<string, string>("refresh_token", account.Properties["refresh_token"])
                            };

                            // The client authenticates with HTTP Basic, whose header value is the
                            // Base64 of the UTF-8 bytes of the client id and secret joined by a
                            // colon.
                            byte[] bytes = (new UTF8Encoding()).GetBytes("YOUR_COGNITO_CLIENT_ID:YOUR_COGNITO_CLIENT_SECRET");

                            var awsClient = new HttpClient();

                            awsClient.DefaultRequestHeaders.Accept.Clear();
                            awsClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                            awsClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(bytes));

                            var content = new FormUrlEncodedContent(awsQuery);
                            var response = await awsClient.PostAsync(new Uri("https://auth.product.example/oauth2/token"), content);
                            string responseJson = null;

                            // A non-success status leaves responseJson null, so this case falls
                            // through like a failed Google refresh. The response and client are
                            // disposed before the JSON is examined.
                            if (response.IsSuccessStatusCode)
                            {
                                responseJson = await response.Content.ReadAsStringAsync();
                            }
                            response.Dispose();
                            awsClient.Dispose();

                            Trace.Message("Refresh response: " + responseJson);

                            if (responseJson != null)
                            {
                                Trace.Message("Evaluating token request response");

                                // The token response is merged into the account exactly as in the
                                // Google case before credentials are requested.
                                var accountProperties = (Dictionary<string, object>)JsonConvert.DeserializeObject(responseJson, typeof(Dictionary<string, object>));

                                foreach (var key in accountProperties.Keys)
                                {
                                    account.Properties[key] = accountProperties[key].ToString();
                                }

                                await GetAWSCredentialsForAuthenticatedUser(account, false);

                                loginButtonsEnabled = true;
                                UserDialogs.Instance.HideLoading();
                                return;
                            }

                            break;

                        // An unrecognized provider name hides the dialog and ends the attempt at
                        // once.
                        default:
                            UserDialogs.Instance.HideLoading();
                            return;
                    }
                }
                catch (Exception e)
                {
                }
            }

            // Reached when no silent sign-in applies, after a failed refresh, after a Facebook or
            // Twitter attempt, or after any exception swallowed above.
            loginButtonsEnabled = true;
            UserDialogs.Instance.HideLoading();
        }

        /// <summary>
        /// Clears loginButtonsEnabled, builds the authenticator for the chosen provider, subscribes
        /// the result handlers and shows the provider's page through OAuthLoginPresenter. Google
        /// uses a per-platform client id with a custom-scheme redirect and native UI, Facebook uses
        /// OAuth2 without a token URL, Twitter uses OAuth1, and the Cognito pool uses OAuth2 with a
        /// client secret and token URL.
        /// </summary>
        private void Login(string authenticationProvider)
		{
			WebAuthenticator authenticator = null;

            loginButtonsEnabled = false;
            // Signing in by hand ends the first appearance, so coming back from the devices page
            // does not sign the saved account in again.
            firstAppearance = false;
            // OnAuthCompleted reads this back to store a "provider" property on the account.
            // OnAppearing and GetAWSCredentialsForAuthenticatedUser switch on that property.
            AuthenticationState.AuthenticationProvider = authenticationProvider;
           
			switch (authenticationProvider)
			{
				case "google":
					// A Google authenticator is built only for iOS and Android.
					switch (Device.RuntimePlatform)
					{
						case Device.iOS:

                            authenticator = new OAuth2Authenticator(
								clientId: "your-google-ios-client-id.apps.googleusercontent.com",
								clientSecret: null,
								scope: "https://www.googleapis.com/auth/userinfo.email",
								authorizeUrl: new Uri("https://accounts.google.com/o/oauth2/auth"),
								redirectUrl: new Uri("com.googleusercontent.apps.your-google-ios-client-id:/oauth2redirect"),
								accessTokenUrl: new Uri("https://www.googleapis.com/oauth2/v4/token"),
								isUsingNativeUI: true);

                            break;

						case Device.Android:

                            authenticator = new OAuth2Authenticator(
								clientId: "your-google-android-client-id.apps.googleusercontent.com",
								clientSecret: null,
								scope: "https://www.googleapis.com/auth/userinfo.email",
								authorizeUrl: new Uri("https://accounts.google.com/o/oauth2/auth"),
								redirectUrl: new Uri("com.googleusercontent.apps.your-google-android-client-id:/oauth2redirect"),
								accessTokenUrl: new Uri("https://www.googleapis.com/oauth2/v4/token"),
								isUsingNativeUI: true
							);
							break;
					}

					break;

				case "facebook":

                    // With no accessTokenUrl, Xamarin.Auth takes the token straight from the
                    // redirect instead of exchanging a code.
                    authenticator = new OAuth2Authenticator(
						clientId: "YOUR_FACEBOOK_APP_ID",
						scope: "public_profile,email",
						authorizeUrl: new Uri("https://m.facebook.com/dialog/oauth/"),
						redirectUrl: new Uri("https://m.facebook.com/connect/login_success.html"));

					break;

				case "twitter":

                    authenticator = new OAuth1Authenticator(
						consumerKey: "YOUR_TWITTER_CONSUMER_KEY",
						consumerSecret: "YOUR_TWITTER_CONSUMER_SECRET",
						requestTokenUrl: new Uri("https://api.twitter.com/oauth/request_token"),
						authorizeUrl: new Uri("https://api.twitter.com/oauth/authorize"),
						accessTokenUrl: new Uri("https://api.twitter.com/oauth/access_token"),
						redirectUrl: new Uri("https://mobile.twitter.com/home"));

					break;

				case "aws":

					authenticator = new OAuth2Authenticator(
						clientId: "YOUR_COGNITO_CLIENT_ID",
						clientSecret: "YOUR_COGNITO_CLIENT_SECRET",
						scope: null,
						authorizeUrl: new Uri("https://auth.product.example/oauth2/authorize"),
						redirectUrl: new Uri("https://auth.product.example/YOUR_COGNITO_CLIENT_ID/oauth2redirect"),
						accessTokenUrl: new Uri("https://auth.product.example/oauth2/token"));

					var auth = authenticator as WebRedirectAuthenticator;
					auth.ShouldEncounterOnPageLoaded = false;
					break;
			}

			// The authenticator is kept in AuthenticationState alongside the provider name
			// recorded above.
			AuthenticationState.Authenticator = authenticator;
            // Both handlers unsubscribe themselves, so each authenticator reports to this page
            // only once.
            authenticator.Completed += OnAuthCompleted;
            authenticator.Error += OnAuthError;

            var loginPresenter = new OAuthLoginPresenter();
            loginPresenter.Login(authenticator);
		}

		/// <summary>
		/// Only an authenticated result goes on. The account is tagged with its provider before
		/// credentials are requested, so the saved account can be refreshed by OnAppearing on a
		/// later launch.
		/// </summary>
		async void OnAuthCompleted(object sender, AuthenticatorCompletedEventArgs e)
		{
            UserDialogs.Instance.ShowLoading("Signing in");

			var authenticator = (WebAuthenticator)sender;
			if (authenticator != null)
			{
				authenticator.Completed -= OnAuthCompleted;
				authenticator.Error -= OnAuthError;
			}

            // A sign-in page closed without signing in completes with no account.
            if (e.Account != null)
            {
                foreach (var key in e.Account.Properties.Keys)
                {
                    Trace.Message("Key: " + key);
                }
            }

			// A failed or cancelled result hides the dialog here. On the authenticated path,
			// GetAWSCredentialsForAuthenticatedUser is responsible for hiding it.
			if (e.IsAuthenticated)
			{
                Trace.Message("Adding provider information to account");
                e.Account.Properties["provider"] = AuthenticationState.AuthenticationProvider;

                await GetAWSCredentialsForAuthenticatedUser(e.Account);
			}
            else
            {
                UserDialogs.Instance.HideLoading();
            }

            // This runs after GetAWSCredentialsForAuthenticatedUser returns, which on success is
            // after DevicesPage was pushed, so the buttons work when the user comes back.
            loginButtonsEnabled = true;
		}

		/// <summary>
		/// Hides the dialog, unsubscribes and alerts the user. Buttons are re-enabled only after
		/// the alert is dismissed, so no new sign-in can start while it is showing.
		/// </summary>
		async void OnAuthError(object sender, AuthenticatorErrorEventArgs e)
		{
            UserDialogs.Instance.HideLoading();

			var authenticator = (WebAuthenticator)sender;
			if (authenticator != null)
			{
				authenticator.Completed -= OnAuthCompleted;
				authenticator.Error -= OnAuthError;
			}

            await UserDialogs.Instance.AlertAsync("Something went wrong with your login.  Please try again.", "Login Error", "OK");

            Trace.Message("Authentication error: " + e.Message);

            loginButtonsEnabled = true;
		}

        /// <summary>
        /// Works in two phases. First it fetches the provider's profile JSON and adds the provider
        /// token as a login on fresh Cognito credentials. Then it deserializes the profile,
        /// resolves the identity id, shares the credentials, calls the Lambda user lookup and
        /// synchronizes the database. A failure in either phase hides the dialog, alerts only if
        /// displayErrorMessages is true, and returns without saving or navigating.
        /// </summary>
        private async Task GetAWSCredentialsForAuthenticatedUser(Account account, bool displayErrorMessages = true)
        {
            var awsCredentials = new CognitoAWSCredentials("YOUR_IDENTITY_POOL_ID", RegionEndpoint.USEast1);
            // Clear drops any cached identity and credentials, so the identity is resolved for the
            // logins added below.
            awsCredentials.Clear();

            Trace.Message("Getting user info and creating AWS credentials");

            Response response = null;
            string userJson = null;

            try
            {
                switch (account.Properties["provider"])
                {
                    case "google":
                        response = await new OAuth2Request("GET", new Uri("https://www.googleapis.com/oauth2/v2/userinfo"), null, account).GetResponseAsync();

                        if (response != null)
                        {
                            userJson = response.GetResponseText();
                        }

                        // The login token is added even when the profile request returned nothing.
                        // That case is caught after the switch by the null userJson check.
                        awsCredentials.AddLogin("accounts.google.com", account.Properties["id_token"]);

                        break;

                    case "facebook":
                        response = await new OAuth2Request("GET", new Uri("https://graph.facebook.com/me"),
                                                            new Dictionary<string, string>
                                                            {
                                                                {"fields", "id,first_name,last_name,age_range,gender,verified,email"}
                                                            },
                                                            account).GetResponseAsync();
                        if (response != null)
                        {
                            userJson = response.GetResponseText();
                        }

                        awsCredentials.AddLogin("graph.facebook.com", account.Properties["access_token"]);

                        break;

                    case "twitter":
                        response = await new OAuth1Request("GET", new Uri("https://api.twitter.com/1.1/account/verify_credentials.json"),
                                                            new Dictionary<string, string>
                                                            {
                                                                {"include_email", "true"},                   // Include proper email address
                                                                {"skip_status", "true"}                     // We just want user information
                                                            },
                                                            account).GetResponseAsync();
                        if (response != null)
                        {
                            userJson = response.GetResponseText();
                        }
                        // The Twitter login value is the OAuth1 token and its secret joined by a
                        // semicolon.
                        awsCredentials.AddLogin("api.twitter.com", account.Properties["oauth_token"] + ";" + account.Properties["oauth_token_secret"]);

                        break;

                    case "aws":

                        var awsClient = new HttpClient();

                        awsClient.DefaultRequestHeaders.Accept.Clear();
                        awsClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        // The user pool's userInfo endpoint takes the access token as a Bearer
                        // header. A non-success status leaves userJson null.
                        awsClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", account.Properties["access_token"]);

                        var awsResponse = await awsClient.GetAsync(new Uri("https://auth.product.example/oauth2/userInfo"));

                        if (awsResponse.IsSuccessStatusCode)
                        {
                            userJson = await awsResponse.Content.ReadAsStringAsync();
                        }
                        awsResponse.Dispose();
                        awsClient.Dispose();

                        awsCredentials.AddLogin("cognito-idp.us-east-1.amazonaws.com/YOUR_USER_POOL_ID", account.Properties["id_token"]);

                        break;
                }

                // A null userJson, from a null response, a failed status or a provider with no
                // case, is raised as an exception so it takes the same error path as a failed
                // request.
                if (userJson == null)
                {
                    throw new Exception("No response");
                }
            }
            catch (Exception x)
            {
                UserDialogs.Instance.HideLoading();

                if (displayErrorMessages)
                {
                    await UserDialogs.Instance.AlertAsync("Unable to get account information.  Please try again.", "Login Error", "OK");
                }
                return;
            }

            try
            {
                var user = JsonConvert.DeserializeObject<AuthenticationUserInfo>(userJson);

                // A missing or empty display name is built from the parts. FirstName "A" and
                // LastName "B" give "A B".
                if (user.Name == null || user.Name.Equals(""))
                {
                    user.Name = user.FirstName + " " + user.LastName;
                }

                UserDialogs.Instance.ShowLoading("Connecting to cloud services.");

                // Resolving the identity id exchanges the added logins with the identity pool. A
                // rejected token throws into the catch below.
                var identityId = await awsCredentials.GetIdentityIdAsync();

                Trace.Message("identityId: " + identityId);

                // The credentials are handed to all three managers before LambdaManager.Instance
                // and SimpleDBManager.Instance are used below.
                SimpleDBManager.SetCredentials(awsCredentials);
                S3Manager.SetCredentials(awsCredentials);
                LambdaManager.SetCredentials(awsCredentials);

                // The verified flag is sent as "Yes" or "No", and the last argument is always
                // "unknown".
                var results = await LambdaManager.Instance.LambdaGetUser(user.Name, user.FirstName, user.LastName, user.Email, user.Verified ? "Yes" : "No", user.Gender, "unknown");

                Trace.Message("DEBUG - UserInfo: {0}", results);

                UserDialogs.Instance.ShowLoading("Synchronizing database");
                await SimpleDBManager.Instance.Synchronize();
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception e)
            {
                Trace.Message(e.Message);

                UserDialogs.Instance.HideLoading();

                if (displayErrorMessages)
                {
                    await UserDialogs.Instance.AlertAsync("Unable to log into app services.  Please try again.", "Login Error", "OK");
                }
                return;
            }

            Trace.Message("Adding/Updating last loging time to account");
            // Reached only after both phases succeed, so a failure leaves the previously saved
            // account untouched. The stamp is local time in 100-nanosecond ticks, stored as a
            // string.
            account.Properties["lastlogin"] = DateTime.Now.Ticks.ToString();
            AppProps.SaveLastLoginAccount(account);

            Trace.Message("Pushing Devices page");
            // OnAppearing sets the title back to "Sign In" when this page shows again.
            Title = "Sign Out";
            await Navigation.PushAsync(new DevicesPage());
        }
	}
}
