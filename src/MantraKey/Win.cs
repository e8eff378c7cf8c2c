using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace MantraKey
{
    // ما تحتاجه الواجهة والسجل من Windows
    static class Win
    {
        // عامل التحجيم: دقة الشاشة على 96
        public static float DpiScale()
        {
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f;
        }

        public static IntPtr Active() { return GetForegroundWindow(); }

        // اسم العملية صاحبة النافذة، أو null
        public static string ProcessName(IntPtr hwnd)
        {
            try
            {
                GetWindowThreadProcessId(hwnd, out uint pid);
                return pid == 0 ? null : Process.GetProcessById((int)pid).ProcessName;
            }
            catch { return null; }
        }

        // لغة لوحة مفاتيح النافذة الأمامية إنجليزية (ENG)؟
        public static bool IsEnglishIME()
        {
            uint thread = GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
            return ((long)GetKeyboardLayout(thread) & 0x3FF) == 0x09; // LANG_ENGLISH
        }

        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")] static extern IntPtr GetKeyboardLayout(uint thread);
    }
}
