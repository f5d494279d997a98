// The app's part: signs in at BASEURL, then prints the user's friends and news feed.
// Usage: dotnet run --project example -- BASEURL APIKEY SECRETKEY TYPES
using System;
using System.Net;
using System.Threading;
using ZalsaTix;

RennURL.Authorize = args[0] + "oauth/authorize";
RennURL.API = args[0] + "restserver.do";
var oauth = new OAuth(args[1], args[2]);

// The phone's browser: opens the sign-in page and hands the URL it is sent back to to ParseToken.
var request = WebRequest.CreateHttp(oauth.GetAuthURL());
request.AllowAutoRedirect = false;
using (var response = request.GetResponse()) {
    oauth.ParseToken(response.Headers["Location"]);
}
Console.WriteLine("Token expires " + oauth.TokenExpire);

var client = new RennClient(oauth);
var done = new AutoResetEvent(false);
client.BeginGetFriends(friends => {
    foreach (var friend in friends) {
        Console.WriteLine("Friend " + friend.ID + " " + friend.Name);
    }
    done.Set();
});
done.WaitOne();
client.BeginGetFeeds(args[3], feeds => {
    foreach (var feed in feeds) {
        Console.WriteLine("Feed " + feed.UpdateTime + " " + feed.Name + " " + feed.FeedType + " " + feed.Description);
    }
    done.Set();
});
done.WaitOne();
