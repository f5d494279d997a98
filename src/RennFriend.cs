/*
 * Turns an XML response into friend records: each friend element in the RennURL.XmlNS namespace,
 * at any depth, becomes one RennFriend built from its id, name, headurl and tinyurl children.
 */
using System.Linq;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml.Linq;
using System.Security.Cryptography;

namespace ZalsaTix {
    public class RennFriend {
        public string ID { get; protected set; }
        public string Name { get; protected set; }
        public string HeadUrl { get; protected set; }
        public string TinyUrl { get; protected set; }
        public static List<RennFriend> Parse(XDocument data) {
            // If a friend element lacks any of these children, Element returns null, so reading
            // Value throws.
            return data.Descendants(XName.Get("friend", RennURL.XmlNS))
                .Select(item => new RennFriend
                {
                    ID = item.Element(XName.Get("id", RennURL.XmlNS)).Value,
                    Name = item.Element(XName.Get("name", RennURL.XmlNS)).Value,
                    HeadUrl = item.Element(XName.Get("headurl", RennURL.XmlNS)).Value,
                    TinyUrl = item.Element(XName.Get("tinyurl", RennURL.XmlNS)).Value
                }).ToList();
        }
    }
}
