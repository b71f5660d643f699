/*
 * Drives License.Check and License.Activate with the record store and the clock swapped out. The
 * constructor points License.Store at an in-memory MemStore and License.Now at the field now, and
 * Dispose puts the originals back. xUnit builds a new instance for each test and disposes it
 * afterwards, so each test starts with empty slots and the clock at T0, and moves time by
 * assigning now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BraroRen.Tests
{
    /// <summary>The trial and licence rules through License, with a store in memory and a clock of the test's own.</summary>
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// Slots maps slot names to stored strings, and Read returns null for a slot never written.
        /// </summary>
        class MemStore : ILicStore
        {
            public readonly Dictionary<string, string> Slots = new Dictionary<string, string>();
            public string Read(string slot) { string v; return Slots.TryGetValue(slot, out v) ? v : null; }
            public void Write(string slot, string value) { Slots[slot] = value; }
        }

        readonly ILicStore keepStore = License.Store;
        readonly Func<DateTime> keepNow = License.Now;
        readonly MemStore store = new MemStore();
        static readonly DateTime T0 = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
        DateTime now = T0;

        public LicenseTests() { License.Store = store; License.Now = () => now; }
        public void Dispose() { License.Store = keepStore; License.Now = keepNow; }

        [Fact]
        public void FirstRunStartsTheTrialInAllThreeSlots()
        {
            LicStatus st = License.Check();
            Assert.Equal(LicState.Trial, st.State);
            Assert.Equal(3, st.DaysLeft);
            Assert.Equal(new[] { "common:t", "reg:t", "user:t" }, store.Slots.Keys.OrderBy(k => k).ToArray());
        }

        [Fact]
        public void DaysLeftRoundUpAndTheTrialEndsAfterThreeDays()
        {
            License.Check();
            now = T0 + TimeSpan.FromHours(29);
            // After 29 hours of the three-day trial, 43 hours remain; they show as 2 days because
            // part days round up.
            Assert.Equal(2, License.Check().DaysLeft);
            // At exactly three days the trial expires without being marked as tampered.
            now = T0 + TimeSpan.FromDays(3);
            LicStatus st = License.Check();
            Assert.Equal(LicState.Expired, st.State);
            Assert.False(st.Tampered);
        }

        [Fact]
        public void AClockMovedBackMoreThanTenMinutesExpiresTheTrial()
        {
            License.Check();
            now = T0 + TimeSpan.FromHours(5);
            License.Check();
            // Nine minutes behind the latest check is tolerated; eleven minutes expires the trial
            // and flags it.
            now = T0 + TimeSpan.FromHours(5) - TimeSpan.FromMinutes(9);
            Assert.Equal(LicState.Trial, License.Check().State);
            now = T0 + TimeSpan.FromHours(5) - TimeSpan.FromMinutes(11);
            LicStatus st = License.Check();
            Assert.Equal(LicState.Expired, st.State);
            Assert.True(st.Tampered);
        }

        [Fact]
        public void AlteredRecordsCountOnlyWhenNoGoodOneIsLeft()
        {
            License.Check();
            // Changing the start ticks in one slot still leaves two good slots, so the trial goes
            // on.
            store.Slots["user:t"] = store.Slots["user:t"].Replace("|" + T0.Ticks + "|", "|" + (T0.Ticks + 1) + "|");
            Assert.Equal(LicState.Trial, License.Check().State);
            // With every slot unreadable, no good record is left, so the state is expired and
            // tampered.
            foreach (string k in store.Slots.Keys.ToList()) store.Slots[k] = "v1|1|2|garbage";
            LicStatus st = License.Check();
            Assert.Equal(LicState.Expired, st.State);
            Assert.True(st.Tampered);
        }

        [Fact]
        public void CodesAreRefusedWithTheMessageThatFits()
        {
            string err;
            Assert.False(License.Activate("not a code!", out err));
            Assert.StartsWith("코드 형식이 올바르지 않습니다.", err);
            byte[] payload = LicenseCore.BuildPayload(new LicenseCore.Payload { Machine = License.MachineHash() });
            // A well-formed code for this machine with a blank signature of SigLen bytes passes
            // the format check but fails verification, and no licence slot is written.
            Assert.False(License.Activate(LicenseCore.FormatCode(payload, new byte[LicenseCore.SigLen]), out err));
            Assert.StartsWith("올바른 코드가 아닙니다.", err);
            Assert.False(store.Slots.ContainsKey("reg:l"));
        }

        [Fact]
        public void PcNumberRoundTripsAndItsCheckCharacterCatchesATypo()
        {
            byte[] hash = License.MachineHash();
            string id = LicenseCore.PcId(hash);
            // The PC number is four groups of 4, 4, 4 and 2 characters from A-Z and 2-9, and
            // parsing ignores case.
            Assert.Matches("^[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{2}$", id);
            Assert.Equal(hash, LicenseCore.ParsePcId(id.ToLowerInvariant()));
            // Changing the first character must make parsing fail rather than return another hash.
            char c = id[0] == 'A' ? 'B' : 'A';
            Assert.Null(LicenseCore.ParsePcId(c + id.Substring(1)));
        }
    }
}
