/*
 * Keeps the notices newest first, along with the ids already read and the ids popped during this
 * run; the read ids are loaded once from Settings and saved on each Open. Update replaces the
 * list, pops a card for each unread notice not yet popped, refreshes the board if it is open and
 * raises Changed. Open marks a notice read, closes its cards, opens its link only when
 * ServerInfo.IsOurUrl accepts it, and raises Changed too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MantraKey
{
    sealed class NoticeItem
    {
        public string Id;
        public string Text;
        public string Url;
        public bool Sticky;
        public DateTime Date;
    }

    // الإشعارات: البطاقات المنبثقة واللوحة وما قُرئ منها (يُحفظ في الإعدادات)
    sealed class NoticeCenter
    {
        readonly HashSet<string> read = Settings.GetSet("Notices", "read");
        readonly HashSet<string> popped = new HashSet<string>(); // ما انبثق في هذا التشغيل
        readonly List<NoticeCard> cards = new List<NoticeCard>();
        NoticeBoardForm board;

        public event Action Changed;

        // الأحدث أولاً
        public List<NoticeItem> Items { get; private set; } = new List<NoticeItem>();

        public int UnreadCount { get { return Items.Count(i => !IsRead(i)); } }

        public bool IsRead(NoticeItem item) { return read.Contains(item.Id); }

        public void Update(List<NoticeItem> items)
        {
            Items = items.OrderByDescending(i => i.Date).ToList();
            // popped.Add returns false for an id already popped, so each unread notice pops once
            // per run; read notices never enter popped.
            var fresh = Items.Where(i => !IsRead(i) && popped.Add(i.Id)).ToList();
            // Four or more fresh notices give one group card with a null item and a count, instead
            // of one card each.
            if (fresh.Count > 3) Pop(null, "အသိပေးချက် အသစ် " + fresh.Count + " ခု");
            else foreach (NoticeItem item in fresh) Pop(item, null);
            RenderBoard();
            Changed?.Invoke();
        }

        // البطاقات تتراكم صعوداً من الركن الأيمن السفلي
        void Pop(NoticeItem item, string groupText)
        {
            var card = new NoticeCard(this, item, groupText);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Each new card sits above the highest open card; with a bottom of 996 and cards 80
            // tall, the first card's top is 904 and the next one's is 812.
            int bottom = cards.Count > 0 ? cards.Min(c => c.Top) : wa.Bottom - NoActivateForm.Px(44);
            card.Location = new Point(wa.Right - card.Width - NoActivateForm.Px(12), bottom - card.Height - NoActivateForm.Px(12));
            // Removing closed cards keeps the stacking based on open cards only.
            card.FormClosed += (s, e) => cards.Remove(card);
            cards.Add(card);
            card.ShowCard();
        }

        public void Open(NoticeItem item)
        {
            if (item == null) { ShowBoard(); return; }
            read.Add(item.Id);
            Settings.SetSet("Notices", "read", read);
            // The list is copied because Close removes each card from cards through FormClosed
            // while the loop is running.
            foreach (NoticeCard card in cards.Where(c => c.Item != null && c.Item.Id == item.Id).ToList()) card.Close();
            if (ServerInfo.IsOurUrl(item.Url)) OpenUrl(item.Url);
            RenderBoard();
            Changed?.Invoke();
        }

        public void ShowBoard()
        {
            if (board == null || board.IsDisposed) board = new NoticeBoardForm(this);
            board.Render();
            board.ShowBoard();
        }

        void RenderBoard()
        {
            if (board != null && !board.IsDisposed && board.Visible) board.Render();
        }

        public void CloseAll()
        {
            foreach (NoticeCard card in cards.ToList()) card.Close();
            board?.Close();
        }

        // المتصفح الافتراضي؛ إن تعذّر فتحه لا يحدث شيء
        public static void OpenUrl(string url)
        {
            try { Browser(url); }
            catch { }
        }

        internal static Action<string> Browser = url => Process.Start(url);
    }
}
