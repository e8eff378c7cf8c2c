/*
 * Reads a small JSON status document from the website into a StatusInfo holding the latest
 * version, a download link, a beta end date, notices and revoked IDs. On first use of the class,
 * Cached is loaded from a local cache file, or set to Empty. FetchAsync downloads and parses on a
 * thread-pool task, and only a successful parse replaces Cached and rewrites the cache file.
 * Failures are logged, return null and leave Cached untouched. Parse skips missing or wrongly
 * typed fields and keeps the defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace MantraKey
{
    /// <summary>One announcement as served by the status file.</summary>
    internal sealed class Notice
    {
        public string Id;
        public string Text;                 // plain text, shown as-is
        public string Url;                  // optional; only a URL of our own site is followed
        public DateTime? Start;             // optional
        public DateTime? End;
    }

    /// <summary>Everything the server announces: app version, notices, revoked license IDs.</summary>
    internal sealed class StatusInfo
    {
        /// <summary>
        /// Shared fallback used when no usable cache exists; every such caller receives this same
        /// instance.
        /// </summary>
        public static readonly StatusInfo Empty = new StatusInfo();
        public Version Version;                         // latest released version, when known
        public string Download = "https://app-vendor.example/my/";
        public List<Notice> Notices = new List<Notice>();
        public DateTime? BetaEnd;
        public HashSet<uint> Revoked = new HashSet<uint>();
    }

    /// <summary>Reads the small status file the website serves.</summary>
    internal static class ServerInfo
    {
        public static Version Current
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                // Drops the revision so this compares with the three-part versions built in Parse;
                // Version.Build is -1 when undefined, and Math.Max turns that into 0.
                return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
            }
        }

        private const string StatusUrl = "https://app-vendor.example/status.json";
        private static readonly string CacheFile = Path.Combine(DebugLog.DataDir, "status_cache.json");
        /// <summary>
        /// Runs LoadCache once, when the class is first touched; a missing, unreadable or
        /// unparsable file yields Empty.
        /// </summary>
        public static StatusInfo Cached { get; private set; } = LoadCache();
        private static StatusInfo LoadCache()
        {
            // The null-coalesce covers JSON that parses but is not an object, for which Parse
            // returns null.
            try { if (File.Exists(CacheFile)) return Parse(File.ReadAllText(CacheFile, Encoding.UTF8)) ?? StatusInfo.Empty; }
            catch { }
            return StatusInfo.Empty;
        }

        /// <summary>Fetches the status in the background; returns null on failure and keeps the last cached copy.</summary>
        public static System.Threading.Tasks.Task<StatusInfo> FetchAsync()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    string json = Download();
                    StatusInfo info = Parse(json);
                    if (info == null) { DebugLog.Log("STATUS parse failed"); return null; }
                    // Cached is set before the disk write, so a failed write still leaves the
                    // fresh data in memory.
                    Cached = info;
                    // The raw JSON is stored rather than the parsed object, so the next start runs
                    // it through the same Parse.
                    try { Directory.CreateDirectory(DebugLog.DataDir); File.WriteAllText(CacheFile, json, new UTF8Encoding(false)); }
                    catch { }
                    return info;
                }
                catch (Exception ex) { DebugLog.Log("STATUS fetch failed: " + ex.Message); return null; }
            });
        }

        private static string Download()
        {
            // OR-ing adds TLS 1.2 to the process-wide setting without removing protocols already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var wc = new TimeoutWebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.UserAgent] = "MantraKey/" + Current;
                return wc.DownloadString(StatusUrl + "?t=" + DateTime.UtcNow.Ticks); // bust caches
            }
        }

        /// <summary>Parses the server's JSON without failing on unknown or missing fields.</summary>
        public static StatusInfo Parse(string json)
        {
            Dictionary<string, object> root;
            // A top-level array or scalar fails the cast and gives null; malformed JSON throws and
            // also gives null.
            try { root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>; }
            catch { return null; }
            if (root == null)
            {
                return null;
            }
            var info = new StatusInfo();
            if (root.TryGetValue("version", out object v) && v is string vs
                && Version.TryParse(vs.TrimStart('v'), out Version raw))
            {
                info.Version = new Version(raw.Major, raw.Minor, Math.Max(0, raw.Build));
            }
            // A link that fails IsOurUrl is ignored and the default download link stays.
            if (root.TryGetValue("download", out object dl) && dl is string dus && IsOurUrl(dus)) info.Download = dus;
            if (root.TryGetValue("betaEnd", out object be) && be is string bes) info.BetaEnd = ParseDate(bes);
            // JSON arrays arrive as object arrays, hence the IEnumerable test; non-object entries
            // are skipped below.
            if (root.TryGetValue("notices", out object ns) && ns is System.Collections.IEnumerable nsi)
            {
                foreach (object o in nsi)
                {
                    if (!(o is Dictionary<string, object> n)) continue;
                    string id = n.TryGetValue("id", out object nid) ? nid as string : null;
                    string text = n.TryGetValue("text", out object nt) ? nt as string : null;
                    // A notice without both an id and a text is dropped; the url is kept untrimmed
                    // and unchecked here.
                    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(text)) continue;
                    info.Notices.Add(new Notice
                    {
                        Id = id.Trim(),
                        Text = text.Trim(),
                        Url = n.TryGetValue("url", out object nu) ? nu as string : null,
                        Start = n.TryGetValue("start", out object nst) && nst is string ste ? ParseDate(ste) : null,
                        End = n.TryGetValue("end", out object nen) && nen is string nee ? ParseDate(nee) : null
                    });
                }
            }
            if (root.TryGetValue("revoked", out object rv) && rv is System.Collections.IEnumerable rvs)
            {
                foreach (object o in rvs)
                {
                    // Entries that cannot convert, such as negatives, values above uint.MaxValue
                    // or non-numeric text, throw and are skipped; duplicates collapse in the set.
                    try { info.Revoked.Add(Convert.ToUInt32(o, CultureInfo.InvariantCulture)); }
                    catch { }
                }
            }
            return info;
        }

        private static DateTime? ParseDate(string s)
        {
            // Only the exact year-month-day form is accepted; anything else becomes null, and the
            // result is midnight with an unspecified Kind.
            return DateTime.TryParseExact(s.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime d) ? d.Date : (DateTime?)null;
        }

        /// <summary>Validate the host by parsing, never by a string prefix.</summary>
        public static bool IsOurUrl(string url)
        {
            // Requires https, a host exactly equal to one of the two names, the default port and
            // no user info, so a host with extra labels or a URL with credentials before the host
            // is rejected.
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri u)) return false;
            string host = u.Host.ToLowerInvariant();
            return u.Scheme == Uri.UriSchemeHttps
                && (host == "app-vendor.example" || host == "www.app-vendor.example")
                && u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo);
        }

        /// <summary>
        /// WebClient has no timeout property, so it is set on each request it creates.
        /// </summary>
        private sealed class TimeoutWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest req = base.GetWebRequest(address);
                // Ten seconds, in place of the WebRequest default of 100 seconds.
                req.Timeout = 10000;
                return req;
            }
        }
    }
}
