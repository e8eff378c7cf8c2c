using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using WinForms = System.Windows.Forms;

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
                return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
            }
        }

        private const string StatusUrl = "https://app-vendor.example/status.json";
        private static readonly string CacheFile = Path.Combine(DebugLog.DataDir, "status_cache.json");
        public static StatusInfo Cached { get; private set; } = LoadCache();
        private static StatusInfo LoadCache()
        {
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
                    Cached = info;
                    try { Directory.CreateDirectory(DebugLog.DataDir); File.WriteAllText(CacheFile, json, new UTF8Encoding(false)); }
                    catch { }
                    return info;
                }
                catch (Exception ex) { DebugLog.Log("STATUS fetch failed: " + ex.Message); return null; }
            });
        }

        private static string Download()
        {
            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var wc = new TimeoutWebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.UserAgent] = "MantraKey/" + Current?.ToString();
                return wc.DownloadString(StatusUrl + "?t=" + DateTime.UtcNow.Ticks); // bust caches
            }
        }

        /// <summary>Parses the server's JSON without failing on unknown or missing fields.</summary>
        public static StatusInfo Parse(string json)
        {
            Dictionary<string, object> root;
            try { root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>; }
            catch { return null; }
            if (root == null)
            {
                return null;
            }
            var info = new StatusInfo();
            if (root.TryGetValue("version", out object v) && v is string vs
                && System.Version.TryParse(vs.TrimStart('v'), out Version raw))
            {
                info.Version = new Version(raw.Major, raw.Minor, Math.Max(0, raw.Build));
            }
            if (root.TryGetValue("download", out object dl) && dl is string dus && IsOurUrl(dus)) info.Download = dus;
            if (root.TryGetValue("betaEnd", out object be) && be is string bes) info.BetaEnd = ParseDate(bes);
            if (root.TryGetValue("notices", out object ns) && ns is System.Collections.IEnumerable nsi)
            {
                foreach (object o in nsi)
                {
                    if (!(o is Dictionary<string, object> n)) continue;
                    string id = n.TryGetValue("id", out object nid) ? nid as string : null;
                    string text = n.TryGetValue("text", out object nt) ? nt as string : null;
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
                    try { info.Revoked.Add(Convert.ToUInt32(o, CultureInfo.InvariantCulture)); }
                    catch { }
                }
            }
            return info;
        }

        private static DateTime? ParseDate(string s)
        {
            return DateTime.TryParseExact(s.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime d) ? d.Date : (DateTime?)null;
        }

        /// <summary>Validate the host by parsing, never by a string prefix.</summary>
        public static bool IsOurUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri u)) return false;
            string host = u.Host.ToLowerInvariant();
            return u.Scheme == Uri.UriSchemeHttps
                && (host == "app-vendor.example" || host == "www.app-vendor.example")
                && u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo);
        }

        private sealed class TimeoutWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest req = base.GetWebRequest(address);
                req.Timeout = 10000;
                return req;
            }
        }
    }

    /// <summary>Persists preferences in an ini file.</summary>
    internal static class Settings
    {
        public static readonly string IniFile = Path.Combine(DebugLog.DataDir, "naingngantha_settings.ini");

        /// <summary>One-time move of settings left beside the exe by older builds.</summary>
        public static void MigrateOld()
        {
            if (File.Exists(IniFile)) return;
            foreach (string old in new[] { "naingngantha_settings.ini", "nangkatha_settings.ini" })
            {
                string oldPath = Path.Combine(App.ExeDir, old);
                if (!File.Exists(oldPath)) continue;
                try { Directory.CreateDirectory(DebugLog.DataDir); File.Copy(oldPath, IniFile); } catch { }
                break;
            }
        }

        public static string Get(string section, string key, string def = "")
        {
            var sb = new System.Text.StringBuilder(4096);
            Native.GetPrivateProfileString(section, key, def, sb, sb.Capacity, IniFile);
            return sb.ToString();
        }

        public static void Set(string section, string key, string value)
        {
            try { Directory.CreateDirectory(DebugLog.DataDir); Native.WritePrivateProfileString(section, key, value, IniFile); }
            catch { }
        }

        public static HashSet<string> GetSet(string section, string key)
        {
            return new HashSet<string>(Get(section, key, "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public static void SetSet(string section, string key, IEnumerable<string> values)
        {
            Set(section, key, string.Join("|", values.Where(v => !string.IsNullOrEmpty(v))));
        }
    }

    /// <summary>
    /// The plain-Myanmar readable guide shown on launch and on demand.
    /// </summary>
    internal sealed class TipsForm : WinForms.Form
    {
        private static TipsForm current;
        private readonly WinForms.FlowLayoutPanel flow;
        private readonly int bodyW;                     // DPI-scaled

        /// <summary>Runs once, on the first launch.</summary>
        public static void ShowIfFirstRun()
        {
            if (Settings.Get("Tips", "shown", "0") == "1") return;
            Settings.Set("Tips", "shown", "1");
            ShowTips();
        }

        public static void ShowTips()
        {
            if (current != null && !current.IsDisposed) { current.Activate(); return; }
            current = new TipsForm();
            current.Show();
            current.Activate();
        }

        private TipsForm()
        {
            float s = Win.DpiScale();
            int ep(int v) => (int)Math.Round(v * s);
            bodyW = ep(560);

            Text = "မန်တရာကီး";
            Icon = App.AppIcon(new System.Drawing.Size(32, 32));
            BackColor = System.Drawing.Color.White;
            FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = WinForms.FormStartPosition.CenterScreen;
            AutoScaleMode = WinForms.AutoScaleMode.None;
            TopMost = true;
            KeyPreview = true;
            KeyDown += (o, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Escape) Close(); };

            flow = new WinForms.FlowLayoutPanel
            {
                FlowDirection = WinForms.FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
                Padding = new System.Windows.Forms.Padding(ep(30), ep(22), ep(30), ep(22)),
                Location = System.Drawing.Point.Empty
            };
            Controls.Add(flow);

            Add("မန်တရာကီး အသုံးပြုနည်း", 17f, System.Drawing.FontStyle.Bold, Dark, 0);

            Heading("★ ကီးဘုတ် ဘာသာစကား  :  ENG");
            BodyText("မန်တရာကီးက Windows ကီးဘုတ်ကို "
                    + "ENG (English)"
                    + " ထားမှသာ အလုပ်လုပ်ပါတယ်။\nTaskbar ညာဘက်အောက်မှာ ENG မဟုတ်ရင် Windows + Space နှိပ်ပြီး ENG ကို ရွေးပါ။");
            Add("ENG မရှိရင် : Settings > Time & Language > Language မှာ English (United States) ကို ထည့်ပါ။",
                10f, System.Drawing.FontStyle.Regular, Gray, ep(2));

            Heading("CapsLock  :  က / A");
            BodyText("CapsLock ကို နှိပ်တိုင်း မြန်မာ (က) နဲ့ အင်္ဂလိပ် (A) ကြား ပြောင်းပါတယ်။");

            Heading("ဗျည်းခလုတ်တွေကို ဒီလို မှတ်ပါ");
            Mantra("ည စ င ပ",
                   ("ညီ", true), ("မလေး၊ ", false),
                   ("စ", true), ("တစ်ကာ ", false),
                   ("ငုံ့", true), ("ကြည့်ရတာ ", false),
                   ("ပင်", true), ("ပန်းလား?", false));
            Mantra("န မ သ က",
                   ("နင်", true), (" ", false),
                   ("မန်", true), ("တရာကီး ", false),
                   ("သုံး", true), ("ကြည့်၊ ", false),
                   ("ကြိုက်", true), ("မှာ!", false));
            Mantra("ဏ အ တ ယ",
                   ("ဏ", true), ("ကြီးတောင် ", false),
                   ("အ", true), ("လွတ်ရိုက်၊ ", false),
                   ("တစ်", true), ("ရက်တည်း ", false),
                   ("ယဉ်", true), ("ပါး!", false));

            Heading("ဂဏန်း  :  1 2 3  /  ၁ ၂ ၃");
            BodyText("ဂဏန်းခလုတ်ကို ခဏနှိပ်ရင် 1 2 3 (အာရဗီဂဏန်း)၊\nကြာကြာ ဖိထားရင် ၁ ၂ ၃ (မြန်မာဂဏန်း) ထွက်ပါတယ်။");

            Heading("/  ခလုတ်  :  ၊  →  ။  →  ...  →  ....");
            BodyText("မြန်မာစာလုံး နောက်မှာ / ကို နှိပ်ရင် ၊ ထွက်ပါတယ်။\nထပ်နှိပ်ရင် ။ ၊ နောက်တစ်ခါ ... ဖြစ်ပြီး ဆက်နှိပ်တိုင်း အစက် တစ်ခုစီ တိုးပါတယ်။");

            Heading("T Y G H B N  ခလုတ်");
            BodyText("ဒီ စာလုံးတွေကို ပါဠိဆင့်+ ကီး (O) မနှိပ်ဘဲ တိုက်ရိုက် ရိုက်လို့ ရပါတယ်။");
            KeyRow(("T", "ဉ"), ("Y", "၌"), ("G", "၍"),
                   ("H", "၎"), ("B", "ဿ"), ("N", "၏"));

            Add("ဒီစာမျက်နှာကို taskbar ရှိ မန်တရာကီး အိုင်ကွန်ကို right-click နှိပ်ပြီး\n"
                + "\"အသုံးပြုနည်း ပြန်ကြည့်ရန်\" မှာ ပြန်ကြည့်နိုင်ပါတယ်။", 10f,
                System.Drawing.FontStyle.Regular, Gray, ep(40));

            var btn = new WinForms.Button
            {
                Text = "သိပြီ",
                Font = new System.Drawing.Font("Myanmar Text", 12f, System.Drawing.FontStyle.Bold),
                ForeColor = Dark,
                Size = new System.Drawing.Size(ep(140), ep(44)),
                Margin = new System.Windows.Forms.Padding(0, ep(16), 0, 0)
            };
            btn.Click += delegate { Close(); };
            flow.Controls.Add(btn);
            AcceptButton = btn;
            CancelButton = btn;
            ClientSize = flow.PreferredSize;
            Shown += delegate { btn.Focus(); };
        }

        private WinForms.Label Add(string text, float size, System.Drawing.FontStyle style,
                                   System.Drawing.Color color, int top)
        {
            var l = new WinForms.Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(bodyW, 0),
                UseMnemonic = false,
                Font = new System.Drawing.Font("Myanmar Text", size, style),
                ForeColor = color,
                Margin = new System.Windows.Forms.Padding(0, top, 0, 0)
            };
            flow.Controls.Add(l);
            return l;
        }

        private void Heading(string text) => Add(text, 13f, System.Drawing.FontStyle.Bold, Blue, (int)(18 * Win.DpiScale()));
        private void BodyText(string text) => Add(text, 11f, System.Drawing.FontStyle.Regular, Body, (int)(2 * Win.DpiScale()));

        /// <summary>A mantra sample: the keys, then the sample with the marked parts in red.</summary>
        private void Mantra(string keys, params (string text, bool vowel)[] segs)
        {
            var row = new WinForms.FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new System.Windows.Forms.Padding((int)(12 * Win.DpiScale()), (int)(4 * Win.DpiScale()), 0, 0)
            };
            row.Controls.Add(Piece(keys, Gray, (int)(100 * Win.DpiScale())));
            foreach (var seg in segs) row.Controls.Add(Piece(seg.text, seg.vowel ? Red : Dark, 0));
            flow.Controls.Add(row);
        }

        private static WinForms.Label Piece(string text, System.Drawing.Color color, int minWidth)
        {
            return new WinForms.Label
            {
                Text = text,
                AutoSize = true,
                UseMnemonic = false,
                Margin = System.Windows.Forms.Padding.Empty,
                Padding = System.Windows.Forms.Padding.Empty,
                MinimumSize = new System.Drawing.Size(minWidth, 0),
                Font = new System.Drawing.Font("Myanmar Text", 12f, System.Drawing.FontStyle.Bold),
                ForeColor = color
            };
        }

        /// <summary>Key : result rows for the T/Y/G/... section.</summary>
        private void KeyRow(params (string key, string result)[] pairs)
        {
            float s = Win.DpiScale();
            var row = new WinForms.FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new System.Windows.Forms.Padding((int)(12 * s), (int)(6 * s), 0, 0)
            };
            foreach (var p in pairs)
            {
                row.Controls.Add(new WinForms.Label
                {
                    Text = p.key,
                    AutoSize = true,
                    Font = new System.Drawing.Font("Myanmar Text", 11f, System.Drawing.FontStyle.Bold),
                    ForeColor = Gray,
                    Margin = new System.Windows.Forms.Padding(0, (int)(3 * s), (int)(6 * s), 0)
                });
                row.Controls.Add(new WinForms.Label
                {
                    Text = p.result,
                    AutoSize = true,
                    Font = new System.Drawing.Font("Myanmar Text", 13f, System.Drawing.FontStyle.Bold),
                    ForeColor = Dark,
                    Margin = new System.Windows.Forms.Padding(0, 0, (int)(22 * s), 0)
                });
            }
            flow.Controls.Add(row);
        }

        private static readonly System.Drawing.Color Dark = System.Drawing.Color.FromArgb(31, 41, 55);
        private static readonly System.Drawing.Color Blue = System.Drawing.Color.FromArgb(37, 99, 235);
        private static readonly System.Drawing.Color Body = System.Drawing.Color.FromArgb(55, 65, 81);
        private static readonly System.Drawing.Color Gray = System.Drawing.Color.FromArgb(156, 163, 175);
        private static readonly System.Drawing.Color Red = System.Drawing.Color.FromArgb(220, 38, 38);
    }
}
