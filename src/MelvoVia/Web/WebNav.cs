using System.Text;

namespace MelvoVia.Web
{
    // One shared header that every mod's status dashboard renders, so hopping between
    // mods is a link-click instead of remembering a dozen ports. Keeping the list in a
    // single file means adding a mod is one line here, not an edit in every dashboard.
    public static class WebNav
    {
        /// <summary>
        /// Fixed entry for one mod's local status page; ids are matched by exact, case-sensitive
        /// comparison in Html and Find.
        /// </summary>
        public sealed class Link
        {
            public readonly string Id;
            public readonly string Label;
            public readonly int Port;
            public Link(string id, string label, int port)
            {
                Id = id; Label = label; Port = port;
            }
            /// <summary>
            /// Always loopback, so the links only resolve on the machine running the game.
            /// </summary>
            public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
        }

        /// <summary>
        /// Order here is the order the header renders; ports must stay unique or two links open the
        /// same page.
        /// </summary>
        public static readonly Link[] Links = new Link[]
        {
            new Link("monsters",        "Monsters",          8777),
            new Link("searoute",        "SeaRoute",          8778),
            new Link("longboat",        "Harpoon Longboat",  8779),
            new Link("tradewind",       "TradeWind",         8780),
            new Link("safeharbor",      "Safe Harbor",       8781),
            new Link("hub",             "ELVOTIA Hub",           8782),
            new Link("vault",           "Viking Vault",      8783),
            new Link("qolvault",        "QoL Vault Buttons", 8784),
            new Link("qolinventory",    "QoL Inventory Buttons", 8785),
            new Link("cacophony",       "Cacophony",         8787),
            new Link("ominous",         "Ominous",           8788),
            new Link("pebble",          "Pebble",            8789),
            new Link("trolls",          "Trolls",            8790),
            new Link("transporter",     "Transporter",       8791),
            new Link("skytram",         "Sky-Tram",          8792),
            new Link("dockfortress",    "Dock Fortress",     8793),
            new Link("odinseye",        "Odin's Eye",        8794),
        };

        // Shared header CSS -- dark, sticky, no external assets.
        public const string Style =
            "nav.top{position:sticky;top:0;z-index:20;font-family:Segoe UI,Arial,sans-serif;background:#0d1219;border-bottom:1px solid #2b3b4c;padding:6px 14px;display:flex;align-items:center;gap:6px;flex-wrap:wrap}\n" +
            "nav.top .brand{color:#7f8fa0;font-size:11px;text-transform:uppercase;letter-spacing:.6px;margin-right:8px}\n" +
            "nav.top a{color:#9fc3dd;text-decoration:none;font-size:13px;padding:4px 9px;border-radius:5px}\n" +
            "nav.top a:hover{background:#1a2530}\n" +
            "nav.top a.here{background:#3a2b4c;border:1px solid #55406b;color:#efe0ff}\n";

        // currentId = the page we're on, so it can be marked as the current one.
        public static string Html(string currentId)
        {
            var sb = new StringBuilder();
            sb.Append("<nav class='top'><span class='brand'>MelvoVia</span>");
            // Labels and URLs are appended without HTML escaping, so a label holding a quote or
            // angle bracket would break the markup.
            foreach (var l in Links)
            {
                sb.Append("<a class='");
                // An unknown or null currentId marks nothing, leaving every link with an empty
                // class.
                if (l.Id == currentId) sb.Append("here");
                sb.Append("' href='").Append(l.Url).Append("'>").Append(l.Label).Append("</a>");
            }
            sb.Append("</nav>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first entry with that id, or null when none matches; a duplicate id would
        /// shadow later entries.
        /// </summary>
        public static Link Find(string id)
        {
            foreach (var l in Links) if (l.Id == id) return l;
            return null;
        }
    }
}
