/*
 * Runs the tray-resident application context. It builds the tray menu, starts the typing engine
 * unless the trial has already lapsed, and keeps the menu, tray icon and notice list in step with
 * the license and trial state. EvaluateBeta is the hub of this: it runs at startup, every 30
 * seconds from betaTimer, after each server fetch and after a successful code activation. Each
 * time, it releases or restarts the engine's hooks, recomputes betaStep, and then redraws the
 * tray, the menu and the notices. The expired flag and the license field are shared by all of
 * these paths, and SetOn, ShowNotices and ApplyMenu refuse or disable features while expired is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MantraKey
{
    sealed class App : ApplicationContext
    {
        /// <summary>
        /// Base folder of the executable; the .ico files are looked up here first, and DebugLog
        /// also checks it for a marker file.
        /// </summary>
        public static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory;

        public const string UpgradeUrl = "https://typing-tool.example/my/upgrade/";
        const string FeedbackUrl = "https://typing-tool.example/my/feedback/";

        readonly Engine engine = new Engine();
        readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Its handle is created on the UI thread in the constructor, so BeginInvoke from the
        /// watcher thread in ExitFromOtherThread runs work back on that thread.
        /// </summary>
        readonly Control invoker = new Control(); // للاستدعاء من خيط خلفي
        readonly NoticeCenter notices = new NoticeCenter();
        readonly Timer statusTimer = new Timer();
        readonly Timer betaTimer = new Timer();

        public static App Current { get; private set; }
        public bool Expired { get { return expired; } }

        public App()
        {
            Current = this;
            // BeginInvoke needs an existing window handle, so the handle is forced into existence
            // now, while still on the UI thread.
            invoker.CreateControl();

            iconOn = LoadIcon("mantrakey.ico");
            iconPaused = LoadIcon("mantrakey_paused.ico");

            var menu = new ContextMenuStrip();
            itemOn = new ToolStripMenuItem("မန်တရာကီး ON", null, (s, e) => SetOn(true));
            itemOff = new ToolStripMenuItem("မန်တရာကီး OFF", null, (s, e) => SetOn(false));
            itemIndicator = new ToolStripMenuItem("ON / OFF ခလုတ် ပြရန်", null, (s, e) => indicator.ToggleEnabled());
            itemHudAuto = new ToolStripMenuItem("ကီးဘုတ်ပုံ (HUD) အလိုအလျောက် ပြရန်", null, (s, e) =>
            {
                engine.Hud.SetAutoShow(!engine.Hud.AutoShow);
                itemHudAuto.Checked = engine.Hud.AutoShow;
            });
            itemTips = new ToolStripMenuItem("အသုံးပြုနည်း ပြန်ကြည့်ရန်", null, (s, e) => TipsForm.ShowTips());
            itemNotices = new ToolStripMenuItem("အသိပေးချက်များ", null, (s, e) => ShowNotices());
            itemUpgrade = new ToolStripMenuItem("အဆင့်မြှင့်ရန်", null, (s, e) =>
                NoticeCenter.OpenUrl(UpgradeUrl));
            itemCode = new ToolStripMenuItem("ကုဒ် ထည့်ရန်", null, (s, e) => ShowCodeDialog());
            itemCheckUpdate = new ToolStripMenuItem("အပ်ဒိတ် စစ်ရန်", null, (s, e) => FetchStatus(true));
            itemFeedback = new ToolStripMenuItem("အကြံပြုချက် ပေးပို့ရန်", null, (s, e) =>
                NoticeCenter.OpenUrl(FeedbackUrl));
            itemExit = new ToolStripMenuItem("Exit", null, (s, e) => ExitThread());

            menu.Items.AddRange(new ToolStripItem[] {
                itemOn, itemOff, new ToolStripSeparator(),
                itemIndicator, itemHudAuto, itemTips, itemNotices, new ToolStripSeparator(),
                itemUpgrade, itemCode, itemCheckUpdate, itemFeedback, itemExit });
            tray.ContextMenuStrip = menu;
            tray.Visible = true;
            itemHudAuto.Checked = engine.Hud.AutoShow;

            // طلب التبديل من المحرّك يمرّ عبر SetOn فتتحدّث القائمة
            engine.ToggleRequested = on => SetOn(on);
            // Turning off goes through SetOn(false), so the menu checks, tray icon and indicator
            // update just as for a manual switch.
            engine.RunawayStopped = () =>
            {
                SetOn(false);
                TopTip.Popup("ခလုတ်တွေ အဆက်မပြတ် ဝင်လာလို့ မန်တရာကီးကို ပိတ်လိုက်ပါတယ်", 4);
            };

            // The license must be checked before IsExpiredNow runs, because that method reads
            // license.IsValid.
            license = Licenses.Current.Check(ServerInfo.Cached.Revoked);
            DebugLog.Log("LICENSE " + license.State + " kind=" + license.Kind + " serial=" + license.Serial);
            // When the trial has already lapsed at startup, the engine is never started; setting
            // expired here stops EvaluateBeta from treating this as a new expiry and disposing it
            // again.
            if (!IsExpiredNow()) engine.Start(); else expired = true;

            // The indicator exists only from this point, which is why SetOn and UpdateBadges reach
            // it with ?. in case they run earlier.
            indicator = new Indicator();
            indicator.Init();

            notices.Changed += UpdateBadges;
            tray.BalloonTipClicked += (s, e) => OnBalloonClicked();
            // One evaluation now makes the menu, icon and notices correct before the first
            // 30-second tick.
            EvaluateBeta();
            if (!expired) TipsForm.ShowIfFirstRun();

            // أول فحص بعد دقيقة من الإقلاع، ثم يومياً
            statusTimer.Interval = 60000;
            // The interval is switched inside the handler, so only the first tick comes after one
            // minute and every later one 86,400,000 ms (24 hours) apart; manual checks do not
            // reset this timer.
            statusTimer.Tick += (s, e) => { statusTimer.Interval = 86400000; FetchStatus(false); };
            statusTimer.Start();

            // إعادة تقييم فترة التجربة كل 30 ثانية
            betaTimer.Interval = 30000;
            betaTimer.Tick += (s, e) => EvaluateBeta();
            betaTimer.Start();
        }

        /// <summary>
        /// A valid license overrides the trial. Otherwise the trial is expired only once today's
        /// UTC+6:30 date is strictly after the end date, so the end day itself still counts as
        /// usable.
        /// </summary>
        bool IsExpiredNow()
        {
            return !license.IsValid && Beta.IsExpired(Beta.TodayMmt, Beta.EndDate(ServerInfo.Cached.BetaEnd));
        }

        // تُستدعى عند الإقلاع وكل 30 ثانية وبعد كل تحديث للرخصة
        void EvaluateBeta()
        {
            DateTime today = Beta.TodayMmt;
            DateTime end = Beta.EndDate(ServerInfo.Cached.BetaEnd);
            bool nowExpired = IsExpiredNow();

            // Only transitions act here. While typing is in progress, expired stays false and
            // typing continues; the expiry is retried on the next 30-second evaluation.
            if (nowExpired && !expired)
            {
                if (engine.Running && !engine.IsIdle)
                {
                    // لا نطفئ الكتابة في منتصف كلمة: ننتظر التقييم التالي
                    DebugLog.Log("BETA expired, waiting for idle");
                }
                else
                {
                    engine.Dispose();
                    expired = true;
                    DebugLog.Log("BETA expired -> hooks released");
                }
            }
            else if (!nowExpired && expired)
            {
                expired = false;
                engine.Start();
                DebugLog.Log("BETA active again -> hooks restored");
            }

            // Reminder level for the notices. For example, 10 days left gives 15, 2 days left
            // gives 2, and 40 days left gives 0 (no reminder); it is always 0 when the user is
            // licensed or expired.
            betaStep = license.IsValid || expired ? 0 : Beta.StepFor(today, end);

            UpdateOnUI();
            ApplyMenu();
            RefreshNotices(today, end);
        }

        void RefreshNotices(DateTime today, DateTime end)
        {
            // A server notice is kept only while today falls inside its optional Start/End range,
            // with both bounds inclusive; a notice without Start is dated today.
            var items = ServerInfo.Cached.Notices
                .Where(n => (!n.Start.HasValue || n.Start.Value <= today) &&
                            (!n.End.HasValue || today <= n.End.Value))
                .Select(n => new NoticeItem
                {
                    Id = n.Id,
                    Text = n.Text,
                    Url = n.Url,
                    Date = n.Start ?? today,
                })
                .ToList();

            if (betaStep > 0)
            {
                // The Id embeds the end date and the step, so each new reminder step yields a
                // distinct notice. Steps 3, 2 and 1 are sticky. Dating this notice today+1, and
                // the expiry notice today+2, puts them after every server notice, whose date is
                // never later than today.
                items.Add(new NoticeItem
                {
                    Id = "beta-" + end.ToString("yyyyMMdd") + "-" + betaStep,
                    Text = Beta.NoticeText(today, end),
                    Url = UpgradeUrl,
                    Sticky = betaStep <= 3,
                    Date = today.AddDays(1),
                });
            }
            if (expired)
            {
                items.Add(new NoticeItem
                {
                    Id = "beta-expired-" + end.ToString("yyyyMMdd"),
                    Text = "မန်တရာကီး စမ်းသပ်ဗားရှင်း သုံးခွင့် ပြီးဆုံးပါပြီ။ ကီးဘုတ်က ပုံမှန်အတိုင်း ပြန်ဖြစ်သွားပါပြီ။ ဆက်သုံးချင်ရင် အဆင့်မြှင့်ပေးပါ။"
                            + (CodeEntryEnabled ? " ကုဒ် ရှိရင် taskbar မီနူးကနေ ထည့်ပါ။" : ""),
                    Url = UpgradeUrl,
                    Sticky = true,
                    Date = today.AddDays(2),
                });
            }
            notices.Update(items);
        }

        void ApplyMenu()
        {
            // While expired, every feature item is disabled; upgrade, code, feedback and exit stay
            // usable so the user can still upgrade or leave.
            foreach (var it in new[] { itemOn, itemOff, itemIndicator, itemHudAuto, itemTips, itemNotices, itemCheckUpdate })
                it.Enabled = !expired;
            // The upgrade item appears only for unlicensed users who are either expired or inside
            // a reminder step.
            itemUpgrade.Visible = !license.IsValid && (expired || betaStep > 0);
            itemUpgrade.Enabled = itemCode.Enabled = itemFeedback.Enabled = itemExit.Enabled = true;
            // CodeEntryEnabled is false, so this item stays hidden and the code hints in the
            // notice texts are left out.
            itemCode.Visible = CodeEntryEnabled;
        }

        // حقل إدخال الكود مُعطَّل في هذا الإصدار
        public static readonly bool CodeEntryEnabled = false;

        void ShowCodeDialog()
        {
            // Only one dialog at a time: an open one is brought to the front instead of creating
            // another.
            if (codeDialog != null && !codeDialog.IsDisposed) { codeDialog.Activate(); return; }
            // The dialog calls back here with the raw input. Only a valid result replaces license
            // and re-runs EvaluateBeta, which can lift expiry and restart the engine; any result
            // is returned so the dialog can show its state.
            codeDialog = new CodeDialog(input =>
            {
                var r = Licenses.Current.Activate(input, ServerInfo.Cached.Revoked);
                DebugLog.Log("LICENSE activate -> " + r.State);
                if (r.IsValid)
                {
                    license = r;
                    EvaluateBeta();
                }
                return r;
            }, Licenses.Current.StoredCode, license);
            codeDialog.Show();
        }

        // استدعاء واحد في آن واحد (المؤقت اليومي والضغط اليدوي)
        bool fetchBusy;

        /// <summary>
        /// Reached from the menu and from the timer on the UI thread, so the code after await
        /// resumes there too; fetchBusy drops a second call while a fetch is still pending.
        /// </summary>
        async void FetchStatus(bool manual)
        {
            if (fetchBusy) return;
            fetchBusy = true;
            try
            {
                var status = await ServerInfo.FetchAsync();
                // A null status means the fetch failed: the daily check stays silent, and only a
                // manual check shows a warning.
                if (status == null)
                {
                    if (manual) Balloon("မန်တရာကီး", "အပ်ဒိတ်ကို စစ်လို့ မရပါ။", ToolTipIcon.Warning);
                    return;
                }
                // The license is re-checked against the fresh revocation list before evaluating,
                // so a revoked code can move the user into expiry right away.
                license = Licenses.Current.Check(status.Revoked);
                EvaluateBeta();
                DebugLog.Log("UPDATE latest=" + status.Version + " current=" + ServerInfo.Current);
                if (status.Version != null && status.Version > ServerInfo.Current)
                {
                    // Marks this balloon as an update announcement, so clicking it opens the
                    // download page.
                    updateNotified = true;
                    Balloon("မန်တရာကီး " + status.Version + " ထွက်ပါပြီ",
                        "နှိပ်ရင် ဒေါင်းလုဒ် စာမျက်နှာကို ဖွင့်ပါမယ် (လက်ရှိ " + ServerInfo.Current + ")",
                        ToolTipIcon.Info);
                }
                else if (manual)
                {
                    Balloon("မန်တရာကီး", "နောက်ဆုံးဗားရှင်း ဖြစ်ပါတယ် (" + ServerInfo.Current + ")", ToolTipIcon.Info);
                }
            }
            finally { fetchBusy = false; }
        }

        bool updateNotified;

        void OnBalloonClicked()
        {
            // Clicks on other balloons do nothing. The flag is cleared so one announcement opens
            // the page at most once, and only a URL accepted by IsOurUrl is opened.
            if (!updateNotified) return;
            updateNotified = false;
            var url = ServerInfo.Cached.Download;
            if (ServerInfo.IsOurUrl(url)) NoticeCenter.OpenUrl(url);
        }

        void Balloon(string title, string text, ToolTipIcon icon)
        {
            tray.BalloonTipTitle = title;
            tray.BalloonTipText = text;
            tray.BalloonTipIcon = icon;
            tray.ShowBalloonTip(10000);
        }

        public void ShowNotices()
        {
            if (!expired) notices.ShowBoard();
        }

        void UpdateBadges()
        {
            int unread = notices.UnreadCount;
            indicator?.SetBadge(unread);
            itemNotices.Text = unread > 0
                ? "အသိပေးချက်များ (" + unread + ")"
                : "အသိပေးချက်များ";
            UpdateOnUI();
        }

        // أيقونة الصينية مع الشارة: تُرسم الشارة فوق الأيقونة نفسها
        Icon BadgeIcon(Icon baseIcon, int count)
        {
            // The badge sits in the top-right corner and is 62% of the icon width across. For
            // example, a 16 px icon gives d = round(9.92) = 10 and a badge rectangle at x 6, y 0,
            // size 9×9.
            Size s = SystemInformation.SmallIconSize;
            using (var bmp = new Bitmap(s.Width, s.Height))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.DrawIcon(baseIcon, new Rectangle(0, 0, s.Width, s.Height));
                    int d = (int)Math.Round(s.Width * 0.62);
                    Indicator.DrawBadge(g, new Rectangle(s.Width - d, 0, d - 1, d - 1), count);
                    // GetHicon creates an unmanaged icon handle. Icon.FromHandle does not take
                    // ownership of it, so a clone is kept and the raw handle is freed with
                    // DestroyIcon.
                    IntPtr h = bmp.GetHicon();
                    var icon = (Icon)Icon.FromHandle(h).Clone();
                    DestroyIcon(h);
                    return icon;
                }
            }
        }
        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);

        // ملف .ico بجانب التنفيذي أولاً، ثم المورد المضمَّن
        static Icon LoadIcon(string name)
        {
            string path = Path.Combine(ExeDir, name);
            // A loose file beside the executable takes precedence; if it is missing or fails to
            // load, the embedded resource of the same name is used.
            try { if (File.Exists(path)) return new Icon(path, SystemInformation.SmallIconSize); }
            catch { }
            using (var s = typeof(App).Assembly.GetManifestResourceStream(name))
                return new Icon(s, SystemInformation.SmallIconSize);
        }

        public static Icon AppIcon(Size size)
        {
            string path = Path.Combine(ExeDir, "mantrakey.ico");
            try { if (File.Exists(path)) return new Icon(path, size); }
            catch { }
            using (var s = typeof(App).Assembly.GetManifestResourceStream("mantrakey.ico"))
                return new Icon(s, size);
        }

        readonly Icon iconOn, iconPaused;
        Icon trayBadgeIcon;
        Indicator indicator;
        CodeDialog codeDialog;
        LicenseStatus license;
        bool expired;
        int betaStep;

        /// <summary>
        /// While expired, this reports off whatever the engine's own flag says.
        /// </summary>
        public bool IsOn { get { return engine.On && !expired; } }

        public void SetOn(bool on)
        {
            // Does nothing while expired or when the state would not change, so repeated requests
            // do not touch the engine.
            if (expired || on == IsOn) return;
            engine.SetOn(on);
            UpdateOnUI();
            indicator?.Repaint();
        }

        void UpdateOnUI()
        {
            bool on = IsOn;
            // No unread count is shown while expired, because the notice board cannot be opened
            // then.
            int unread = expired ? 0 : notices.UnreadCount;
            Icon baseIcon = on ? iconOn : iconPaused;
            // The previous badge icon is disposed only after the tray has been switched to the new
            // one.
            var old = trayBadgeIcon;
            trayBadgeIcon = unread > 0 ? BadgeIcon(baseIcon, unread) : null;
            tray.Icon = trayBadgeIcon ?? baseIcon;
            old?.Dispose();
            itemOn.Checked = on;
            itemOff.Checked = !on;
            string label = expired ? "မန်တရာကီး: စမ်းသပ်ကာလ ပြီးဆုံးပါပြီ"
                : (on ? "မန်တရာကီး: ဖွင့်ထားသည် (CapsLock နှိပ်၍ ပိတ်ပါ)"
                      : "မန်တရာကီး: ပိတ်ထားသည် (CapsLock နှိပ်၍ ဖွင့်ပါ)");
            if (unread > 0) label += " · အသိပေးချက် " + unread + " ခု";
            // The tooltip is clipped to at most 63 characters before it is assigned.
            tray.Text = label.Length > 63 ? label.Substring(0, 63) : label;
        }

        public void SetIndicatorMenuChecked(bool check) { itemIndicator.Checked = check; }

        // يُغلق البرنامج من خيط غير خيط الواجهة
        public void ExitFromOtherThread()
        {
            // Posts ExitThread to the UI thread. Failures, for example when the handle is already
            // gone, are ignored.
            try { invoker.BeginInvoke((Action)ExitThread); }
            catch { }
        }

        /// <summary>
        /// The timers go first so no evaluation or fetch starts during teardown; then the engine
        /// and windows close, and the tray icon is hidden so it does not linger.
        /// </summary>
        protected override void ExitThreadCore()
        {
            statusTimer.Dispose();
            betaTimer.Dispose();
            engine.Dispose();
            notices.CloseAll();
            codeDialog?.Close();
            tray.Visible = false;
            indicator?.Close();
            base.ExitThreadCore();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                engine.Dispose();
                tray.Dispose();
                trayBadgeIcon?.Dispose();
                invoker.Dispose();
            }
            base.Dispose(disposing);
        }

        readonly ToolStripMenuItem itemOn, itemOff, itemIndicator, itemHudAuto, itemTips, itemNotices,
            itemUpgrade, itemCode, itemCheckUpdate, itemFeedback, itemExit;
    }
}
