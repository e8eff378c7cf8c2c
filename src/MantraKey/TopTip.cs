/*
 * Shows a borderless, topmost message window that does not take focus, centred horizontally on the
 * primary screen and placed below its middle. The static current field tracks the latest tip.
 * Popup closes that tip, shows a new one and starts a WinForms timer that closes it after the
 * given seconds.
 */
using System;
using System.Drawing;
using W = System.Windows.Forms;

namespace MantraKey
{
    /// <summary>
    /// A small popup below the centre of the primary screen that never takes focus.
    /// </summary>
    internal sealed class TopTip : W.Form
    {
        private static TopTip current;

        private TopTip(string msg)
        {
            FormBorderStyle = W.FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = W.FormStartPosition.Manual;
            BackColor = Color.FromArgb(255, 255, 221);
            AutoScaleMode = W.AutoScaleMode.None;

            // AutoScaleMode is None, so sizes are scaled by hand; at 1.0 the padding is 10 and the
            // client area is 540 by 48.
            float s = Win.DpiScale();
            int p = (int)(10 * s);
            var label = new W.Label
            {
                Text = msg,
                Font = new Font("Myanmar Text", 12f),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(p, p),
                Size = new Size((int)(520 * s), (int)(28 * s))
            };
            Controls.Add(label);
            ClientSize = new Size(label.Width + p * 2, label.Height + p * 2);

            Rectangle screen = W.Screen.PrimaryScreen.Bounds;
            // The top edge sits at 70% of the screen height; on a 1080-pixel-tall screen that is
            // 540 + 216 = 756.
            Location = new Point(screen.Left + (screen.Width - Width) / 2, screen.Top + screen.Height / 2 + (int)Math.Round(screen.Height * 0.2));
        }

        /// <summary>
        /// Lets Show() display the window without activating it.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override W.CreateParams CreateParams
        {
            get
            {
                W.CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 | 0x80 | 0x00000008; // NOACTIVATE | TOOLWINDOW | TOPMOST
                return cp;
            }
        }

        /// <summary>Shows the message for the given seconds; any previous one is closed at once.</summary>
        public static void Popup(string msg, int seconds)
        {
            try { current?.Close(); } catch { }
            var tip = new TopTip(msg);
            current = tip;
            tip.Show();
            var t = new W.Timer { Interval = seconds * 1000 };
            // Disposing on the first tick makes the timer fire once; it closes its own captured
            // tip even if another has replaced current.
            t.Tick += delegate { t.Dispose(); try { tip.Close(); } catch { } };
            t.Start();
        }
    }
}
