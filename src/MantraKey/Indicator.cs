/*
 * A 40 px floating button in the bottom-right corner that toggles App.Current's on state on a left
 * click, showing က when on and A when off, and grey while Expired. Init reads the saved enabled
 * flag and must run before the button appears. ToggleEnabled flips and saves that flag, and Apply
 * places or hides the window and syncs the menu check. SetBadge stores the unread count; a
 * non-zero count draws a red badge, and clicking its area opens the notices instead of toggling.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MantraKey
{
    // زر ON / OFF العائم مع شارة الإشعارات غير المقروءة
    sealed class Indicator : NoActivateForm
    {
        bool enabled;
        int badge;

        public Indicator()
        {
            ClientSize = new Size(Px(40), Px(40));
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
        }

        public void Init()
        {
            enabled = Settings.Get("Indicator", "enabled", "1") == "1";
            Apply();
        }

        public void ToggleEnabled()
        {
            enabled = !enabled;
            Settings.Set("Indicator", "enabled", enabled ? "1" : "0");
            Apply();
        }

        void Apply()
        {
            if (enabled)
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                Location = new Point(wa.Right - Width - Px(12), wa.Bottom - Height - Px(12));
                CreateHandle();
                Visible = true;
            }
            else Visible = false;
            App.Current.SetIndicatorMenuChecked(enabled);
        }

        public void SetBadge(int count)
        {
            badge = count;
            Invalidate();
        }

        public void Repaint() { Invalidate(); }

        /// <summary>
        /// This is the top-right 18 px square, made one pixel smaller each way; at 96 dpi with a
        /// width of 40 it starts at x=22.
        /// </summary>
        Rectangle BadgeRect { get { return new Rectangle(Width - Px(18), 0, Px(18) - 1, Px(18) - 1); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            bool on = App.Current.IsOn;
            Color color = App.Current.Expired ? Color.FromArgb(156, 163, 175)
                : on ? Color.FromArgb(37, 99, 235) : Color.FromArgb(31, 41, 55);
            using (var font = new Font("Myanmar Text", 15f, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, on ? "က" : "A", font, ClientRectangle, color,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (badge > 0) DrawBadge(e.Graphics, BadgeRect, badge);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // The badge area only catches clicks while a count is shown; otherwise a click
            // anywhere on the button toggles it.
            if (badge > 0 && BadgeRect.Contains(e.Location)) App.Current.ShowNotices();
            else App.Current.SetOn(!App.Current.IsOn);
        }

        // دائرة حمراء فيها العدد بالأبيض في الوسط
        public static void DrawBadge(Graphics g, Rectangle rect, int count)
        {
            using (var red = new SolidBrush(Color.FromArgb(230, 0, 18)))
                g.FillEllipse(red, rect);
            // The font height is 60% of the badge in pixels, so a 17 px badge gets digits about 10
            // px tall.
            using (var font = new Font(FontFamily.GenericSansSerif, rect.Height * 0.6f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(count.ToString(), font, Brushes.White, rect, format);
        }
    }
}
