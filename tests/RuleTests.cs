/*
 * Tests that drive a Session, a scripted scene with me, usually a second player, and the mod
 * loaded, through hand movements, menu presses, received network messages and preference files.
 * Each test then checks the console log, the sounds playing, objects found by name or the saved
 * preferences. Every test opens its own Session in a using block, so the scene and its temporary
 * folder are torn down before the next test starts.
 */
using System.IO;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using UnityEngine;
using Xunit;

namespace DapUp.Tests
{
    /// <summary>The rules that the jobs rest on, related cases together.</summary>
    public class RuleTests
    {
        [Fact]
        public void HandsAtRightAnglesAreNeitherPalmsNorFists()
        {
            using Session s = new Session();
            // Curling every finger to 1 closes both hands of each rig.
            Session.Curl(s.Me, 1f);
            Session.Curl(s.Other, 1f);
            // At 90 degrees the palms are neither facing nor pointing the same way, so no hit kind
            // applies and nothing ending in "!" is logged.
            s.Meet(theirYaw: 90f);
            Assert.DoesNotContain("!", s.Log);
        }

        [Fact]
        public void FistBumpNeedsBothFistsAndASwingOverTheMinimum()
        {
            using Session s = new Session();
            Session.Curl(s.Me, 1f);
            // Only my hands are closed here, so even a meeting with their palm pointing my way
            // gives no bump.
            s.Meet(height: 1.2f, theirYaw: 0f);
            Assert.Equal(0, s.Count("BUMP"));

            // Both closed, but closing at about 1.66 m/s: enough for a high five, not a fist bump.
            Session.Curl(s.Other, 1f);
            // Meet closes the gap from 0.6 m to 0.12 m, which is 0.48 m, spread over 26 frames
            // instead of the default 15.
            s.Meet(height: 1.2f, theirYaw: 0f, frames: 26);
            Assert.Equal(0, s.Count("BUMP"));
            // The same slow meeting at the default height with facing palms still logs a high
            // five, even though both hands stay closed.
            s.Meet(frames: 26);
            Assert.Equal(1, s.Count("HIGH FIVE!"));
        }

        [Fact]
        public void CooldownPerPlayerAndComboWindow()
        {
            using Session s = new Session();
            s.Meet();
            // A second hit with the same player straight after the first is held back by the
            // cooldown.
            s.Meet();
            Assert.Equal(1, s.Count("HIGH FIVE!"));
            s.Run(1f);
            s.Meet();
            // One second later the cooldown has passed, and the hit counts as the second of a
            // combo.
            Assert.Equal(1, s.Count("combo x2)"));
            s.Run(4.1f);
            s.Meet();
            // After 4.1 s without a hit the combo has lapsed, so this hit logs combo x1 again, the
            // second line with that text.
            Assert.Equal(2, s.Count("combo x1)"));
        }

        [Fact]
        public void HandsBelowThePelvisOrSlidingPastDoNotCount()
        {
            using Session s = new Session();
            // At 0.85 m the hands are below the pelvis, so the meeting is ignored.
            s.Meet(height: 0.85f);
            // Past each other sideways, 14 cm apart: inside touch range, but not closing along the line between them.
            s.MyRight.position = new Vector3(-0.3f, 1.6f, 0.32f);
            s.TheirLeft.position = new Vector3(0f, 1.6f, 0.46f);
            s.TheirLeft.rotation = Quaternion.Euler(0f, 180f, 0f);
            s.Frames(1);
            s.Move(18, (s.MyRight, new Vector3(0.3f, 1.6f, 0.32f)));
            Assert.DoesNotContain("!", s.Log);
            Assert.DoesNotContain("BAD DAP", s.Log);
            // At 0.95 m the same meeting counts.
            s.Meet(height: 0.95f);
            Assert.Contains("DAP!", s.Log);
        }

        [Fact]
        public void PowerRunsFromMinimumToFullSpeedAndIsHalfWithScalingOff()
        {
            using Session s = new Session("PerfectTiming = false");
            // Closing at 4.32 m/s: (4.32 - 1.5) / (5 - 1.5) is 81 %.
            s.Meet(frames: 10);
            Assert.Contains("(power 81%", s.Log);
            // Pressing the toggle turns swing speed scaling off, which fixes power at 50 %.
            s.Menu("Feel").Find("Swing Speed Scaling").Press();
            // Waits out the cooldown so the next meeting counts.
            s.Run(1f);
            s.Meet(frames: 10);
            Assert.Contains("(power 50%", s.Log);
        }

        [Fact]
        public void NearMissBoundsGuardAfterAHitAndWait()
        {
            using Session s = new Session();
            // Closest gap within touch range plus 4 cm, or 30 cm or more: no near miss.
            s.PassBy(0.18f);
            s.PassBy(0.32f);
            Assert.DoesNotContain("BAD DAP", s.Log);
            // Within 1.5 s of a real hit with the same player: none.
            s.Meet();
            // A 25 cm gap would be a near miss, but it follows a real hit with this player.
            s.PassBy(0.25f);
            Assert.DoesNotContain("BAD DAP", s.Log);
            s.Run(1.5f);
            s.PassBy(0.25f);
            Assert.Equal(1, s.Count("BAD DAP..."));
            // One in 15 s, and without "Bad Dap Kills You" nobody dies.
            s.Run(5f);
            s.PassBy(0.25f);
            Assert.Equal(1, s.Count("BAD DAP..."));
            Assert.Equal(0, ((Il2CppSLZ.Marrow.Player_Health)s.Me.health).Deaths);
        }

