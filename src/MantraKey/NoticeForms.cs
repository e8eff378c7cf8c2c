using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MantraKey
{
    /// <summary>A NoActivateForm card for a single notice.</summary>
    internal sealed class NoticeCard : NoActivateForm
    {
        public readonly NoticeItem Item;
        private readonly NoticeCenter center;
        private readonly Timer timer = new Timer();

        /// <summary>
        /// A null item means a group card showing groupText. It has no link, and clicking it opens
        /// center.Open(null).
        /// </summary>
        public NoticeCard(NoticeCenter center, NoticeItem item, string groupText)
        {
            this.center = center;
            Item = item;
            int width = Px(340);
            int pad = Px(12);
            Label close = MakeClose(Close);
            // The title is one pad narrower than the body to leave room for the close label.
            Label title = MakeLabel("မန်တရာကီး", 9f, FontStyle.Bold, Color.FromArgb(230, 0, 18), width - pad * 3);
            Label body = MakeLabel(item?.Text ?? groupText, 10.5f, FontStyle.Regular, Color.FromArgb(0x22, 0x22, 0x22), width - pad * 2);
            title.Location = new Point(pad, pad);
            body.Location = new Point(pad, pad + title.PreferredSize.Height + Px(4));
            Controls.AddRange(new Control[] { title, body, close });
            close.BringToFront();

            int height = body.Location.Y + body.PreferredSize.Height;
            // A link row appears only for URLs that pass IsOurUrl.
            if (item != null && ServerInfo.IsOurUrl(item.Url))
            {
                Label link = MakeLabel("app-vendor.example", 9.5f, FontStyle.Underline, Color.FromArgb(0x25, 0x63, 0xeb), width);
                link.Location = new Point(pad, height + Px(6));
                Controls.Add(link);
                height = link.Location.Y + link.PreferredSize.Height;
            }
            ClientSize = new Size(width, height + pad);
            // The close label is placed only after ClientSize is final, so it sits in the
            // top-right corner.
            close.Location = new Point(width - close.PreferredSize.Width - Px(6), Px(4));

            // The card and every child except close open the notice and dismiss the card on a left
            // click. Close only dismisses.
            foreach (Control c in new[] { (Control)this }.Concat(Controls.Cast<Control>().Where(c => c != close)))
            {
                c.Cursor = Cursors.Hand;
                c.MouseDown += delegate (object o, MouseEventArgs e)
                {
                    if (e.Button == MouseButtons.Left) { center.Open(Item); Close(); }
                };
            }
            // Non-sticky cards close after 10 s. The timer is only wired here and is started in
            // ShowCard.
            if (item == null || !item.Sticky)
            {
                timer.Interval = 10000;
                timer.Tick += delegate { Close(); };
            }
        }

        public void ShowCard()
        {
            CreateHandle();
            Visible = true;
            if (Item == null || !Item.Sticky) timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed with the card, so no Tick fires on a disposed form.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>The notice panel: up to 8 notices at the bottom right.</summary>
    internal sealed class NoticeBoardForm : NoActivateForm
    {
        private readonly NoticeCenter center;

        public NoticeBoardForm(NoticeCenter center)
        {
            this.center = center;
            Text = "အသိပေးချက်များ";
        }

        /// <summary>Clears the window and re-renders from the model.</summary>
        public void Render()
        {
            SuspendLayout();
            // The list is snapshotted with ToList because removing controls while enumerating
            // Controls would change the collection.
            foreach (Control c in Controls.Cast<Control>().ToList())
            {
                Controls.Remove(c);
                c.Dispose();
            }
            int width = Px(380);
            int pad = Px(14);
            int y = pad;
            Label heading = MakeLabel("အသိပေးချက်များ", 12f, FontStyle.Bold, Color.FromArgb(0x22, 0x22, 0x22), width);
            heading.Location = new Point(pad, y);
            Label close = MakeClose(Close);
            Controls.Add(heading);
            Controls.Add(close);
            y = heading.Location.Y + heading.PreferredSize.Height + Px(10);

            // At most 8 notices are shown, in center.Items order. The rest are not rendered.
            var shown = center.Items.Take(8).ToList();
            if (shown.Count == 0)
            {
                Label empty = MakeLabel("အသိပေးချက် မရှိပါ", 10f, FontStyle.Regular, Color.Gray, width - pad * 2);
                empty.Location = new Point(pad, y);
                Controls.Add(empty);
                y += empty.PreferredSize.Height + Px(10);
            }
            foreach (NoticeItem item in shown)
            {
                bool unread = !center.IsRead(item);
                Label text = MakeLabel(item.Text, 10f,
                    unread ? FontStyle.Bold : FontStyle.Regular,
                    unread ? Color.FromArgb(0x11, 0x11, 0x11) : Color.FromArgb(0x66, 0x66, 0x66),
                    width - pad * 2 - Px(14));
                text.Location = new Point(pad + Px(14), y);
                // Read items still get an empty dot label, which remains a click target.
                Label dot = MakeLabel(unread ? "●" : "", 8f, FontStyle.Regular, Color.FromArgb(0xe6, 0x00, 0x12), Px(14));
                dot.Location = new Point(pad, y + Px(2));
                Controls.Add(dot);
                Controls.Add(text);
                int blockHeight = text.PreferredSize.Height;
                var clickables = new System.Collections.Generic.List<Control> { text, dot };
                if (ServerInfo.IsOurUrl(item.Url))
                {
                    Label link = MakeLabel("app-vendor.example", 9f, FontStyle.Underline, Color.FromArgb(0x25, 0x63, 0xeb), width);
                    link.Location = new Point(pad + Px(14), y + blockHeight + Px(2));
                    Controls.Add(link);
                    clickables.Add(link);
                    blockHeight += Px(2) + link.PreferredSize.Height;
                }
                foreach (Control c in clickables)
                {
                    c.Cursor = Cursors.Hand;
                    c.MouseDown += delegate (object o, MouseEventArgs e)
                    {
                        // Unlike a card, the board stays open after a notice is opened.
                        if (e.Button == MouseButtons.Left) center.Open(item);
                    };
                }
                y += blockHeight + Px(12);
            }
            ClientSize = new Size(width, y + Px(2));
            close.Location = new Point(width - close.PreferredSize.Width - Px(6), Px(4));
            close.BringToFront();
            ResumeLayout();
            // Re-anchor so the panel grows upward from the bottom-right corner.
            if (Visible) Place();
        }

        private void Place()
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The panel sits 12 px from the right and 56 px above the bottom of the primary work
            // area, both DPI-scaled.
            Location = new Point(wa.Right - Width - Px(12), wa.Bottom - Height - Px(56));
        }

        public void ShowBoard()
        {
            CreateHandle();
            Place();
            Visible = true;
        }
    }
}
