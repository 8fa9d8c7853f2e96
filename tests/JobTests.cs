/*
 * Exercises the DapUp mod end to end through a Session helper. Each test builds a Session,
 * optionally from preference lines, a random seed and whether a second player exists, then moves
 * hands and heads, advances frames or seconds, and presses BoneMenu elements. Results are read
 * back from the log text, the saved preferences text, the names of playing sounds, spawned effect
 * pieces, haptic counters and the stub LabFusion relay. Timing checks bracket an event between two
 * run lengths, and repeat checks count log lines rather than only testing that a line is present.
 * The multiplayer tests set NetworkInfo.HasServer and read or clear MessageRelay.Sent, both of
 * which are static in the stub.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using UnityEngine;
using Xunit;

namespace DapUp.Tests
{
    /// <summary>One short test for each job in shared/JOBS.md, numbered as there.</summary>
    public class JobTests
    {
        [Fact]
        public void Job01_LoadLogsWritesMigratedPreferencesAndBuildsTheMenu()
        {
            using Session s = new Session();
            // Both start lines must be in the log: the Fusion line shows the LabFusion stub module
            // was found, and the loaded line reports a sound count of 17.
            Assert.Contains("[DapUp] Fusion sync ready.", s.Log);
            Assert.Contains("[DapUp] DapUp loaded (17 sounds). Go give somebody a high five.", s.Log);
            // The saved preferences must contain the "[DapUp]" section header on a line of its
            // own, followed by values migrated to the version 4 layout.
            Assert.Contains("[DapUp]\n", s.Prefs);
            foreach (string line in new[] { "TouchRangeCm = 16", "MinSwingSpeedTenths = 15", "RollEffect = 2", "PrefsVersion = 4" })
                Assert.Contains(line, s.Prefs);
            // The root menu must list exactly these five subpages, in this order, with no Secrets
            // page while secrets are still locked.
            Assert.Equal(new[] { "Colors", "Features", "Feel", "Advanced", "Test Effects" }, s.Menu().Pages.Select(p => p.Name));
        }

        [Fact]
        public void Job01_WithoutLabFusionTheStartStillLoads()
        {
            // The run happens in a fresh temp directory, so the separate process writes its
            // preferences there instead of reusing state from other tests, and the directory is
            // deleted afterwards.
            string dir = Directory.CreateTempSubdirectory("dapup-start-").FullName;
            // This runs example.dll as its own dotnet process with --no-fusion 1, so the mod
            // starts without the LabFusion stub, and only its standard output is checked.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(System.AppContext.BaseDirectory, "example.dll")}\" --no-fusion 1")
            { WorkingDirectory = dir, RedirectStandardOutput = true };
            using Process p = Process.Start(start);
            string output = p.StandardOutput.ReadToEnd();
            // ReadToEnd has already drained the output, so waiting here only makes sure the
            // process has exited before its directory is deleted.
            p.WaitForExit();
            Directory.Delete(dir, true);
            Assert.Contains("[DapUp] Fusion not found, multiplayer sync is off (everything else works).", output);
            Assert.Contains("DapUp loaded (17 sounds)", output);
        }
    
        [Fact]
        public void Job02_HighFive()
        {
            using Session s = new Session();
            s.Meet();
            // A plain meeting at default height must give combo x1; the power is matched as any
            // whole percent.
            Assert.Matches(@"\[DapUp\] HIGH FIVE! \(power \d+%, combo x1\)", s.Log);
            Assert.Contains(s.Sounds(), n => n.StartsWith("DapUp_clap"));
            Assert.NotEmpty(s.Pieces());
            // One hit gives exactly one haptic tap on the right controller.
            Assert.Equal(1, s.Me.physicsRig.rightHand.Controller.haptor.Taps);
            // The glow follows the hand.
            s.MyRight.position = new Vector3(0.5f, 1.2f, 0.2f);
            s.Frames(1);
            // After one frame, at least one piece must sit within 1 mm of the hand's new position,
            // so the glow is moved every frame rather than left where it spawned.
            Assert.Contains(s.Pieces(), p => (p.position - s.MyRight.position).magnitude < 0.001f);
        }
    
        [Fact]
        public void Job03_DapAndTheRareMegaDap()
        {
            using (Session s = new Session())
            {
                // Meeting at 1.2 m instead of the default height turns the same contact into a
                // dap.
                s.Meet(height: 1.2f);
                Assert.Matches(@"\] DAP! \(power \d+%, combo x1\)", s.Log);
                Assert.Contains(s.Sounds(), n => n.StartsWith("DapUp_dap"));
            }
            // With this seed the first roll comes up under 1 in 250.
            using (Session s = new Session("PerfectTiming = false", seed: 146))
            {
                s.Meet(height: 1.2f);
                // A mega dap always reports power 100% and plays the boom sound.
                Assert.Contains("] MEGA DAP!!! (power 100%, combo x1)", s.Log);
                Assert.Contains("DapUp_boom", s.Sounds());
            }
        }

        [Fact]
        public void Job04_FistBumpNeedsClosedHands()
        {
            using Session s = new Session();
            // With yaw 0 and open hands the meeting must not count as a bump; the count of "BUMP"
            // log lines stays 0.
            s.Meet(height: 1.2f, theirYaw: 0f);
            Assert.Equal(0, s.Count("BUMP"));
            // Curl value 1 closes each hand fully; both players must be curled before the same
            // meeting at yaw 0 gives a fist bump.
            Session.Curl(s.Me, 1f);
            Session.Curl(s.Other, 1f);
            s.Meet(height: 1.2f, theirYaw: 0f);
            Assert.Matches(@"\] FIST BUMP! \(power \d+%, combo x1\)", s.Log);
            Assert.Contains(s.Sounds(), n => n.StartsWith("DapUp_fist"));
        }

        [Fact]
        public void Job05_PerfectHitAndCombo()
        {
            // With this seed the first roll comes up under 1 in 15.
            using Session s = new Session(seed: 14);
            s.Meet();
            Assert.Matches(@"HIGH FIVE! PERFECT! \(power \d+%, combo x1\)", s.Log);
            // A perfect hit plays two clap sounds instead of one.
            Assert.Equal(2, s.Sounds().Count(n => n.StartsWith("DapUp_clap")));
            // The 1.2 s pause keeps the second meeting within the combo window, so the counter
            // reaches x2.
            s.Run(1.2f);
            s.Meet();
            Assert.Contains("combo x2)", s.Log);
        }

        [Fact]
        public void Job06_SelfClap()
        {
            using Session s = new Session(other: false);
            void Clap()
            {
                // The hands start 50 cm apart, settle for a frame, then close to 16 cm apart over
                // 10 frames at the same height and depth.
                s.MyLeft.position = new Vector3(-0.25f, 1.3f, 0.35f);
                s.MyRight.position = new Vector3(0.25f, 1.3f, 0.35f);
                s.Frames(1);
                s.Move(10, (s.MyLeft, new Vector3(-0.08f, 1.3f, 0.35f)), (s.MyRight, new Vector3(0.08f, 1.3f, 0.35f)));
            }
            Clap();
            Assert.Contains(s.Sounds(), n => n.StartsWith("DapUp_clap"));
            Assert.NotEmpty(s.Pieces());
            // A self clap taps each controller once, unlike a high five, which taps only the hand
            // that made contact.
            Assert.Equal(1, s.Me.physicsRig.leftHand.Controller.haptor.Taps);
            Assert.Equal(1, s.Me.physicsRig.rightHand.Controller.haptor.Taps);
            // Pressing the bool toggles self clapping off; the 2 s run lets the first clap's
            // output pass before the second clap is checked for silence.
            s.Menu("Features").Find("Clap Your Own Hands").Press();
            s.Run(2f);
            Clap();
            Assert.Empty(s.Sounds());
        }

        [Fact]
        public void Job07_DiceRollWaterAndOff()
        {
            using Session s = new Session(other: false);
            // Shaking four times and then releasing at this point is the dice gesture.
            s.Shake(4);
            s.Release(new Vector3(0.15f, 1.35f, 0.6f));
            Assert.Contains("DapUp_dice", s.Sounds());
            // Dice are told apart from other pieces only by a 384-pixel-wide main texture; exactly
            // two are expected.
            Transform[] dice = s.Pieces().Where(p => p.GetComponent<MeshRenderer>().material.mainTexture is Texture2D t && t.width == 384).ToArray();
            Assert.Equal(2, dice.Length);
            // They fall, settle on the floor, and each shows its face number above it for a while.
            HashSet<Transform> labels = new HashSet<Transform>();
            // 240 frames give the dice time to fall, land and show their labels; labels are
            // gathered across all frames because each one shows only for a while.
            for (int i = 0; i < 240; i++)
            {
                s.Frames(1);
                // Labels are the pieces whose texture is 28 pixels wide; the HashSet keeps each
                // label only once even though it is seen in many frames.
                labels.UnionWith(s.Pieces().Where(p => p.GetComponent<MeshRenderer>().material.mainTexture is Texture2D t && t.width == 28));
            }
            // Settled dice must rest between 0 and 10 cm above the floor.
            Assert.All(dice, d => Assert.InRange(d.position.y, 0f, 0.1f));
            Assert.Equal(2, labels.Count);

            s.Run(2f);
            Page features = s.Menu("Features");
            // The first press turns dice off, since the same gesture then makes neither sound nor
            // pieces.
            features.Find("Dice Roll Shoots").Press();
            s.Shake(4);
            s.Release(new Vector3(0.15f, 1.35f, 0.6f));
            Assert.Empty(s.Sounds());
            Assert.Empty(s.Pieces());

            // A second press moves the option on to water, which plays its own sound and sprays
            // more than 50 pieces.
            features.Find("Dice Roll Shoots").Press();
            s.Shake(4);
            s.Release(new Vector3(0.15f, 1.35f, 0.6f));
            Assert.Contains("DapUp_water", s.Sounds());
            Assert.True(s.Pieces().Count > 50);
        }

        [Fact]
        public void Job08_NearMissIsABadDap()
        {
            using Session s = new Session("SecretBadDap = true");
            // Hands passing 25 cm apart count as a near miss, which needs SecretBadDap to be set.
            s.PassBy(0.25f);
            Assert.Equal(1, s.Count("[DapUp] BAD DAP..."));
            Assert.Contains("DapUp_sad_trumpet", s.Sounds());
            // The sniper sound must not play within 2.8 s of the bad dap, but must have played by
            // 3.0 s.
            s.Run(2.8f);
            Assert.DoesNotContain("DapUp_sniper", s.Sounds());
            s.Run(0.2f);
            Assert.Contains("DapUp_sniper", s.Sounds());
            Assert.NotEmpty(s.Pieces());
            // The follow-up kills the local player exactly once, counted by the health stub's
            // Deaths.
            Assert.Equal(1, ((Il2CppSLZ.Marrow.Player_Health)s.Me.health).Deaths);
        }

        [Fact]
        public void Job09_AboutPressedSevenTimesUnlocksSecrets()
        {
            using Session s = new Session();
            Element about = s.Menu("Advanced").Find("About DapUp v1.5.0");
            // Six presses, each followed by a 2.5 s wait, must not unlock anything, so a gap of
            // that length does not break the count.
            for (int i = 0; i < 6; i++) { about.Press(); s.Run(2.5f); }
            Assert.DoesNotContain("Secret found!", s.Log);
            about.Press();
            // The seventh press unlocks at once: a notification, a saved flag, and a Secrets page
            // added as the last root page.
            Assert.Contains("[Notification] DapUp: Secret found!", s.Log);
            Assert.Contains("SecretsUnlocked = true", s.Prefs);
            Assert.Equal("Secrets", s.Menu().Pages.Last().Name);
        }

        [Fact]
        public void Job10_SecretGestures()
        {
            using Session s = new Session("SecretsUnlocked = true\nSecretKiss = true\nSecretRomance = true\nSecretSixSeven = true");
            // A kiss: heads within 40 cm for 0.4 s.
            Transform theirHead = s.Other.physicsRig.m_head;
            // The other head is placed 25 cm in front of the local head, within the 40 cm range,
            // and held for 0.5 s, longer than the 0.4 s needed.
            theirHead.position = new Vector3(0f, 1.7f, 0.25f);
            s.Run(0.5f);
            Assert.Contains(s.Sounds(), n => n.StartsWith("DapUp_kiss"));
            Assert.NotEmpty(s.Pieces());
            // Setting the local position back moves the head out of range, so the kiss ends before
            // the next gesture.
            theirHead.localPosition = new Vector3(0f, 1.7f, 0f);
            s.Run(2f);

            // A blown kiss: from the lips outward.
            s.MyRight.position = new Vector3(0f, 1.6f, 0.1f);
            s.Frames(2);
            // The hand starts near the lips and travels 40 cm forward over 8 frames.
            s.Move(8, (s.MyRight, new Vector3(0f, 1.55f, 0.5f)));
            Assert.Contains(s.Sounds(), n => n.StartsWith("DapUp_kiss"));
            s.Run(2f);

            // 6 7: the hands swing up and down in turn, four times.
            s.MyLeft.position = new Vector3(-0.2f, 1.3f, 0.3f);
            s.MyRight.position = new Vector3(0.2f, 1.3f, 0.3f);
            s.Frames(1);
            // Even passes raise the left hand and lower the right by 15 cm; odd passes reverse it,
            // which gives four alternating swings.
            for (int i = 0; i < 4; i++)
            {
                float up = i % 2 == 0 ? 0.15f : -0.15f;
                s.Move(8, (s.MyLeft, s.MyLeft.position + Vector3.up * up), (s.MyRight, s.MyRight.position - Vector3.up * up));
            }
            Assert.Contains("DapUp_sixseven", s.Sounds());

            // Romantic music while holding the other player near the pelvis.
            s.MyLeft.position = new Vector3(0f, 1.2f, 0.75f);
            // Grabbing is faked by setting the left hand's attached object to the other player's
            // pelvis.
            s.Me.physicsRig.leftHand.m_CurrentAttachedGO = s.Other.physicsRig.m_pelvis.gameObject;
            s.Run(0.5f);
            // Exactly one DapUpRomance object must exist, with a looping AudioSource that is
            // playing the romance clip.
            AudioSource music = Assert.Single(Session.Named("DapUpRomance")).GetComponent<AudioSource>();
            Assert.True(music.loop && music.isPlaying);
            Assert.Equal("DapUp_romance", music.clip.name);
            s.Me.physicsRig.leftHand.m_CurrentAttachedGO = null;
            // One frame after letting go, the music object must already be gone.
            s.Frames(1);
            Assert.Empty(Session.Named("DapUpRomance"));
        }

        [Fact]
        public void Job11_TestDummy()
        {
            using Session s = new Session("SecretsUnlocked = true", other: false);
            // The Test Dummies page sits inside Secrets, which the preference line has already
            // unlocked.
            Page dummies = s.Menu("Secrets", "Test Dummies");
            dummies.Find("High Five").Press();
            Transform dummy = Assert.Single(Session.Named("DapUpDummy"));
            // A high-five dummy is placed 0.95 m forward, checked to three decimals.
            Assert.Equal(0.95f, dummy.position.z, 3);
            s.MyRight.position = new Vector3(0.1f, 1.7f, 0.1f);
            s.Frames(2);
            // The right hand moves 23 cm forward at head height over 6 frames to reach the dummy.
            s.Move(6, (s.MyRight, new Vector3(0.1f, 1.7f, 0.33f)));
            Assert.Contains("] HIGH FIVE!", s.Log);
            dummies.Find("Remove Dummy").Press();
            s.Frames(1);
            Assert.Empty(Session.Named("DapUpDummy"));
        }

        [Fact]
        public void Job12_MultiplayerSync()
        {
            using Session s = new Session();
            s.Meet();
            // With HasServer still false, a hit sends no network message.
            Assert.Empty(MessageRelay.Sent);

            // Once a server exists, the 1.2 s wait keeps the next hit in the combo window, so the
            // sent message carries combo 2.
            NetworkInfo.HasServer = true;
            s.Run(1.2f);
            s.Meet();
            (System.Type handler, MessageRoute route, byte[] bytes) = Assert.Single(MessageRelay.Sent);
            Assert.Equal(typeof(DapUpHitMessage), handler);
            Assert.Same(CommonMessageRoutes.ReliableToOtherClients, route);
            // 16 bytes fits the stub serializer's sizes: a Vector3 at 12 bytes, plus kind, power,
            // combo and perfect at one byte each.
            Assert.Equal(16, bytes.Length);
            DapUpHitData sent = NetSerializer.Read<DapUpHitData>(bytes);
            Assert.Equal(0, sent.kind);
            Assert.Equal(2, sent.combo);
            Assert.False(sent.perfect);
            Assert.InRange((sent.position - s.MyRight.position).magnitude, 0f, 0.05f);
            int percent = int.Parse(System.Text.RegularExpressions.Regex.Match(s.Log, @"power (\d+)%, combo x2").Groups[1].Value);
            // Power is sent as a byte from 0 to 255; dividing by 2.55 gives the logged percent,
            // for example 255 gives 100, and the two may differ by less than 1.
            Assert.True(System.Math.Abs(sent.power / 2.55f - percent) < 1f);

            // Another player's dap over there plays here, once.
            byte[] dap = NetSerializer.Write(new DapUpHitData { position = new Vector3(3f, 1f, 3f), kind = 1, power = 200, combo = 1 });
            // The stub hands these bytes to the registered DapUpHitMessage handler as if another
            // player had sent them; kind 1 is expected to play a dap sound at x = 3.
            ModuleMessageManager.Receive(typeof(DapUpHitMessage), dap);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => a.transform.position.x == 3f && a.clip.name.StartsWith("DapUp_dap"));
            // Receiving the identical bytes a second time must not add a second source at x = 3.
            ModuleMessageManager.Receive(typeof(DapUpHitMessage), dap);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => a.transform.position.x == 3f);

            // Sync off: nothing sent, nothing received.
            s.Menu("Features").Find("Multiplayer Sync").Press();
            MessageRelay.Sent.Clear();
            s.Run(2f);
            s.Meet();
            Assert.Empty(MessageRelay.Sent);
            // With sync off, incoming bytes play nothing either, not only outgoing ones.
            ModuleMessageManager.Receive(typeof(DapUpHitMessage), dap);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => a.transform.position.x == 3f);
        }

        [Fact]
        public void Job13_EveryControlSavesAndTheModFollows()
        {
            using Session s = new Session();
            // Every non-button control on the root page and four subpages is pressed once if it is
            // a bool or enum, and increased once otherwise; each change must alter the saved text.
            foreach (Page page in new[] { s.Menu(), s.Menu("Colors"), s.Menu("Features"), s.Menu("Feel"), s.Menu("Advanced") })
                foreach (Element e in page.Elements.Where(e => !(e is FunctionElement)))
                {
                    string before = s.Prefs;
                    if (e is BoolElement || e is EnumElement) e.Press(); else e.Increase();
                    Assert.NotEqual(before, s.Prefs);
                }
            // One increase takes TouchRangeCm from its default of 16, seen in the first test, to
            // 18; Volume ends at 0.9.
            Assert.Contains("Volume = 0.9", s.Prefs);
            Assert.Contains("TouchRangeCm = 18", s.Prefs);

            // Enabled is now off: no detection.
            s.Meet();
            Assert.Equal(0, s.Count("HIGH FIVE"));
            s.Menu().Find("Enabled").Press();
            s.Meet();
            // Sound and effects are off, speed scaling too, and the debug log is on.
            Assert.Contains("] HIGH FIVE! (power 50%, combo x1)", s.Log);
            Assert.Contains("[DapUp] [debug] ", s.Log);
            Assert.Empty(s.Sounds());
            Assert.Empty(s.Pieces());
        }

        [Fact]
        public void Job14_TestEffectsPlayLocally()
        {
            using Session s = new Session("SecretsUnlocked = true");
            // A server is present, yet test effects must still send nothing, as the final empty
            // Sent check shows.
            NetworkInfo.HasServer = true;
            foreach (Element button in s.Menu("Test Effects").Elements.OfType<FunctionElement>())
            {
                int sounds = s.Sounds().Count;
                button.Press();
                // Each Test Effects button must add at least one sound; the button name is the
                // failure message.
                Assert.True(s.Sounds().Count > sounds, button.Name);
            }
            Assert.NotEmpty(s.Pieces());
            Page secrets = s.Menu("Secrets", "Test Secrets");
            secrets.Find("Romantic Music (5 s)").Press();
            Assert.Single(Session.Named("DapUpRomance"));
            // The 5 s romance test keeps its music object at 4.9 s and removes it by 5.2 s.
            s.Run(4.9f);
            Assert.Single(Session.Named("DapUpRomance"));
            s.Run(0.3f);
            Assert.Empty(Session.Named("DapUpRomance"));
            secrets.Find("6 7").Press();
            Assert.Contains("DapUp_sixseven", s.Sounds());
            secrets.Find("Blown Kiss").Press();
            Assert.Contains(s.Sounds(), n => n.StartsWith("DapUp_kiss"));
            Assert.Empty(MessageRelay.Sent);
        }

        [Fact]
        public void Job15_ShockwaveHitStopAndPowerHaptics()
        {
            using Session s = new Session("ShockwavePush = true\nHitStop = true");
            // The crate is a loose rigidbody beside the meeting point, used to see the shockwave
            // push.
            GameObject crate = new GameObject("Crate");
            crate.transform.position = new Vector3(0.6f, 1.6f, 0.4f);
            crate.AddComponent<Collider>();
            Rigidbody box = crate.AddComponent<Rigidbody>();
            // A 6-frame approach is fast enough for power 100%.
            s.Meet(frames: 6);
            Assert.Contains("(power 100%", s.Log);
            Assert.True(box.velocity.x > 0f);
            // The other player's pelvis must not be pushed; only loose objects move.
            Assert.Equal(Vector3.zero, s.Other.physicsRig.m_pelvis.GetComponent<Rigidbody>().velocity);
            // Hit stop slows time to 0.15 and restores 1 within 8 frames.
            Assert.Equal(0.15f, Time.timeScale);
            Il2CppSLZ.Marrow.Haptor haptor = s.Me.physicsRig.rightHand.Controller.haptor;
            // A full-power hit taps at amplitude 0.8, and the haptor's own tap amplitude is back
            // at 0.5 after 0.4 s.
            Assert.Equal(0.8f, haptor.LastTapAmplitude, 3);
            s.Frames(8);
            Assert.Equal(1f, Time.timeScale);
            s.Run(0.4f);
            Assert.Equal(0.5f, haptor.hap_tap_amplitude);
        }

        [Fact]
        public void Job16_NoticesAndUpkeep()
        {
            using Session s = new Session();
            // A rig whose hand is missing makes detection fail.
            s.Me.physicsRig.leftHand = null;
            s.Menu("Test Effects").Find("High Five").Press();
            Dictionary<Transform, Vector3> scales = s.Pieces().ToDictionary(p => p, p => p.localScale);
            Color color = s.Menu("Colors").Color;
            s.Frames(12);
            // Over 12 frames at least one piece must change its scale, and the Colors page color
            // must change too.
            Assert.Contains(scales, p => p.Key.localScale != p.Value);
            Assert.NotEqual(color, s.Menu("Colors").Color);
            // After 2 s all effect pieces are gone.
            s.Run(2f);
            Assert.Empty(s.Pieces());

            // The problem notice must not appear within 17.5 s more, must appear by 18.5 s, naming
            // detection, and appears only once.
            s.Run(17.5f);
            Assert.Equal(0, s.Count("[Notification] DapUp problem"));
            s.Run(1f);
            Assert.Equal(1, s.Count("[Notification] DapUp problem: detection: "));
            s.Run(4f);
            // The "DapUp is on" notice comes between 4 and 14 s after that, and the problem notice
            // is still not repeated.
            Assert.Equal(0, s.Count("[Notification] DapUp: DapUp is on."));
            s.Run(10f);
            Assert.Equal(1, s.Count("[Notification] DapUp: DapUp is on."));
            Assert.Equal(1, s.Count("[Notification] DapUp problem"));
        }
    }
}
