// Stand-in for the social network's servers, which can't be had here: a plain sign-in page that
// signs in the data file's first user, and the REST API (restserver.do) answering from that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ZalsaTix.Stubs {
    public class ApiServer {
        readonly HttpListener listener = new HttpListener();
        readonly XElement data;
        readonly XNamespace ns;
        readonly string apiKey, secretKey;
        // Each token issued, with the id of the user it signs in.
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        // Usage: ApiServer PREFIX DATAFILE APIKEY SECRETKEY
        public static void Main(string[] args) {
            new ApiServer(args[0], args[1], args[2], args[3]).Start();
            Console.WriteLine("Serving " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public ApiServer(string prefix, string dataFile, string apiKey, string secretKey) {
            listener.Prefixes.Add(prefix);
            data = XElement.Load(dataFile);
            ns = data.Name.Namespace;
            this.apiKey = apiKey;
            this.secretKey = secretKey;
        }

        public void Start() {
            listener.Start();
            new Thread(() => {
                while (true) {
                    Answer(listener.GetContext());
                }
            }) { IsBackground = true }.Start();
        }

        void Answer(HttpListenerContext context) {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            if (request.Url.AbsolutePath.EndsWith("/oauth/authorize")) {
                if (request.QueryString["client_id"] != apiKey) {
                    response.StatusCode = 400;
                } else {
                    string userId = User(null).Element(ns + "id").Value;
                    string token = userId + "|" + Guid.NewGuid().ToString("N");
                    tokens[token] = userId;
                    response.Redirect(request.QueryString["redirect_uri"] + "#access_token="
                        + token.Replace("|", "%7C") + "&expires_in=3600");
                }
            } else if (request.HttpMethod == "POST" && request.Url.AbsolutePath.EndsWith("/restserver.do")) {
                string body = new StreamReader(request.InputStream).ReadToEnd();
                byte[] xml = Encoding.UTF8.GetBytes(Call(body).ToString());
                response.ContentType = "text/xml; charset=utf-8";
                response.OutputStream.Write(xml, 0, xml.Length);
            } else {
                response.StatusCode = 404;
            }
            response.Close();
        }

        XElement Call(string body) {
            string[] pairs = body.Split('&');
            var form = new Dictionary<string, string>();
            foreach (string pair in pairs) {
                string[] parts = pair.Split('=', 2);
                form[parts[0]] = parts.Length > 1 ? parts[1] : "";
            }
            string signed = string.Concat(pairs.Where(p => !p.StartsWith("sig="))
                .OrderBy(p => p, StringComparer.Ordinal)) + secretKey;
            string sig = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(signed)));
            if (!form.TryGetValue("sig", out string given) || given != sig) {
                return Error(104, "Incorrect signature");
            }
            if (!form.TryGetValue("access_token", out string token) || !tokens.TryGetValue(token, out string userId)) {
                return Error(2001, "Invalid access token");
            }
            XElement user = User(userId);
            var friends = user.Element(ns + "friends").Value.Split(',');
            switch (form.GetValueOrDefault("method")) {
                case "friends.getFriends":
                    return new XElement(ns + "friends_getFriends_response", friends.Select(id => new XElement(ns + "friend",
                        User(id).Elements().Where(e => e.Name != ns + "friends"))));
                case "feed.get":
                    var types = form.TryGetValue("type", out string type) ? type.Split(',') : new string[0];
                    return new XElement(ns + "feed_get_response", data.Elements(ns + "feed_post")
                        .Where(p => types.Contains(p.Element(ns + "feed_type").Value))
                        .Where(p => p.Element(ns + "actor_id").Value == userId || friends.Contains(p.Element(ns + "actor_id").Value))
                        .OrderByDescending(p => p.Element(ns + "update_time").Value, StringComparer.Ordinal));
                default:
                    return Error(3, "Unknown method");
            }
        }

        // The user with this id, or the data file's first user for null.
        XElement User(string id) {
            return data.Elements(ns + "user").First(u => id == null || u.Element(ns + "id").Value == id);
        }

        XElement Error(int code, string message) {
            return new XElement(ns + "error_response",
                new XElement(ns + "error_code", code), new XElement(ns + "error_msg", message));
        }
    }
}
