/*
 * Base for the borderless, topmost popups that never take focus or appear in the taskbar; each
 * subclass sets its own Location. Sizes are written in 96 dpi units and scaled by Px, so at 144
 * dpi Px(12)=18. MakeLabel and MakeClose build wrapping labels for the popups' content.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MantraKey
{
    // نافذة بلا إطار فوق الجميع لا تأخذ التركيز ولا تظهر في شريط المهام؛ مالكها يحدد موضعها
    class NoActivateForm : Form
    {
        public NoActivateForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            // Automatic scaling is off because every size goes through Px instead.
            AutoScaleMode = AutoScaleMode.None;
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 | 0x80 | 0x00000008; // NOACTIVATE | TOOLWINDOW | TOPMOST
                return cp;
            }
        }

        // بكسلات 96 dpi بالدقة الفعلية
        public static int Px(int v) { return (int)Math.Round(v * Win.DpiScale()); }

        protected static Label MakeLabel(string text, float size, FontStyle style, Color color, int maxWidth)
        {
            // A MaximumSize height of 0 leaves the height free while the text wraps at maxWidth,
            // and UseMnemonic false keeps & characters literal.
            return new WrapLabel
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(maxWidth, 0),
                UseMnemonic = false,
                Font = new Font("Myanmar Text", size, style),
                ForeColor = color
            };
        }

        // PreferredSize يلتف عند MaximumSize (Mono يقيس سطراً واحداً بدونه)
        sealed class WrapLabel : Label
        {
            public override Size GetPreferredSize(Size proposed)
            {
                // An empty proposed size is replaced by MaximumSize so that wrapping applies.
                return base.GetPreferredSize(proposed == Size.Empty ? MaximumSize : proposed);
            }
        }

        protected static Label MakeClose(Action close)
        {
            Label x = MakeLabel("×", 12f, FontStyle.Regular, Color.Gray, Px(24));
            x.Cursor = Cursors.Hand;
            // The popup closes when the left button is pressed, not on a full click.
            x.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) close(); };
            return x;
        }
    }
}
