/*
 * Checks the app's sign-in screen by typing commands into an AppSession and expecting its output;
 * the assembly attribute makes tests run one at a time.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FendaZa.Tests
{
    public class SignInPageTests
    {
        [Fact]
        public void StartShowsTheSignInPage()
        {
            using (var app = new AppSession())
            {
                // The start screen must list the heading, prompt, three login images and four
                // footer links.
                app.Expect("==== Sign In ====", "You must sign in to continue:", "LCW_0005_Login_Twitter.png", "LCW_0005_Login_Facebook.png",
                           "LCW_0005_Login_AWS.png", "Suggestions", "Help", "Privacy Policy", "Terms of Use");
            }
        }

        [Fact]
        public void LinksOpenTheirAddresses()
        {
            using (var app = new AppSession())
            {
                app.Expect("Terms of Use");
                // Each tap must report opening its link; Suggestions opens a mail link with a
                // subject.
                app.Type("tap Privacy Policy").Expect("open https://www.product.example/pages/privacy-policy");
                app.Type("tap Terms of Use").Expect("open https://www.product.example/pages/terms-of-use");
                app.Type("tap Help").Expect("open https://www.product.example/pages/faq-app");
                app.Type("tap Suggestions").Expect("open mailto:suggestions@product.example?subject=Suggestion For Improvement");
            }
        }
    }
}
