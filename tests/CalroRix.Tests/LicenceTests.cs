/*
 * Exercises the licence gate and the library calls around it through the shared cache files. Each
 * test seeds the file contents it needs with CacheFixture.Swap inside a using block. A trial is
 * made to look over by writing a start 31 days back as raw ticks, while a missing start file gives
 * a fresh trial. Gate, update, log and wake results are all read back from those same files, so
 * the tests share the "cache" xUnit collection, which keeps them from running in parallel.
 */
using System.Security.Cryptography;
using CyteVo.Licensing;
using Xunit;

namespace CalroRix.Tests;

/// <summary>The licence gate, and the library calls beside it. Each test leaves the shared files as it found them.</summary>
[Collection("cache")]
public sealed class LicenceTests : WithHa
{
    /// <summary>
    /// Writes the trial start as the tick count of now minus 31 days, one day past the 30 days a
    /// fresh trial reports, and hands back the swap for a using block.
    /// </summary>
    private static IDisposable TrialEnded() { return CacheFixture.Swap("tr/2.dat", DateTime.UtcNow.AddDays(-31).Ticks.ToString()); }

    [Fact]
    public void TrialEnded_SendsNothing_AndEveryDeviceShowsTheNote()
    {
        using (TrialEnded())
        {
            // The finally clears HaLic.Note so that the trial note, which is appended to every
            // device's status, does not leak into later tests.
            try
            {
                using var host = Host.Linked(Ha);
                host.Do("ha_light_kitchen", "light:on");
                host.Do("ha_switch_desk", "toggle");
                Assert.Equal("Locked: licence needed", host.Prop("ha_switch_desk", "lastResult"));
                // The status keeps the device's own text and adds the licence note after a bar, so
                // a switch reading off at 12.3 W shows both.
                Assert.Equal("Off · 12.3 W | Trial ended: licence needed (licence.example)", host.Prop("ha_switch_desk", "mainStatus"));
                Assert.EndsWith("| Trial ended: licence needed (licence.example)", host.Prop("ha_person_alex", "mainStatus"));
                // The pause gives any queued command time to go out, so an empty log afterwards
                // means nothing was sent, not merely nothing sent yet.
                Thread.Sleep(500);
                Assert.DoesNotContain(HaSaid, l => l.StartsWith("service"));
                // The kitchen light staying off confirms that the light:on command was never
                // applied.
                Assert.Equal("off", Ha.Get("light.kitchen")["state"].GetValue<string>());
            }
            finally { HaLic.Note = ""; }
        }
    }

    [Fact]
    public void Gate_RefusesALicenceWithAWrongSignature_AndAnUnreadableTrialStart()
    {
        using (TrialEnded())
        using (CacheFixture.Swap("lc/2.dat", Convert.ToBase64String(RandomNumberGenerator.GetBytes(64))))
        {
            Assert.False(FfLicense.Licensed(2));
            int changes = 0;
            using var gate = new FfGate(2, () => changes++, "test");
            gate.Start();
            Assert.False(gate.Allowed);
            // Exactly one change callback after Start guards against both a missed and a repeated
            // notification when the gate settles on locked.
            Assert.Equal(1, changes);
            Assert.Contains(FfWake.ReadPresent(TimeSpan.FromMinutes(1)), p => p.Product == 2 && p.Status == "trial ended" && !p.Licensed);
        }
        // A trial start that cannot be parsed is refused like an ended trial rather than starting
        // a new one.
        using (CacheFixture.Swap("tr/2.dat", "not a time"))
        using (var gate = new FfGate(2, null, "test"))
        {
            gate.Start();
            Assert.False(gate.Allowed);
        }
        // With no trial file at all, the gate opens and reports the full 30 days left.
        using (CacheFixture.Swap("tr/2.dat", null))
        using (var gate = new FfGate(2, null, "test"))
        {
            gate.Start();
            Assert.True(gate.Allowed);
            Assert.Contains(FfWake.ReadPresent(TimeSpan.FromMinutes(1)), p => p.Product == 2 && p.Status == "trial, 30 days left");
        }
    }

