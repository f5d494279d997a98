/*
 * These tests run RennClient end to end against the ApiServer. The static constructor starts one
 * server for the whole class and points the static RennURL addresses at it. SignIn follows the
 * redirect-based sign-in, and Wait turns each Begin call's callback into a returned list. The
 * tests check friend and feed parsing, filtering and order, and what the callback gets after an
 * API error (an empty list) or an HTTP error (null). The last two tests call WebRequestExtensions
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using ZalsaTix;
using ZalsaTix.Stubs;

namespace ZalsaTix.Tests {
    // Against the stand-in server on a free port of 127.0.0.1, serving stubs/ApiServer/data.xml.
    public class RennClientTests {
        /// <summary>
        /// This runs once before the first test of the class. Every test then shares the server and
        /// RennURL, so a test that changes RennURL must restore it.
        /// </summary>
        static RennClientTests() {
            string baseURL = FreeBaseURL();
            new ApiServer(baseURL, "data.xml", "KEY", "SECRET").Start();
            RennURL.Authorize = baseURL + "oauth/authorize";
            RennURL.API = baseURL + "restserver.do";
        }

        // A base URL on 127.0.0.1 at a port that nothing listens on.
        static string FreeBaseURL() {
            // Port 0 lets the system pick a free port. Stopping the probe releases that port for
            // the server, or leaves it with no listener for the connection-failure test.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string baseURL = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            return baseURL;
        }

        // The phone browser's part: opens the sign-in page and hands its redirect to ParseToken.
        static RennClient SignIn(OAuth oauth) {
            var request = WebRequest.CreateHttp(oauth.GetAuthURL());
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse()) {
                oauth.ParseToken(response.Headers["Location"]);
            }
            return new RennClient(oauth);
        }

        /// <summary>
        /// The call is handed a callback that stores the list and signals. The test then waits up
        /// to 10 seconds, so a callback that never comes fails the assertion instead of hanging the
        /// test. The result is null only when the callback itself gets null.
        /// </summary>
        static List<T> Wait<T>(Action<Action<List<T>>> call) {
            List<T> result = null;
            var done = new ManualResetEventSlim();
            call(list => { result = list; done.Set(); });
            Assert.True(done.Wait(10000));
            return result;
        }

        [Fact]
        public void SignInGivesATokenTheApiAccepts() {
            var oauth = new OAuth("KEY", "SECRET");
            RennClient client = SignIn(oauth);

            // The server issues the first user's id, a bar and a GUID in hex digits. That gives 1
            // followed by a bar and letters and digits, after ParseToken has turned the %7C back
            // into the bar.
            Assert.Matches(@"^1\|\w+$", oauth.AccessToken);
            Assert.InRange(oauth.TokenExpire, DateTime.Now.AddSeconds(3590), DateTime.Now.AddSeconds(3600));
            Assert.NotEmpty(Wait<RennFriend>(done => client.BeginGetFriends(done.Invoke)));
        }

        [Fact]
        public void FriendsComeBackAsTheDataHoldsThem() {
            RennClient client = SignIn(new OAuth("KEY", "SECRET"));

            var friends = Wait<RennFriend>(done => client.BeginGetFriends(done.Invoke));

            // The friends come back in the order of user 1's friends list in the data file, each
            // with the fields the server copies from that friend's user entry.
            Assert.Equal(new[] {
                "2 Bo http://127.0.0.1/head/2.jpg http://127.0.0.1/tiny/2.jpg",
                "3 Cy http://127.0.0.1/head/3.jpg http://127.0.0.1/tiny/3.jpg"
            }, friends.Select(f => f.ID + " " + f.Name + " " + f.HeadUrl + " " + f.TinyUrl));
        }

        [Fact]
        public void FeedIsFilteredByTypeAndFriendshipNewestFirst() {
            RennClient client = SignIn(new OAuth("KEY", "SECRET"));

            // Only posts whose type is 10, 20 or 50 and whose actor is user 1 or one of the
            // friends remain. They are sorted by update_time, newest first, which gives 107, 102,
            // 103, 101.
            var feeds = Wait<RennFeed>(done => client.BeginGetFeeds("10,20,50", done.Invoke));

            Assert.Equal(new[] {
                "107 Hello all", "102 A song for winter", "103 My first blog post", "101 Back from the hills"
            }, feeds.Select(f => f.PostID + " " + f.Description));
            Assert.Equal(new DateTime(2026, 12, 4, 22, 10, 0), feeds[0].UpdateTime);
            Assert.Equal("A song for winter", feeds[1].Title);
        }

        [Fact]
        public void WrongSecretGetsAnEmptyList() {
            // The server signs with its own secret, so the signature made with WRONG never matches
            // and the answer is error 104. The callback then gets an empty list, not null.
            RennClient client = SignIn(new OAuth("KEY", "WRONG"));

            Assert.Empty(Wait<RennFriend>(done => client.BeginGetFriends(done.Invoke)));
        }

        [Fact]
        public void HttpErrorGivesNull() {
            RennClient client = SignIn(new OAuth("KEY", "SECRET"));
            string api = RennURL.API;
            // The server answers 404 for an unknown path, so this HTTP failure must reach the
            // callback as null. The finally block restores the shared RennURL.API.
            RennURL.API = api.Replace("restserver.do", "missing");
            try {
                Assert.Null(Wait<RennFeed>(done => client.BeginGetFeeds("10", done.Invoke)));
            } finally {
                RennURL.API = api;
            }
        }

        [Fact]
        public void WebRequestExtensionsPostAndReadTheAnswer() {
            var request = WebRequest.CreateHttp(RennURL.API);
            request.Method = "POST";
            using (var writer = new StreamWriter(WebRequestExtensions.GetRequestStream(request))) {
                // sig=0 matches no signature, so the answer is an error_response. This shows the
                // posted body arrives and the XML answer can be read back.
                writer.Write("v=1.0&method=friends.getFriends&sig=0");
            }

            XDocument answer = XDocument.Load(WebRequestExtensions.GetResponse(request).GetResponseStream());

            // The error's elements are in the namespace the client reads with, RennURL.XmlNS.
            Assert.Equal("104", answer.Root.Element(XName.Get("error_code", RennURL.XmlNS)).Value);
        }

        [Fact]
        public void WebRequestExtensionsThrowWhenTheConnectionFails() {
            string closed = FreeBaseURL();
            var post = WebRequest.CreateHttp(closed);
            post.Method = "POST";
            // With buffering off and a length of one byte, GetRequestStream has to open the
            // connection instead of buffering the body, so it fails on the closed port.
            post.AllowWriteStreamBuffering = false;
            post.ContentLength = 1;

            // Task.Run bounds each call by Wait(10000). Task.Wait wraps the failure in an
            // AggregateException, so the test checks its inner exception. A timeout returns false
            // without throwing, which fails Assert.Throws.
            var calls = new[] {
                Task.Run(() => (object)WebRequestExtensions.GetRequestStream(post)),
                Task.Run(() => (object)WebRequestExtensions.GetResponse(WebRequest.CreateHttp(closed)))
            };

            foreach (var call in calls) {
                var failure = Assert.Throws<AggregateException>(() => call.Wait(10000));
                Assert.IsType<WebException>(failure.InnerException);
            }
        }
    }
}
