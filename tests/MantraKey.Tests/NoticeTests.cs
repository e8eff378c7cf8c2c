using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace MantraKey.Tests
{
    public class NoticeTests
    {
        static List<NoticeItem> Notices(string prefix)
        {
            return new List<NoticeItem>
            {
                new NoticeItem { Id = prefix + "old", Text = "old", Date = new DateTime(2026, 12, 1) },
                new NoticeItem { Id = prefix + "new", Text = "new", Date = new DateTime(2026, 12, 9), Url = "https://app-vendor.example/n" },
                new NoticeItem { Id = prefix + "mid", Text = "mid", Date = new DateTime(2026, 12, 5), Url = "https://elsewhere.example/" },
            };
        }

        [Fact]
        public void Unread_notices_are_counted_and_reading_one_is_kept()
        {
            // A fresh prefix keeps read ids saved by earlier runs in the shared settings from
            // matching.
            string prefix = Guid.NewGuid().ToString("N");
            // "old" is already read, so only two of the three notices count as unread.
            Settings.SetSet("Notices", "read", new[] { prefix + "old" });
            var center = new NoticeCenter();
            int changed = 0;
            center.Changed += () => changed++;
            var opened = new List<string>();
            // The real browser is swapped out so nothing opens, and it is restored in finally.
            Action<string> browser = NoticeCenter.Browser;
            NoticeCenter.Browser = opened.Add;
            try
            {
                center.Update(Notices(prefix));
                // Items are ordered newest date first, whatever the input order.
                Assert.Equal(new[] { "new", "mid", "old" }, center.Items.Select(i => i.Text));
                Assert.Equal(2, center.UnreadCount);

                center.Open(center.Items[1]);       // not our site's URL: marked read, nothing opened
                Assert.Empty(opened);
                center.Open(center.Items[0]);
                Assert.Equal(new[] { "https://app-vendor.example/n" }, opened);
                Assert.Equal(0, center.UnreadCount);
                // One change for the update and one for each open.
                Assert.Equal(3, changed);

                // A new center reads the read ids back from Settings, so reading persists.
                var after = new NoticeCenter();
                after.Update(Notices(prefix));
                Assert.Equal(0, after.UnreadCount);
                after.CloseAll();
            }
            finally
            {
                center.CloseAll();
                NoticeCenter.Browser = browser;
            }
        }

        [Fact]
        public void Badge_is_drawn_inside_its_rectangle_only()
        {
            var rect = new Rectangle(10, 10, 20, 20);
            using (var bmp = new Bitmap(40, 40))
            {
                using (Graphics g = Graphics.FromImage(bmp)) Indicator.DrawBadge(g, rect, 2);
                int inside = 0;
                for (int x = 0; x < bmp.Width; x++)
                    for (int y = 0; y < bmp.Height; y++)
                    {
                        Color c = bmp.GetPixel(x, y);
                        // A new Bitmap is fully transparent, so any pixel with alpha was painted
                        // by the badge.
                        if (c.A == 0) continue;
                        Assert.True(rect.Contains(x, y), "painted outside at " + x + "," + y);
                        if (c.R > 200 && c.G < 60 && c.B < 60) inside++;
                    }
                // More than 100 of the 400 pixels in the rectangle must be strongly red.
                Assert.True(inside > 100);
            }
        }
    }
}
