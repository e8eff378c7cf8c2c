/*
 * Builds and shows a top-most, fixed-size guide window that explains how to type with the layout.
 * ShowIfFirstRun shows it once per settings file, and ShowTips reuses an open instance. The
 * constructor stacks labels, sample rows and a close button in one top-down FlowLayoutPanel, with
 * sizes scaled by the screen DPI. It then sizes the window to that panel's preferred size, so all
 * content must be added before that step.
 */
using System;
using WinForms = System.Windows.Forms;

namespace MantraKey
{
    /// <summary>
    /// The plain-Myanmar readable guide shown on launch and on demand.
    /// </summary>
    internal sealed class TipsForm : WinForms.Form
    {
        /// <summary>
        /// Holds the single open instance; a closed form is disposed, and ShowTips replaces it.
        /// </summary>
        private static TipsForm current;
        private readonly WinForms.FlowLayoutPanel flow;
        private readonly int bodyW;                     // DPI-scaled

        /// <summary>Runs once, on the first launch.</summary>
        public static void ShowIfFirstRun()
        {
            // The flag is written before the form is built, so the guide appears at most once even
            // if showing it fails.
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
            // Px rounds a 96-DPI value to the current scale, for example 560 at 1.25 gives 700.
            float s = Win.DpiScale();
            int Px(int v) => (int)Math.Round(v * s);
            bodyW = Px(560);

            Text = "မန်တရာကီး";
            Icon = App.AppIcon(new System.Drawing.Size(32, 32));
            BackColor = System.Drawing.Color.White;
            FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = WinForms.FormStartPosition.CenterScreen;
            // Automatic scaling is off because every size is already scaled by hand through Px.
            AutoScaleMode = WinForms.AutoScaleMode.None;
            TopMost = true;
            // KeyPreview lets Escape close the form whichever control has focus.
            KeyPreview = true;
            KeyDown += (o, e) => { if (e.KeyCode == WinForms.Keys.Escape) Close(); };

            // GrowAndShrink with no wrapping lets the panel's PreferredSize follow the tallest
            // column of content.
            flow = new WinForms.FlowLayoutPanel
            {
                FlowDirection = WinForms.FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
                Padding = new WinForms.Padding(Px(30), Px(22), Px(30), Px(22)),
                Location = System.Drawing.Point.Empty
            };
            Controls.Add(flow);

            Add("မန်တရာကီး အသုံးပြုနည်း", 17f, System.Drawing.FontStyle.Bold, Dark, 0);

            Heading("★ ကီးဘုတ် ဘာသာစကား  :  ENG");
            BodyText("မန်တရာကီးက Windows ကီးဘုတ်ကို "
                    + "ENG (English)"
                    + " ထားမှသာ အလုပ်လုပ်ပါတယ်။\nTaskbar ညာဘက်အောက်မှာ ENG မဟုတ်ရင် Windows + Space နှိပ်ပြီး ENG ကို ရွေးပါ။");
            Add("ENG မရှိရင် : Settings > Time & Language > Language မှာ English (United States) ကို ထည့်ပါ။",
                10f, System.Drawing.FontStyle.Regular, Gray, Px(2));

            Heading("CapsLock  :  က / A");
            BodyText("CapsLock ကို နှိပ်တိုင်း မြန်မာ (က) နဲ့ အင်္ဂလိပ် (A) ကြား ပြောင်းပါတယ်။");

            Heading("ဗျည်းခလုတ်တွေကို ဒီလို မှတ်ပါ");
            // Each sample sentence shows its marked parts in red through Mantra.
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
            // These pairs repeat the plain column of Engine.Layout for those keys, so a layout
            // change must be copied here.
            KeyRow(("T", "ဉ"), ("Y", "၌"), ("G", "၍"),
                   ("H", "၎"), ("B", "ဿ"), ("N", "၏"));

            Add("ဒီစာမျက်နှာကို taskbar ရှိ မန်တရာကီး အိုင်ကွန်ကို right-click နှိပ်ပြီး\n"
                + "\"အသုံးပြုနည်း ပြန်ကြည့်ရန်\" မှာ ပြန်ကြည့်နိုင်ပါတယ်။", 10f,
                System.Drawing.FontStyle.Regular, Gray, Px(40));

            var btn = new WinForms.Button
            {
                Text = "သိပြီ",
                Font = new System.Drawing.Font("Myanmar Text", 12f, System.Drawing.FontStyle.Bold),
                ForeColor = Dark,
                Size = new System.Drawing.Size(Px(140), Px(44)),
                Margin = new WinForms.Padding(0, Px(16), 0, 0)
            };
            btn.Click += delegate { Close(); };
            flow.Controls.Add(btn);
            // Enter and Escape both press this button, so either one closes the form.
            AcceptButton = btn;
            CancelButton = btn;
            // This has to come after the last control is added, or the window is cut short.
            ClientSize = flow.PreferredSize;
            // Focus is set on Shown because controls cannot take focus before the form is visible.
            Shown += delegate { btn.Focus(); };
        }

