/*
 * Builds signed calls to a REST endpoint and turns the XML replies into lists of objects.
 * CallMethod merges fixed fields (version, method name, access token, format) with the caller's
 * parameters and signs them through CalSig. It then posts them form-encoded and hands a
 * MethodCallback the loaded XDocument, or null on a network or I/O failure. BeginGetFriends and
 * BeginGetFeeds wrap that callback so it parses the document and passes the list, or null, on to
 * their own callback. RennURL holds the endpoints and the XML namespace that every element lookup
 * in Parse depends on.
 */
using System;
using System.Security;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Xml.Linq;

namespace ZalsaTix
{
    /// <summary>
    /// These are mutable static fields rather than constants; every XName lookup in Parse matches
    /// only when XmlNS equals the namespace used in the reply.
    /// </summary>
    public static class RennURL { 
        public static string Authorize = "https://graph.fentevan.com/oauth/authorize";
        public static string LoginSuccess = "http://graph.fentevan.com/oauth/login_success.html";
        public static string API = "https://api.fentevan.com/restserver.do";
        public static string XmlNS = "http://api.fentevan.com/1.0/";
    }

    public class APIParameterCollection : List<APIParameter>
    {
        /// <summary>
        /// Renders each parameter as name=value, then sorts those strings with the default string
        /// comparer before joining, so insertion order never matters. For example, v=1.0 and
        /// format=XML joined with "&amp;" give "format=XML&amp;v=1.0". Both the signature and the
        /// POST body rely on this ordering.
        /// </summary>
        public string Join(string separator) {
            return String.Join(separator, this.Select(p => p.ToString()).OrderBy(s=>s));
        }
        public void Add(string name, string value) {
            this.Add(new APIParameter(name, value));
        }
    }

    public class APIParameter {
        public string Name{get;set;}
        public string Value { get; set; }
        public APIParameter(string name, string value) {
            this.Name = name;
            this.Value = value;
        }
        /// <summary>
        /// Join, and therefore the signature, depend on this exact name=value form.
        /// </summary>
        public override string ToString() {
            return string.Format("{0}={1}", Name, Value);
        }
    }

    public class RennFeedMedia {
        public string Href { get; set; }
        public string MediaType { get; set; }
        public string Src { get; set; }
        public string MediaID { get; set; }
        public string OwnerID { get; set; }
    }

    public class RennComment {
        public string UID { get; set; }
        public string Name { get; set; }
        public string HeadURL { get; set; }
        public DateTime Time { get; set; }
        public string CommentID { get; set; }
        public string Text { get; set; }
    }

    public class RennFeed
    {
        public string PostID { get; set; }
        public string SourceID { get; set; }
        public string FeedType { get; set; }
        public DateTime UpdateTime { get; set; }
        public string ActorID { get; set; }
        public string Name { get; set; }
        public string HeadUrl { get; set; }
        public string Prefix { get; set; }
        public string Message { get; set; }
        public string Title { get; set; }
        public string Href { get; set; }
        public string Description { get; set; }
        public RennFeedMedia[] Attachments { get; set; }
        public int CommentsCount { get; set; }
        public RennComment[] Comments { get; set; }

        /// <summary>
        /// Collects every feed_post element anywhere in the document, in document order. Each one
        /// is expected to contain post_id, source_id, feed_type, update_time, actor_id, name and
        /// headurl, because their values are read directly. update_time goes through
        /// DateTime.Parse, so it is read under the current culture.
        /// </summary>
        public static List<RennFeed> Parse(XDocument data)
        {
            List<RennFeed> l = new List<RennFeed>();
            foreach (var item in data.Descendants(XName.Get("feed_post", RennURL.XmlNS)))
            {
                RennFeed f = new RennFeed();
                f.PostID = item.Element(XName.Get("post_id", RennURL.XmlNS)).Value;
                f.SourceID = item.Element(XName.Get("source_id", RennURL.XmlNS)).Value;
                f.FeedType = item.Element(XName.Get("feed_type", RennURL.XmlNS)).Value;
                f.UpdateTime = DateTime.Parse(item.Element(XName.Get("update_time", RennURL.XmlNS)).Value);
                f.ActorID = item.Element(XName.Get("actor_id", RennURL.XmlNS)).Value;
                f.Name = item.Element(XName.Get("name", RennURL.XmlNS)).Value;
                f.HeadUrl = item.Element(XName.Get("headurl", RennURL.XmlNS)).Value;

                // The feed type decides which element fills Description. Type "10" also copies
                // message into Message, types "50" to "52" also copy title into Title, and any
                // other type reads description. A "51" post therefore leaves Message null and sets
                // Title and Description to the same text.
                switch (f.FeedType)
                {
                    case "10":
                        f.Message = f.Description = item.Element(XName.Get("message", RennURL.XmlNS)).Value;
                        break;
                    case "50":
                    case "51":
                    case "52":
                        f.Title = f.Description = item.Element(XName.Get("title", RennURL.XmlNS)).Value;
                        break;
                    default:
                        f.Description = item.Element(XName.Get("description", RennURL.XmlNS)).Value;
                        break;
                }
                l.Add(f);
            }
            return l;
        }
    }

