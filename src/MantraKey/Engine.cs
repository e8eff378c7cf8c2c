/*
 * Turns physical key presses into Myanmar text through a global low-level keyboard hook. Windows
 * calls OnKey, which passes non-injected events to Handle. Handle either lets a key through or
 * swallows it and types its replacement with Send or Back as Unicode SendInput events. Start must
 * run on a thread that pumps messages; it installs the hook and captures that thread's
 * SynchronizationContext, which Raise uses for app callbacks. Dispose removes the hook, and SetOn
 * flips typing. Both clear the per-key state through Reset and ask the Hud to refresh its
 * visibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace MantraKey
{
    // مفتاح من الجدول: يغذي الكتابة وصورة لوحة المفاتيح معاً (shared/layout.md)
    sealed class LayoutKey
    {
        /// <summary>
        /// Row 1 to 3 as written in Layout; nothing in Engine reads it.
        /// </summary>
        public int Row;
        public char Label;
        /// <summary>
        /// Computed by K from Label, and used as the byVk lookup key, so it must be unique across
        /// Layout.
        /// </summary>
        public int Vk;
        public string Plain, Shift; // Shift = null: المفتاح يمر كما هو
    }

    // المحرّك: خطّاف لوحة المفاتيح منخفض المستوى يحوّل المفاتيح إلى نص ميانماري
    sealed class Engine : IDisposable
    {
        /// <summary>
        /// Unshifted / never reaches the table lookup, because Handle's slash branch returns first,
        /// so that entry's Plain is not typed from here. With Shift, a null Shift (] and /) makes
        /// the key pass through untouched.
        /// </summary>
        public static readonly LayoutKey[] Layout =
        {
            K(1, 'Q', "ည", "ဈ"), K(1, 'W', "စ", "ဆ"), K(1, 'E', "င", "ဂ"), K(1, 'R', "ပ", "ဖ"),
            K(1, 'T', "ဉ", "ဇ"), K(1, 'Y', "၌", "ဟ"), K(1, 'U', "ု", "ူ"), K(1, 'I', "ိ", "ီ"),
            K(1, 'O', "္", "ဣ"), K(1, 'P', "်", "ဤ"), K(1, '[', "ဎ", "ဩ"), K(1, ']', "ဪ", null),
            K(2, 'A', "န", "ဒ"), K(2, 'S', "မ", "ဗ"), K(2, 'D', "သ", "လ"), K(2, 'F', "က", "ခ"),
            K(2, 'G', "၍", "ဃ"), K(2, 'H', "၎", "ဘ"), K(2, 'J', "ာ", "ါ"), K(2, 'K', "ေ", "ဲ"),
            K(2, 'L', "့", "ံ"), K(2, ';', "း", "ဥ"), K(2, '\'', "ှ", "ဦ"),
            K(3, 'Z', "ဏ", "ဍ"), K(3, 'X', "အ", "ဝ"), K(3, 'C', "တ", "ထ"), K(3, 'V', "ယ", "ရ"),
            K(3, 'B', "ဿ", "ဓ"), K(3, 'N', "၏", "ဠ"), K(3, 'M', "ျ", "ြ"), K(3, ',', "ွ", "ဧ"),
            K(3, '.', "ဋ", "ဌ"), K(3, '/', "၊", null), // قاعدة / لها منطقها الخاص
        };

        /// <summary>
        /// Letters keep their uppercase ASCII code, which equals their Windows virtual-key code.
        /// Punctuation takes the OEM code at the same position in the two lists: ';' maps to 0xBA,
        /// and '/' is index 3, so it maps to 0xBF, the VK_OEM_2 that the slash rule tests.
        /// </summary>
        static LayoutKey K(int row, char label, string plain, string shift)
        {
            int i = ";,./[]'".IndexOf(label);
            int vk = i < 0 ? label : new[] { 0xBA, 0xBC, 0xBE, 0xBF, 0xDB, 0xDD, 0xDE }[i];
            return new LayoutKey { Row = row, Label = label, Vk = vk, Plain = plain, Shift = shift };
        }

        /// <summary>
        /// Static initializers run in text order, so this must stay below Layout. A duplicate Vk
        /// would make ToDictionary throw during type initialization.
        /// </summary>
        static readonly Dictionary<int, LayoutKey> byVk = Layout.ToDictionary(k => k.Vk);

        public Engine()
        {
            proc = OnKey;
            // The Hud is created here so that it exists before Start, SetOn or Dispose call
            // UpdateVisible.
            Hud = new Hud(this);
        }

        public Hud Hud { get; private set; }
        /// <summary>
        /// Dispose zeroes hook, so an engine can be started again after it is disposed.
        /// </summary>
        public bool Running { get { return hook != IntPtr.Zero; } }
        public bool On { get; private set; } = true;
        /// <summary>
        /// Both callbacks are optional and run through Raise. ToggleRequested only reports the
        /// wanted state; the handler has to call SetOn for anything to change.
        /// </summary>
        public Action<bool> ToggleRequested;
        public Action RunawayStopped;

        // لا مفتاح رقم مضغوط ولا مفتاح وصل المحرّك منذ ثانيتين
        public bool IsIdle { get { return digit == 0 && Environment.TickCount - lastKey >= 2000; } }

        /// <summary>
        /// Calling Start twice is a no-op. A low-level hook is called through the installing
        /// thread's message loop, so this thread must keep pumping messages.
        /// </summary>
        public void Start()
        {
            if (Running) return;
            ui = SynchronizationContext.Current;
            // Thread 0 makes the hook global, and the module is this process's own executable.
            hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(null), 0);
            Hud.UpdateVisible();
        }

        public void Dispose()
        {
            if (Running) UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
            // Reset clears any half-typed digit or / sequence, so it cannot carry over into a
            // later Start.
            Reset();
            Hud.UpdateVisible();
        }

        public void SetOn(bool on)
        {
            On = on;
            Reset();
            Hud.UpdateVisible();
        }

        /// <summary>
        /// lastKey is left alone, so IsIdle keeps timing from the last real key.
        /// </summary>
        void Reset()
        {
            digit = 0;
            slash = null;
            swallowed.Clear();
            downs.Clear();
            runaway = false;
        }

        // استدعاءات التطبيق تمر عبر خيط الواجهة بعد أن يعود الخطّاف
        void Raise(Action action)
        {
            // With no captured context (Start called off a UI thread), the action runs inside the
            // hook callback itself.
            if (ui != null) ui.Post(_ => action(), null);
            else action();
        }

        /// <summary>
        /// lParam points to a KBDLLHOOKSTRUCT: vkCode sits at offset 0 and flags at offset 8.
        /// Skipping injected events keeps Send's own output from looping back. Returning 1 blocks
        /// the key, and a negative code must always be passed on.
        /// </summary>
        internal IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0 && (Marshal.ReadInt32(lParam, 8) & LLKHF_INJECTED) == 0)
            {
                int msg = (int)wParam;
                if (Handle(Marshal.ReadInt32(lParam, 0), msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN))
                    return (IntPtr)1;
            }
            return CallNextHookEx(hook, code, wParam, lParam);
        }

        // true: يُبتلع المفتاح
        bool Handle(int vk, bool down)
        {
            // lastKey is updated for key-ups and while typing is off too, as long as the layout is
            // English.
            if (!Win.IsEnglishIME()) return false;
            int now = Environment.TickCount;
            lastKey = now;

            // Key-downs are counted over a sliding 1000 ms window. The queue cannot be empty at
            // Peek because now was just added and its age is 0. The 61st down inside one second
            // sets runaway and raises RunawayStopped; the event is not raised again until Reset
            // clears the flag.
            if (down && On)
            {
                downs.Enqueue(now);
                while (now - downs.Peek() >= 1000) downs.Dequeue();
                if (downs.Count > 60 && !runaway)
                {
                    runaway = true;
                    Raise(() => RunawayStopped?.Invoke());
                }
            }

            // Caps Lock is swallowed both down and up, even while off, so its lock state never
            // changes. Only the down asks for a toggle.
            if (vk == VK_CAPITAL)
            {
                // want is captured now because On may change before the posted action runs.
                bool want = !On;
                if (down) Raise(() => ToggleRequested?.Invoke(want));
                return true;
            }

            if (!On || Held(VK_CONTROL) || Held(VK_MENU) || Held(VK_LWIN) || Held(VK_RWIN)) return false;
            bool shift = Held(VK_SHIFT);

            // مفتاح آخر والرقم ما زال مضغوطاً: يُرسل الرقم أولاً ليبقى الترتيب
            if (down && digit != 0 && !digitSent && (vk != digit || shift)) { Send(((char)digit).ToString()); digitSent = true; }

            // نقرة قصيرة: 1 2 3، ضغط مطوّل: ၁ ၂ ၃
            if (vk >= '0' && vk <= '9' && !shift)
            {
                // A digit ends the Myanmar run, so a / after it passes through.
                slash = null;
                if (down && vk == digit)
                {
                    if (!digitSent && now - digitSince >= 500) { Send(((char)(0x1040 + vk - '0')).ToString()); digitSent = true; }
                }
                else if (down)
                {
                    digit = vk;
                    digitSince = now;
                    digitSent = false;
                }
                else if (vk == digit)
                {
                    if (!digitSent) Send(((char)vk).ToString());
                    digit = 0;
                }
                // Every unshifted digit event is swallowed, including the release of a digit that
                // is not being tracked.
                return true;
            }

            // A key-up is swallowed only if its key-down was, so keys that went down while passing
            // through also come up normally.
            if (!down) return swallowed.Remove(vk);

            // بعد نص ميانماري: ၊ ثم ။ ثم ... ثم نقطة إضافية مع كل ضغطة
            if (vk == VK_OEM_2 && !shift)
            {
                if (slash == null) return false;
                string next = slash == "" ? "၊" : slash == "၊" ? "။" : slash == "။" ? "..." : slash + ".";
                if (slash == "၊" || slash == "။") { Back(); Send(next); }
                else Send(next.Substring(slash.Length)); // النقاط تُضاف ولا تُستبدل
                slash = next;
                swallowed.Add(vk);
                return true;
            }

            // Unknown keys, and shifted keys with a null Shift, pass through and end the Myanmar
            // run, so a space then a / gives a plain /.
            string text = byVk.TryGetValue(vk, out LayoutKey key) ? (shift ? key.Shift : key.Plain) : null;
            if (text == null)
            {
                slash = null;
                return false;
            }
            Send(text);
            slash = "";
            swallowed.Add(vk);
            return true;
        }

        /// <summary>
        /// The high bit of GetKeyState means the key is down.
        /// </summary>
        static bool Held(int vk) { return (GetKeyState(vk) & 0x8000) != 0; }

        /// <summary>
        /// Each UTF-16 unit becomes a Unicode down and up pair with vk 0 and the char as scan code.
        /// "..." becomes six events, all sent in one SendInput call.
        /// </summary>
        void Send(string text)
        {
            var inputs = new List<Input>();
            foreach (char c in text)
            {
                inputs.Add(Key(0, c, KEYEVENTF_UNICODE));
                inputs.Add(Key(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
            }
            SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf(typeof(Input)));
        }

        /// <summary>
        /// Unlike Send, this uses the real Backspace key code.
        /// </summary>
        void Back()
        {
            var inputs = new[] { Key(VK_BACK, 0, 0), Key(VK_BACK, 0, KEYEVENTF_KEYUP) };
            SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input)));
        }

        static Input Key(ushort vk, ushort scan, uint flags)
        {
            return new Input { Type = INPUT_KEYBOARD, U = new InputUnion { Ki = new KeybdInput { Vk = vk, Scan = scan, Flags = flags } } };
        }

        readonly HookProc proc; // يبقى حياً ما دام الخطّاف مركّباً
        IntPtr hook;
        SynchronizationContext ui;
        /// <summary>
        /// Starting 2000 ms back makes IsIdle true right after construction. The int subtractions
        /// still give the right difference when TickCount wraps, because arithmetic is unchecked.
        /// </summary>
        int lastKey = Environment.TickCount - 2000;
        /// <summary>
        /// digit is the vk of the held digit, or 0 when none is held. digitSince is the time of its
        /// first down.
        /// </summary>
        int digit, digitSince;
        bool digitSent;
        string slash;           // null: ليس بعد نص ميانماري، "": بعده مباشرة، وإلا آخر ما أرسلته /
        /// <summary>
        /// Holds the vk codes whose key-down was swallowed, so that their key-up is swallowed too.
        /// </summary>
        readonly HashSet<int> swallowed = new HashSet<int>();
        readonly Queue<int> downs = new Queue<int>();
        bool runaway;

        const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104, LLKHF_INJECTED = 0x10;
        const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_CAPITAL = 0x14,
            VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_OEM_2 = 0xBF;
        const ushort VK_BACK = 0x08;
        const int INPUT_KEYBOARD = 1;
        const uint KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4;

        delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

#pragma warning disable CS0649 // الحقول غير المستعملة تحدد الحجم فقط
        struct Input { public int Type; public InputUnion U; }

        // بحجم MOUSEINPUT، أكبر أعضاء الاتحاد، وإلا رفضت SendInput الحجم
        [StructLayout(LayoutKind.Explicit)]
        struct InputUnion
        {
            [FieldOffset(0)] public MouseInput Mi;
            [FieldOffset(0)] public KeybdInput Ki;
        }

        struct MouseInput { public int Dx, Dy; public uint MouseData, Flags, Time; public IntPtr ExtraInfo; }
        struct KeybdInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr ExtraInfo; }
#pragma warning restore CS0649

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern short GetKeyState(int vk);
        [DllImport("user32.dll")] static extern uint SendInput(uint count, Input[] inputs, int size);
        [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string name);
    }
}