        /// <summary>
        /// Serializes hit data and hands it to the module message manager, as a message arriving
        /// over the network would.
        /// </summary>
        static void Receive(Vector3 at, byte kind, byte power = 200, byte combo = 1) =>
            ModuleMessageManager.Receive(typeof(DapUpHitMessage), NetSerializer.Write(new DapUpHitData { position = at, kind = kind, power = power, combo = combo }));

        [Fact]
        public void RemoteHitsNearAnotherWithinASecondAreDroppedButBadDapsAreNot()
        {
            using Session s = new Session();
            Vector3 there = new Vector3(3f, 1f, 3f);
            Receive(there, 0);
            // A second hit 0.5 m away in the same second plays no sound of its own.
            Receive(there + Vector3.right * 0.5f, 2);
            Assert.Single(s.Sounds());
            // A kind 7 message at the same spot still plays, so the drop does not apply to it.
            Receive(there, 7);
            Assert.Contains("DapUp_sad_trumpet", s.Sounds());
            s.Run(1f);
            Receive(there, 2);
            Assert.Contains(s.Sounds(), n => n.StartsWith("DapUp_fist"));
        }

        [Fact]
        public void DummyMessagesAtMostOnceASecond()
        {
            using Session s = new Session();
            Receive(new Vector3(0f, 1.7f, 2f), 9, 128, 1);
            Assert.Single(Session.Named("DapUpDummy"));
            // Kind 10 with zeroed fields removes the dummy after one frame.
            Receive(Vector3.zero, 10, 0, 0);
            s.Frames(1);
            Assert.Empty(Session.Named("DapUpDummy"));
            // A second kind 9 message inside the same second is ignored.
            Receive(new Vector3(0f, 1.7f, 2f), 9, 128, 1);
            Assert.Empty(Session.Named("DapUpDummy"));
            s.Run(1f);
            Receive(new Vector3(0f, 1.7f, 2f), 9, 128, 1);
            Assert.Single(Session.Named("DapUpDummy"));
        }

        [Theory]
        // Already at version 3: the dice stay off, the last step still runs.
        [InlineData("PrefsVersion = 3\nRollEffect = 0\nTouchRangeCm = 10\nMinSwingSpeedTenths = 12", "TouchRangeCm = 16\nMinSwingSpeedTenths = 15\nPrefsVersion = 4")]
        // At version 4 every value stays.
        [InlineData("PrefsVersion = 4\nRollEffect = 0\nTouchRangeCm = 20\nMinSwingSpeedTenths = 12", "TouchRangeCm = 20\nMinSwingSpeedTenths = 12\nPrefsVersion = 4")]
        public void PreferenceMigrationsRunOnlyOnce(string file, string after)
        {
            using Session s = new Session(load: false);
            // The file is written before Load, so the migrations run on it.
            File.WriteAllText(s.PrefsFile, "[DapUp]\n" + file + "\n");
            s.Load();
            // In both cases RollEffect stays at 0.
            Assert.Contains("RollEffect = 0", s.Prefs);
            foreach (string line in after.Split('\n')) Assert.Contains(line, s.Prefs);
        }

        [Fact]
        public void AboutTapsMoreThanThreeSecondsApartStartTheCountAgain()
        {
            using Session s = new Session();
            BoneLib.BoneMenu.Element about = s.Menu("Advanced").Find("About DapUp v1.5.0");
            for (int i = 0; i < 6; i++) { about.Press(); s.Run(1f); }
            // The last press is now 3.5 s in the past, so the count starts again.
            s.Run(2.5f);
            for (int i = 0; i < 6; i++) { about.Press(); s.Run(1f); }
            Assert.DoesNotContain("Secret found!", s.Log);
            // The seventh press in a row with no gap over 3 s finds the secret.
            about.Press();
            Assert.Contains("Secret found!", s.Log);
        }

        [Fact]
        public void RollNeedsThreeShakesWithoutAPauseAndAReleaseInTheZone()
        {
            using Session s = new Session(other: false);
            // Two shakes, a pause of a second, two more: the count started again.
            s.Shake(3);
            // A one-second pause resets the shake count.
            s.Run(1f);
            s.Strokes(2);
            s.Release(new Vector3(0.15f, 1.35f, 0.6f));
            Assert.Empty(s.Sounds());

            // Shaken, then opened above the head: no throw, and the next throw needs a fresh shake.
            s.Shake(4);
            // A release at 2.1 m height is above the head and outside the zone.
            s.Release(new Vector3(0.15f, 2.1f, 0.6f));
            Assert.Empty(s.Sounds());
            Session.Curl(s.Me, 1f);
            s.MyRight.position = new Vector3(0.15f, 1.3f, 0.35f);
            s.Frames(1);
            // A release in the zone without a new shake plays nothing.
            s.Release(new Vector3(0.15f, 1.35f, 0.6f));
            Assert.Empty(s.Sounds());
        }
    }
}
