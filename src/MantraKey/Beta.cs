using System;

namespace MantraKey
{
    // العدّ التنازلي لفترة التجربة
    static class Beta
    {
        // آخر يوم يُسمح فيه بالكتابة، بتوقيت ميانمار. يُستبدل من الخادم إن وُجد أقصر.
        public static readonly DateTime BuiltinEnd = new DateTime(2027, 6, 30);

        // الأيام المتبقية التي يظهر عندها تنبيه
        public static readonly int[] Steps = { 30, 15, 3, 2, 1 };

        /// <summary>
        /// The date is in Myanmar time (UTC+6:30) whatever the PC's time zone, so the day turns at
        /// local midnight there.
        /// </summary>
        public static DateTime TodayMmt
        {
            get { return DateTime.UtcNow.AddHours(6.5).Date; } // UTC+6:30
        }

        // تاريخ النهاية: تاريخ الخادم إن كان أقرب من التاريخ المدمج
        public static DateTime EndDate(DateTime? serverEnd)
        {
            // The server can only shorten the trial. A later or missing server date keeps the
            // built-in end, and the time part of the server value is dropped.
            return serverEnd.HasValue && serverEnd.Value < BuiltinEnd
                ? serverEnd.Value.Date : BuiltinEnd;
        }

        public static bool IsExpired(DateTime today, DateTime end)
        {
            return today > end;
        }

        public static int StepFor(DateTime today, DateTime end)
        {
            int daysLeft = (int)(end - today).TotalDays;
            if (daysLeft < 0 || daysLeft > Steps[0]) return 0;
            int last = 0;
            // This relies on Steps being in descending order. Examples: 20 days left gives 30, 4
            // gives 3, 31 gives 0, and 0 (the end day) gives 1.
            foreach (int s in Steps) if (s >= daysLeft) last = s; // أصغر خطوة تشمل الأيام المتبقية
            return last;
        }

        // الخطوة تُعرض فقط إن كانت أصغر من آخر خطوة معروضة (0 = لا شيء يُعرض)
        public static int StepToShow(int step, int lastShown)
        {
            return step > 0 && (lastShown == 0 || step < lastShown) ? step : 0;
        }

        public static string NoticeText(DateTime today, DateTime end)
        {
            int daysLeft = (int)(end - today).TotalDays;
            string date = end.ToString("yyyy-MM-dd");
            // 0 days left means today is the end day.
            if (daysLeft <= 0)
                return "စမ်းသပ်ဗားရှင်း သုံးခွင့် ဒီနေ့ (" + date + ") ပြီးဆုံးပါမယ်။ ပြီးဆုံးရင် "
                     + "မန်တရာကီးနဲ့ ရိုက်လို့ မရတော့ပါ။";
            if (daysLeft > 3)
                return "စမ်းသပ်ဗားရှင်း သုံးခွင့် နောက် " + daysLeft + " ရက် (" + date + " အထိ) သာ ကျန်ပါတယ်။"
                     + " ဆက်သုံးချင်ရင် အပြည့်အစုံဗားရှင်းကို အဆင့်မြှင့်ဖို့ စဉ်းစားပေးပါ။"
                     + (App.CodeEntryEnabled ? " ကုဒ် ရှိရင် taskbar မီနူးကနေ ထည့်ပါ။" : "");
            return "စမ်းသပ်ဗားရှင်း သုံးခွင့် နောက် " + daysLeft + " ရက် (" + date + " အထိ) သာ ကျန်ပါတယ်။"
                 + " ပြီးဆုံးရင် မန်တရာကီးနဲ့ ရိုက်လို့ မရတော့ပါ။";
        }
    }
}