    public class RennClient
    {
        public OAuth token { get; protected set; }

        public delegate void MethodCallback(XDocument document);

        /// <summary>
        /// The token is read for AccessToken in CallMethod and for SecretKey in CalSig, so it has
        /// to be set before any call is made.
        /// </summary>
        public RennClient(OAuth oAuth)
        {
            this.token = oAuth;
        }

        /// <summary>
        /// Returns at once. The callback later receives the parsed friends, or null when the
        /// request failed, on whatever thread completes the web response.
        /// </summary>
        public void BeginGetFriends(GetFriendCallback callback)
        {
            MethodCallback mc = xmlresult =>
            {
                if (xmlresult != null)
                {
                    List<RennFriend> friends = RennFriend.Parse(xmlresult);
                    callback(friends);
                }
                else
                {
                    callback(null);
                }
            };

            CallMethod(mc, "friends.getFriends", null);
        }

        /// <summary>
        /// types is sent as the single extra "type" parameter. The callback receives the parsed
        /// feeds, or null, as in BeginGetFriends.
        /// </summary>
        public void BeginGetFeeds(string types, GetFeedCallback callback) { 
            MethodCallback mc = xmlresult=>{
                if (xmlresult != null) {
                    List<RennFeed> feeds = RennFeed.Parse(xmlresult);
                    callback(feeds);
                }
                else {
                    callback(null);
                }
            };
            APIParameterCollection param = new APIParameterCollection();
            param.Add("type",types);
            CallMethod(mc, "feed.get", param);
        }

        protected void CallMethod(MethodCallback methodcallback,string method, APIParameterCollection param)
        {

            //常规参数
            APIParameterCollection generalparam = new APIParameterCollection();
            generalparam.Add("v","1.0"); //版本号
            generalparam.Add("method",method); //方法名
            generalparam.Add("access_token", this.token.AccessToken);
            generalparam.Add("format", "XML");
            if (param != null)
            { 
                generalparam.AddRange(param);
            }
            // The signature is computed before sig itself is added, so it covers every other
            // field. Join then places sig at its sorted position in the body.
            string sig = CalSig(generalparam);
            generalparam.Add("sig",sig);

            string postdata = generalparam.Join("&");
            //发送请求
              var request = WebRequest.CreateHttp(RennURL.API);
              request.Method = "POST";
              request.ContentType = "application/x-www-form-urlencoded";
              // The whole body is written and the stream closed before the response is requested.
              using (var writer = new StreamWriter(request.GetRequestStream()))
              {
                  writer.Write(postdata);
                  writer.Close();
              }


              request.BeginGetResponse(
                  asynchronousResult =>
                  {
                      // document stays null if getting the response or its stream throws a
                      // WebException or IOException. The callback is still invoked exactly once,
                      // with null instead of the exception.
                      XDocument document = null;
                      try
                      {
                          using (WebResponse response = request.EndGetResponse(asynchronousResult))
                          using (Stream s = response.GetResponseStream())
                          {
                              document = XDocument.Load(s);
                          }
                      }
                      catch (Exception e) when (e is WebException || e is IOException)
                      {
                      }
                      methodcallback(document);
                  }, request
                );


        }

        /// <summary>
        /// Hashes with MD5 the sorted name=value pairs concatenated with no separator, followed by
        /// the secret key. For example, pairs format=XML and v=1.0 with key K hash the string
        /// "format=XMLv=1.0K".
        /// </summary>
        protected string CalSig(APIParameterCollection paras)
        {
            return MD5Core.GetHashString(paras.Join("") + token.SecretKey);
        }
    }
}
