/*
 * Exercises Engine end to end. Each test writes a key script of "down XX", "up XX" and "wait N"
 * lines, with hex virtual-key codes, and compares the text that comes back through Type. Type
 * starts the engine, pumps messages until the typed file appears, and always disposes the engine.
 * The runaway test instead calls OnKey directly with a hand-built hook structure.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MantraKey.Tests
{
    // Keys go through the hook as the stand-in calls it: a key script, MANTRAKEY_KEYS and MANTRAKEY_TYPED.
    public class EngineTests
    {
        /// <summary>
        /// A0 is the left Shift key code.
        /// </summary>
        const string Shift = "down A0\n", ShiftUp = "up A0\n";

        /// <summary>
        /// Letters must be uppercase, because their code equals their virtual-key code. For
        /// example, Tap('F') gives "down 46\nup 46\n". '/' is mapped to BF because its char code is
        /// not its key code.
        /// </summary>
        static string Tap(params char[] keys)
        {
            return string.Concat(keys.Select(k => k == '/' ? "BF" : ((int)k).ToString("X")).Select(vk => "down " + vk + "\nup " + vk + "\n"));
        }

        static string Type(Engine engine, string script)
        {
            // GetTempFileName creates the key file itself, and the typed file name is derived from
            // it.
            string keys = Path.GetTempFileName(), typed = keys + ".typed";
            File.WriteAllText(keys, script);
            Environment.SetEnvironmentVariable("MANTRAKEY_KEYS", keys);
            Environment.SetEnvironmentVariable("MANTRAKEY_TYPED", typed);
            try
            {
                engine.Start();
                // the engine's requests reach the UI thread through its message queue, as in the program
                for (int i = 0; i < 500 && !File.Exists(typed); i++) { Application.DoEvents(); Thread.Sleep(20); }
                Thread.Sleep(100);
                return File.ReadAllText(typed);
            }
            finally
            {
                // Only MANTRAKEY_KEYS is cleared here; MANTRAKEY_TYPED stays set.
                Environment.SetEnvironmentVariable("MANTRAKEY_KEYS", null);
                engine.Dispose();
            }
        }

        [Fact]
        public void Types_a_word_with_Shift_and_a_stacked_letter()
        {
            // Shift+F ခ, then F O F က္က, K ေ; a key outside the table and a Ctrl chord pass unchanged.
            string script = Shift + Tap('F') + ShiftUp + Tap('F', 'O', 'F', ' ', 'K')
                + "down A2\n" + Tap('F') + "up A2\n";
            Assert.Equal("ခက္က ေf", Type(new Engine(), script));
        }

        [Fact]
        public void Digit_tap_gives_ascii_and_hold_gives_myanmar()
        {
            // The 1 tap gives "1". The 2 is held: its repeat at 300 ms types nothing, its repeat
            // at 600 ms types ၂, and its release types nothing. Shift+3 bypasses the digit rule.
            string script = Tap('1') + "down 32\nwait 300\ndown 32\nwait 300\ndown 32\nup 32\n" + Shift + Tap('3') + ShiftUp;
            Assert.Equal("1၂", Type(new Engine(), script));
            // rollover: the next key goes down before the digit comes up
            Assert.Equal("1က2 ", Type(new Engine(), "down 31\ndown 46\nup 31\nup 46\ndown 32\ndown 20\nup 32\nup 20\n"));
        }

        [Fact]
        public void Slash_after_Myanmar_text_steps_up_to_four_dots()
        {
            // The first / passes through because no Myanmar text precedes it.
            Assert.Equal("/က....", Type(new Engine(), Tap('/', 'F', '/', '/', '/', '/')));
            Assert.Equal("က၊ /", Type(new Engine(), Tap('F', '/', ' ', '/')));
        }

        [Fact]
        public void CapsLock_turns_typing_off_and_the_Hud_follows()
        {
            var engine = new Engine();
            engine.ToggleRequested = on => engine.SetOn(on);
            // '\x14' is Caps Lock, and the handler's SetOn(false) makes the second F pass through
            // as "f".
            Assert.Equal("ကf", Type(engine, Tap('F', '\x14', 'F')));
            Assert.False(engine.On);
            Assert.Equal("ff", Type(engine, Tap('F', 'F')));
            engine.SetOn(true);

            engine.Hud.SetAutoShow(true);
            engine.Start();
            Assert.True(engine.Hud.Visible);
            engine.SetOn(false);
            Assert.False(engine.Hud.Visible);
            engine.SetOn(true);
            engine.Hud.SetAutoShow(false);
            Assert.False(engine.Hud.Visible);
            engine.Dispose();
            engine.Hud.SetAutoShow(true);
            Assert.False(engine.Hud.Visible);
        }

        [Fact]
        public void Runaway_keys_stop_typing_once()
        {
            var engine = new Engine();
            int stops = 0;
            engine.RunawayStopped = () => stops++;
            // The 24-byte block holds the vk code at offset 0 and zero flags at offset 8, so the
            // event is not treated as injected.
            IntPtr key = Marshal.AllocHGlobal(24);
            try
            {
                Marshal.WriteInt32(key, 0, 'X');
                Marshal.WriteInt32(key, 8, 0);
                // Sixty downs inside a second stay at the limit; the next one crosses it, and
                // later ones do not raise the event again.
                for (int i = 0; i < 60; i++) engine.OnKey(0, (IntPtr)0x100, key);
                Assert.Equal(0, stops);
                for (int i = 0; i < 5; i++) engine.OnKey(0, (IntPtr)0x100, key);
                Assert.Equal(1, stops);
            }
            finally { Marshal.FreeHGlobal(key); }
        }
    }
}
