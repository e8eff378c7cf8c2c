/*
 * Appends timestamped diagnostic lines to a file under the user's application-data folder, but
 * only when a marker file exists there or beside the executable. Enabled is decided once, when the
 * class is first used. Each line records the foreground process name, a caller-supplied
 * StatePrefix and an input-method flag.
 */
using System;
using System.IO;
using System.Text;

namespace MantraKey
{
    static class DebugLog
    {
        // %APPDATA%: يكتبه المستخدم بحقه دون صلاحيات إضافية
        public static readonly string DataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Naingngantha Key");
        static readonly string LogFile = Path.Combine(DataDir, "mantrakey_debug.log");
        public static readonly bool Enabled =
            File.Exists(Path.Combine(DataDir, "mantrakey.debug")) ||
            File.Exists(Path.Combine(App.ExeDir, "mantrakey.debug")); // التوافق مع النسخ السابقة

        static readonly Encoding Utf8 = new UTF8Encoding(false); // بلا BOM

        public static void Init() { try { Directory.CreateDirectory(DataDir); } catch { } }

        public static void Log(string msg)
        {
            if (!Enabled) return;
            // If looking up the foreground process throws, the name is left empty and the line is
            // still written.
            string proc = ""; try { proc = Win.ProcessName(Win.Active()) ?? ""; } catch { }
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " [" + proc + "] "
                        + StatePrefix() + " en=" + (Win.IsEnglishIME() ? 1 : 0) + " | " + msg + "\n";
            try { File.AppendAllText(LogFile, line, Utf8); } catch { }
        }

        /// <summary>
        /// Defaults to an empty prefix; other code can replace it to add its own state to every
        /// line.
        /// </summary>
        public static Func<string> StatePrefix = () => "";
    }
}