    [Fact]
    public void Update_IsSilentOnFirstRun_AndTellsOfAVersionChange()
    {
        using (CacheFixture.Swap("ud/9001.dat", null))
        {
            // On first run the version is recorded and nothing is reported, and repeating the same
            // version stays silent, so only the switch to 2.0 produces the message.
            Assert.Equal("", FfUpdate.Check(9001, "test", "1.0"));
            Assert.Equal("", FfUpdate.Check(9001, "test", "1.0"));
            Assert.StartsWith("Driver updated to version 2.0.", FfUpdate.Check(9001, "test", "2.0"));
        }
    }

    [Fact]
    public void Log_WritesARepeatOnce_AndCutsAFileBackPastItsLimit()
    {
        using (CacheFixture.Swap("lg/9002.dat", null))
        {
            string file = Path.Combine(CacheFixture.Roots[0], "lg/9002.dat");
            FfLog.Write(9002, "test", "same");
            // The identical second message is dropped, which leaves a single line.
            FfLog.Write(9002, "test", "same");
            Assert.Single(File.ReadAllLines(file));
            for (int i = 0; i < 1500; i++) FfLog.Write(9002, "test", "line " + i);
            string[] lines = File.ReadAllLines(file);
            // After 1500 writes the file has been cut back; the range checks the trim without
            // pinning its exact size.
            Assert.InRange(lines.Length, 200, 1400);
            // Trimming keeps the newest end, so the last line written survives.
            Assert.EndsWith("| test | line 1499", lines[^1]);
            Assert.Equal(lines, FfLog.ReadAll(1000)[9002]);
        }
    }

    [Fact]
    public void Wake_GivesBackPresence_BelievesOnlyAnUnalteredBeat_AndPairsRequestWithAnswer()
    {
        using (CacheFixture.Swap("px/9003.dat", "FF-PRES|9003|trial|" + DateTime.UtcNow.AddSeconds(-5).Ticks + "|0.9|old"))
        using (CacheFixture.Swap("ix_7f3a.dat", null))
        using (CacheFixture.Swap("ix_a413.dat", null))
        using (CacheFixture.Swap("ix_b7d2.dat", null))
        {
            // The second root gets a fresher licensed record than the seeded five-second-old trial
            // one, and ReadPresent returns the licensed 1.2 record.
            File.WriteAllText(Path.Combine(CacheFixture.Roots[1], "px/9003.dat"), "FF-PRES|9003|licensed|" + DateTime.UtcNow.Ticks + "|1.2|licensed");
            PresentDriver p = FfWake.ReadPresent(TimeSpan.FromMinutes(1)).Single(d => d.Product == 9003);
            Assert.True(p.Licensed);
            Assert.Equal("1.2", p.Version);

            Assert.False(FfWake.ManagerAlive(TimeSpan.FromMinutes(1)));
            FfWake.Beat();
            Assert.True(FfWake.ManagerAlive(TimeSpan.FromMinutes(1)));
            // Toggling the first character between 0 and 1 in every root's beat file changes its
            // content but not its length, and ManagerAlive must then stop believing it.
            foreach (string root in CacheFixture.Roots)
            {
                string beat = Path.Combine(root, "ix_7f3a.dat");
                string text = File.ReadAllText(beat);
                File.WriteAllText(beat, (text[0] == '0' ? '1' : '0') + text.Substring(1));
            }
            Assert.False(FfWake.ManagerAlive(TimeSpan.FromMinutes(1)));

            FfWake.Request("test");
            WakeRequest request = FfWake.ReadRequest();
            Assert.Equal("test", request.Driver);
            // The acknowledgement carries the request's ticks, and that is how an answer is
            // matched to its request.
            FfWake.WriteAck(request.Ticks, DateTime.UtcNow.AddMinutes(1));
            Assert.Equal(request.Ticks, FfWake.ReadAck().RequestTicks);
        }
    }
}
