/*
 * Checks the settings round trip, status-file parsing, beta end-date steps and license activation
 * against the shared settings file. Parallel runs are turned off so that tests writing the same
 * keys do not overlap.
 */
using System;
using Xunit;

// The stand-in's INI file and key script are one per process: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MantraKey.Tests
{
    public class SettingsAndStatusTests
    {
        [Fact]
        public void Settings_write_and_read_back_a_value_and_a_set()
        {
            // Writing 0 and then 1 checks that a key is overwritten, not duplicated.
            Settings.Set("Tips", "shown", "0");
            Settings.Set("Tips", "shown", "1");
            Assert.Equal("1", Settings.Get("Tips", "shown", "0"));
            Assert.Equal("none", Settings.Get("Tips", "missing", "none"));

            // The empty entry is dropped, and the space inside "b c" is kept.
            Settings.SetSet("Test", "ids", new[] { "a", "", "b c" });
            Assert.Equal(new[] { "a", "b c" }, Settings.GetSet("Test", "ids"));
        }

        [Fact]
        public void Parse_reads_the_status_file()
        {
            // The unknown "future" field is ignored. Revoked keeps numbers and numeric strings and
            // drops "x". The notice with no text is dropped, and the other notice's id is trimmed.
            StatusInfo s = ServerInfo.Parse(@"{ ""version"": ""v1.2"", ""download"": ""https://app-vendor.example/dl/"",
                ""betaEnd"": ""2027-01-05"", ""future"": 1, ""revoked"": [7, ""9"", ""x""],
                ""notices"": [ { ""id"": "" n1 "", ""text"": ""hello"", ""url"": ""https://app-vendor.example/n"", ""start"": ""2026-12-01"" },
                               { ""id"": ""no-text"" } ] }");
            Assert.Equal(new Version(1, 2, 0), s.Version);
            Assert.Equal("https://app-vendor.example/dl/", s.Download);
            Assert.Equal(new DateTime(2027, 1, 5), s.BetaEnd);
            Assert.Equal(new uint[] { 7, 9 }, s.Revoked);
            Notice n = Assert.Single(s.Notices);
            Assert.Equal("n1", n.Id);
            Assert.Equal(new DateTime(2026, 12, 1), n.Start);
            Assert.Null(n.End);

            // A download on a different host is not taken, and Empty's value is kept.
            Assert.Equal(StatusInfo.Empty.Download,
                ServerInfo.Parse(@"{ ""download"": ""https://app-vendor.example.evil.test/"" }").Download);
            // Input that is not a JSON object, whether HTML or an array, gives null.
            Assert.Null(ServerInfo.Parse("<html>not json</html>"));
            Assert.Null(ServerInfo.Parse("[1, 2]"));
        }

        [Fact]
        public void Beta_takes_the_earlier_end_and_steps_down_to_expiry()
        {
            DateTime end = new DateTime(2027, 1, 31);
            // EndDate keeps the earlier of the given date and BuiltinEnd, and null falls back to
            // BuiltinEnd.
            Assert.Equal(end, Beta.EndDate(end));
            Assert.Equal(Beta.BuiltinEnd, Beta.EndDate(Beta.BuiltinEnd.AddDays(1)));
            Assert.Equal(Beta.BuiltinEnd, Beta.EndDate(null));

            // StepFor is 0 more than 30 days before the end, 30 from 30 to 16 days out, the day
            // count at 3 days, and 0 after the end.
            Assert.Equal(0, Beta.StepFor(end.AddDays(-31), end));
            Assert.Equal(30, Beta.StepFor(end.AddDays(-30), end));
            Assert.Equal(30, Beta.StepFor(end.AddDays(-16), end));
            Assert.Equal(3, Beta.StepFor(end.AddDays(-3), end));
            Assert.Equal(0, Beta.StepFor(end.AddDays(1), end));

            // The end day itself still counts as not expired.
            Assert.False(Beta.IsExpired(end, end));
            Assert.True(Beta.IsExpired(end.AddDays(1), end));
        }

        [Fact]
        public void Licenses_store_a_code_but_never_make_it_valid()
        {
            Settings.Set("License", "code", "");
            Assert.Equal(LicenseState.None, Licenses.Current.Check(new System.Collections.Generic.HashSet<uint>()).State);

            // A blank code is Invalid and is not stored.
            Assert.Equal(LicenseState.Invalid, Licenses.Current.Activate("   ", new System.Collections.Generic.HashSet<uint>()).State);
            Assert.Equal("", Licenses.Current.StoredCode);

            // The code is trimmed and stored, yet the state stays NotAvailable and is never valid.
            LicenseStatus r = Licenses.Current.Activate(" ABCD-1234 ", new System.Collections.Generic.HashSet<uint> { 1 });
            Assert.Equal(LicenseState.NotAvailable, r.State);
            Assert.False(r.IsValid);
            Assert.Equal("ABCD-1234", Licenses.Current.StoredCode);
            Assert.Equal(LicenseState.NotAvailable, Licenses.Current.Check(new System.Collections.Generic.HashSet<uint>()).State);
            // The stored code is cleared so that other tests start without one.
            Settings.Set("License", "code", "");
        }
    }
}
