/*
 * Draws the keys of Engine.Layout as a keyboard picture, one row of cells per Row value, with each
 * row pushed right by Indent. The constructor sizes the window from the widest row and three row
 * heights, all in 96 dpi units passed through Px. UpdateVisible shows the window only while
 * AutoShow, engine.Running and engine.On all hold, and places it bottom-centre of the primary
 * working area each time it appears. SetAutoShow saves the flag under Hud/auto.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MantraKey
{
    // صورة لوحة المفاتيح أسفل وسط الشاشة: تظهر ما دام العرض التلقائي مفعّلاً والمحرّك يعمل وON
    sealed class Hud : NoActivateForm
    {
        const int Cell = 46, Gap = 4, Pad = 8;
        readonly Engine engine;

        public Hud(Engine engine)
        {
            this.engine = engine;
            AutoShow = Settings.Get("Hud", "auto", "1") == "1";
            BackColor = Color.FromArgb(243, 244, 246);
            DoubleBuffered = true;
            // A row's width is its indent plus Cell+Gap per key; for example, row 2 with 12 keys
            // gives 46/3=15 plus 12*50=600, so 615.
            int width = Engine.Layout.GroupBy(k => k.Row).Max(r => Indent(r.Key) + r.Count() * (Cell + Gap));
            // The trailing Gap is dropped, so a width of 615 gives 16+615-4=627 units, and the
            // height is 16+150-4=162.
            ClientSize = new Size(Px(Pad * 2 + width - Gap), Px(Pad * 2 + 3 * (Cell + Gap) - Gap));
        }

        public bool AutoShow { get; private set; }

        public void SetAutoShow(bool on)
        {
            AutoShow = on;
            Settings.Set("Hud", "auto", on ? "1" : "0");
            UpdateVisible();
        }

        internal void UpdateVisible()
        {
            bool show = AutoShow && engine.Running && engine.On;
            // When nothing changes nothing happens, so a window that is already visible is not
            // moved again.
            if (show == Visible) return;
            if (show)
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Bottom - Height - Px(12));
                CreateHandle();
            }
            Visible = show;
        }

        // كل صف يُزاح قليلاً كما في لوحة المفاتيح
        static int Indent(int row) { return (row - 1) * Cell / 3; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            var col = new int[4];
            using (var keyFont = new Font(FontFamily.GenericSansSerif, 8f))
            using (var plainFont = new Font("Myanmar Text", 13f))
            using (var shiftFont = new Font("Myanmar Text", 8f))
            using (var face = new SolidBrush(Color.White))
            using (var border = new Pen(Color.FromArgb(209, 213, 219)))
            {
                foreach (LayoutKey k in Engine.Layout)
                {
                    // col counts the keys already drawn in each row, so the order of Layout sets
                    // left-to-right order; for example, the third key of row 2 lands at
                    // 8+15+2*50=123.
                    var r = new Rectangle(Px(Pad + Indent(k.Row) + col[k.Row]++ * (Cell + Gap)),
                        Px(Pad + (k.Row - 1) * (Cell + Gap)), Px(Cell), Px(Cell));
                    g.FillRectangle(face, r);
                    g.DrawRectangle(border, r);
                    TextRenderer.DrawText(g, k.Label.ToString(), keyFont, new Point(r.Left + Px(3), r.Top + Px(2)), Color.Gray);
                    if (k.Shift != null)
                        TextRenderer.DrawText(g, k.Shift, shiftFont, r, Color.FromArgb(37, 99, 235),
                            TextFormatFlags.Right | TextFormatFlags.Top);
                    TextRenderer.DrawText(g, k.Plain, plainFont, r, Color.FromArgb(31, 41, 55),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom);
                }
            }
        }
    }
}
