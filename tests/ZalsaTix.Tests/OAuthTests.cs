/*
 * These tests check OAuth without a server: the exact sign-in URL it builds, how ParseToken reads
 * the token and its expiry from the fragment of a redirect URL, and that EraseHistory drops the
 * token again. Each test builds its own OAuth from the same fixed key and secret.
 */
using System;
using Xunit;
using ZalsaTix;

// The settings are one store for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalsaTix.Tests {
    public class OAuthTests {
        /// <summary>
        /// The URL ends right after the token value, so each test appends the fragment parameters
        /// it needs.
        /// </summary>
        const string Returned = "http://example.invalid/oauth/login_success.html#access_token=1%7Cab.c-9";

        [Fact]
        public void LoginURLHoldsKeyRedirectAndDisplay() {
            string url = new OAuth("KEY", "SECRET").GetAuthURL();

            // The whole URL is compared as one string, so the order of the parameters and the
            // unescaped redirect_uri are part of what is checked.
            Assert.Equal(RennURL.Authorize + "?client_id=KEY&redirect_uri=" + RennURL.LoginSuccess
                + "&response_type=token&display=touch", url);
        }

        [Fact]
        public void ParseTokenStoresTokenAndExpiry() {
            var oauth = new OAuth("KEY", "SECRET");
            oauth.ParseToken(Returned + "&expires_in=3600");

            // The %7C in the fragment comes back as a bar, and the dot and hyphen are kept, so
            // ParseToken unescapes the token value.
            Assert.Equal("1|ab.c-9", oauth.AccessToken);
            // The expiry is the parse time plus expires_in, which is 3600 seconds here. Now is
            // read after ParseToken, so the upper bound of Now plus 3600 still holds, and the 10
            // second window allows for a slow run.
            Assert.InRange(oauth.TokenExpire, DateTime.Now.AddSeconds(3590), DateTime.Now.AddSeconds(3600));
        }

        [Fact]
        public void TokenWithoutExpiresInStoresNothing() {
            var oauth = new OAuth("KEY", "SECRET");
            // This clears any token that an earlier test may have left, so a null below comes only
            // from this ParseToken call.
            oauth.EraseHistory();
            oauth.ParseToken(Returned + "&state=x&expires_in=3600");

            Assert.Null(oauth.AccessToken);
        }

        [Fact]
        public void EraseHistoryForgetsToken() {
            var oauth = new OAuth("KEY", "SECRET");
            oauth.ParseToken(Returned + "&expires_in=3600");
            oauth.EraseHistory();

            Assert.Null(oauth.AccessToken);
        }
    }
}
