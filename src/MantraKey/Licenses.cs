/*
 * Keeps the licence code in Settings under License/code and reports its state. Activate trims the
 * input and rejects an empty one as Invalid without saving it; anything else is stored and then
 * checked. Check ignores the revoked set and returns None when no code is stored and NotAvailable
 * otherwise, so Valid is not produced here.
 */
using System.Collections.Generic;

namespace MantraKey
{
    enum LicenseState { None, Valid, Invalid, Revoked, NotAvailable }

    sealed class LicenseStatus
    {
        public LicenseState State;
        public int Kind;
        public uint Serial;
        public bool IsValid { get { return State == LicenseState.Valid; } }
    }

    // الكود المحفوظ في الإعدادات وحكمه
    sealed class Licenses
    {
        public static readonly Licenses Current = new Licenses();

        public string StoredCode { get { return Settings.Get("License", "code", ""); } }

        public LicenseStatus Activate(string input, HashSet<uint> revoked)
        {
            string code = (input ?? "").Trim();
            if (code.Length == 0) return new LicenseStatus { State = LicenseState.Invalid };
            Settings.Set("License", "code", code);
            return Check(revoked);
        }

        // لا مفتاح للتحقق من الأكواد في هذا الإصدار (App.CodeEntryEnabled): الكود المحفوظ يبقى قيد الانتظار
        public LicenseStatus Check(HashSet<uint> revoked)
        {
            return new LicenseStatus { State = StoredCode.Length == 0 ? LicenseState.None : LicenseState.NotAvailable };
        }
    }
}
