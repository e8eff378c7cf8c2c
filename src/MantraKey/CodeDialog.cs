/*
 * Shows a fixed-size, always-on-top window for pasting and checking a license code. The caller
 * supplies the activation function, the stored code and the current status. Enter or the check
 * button passes the raw text to that function and maps the returned state to a status line, while
 * the copy button puts the trimmed text on the clipboard.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MantraKey
{
    // نافذة إدخال الكود
    sealed class CodeDialog : Form
    {
        readonly TextBox box;
        readonly Label status;
        /// <summary>
        /// Supplied by the caller, which does the actual activation and any resulting state change;
        /// this dialog only reports the returned state.
        /// </summary>
        readonly Func<string, LicenseStatus> activate;

        public CodeDialog(Func<string, LicenseStatus> activate, string storedCode, LicenseStatus current)
        {
            this.activate = activate;
            // الحجم الأصلي مقيس لـ 96 dpi؛ يُضرب في عامل التحجيم الفعلي
            float S = Win.DpiScale();
            Text = "ကုဒ် ထည့်ရန်";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None; // الأبعاد محسوبة بالبكسل الفعلي فلا تُكبَّر مرتين
            Font = new Font("Myanmar Text", 10);
            ShowIcon = false;
            TopMost = true;

            var label = new Label
            {
                Text = "ကုဒ်ကို ဒီမှာ paste လုပ်ပါ။", AutoSize = true,
                Location = new Point(Px(16, S), Px(16, S)),
            };
            // Every size and position goes through Px; for example, at scale 1.5 the width 520
            // becomes 780 pixels.
            box = new TextBox
            {
                Location = new Point(Px(16, S), Px(44, S)),
                Width = Px(520, S),
                Height = Px(70, S),
                Multiline = true, WordWrap = true,
                Font = new Font("Consolas", 10),
                Text = storedCode ?? "",
            };
            box.ImeMode = ImeMode.Disable; // الكود لاتيني دائماً
            status = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(Px(520, S), 0),
                Location = new Point(Px(16, S), Px(122, S)),
            };
            var btnCheck = new Button
            {
                Text = "စစ်ရန်",
                Location = new Point(Px(16, S), Px(160, S)),
                Size = new Size(Px(100, S), Px(32, S)),
            };
            var btnCopy = new Button
            {
                Text = "ကူးရန်",
                Location = new Point(Px(124, S), Px(160, S)),
                Size = new Size(Px(100, S), Px(32, S)),
            };
            var btnClose = new Button
            {
                Text = "ပိတ်ရန်",
                Location = new Point(Px(436, S), Px(160, S)),
                Size = new Size(Px(100, S), Px(32, S)),
                DialogResult = DialogResult.Cancel,
            };

            Controls.AddRange(new Control[] { label, box, status, btnCheck, btnCopy, btnClose });
            ClientSize = new Size(Px(552, S), Px(208, S));
            // The text box is multiline but does not accept Return, so Enter triggers the check
            // button.
            AcceptButton = btnCheck;
            CancelButton = btnClose;

            // When a valid license already exists, its kind is shown as soon as the dialog opens.
            if (current.IsValid) status.Text = "မှတ်ပုံတင်ထားသော ကုဒ် (" + KindName(current.Kind) + ")";

            btnCheck.Click += (s, e) => Check();
            btnCopy.Click += (s, e) =>
            {
                string t = box.Text.Trim();
                if (t.Length == 0) return;
                // Clipboard access can fail, for example when another process holds the clipboard;
                // the failure is ignored and the status text is left unchanged.
                try { Clipboard.SetText(t); status.Text = "ကုဒ်ကို ကူးပြီးပါပြီ။"; }
                catch { }
            };
        }

        void Check()
        {
            var r = activate(box.Text);
            switch (r.State)
            {
                case LicenseState.Valid:
                    status.Text = "ကုဒ် မှန်ပါတယ် (" + KindName(r.Kind) + ")။ ကျေးဇူးတင်ပါတယ်။";
                    break;
                case LicenseState.Revoked:
                    status.Text = "ဒီကုဒ်ကို ပယ်ဖျက်ထားပါတယ်။";
                    break;
                case LicenseState.NotAvailable:
                    status.Text = "ကုဒ် လက်ခံမှုကို ပြင်ဆင်နေဆဲ ဖြစ်ပါတယ်။";
                    break;
                // Any other state, such as an invalid code, gets the generic retry message.
                default:
                    status.Text = "ဒီကုဒ်ကို သုံးလို့ မရပါ။ မှန်မမှန် ပြန်စစ်ပေးပါ။";
                    break;
            }
        }

        public static string KindName(int kind)
        {
            return "အသုတ် " + kind;
        }

        /// <summary>
        /// Rounds rather than truncates, so 16 at 1.25 gives 20.
        /// </summary>
        static int Px(int v, float s) { return (int)Math.Round(v * s); }
    }
}
