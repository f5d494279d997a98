/*
 * Builds the sign-in address for an OAuth flow that returns the token directly, then reads the
 * access token and its lifetime back from the redirect address. The token and expiry are kept in
 * the application's isolated-storage settings, not in fields, so every OAuth instance sees the
 * same values and they outlast restarts. Call GetAuthURL first, then pass the final address to
 * ParseToken.
 */
using System;
using System.Text;
using System.IO.IsolatedStorage;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace ZalsaTix {
    public class OAuth {
        public string ApiKey { get; protected set; }
        public string SecretKey { get; protected set; }
        public string AccessToken { 
            get {
                string value = "";
                if (setting.TryGetValue("OAuth.AccessToken", out value)) {
                    return value;
                } else {
                    return null;
                }
            }
            protected set {
                setting["OAuth.AccessToken"] = value;
            }
        }
        public DateTime TokenExpire {
            get {
                DateTime value;
                if (setting.TryGetValue("OAuth.TokenExpire", out value)) {
                    return value;
                } else {
                    // With no stored expiry, the current time is returned, so the token counts as
                    // expiring now.
                    return DateTime.Now;
                }
            }
            protected set {
                setting["OAuth.TokenExpire"] = value;
            }
        }

        IsolatedStorageSettings setting = IsolatedStorageSettings.ApplicationSettings;
        
        public OAuth(string apiKey, string secretKey) {
            this.ApiKey = apiKey;
            this.SecretKey = secretKey;
        }

        public OAuth() : this("YOUR_API_KEY", "YOUR_SECRET_KEY") { }

        public string GetAuthURL() {
            StringBuilder url = new StringBuilder(RennURL.Authorize);
            url.AppendFormat("?client_id={0}", this.ApiKey);
            url.AppendFormat("&redirect_uri={0}", RennURL.LoginSuccess);
            url.AppendFormat("&response_type={0}", "token");
            url.AppendFormat("&display={0}", "touch");
            return url.ToString();
        }

        public void ParseToken(string returnURL) {
            // Example: a redirect containing access_token=abc%7Cdef&expires_in=3600 stores
            // abc|def, expiring 3600 seconds from now; without a match, nothing changes.
            var match = Regex.Match(returnURL, @"access_token=([0-9%A-Za-z\.-]+)&expires_in=([0-9]+)");
            if (match.Success) {
                this.AccessToken = match.Groups[1].Value.Replace("%7C", "|");
                int seconds = int.Parse(match.Groups[2].Value);
                TokenExpire = DateTime.Now.AddSeconds(seconds);

                // The setters only change the in-memory settings, and Save writes them to storage.
                setting.Save();
            }
        }

        public void EraseHistory() {
            setting.Remove("OAuth.AccessToken");
        }
    }
}
