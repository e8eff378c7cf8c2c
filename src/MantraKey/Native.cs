using System.Runtime.InteropServices;
using System.Text;

namespace MantraKey
{
    // ملف الإعدادات: دوال kernel32 للملفات من نوع ini
    // ("kernel32" بلا .dll: خريطة Mono لـ kernel32.dll لا تشمله فيُحمَّل البديل في stubs/)
    static class Native
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern uint GetPrivateProfileString(string section, string key, string def,
            StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);
    }
}
