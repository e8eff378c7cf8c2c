/*
 * Keeps preferences in an ini file under DebugLog.DataDir through the Win32 profile functions, and
 * stores a set as one '|'-joined value. MigrateOld copies only when the new file does not exist
 * yet, so it has to run before any Set creates it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MantraKey
{
    /// <summary>Persists preferences in an ini file.</summary>
    internal static class Settings
    {
        public static readonly string IniFile = Path.Combine(DebugLog.DataDir, "naingngantha_settings.ini");

        /// <summary>One-time move of settings left beside the exe by older builds.</summary>
        public static void MigrateOld()
        {
            if (File.Exists(IniFile)) return;
            // Only the first old file found is copied. The loop stops even if the copy failed, and
            // errors are ignored.
            foreach (string old in new[] { "naingngantha_settings.ini", "nangkatha_settings.ini" })
            {
                string oldPath = Path.Combine(App.ExeDir, old);
                if (!File.Exists(oldPath)) continue;
                try { Directory.CreateDirectory(DebugLog.DataDir); File.Copy(oldPath, IniFile); } catch { }
                break;
            }
        }

        public static string Get(string section, string key, string def = "")
        {
            // Values are capped by this 4096-character buffer.
            var sb = new System.Text.StringBuilder(4096);
            Native.GetPrivateProfileString(section, key, def, sb, sb.Capacity, IniFile);
            return sb.ToString();
        }

        public static void Set(string section, string key, string value)
        {
            // A failed write is silently dropped, so the next Get returns the old value or the
            // default.
            try { Directory.CreateDirectory(DebugLog.DataDir); Native.WritePrivateProfileString(section, key, value, IniFile); }
            catch { }
        }

        public static HashSet<string> GetSet(string section, string key)
        {
            // For example, "a||b" gives {a, b}, and duplicates collapse into one entry.
            return new HashSet<string>(Get(section, key, "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public static void SetSet(string section, string key, IEnumerable<string> values)
        {
            // Null and empty values are dropped so that they cannot leave empty entries between
            // separators.
            Set(section, key, string.Join("|", values.Where(v => !string.IsNullOrEmpty(v))));
        }
    }
}