        /// <summary>
        /// A MaximumSize with height 0 makes the auto-sized label wrap at bodyW and grow downwards.
        /// With UseMnemonic off, '&amp;' is shown literally. top is the gap above the label.
        /// </summary>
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
                Margin = new WinForms.Padding(0, top, 0, 0)
            };
            flow.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// The scale is truncated here, whereas Px rounds, so the spacing can differ by a pixel.
        /// </summary>
        private void Heading(string text) => Add(text, 13f, System.Drawing.FontStyle.Bold, Blue, (int)(18 * Win.DpiScale()));
        private void BodyText(string text) => Add(text, 11f, System.Drawing.FontStyle.Regular, Body, (int)(2 * Win.DpiScale()));

        /// <summary>A mantra sample: the keys, then the sample with the marked parts in red.</summary>
        private void Mantra(string keys, params (string text, bool marked)[] segs)
        {
            // The first piece gets a 100-pixel minimum width, so that the samples start in the
            // same column on every row.
            var row = new WinForms.FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new WinForms.Padding((int)(12 * Win.DpiScale()), (int)(4 * Win.DpiScale()), 0, 0)
            };
            row.Controls.Add(Piece(keys, Gray, (int)(100 * Win.DpiScale())));
            foreach (var seg in segs) row.Controls.Add(Piece(seg.text, seg.marked ? Red : Dark, 0));
            flow.Controls.Add(row);
        }

        /// <summary>
        /// Zero margin and padding let adjacent pieces join into one continuous line of text.
        /// </summary>
        private static WinForms.Label Piece(string text, System.Drawing.Color color, int minWidth)
        {
            return new WinForms.Label
            {
                Text = text,
                AutoSize = true,
                UseMnemonic = false,
                Margin = WinForms.Padding.Empty,
                Padding = WinForms.Padding.Empty,
                MinimumSize = new System.Drawing.Size(minWidth, 0),
                Font = new System.Drawing.Font("Myanmar Text", 12f, System.Drawing.FontStyle.Bold),
                ForeColor = color
            };
        }

        /// <summary>Key : result rows for the T/Y/G/... section.</summary>
        private void KeyRow(params (string key, string result)[] pairs)
        {
            // Each key label is smaller and pushed down by 3 so that it lines up with the larger
            // result. The right margin of 22 separates the pairs.
            float s = Win.DpiScale();
            var row = new WinForms.FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new WinForms.Padding((int)(12 * s), (int)(6 * s), 0, 0)
            };
            foreach (var p in pairs)
            {
                row.Controls.Add(new WinForms.Label
                {
                    Text = p.key,
                    AutoSize = true,
                    Font = new System.Drawing.Font("Myanmar Text", 11f, System.Drawing.FontStyle.Bold),
                    ForeColor = Gray,
                    Margin = new WinForms.Padding(0, (int)(3 * s), (int)(6 * s), 0)
                });
                row.Controls.Add(new WinForms.Label
                {
                    Text = p.result,
                    AutoSize = true,
                    Font = new System.Drawing.Font("Myanmar Text", 13f, System.Drawing.FontStyle.Bold),
                    ForeColor = Dark,
                    Margin = new WinForms.Padding(0, 0, (int)(22 * s), 0)
                });
            }
            flow.Controls.Add(row);
        }

        /// <summary>
        /// Dark is used for normal sample text and buttons, Gray for keys and notes, and Red for
        /// marked parts.
        /// </summary>
        private static readonly System.Drawing.Color Dark = System.Drawing.Color.FromArgb(31, 41, 55);
        private static readonly System.Drawing.Color Blue = System.Drawing.Color.FromArgb(37, 99, 235);
        private static readonly System.Drawing.Color Body = System.Drawing.Color.FromArgb(55, 65, 81);
        private static readonly System.Drawing.Color Gray = System.Drawing.Color.FromArgb(156, 163, 175);
        private static readonly System.Drawing.Color Red = System.Drawing.Color.FromArgb(220, 38, 38);
    }
}
