/*
 * Detects hand-to-hand gestures between the local player's rig and every other rig, plus a few
 * solo and secret gestures, and answers them with sound, camera-facing particle effects,
 * controller haptics and optional physics and time-scale effects. OnUpdate runs three passes each
 * frame: UpdateFx animates the shared static effect list, UpdateTimers runs delayed actions,
 * restores haptics and time scale and shows notices, and Detect, only while enabled, scans rigs,
 * derives hand velocities from frame-to-frame positions and runs each gesture test. Detected hits
 * go through OnHit or straight into DoHitFx, which picks clips and spawns effects, and are
 * broadcast through DapUpNetwork as a position plus four bytes. Remote hits come back through
 * OnRemoteHit into the same DoHitFx. The preference entries created in OnInitializeMelon are read
 * by nearly every path, so that method has to run first.
 */
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Player = BoneLib.Player;

namespace DapUp
{
    /// <summary>
    /// Almost all state lives in instance fields. The effect list, generated textures, materials
    /// and meshes are static and shared by every effect.
    /// </summary>
    public class DapUpMod : MelonMod
    {
        /// <summary>
        /// Assigned in OnInitializeMelon. OnRemoteHit reads it through a null-conditional, so
        /// messages that arrive before that are ignored.
        /// </summary>
        public static DapUpMod Instance { get; private set; }

        /// <summary>
        /// TestPair compares the dot product of the two palms' forward vectors with this value.
        /// Below -0.55 the palms point roughly at each other, more than about 123 degrees apart,
        /// which is read as a high five or dap.
        /// </summary>
        const float PalmFacingDot = -0.55f;
        /// <summary>
        /// A dot product above 0.65 means both hands point the same way, within about 49 degrees of
        /// each other. That is the fist bump case, where knuckles meet.
        /// </summary>
        const float FistBumpDot = 0.65f;
        /// <summary>
        /// Seconds that must pass after a counted hit with a given player before TestPair counts
        /// another hit with that player. Every hand pairing with that player shares this gate.
        /// </summary>
        const float Cooldown = 1.0f;
        /// <summary>
        /// TestPair calls a non-fist hit a high five when the local hand is higher than head height
        /// minus 0.25 m. Any lower hit is a dap.
        /// </summary>
        const float HighFiveHeight = 0.25f;
        /// <summary>
        /// OnHit adds to a combo when the next hit with the same player id comes within 4 s of the
        /// previous one.
        /// </summary>
        const float ComboWindow = 4.0f;
        // Hit kinds, also sent over the network as a byte.
        const int KindHighFive = 0, KindDap = 1, KindBump = 2, KindClap = 3, KindKiss = 4, KindBlow = 5, KindMega = 6, KindBad = 7, KindSix = 8, KindDummy = 9, KindDummyOff = 10;

        const float MegaDapChance = 0.004f; // ~1 in 250

        /// <summary>
        /// Preferences store speeds in tenths of a metre per second. The migrated default of 15
        /// gives 1.5 m/s.
        /// </summary>
        float MinClosingSpeed => _minSpeed.Value / 10f;
        /// <summary>
        /// Keeps the full-power speed at least 0.5 m/s above the minimum, so the power divisor in
        /// TestPair never reaches zero. With min 15 and full 50 this gives 5.0 m/s. With min 15 and
        /// full 16 it gives max(16, 20) / 10 = 2.0 m/s.
        /// </summary>
        float MaxPowerSpeed => Mathf.Max(_fullSpeed.Value, _minSpeed.Value + 5) / 10f;
        /// <summary>
        /// Read by TestPair after a hit has passed every other check.
        /// </summary>
        const float PerfectChance = 1f / 15f;

        /// <summary>
        /// Last frame's palm positions. Detect subtracts them to get local hand velocity and
        /// re-seeds them whenever the local rig changes.
        /// </summary>
        Vector3 _prevLeft, _prevRight;
        /// <summary>
        /// Time of the last counted hit or bad dap for each player id. TestPair uses it for
        /// Cooldown, and TrackNearMiss uses it to ignore near misses within 1.5 s of a real hit.
        /// </summary>
        readonly Dictionary<int, float> _lastClap = new Dictionary<int, float>();
        /// <summary>
        /// Previous positions of other players' hands and of the dummy hand, keyed by player id and
        /// left or right. RemoteVelocity builds velocities from them.
        /// </summary>
        readonly Dictionary<(int, bool), Vector3> _prevRemote = new Dictionary<(int, bool), Vector3>();
        /// <summary>
        /// Lets Detect notice a respawn or rig swap. Self-clap and roll haptics also use it as the
        /// local rig.
        /// </summary>
        RigManager _lastLocalRig;
        /// <summary>
        /// Refreshed every 0.5 s in Detect. Entries can be destroyed between scans, which is why
        /// every use checks for null.
        /// </summary>
        RigManager[] _rigs = new RigManager[0];
        /// <summary>
        /// Next allowed times for the various throttled log lines and the rig scan.
        /// </summary>
        float _nextRigScan, _nextDebugLog, _nextStatusLog, _nextErrorLog;
        /// <summary>
        /// Set once the first camera appears and the base effect materials have been built.
        /// </summary>
        bool _warmed;

        MelonPreferences_Category _prefs;
        MelonPreferences_Entry<bool> _enabled, _soundOn, _vfxOn, _hapticsOn, _debug, _speedScale, _selfClapOn, _kissOn, _secretsOn, _badDapOn, _romanceOn, _sixSevenOn, _hapticScale, _perfectOn, _comboOn, _glowOn, _syncOn, _pushOn, _hitStopOn, _firstRunDone;
        MelonPreferences_Entry<float> _volume;
        /// <summary>
        /// The color entries hold ColorChoice indices and the roll entry holds a RollChoice index.
        /// Both are stored as ints and cast back when the menu or ResolveColor reads them.
        /// </summary>
        MelonPreferences_Entry<int> _vfxIntensity, _touchCm, _minSpeed, _fullSpeed, _colHigh, _colDap, _colBump, _colClap, _rollMode, _prefsVersion;
        /// <summary>
        /// Stored preference values are these enum positions, so reordering members would change
        /// the color of saved settings.
        /// </summary>
        public enum ColorChoice { Blue, Cyan, Green, Yellow, Orange, Red, Pink, Purple, White, Rainbow }
        public enum RollChoice { Off, Water, Dice }
        /// <summary>
        /// Power used by the Test Effects buttons, 0 to 1, set from the menu slider in steps of
        /// 0.25.
        /// </summary>
        float _testPower = 0.5f;

        /// <summary>
        /// Maps a stored ColorChoice index to a Color. White and any out-of-range index fall to the
        /// default white. Rainbow draws a new random hue on every call, so each effect or menu item
        /// built with it gets its own color.
        /// </summary>
        static Color ResolveColor(int index)
        {
            switch ((ColorChoice)index)
            {
                case ColorChoice.Blue: return new Color(0.25f, 0.6f, 1f);
                case ColorChoice.Cyan: return new Color(0.2f, 0.9f, 1f);
                case ColorChoice.Green: return new Color(0.3f, 1f, 0.4f);
                case ColorChoice.Yellow: return new Color(1f, 0.9f, 0.15f);
                case ColorChoice.Orange: return new Color(1f, 0.55f, 0.1f);
                case ColorChoice.Red: return new Color(1f, 0.25f, 0.25f);
                case ColorChoice.Pink: return new Color(1f, 0.45f, 0.8f);
                case ColorChoice.Purple: return new Color(0.65f, 0.35f, 1f);
                case ColorChoice.Rainbow: return Color.HSVToRGB(UnityEngine.Random.value, 0.75f, 1f);
                default: return Color.white;
            }
        }

        /// <summary>
        /// High five, dap and clap each have their own color setting. Every other kind, including
        /// mega dap, kiss and fist bump, uses the fist bump color.
        /// </summary>
        Color KindColor(int kind) => ResolveColor(kind == KindHighFive ? _colHigh.Value : kind == KindDap ? _colDap.Value : kind == KindClap ? _colClap.Value : _colBump.Value);

        /// <summary>
        /// Runs once at load. It creates preferences first because the clip loading, menu and
        /// network setup that follow all read them.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Instance = this;

            _prefs = MelonPreferences.CreateCategory("DapUp");
            _enabled = _prefs.CreateEntry("Enabled", true);
            _soundOn = _prefs.CreateEntry("SoundEnabled", true);
            _volume = _prefs.CreateEntry("Volume", 0.8f);
            _vfxOn = _prefs.CreateEntry("VfxEnabled", true);
            _vfxIntensity = _prefs.CreateEntry("VfxIntensity", 2);
            _hapticsOn = _prefs.CreateEntry("HapticsEnabled", true);
            _touchCm = _prefs.CreateEntry("TouchRangeCm", 14);
            _debug = _prefs.CreateEntry("Debug", false);
            _speedScale = _prefs.CreateEntry("SpeedScaling", true);
            _minSpeed = _prefs.CreateEntry("MinSwingSpeedTenths", 10);
            _fullSpeed = _prefs.CreateEntry("FullPowerSpeedTenths", 50);
            _prefsVersion = _prefs.CreateEntry("PrefsVersion", 0);
            _selfClapOn = _prefs.CreateEntry("SelfClap", true);
            _kissOn = _prefs.CreateEntry("SecretKiss", false);
            _secretsOn = _prefs.CreateEntry("SecretsUnlocked", false);
            _badDapOn = _prefs.CreateEntry("SecretBadDap", false);
            _romanceOn = _prefs.CreateEntry("SecretRomance", false);
            _sixSevenOn = _prefs.CreateEntry("SecretSixSeven", false);
            _hapticScale = _prefs.CreateEntry("PowerHaptics", true);
            _perfectOn = _prefs.CreateEntry("PerfectTiming", true);
            _comboOn = _prefs.CreateEntry("ComboCounter", true);
            _glowOn = _prefs.CreateEntry("HandGlow", true);
            _syncOn = _prefs.CreateEntry("MultiplayerSync", true);
            _pushOn = _prefs.CreateEntry("ShockwavePush", false);
            _hitStopOn = _prefs.CreateEntry("HitStop", false);
            _firstRunDone = _prefs.CreateEntry("FirstRunShown", false);
            _colHigh = _prefs.CreateEntry("ColorHighFive", (int)ColorChoice.Blue);
            _colDap = _prefs.CreateEntry("ColorDap", (int)ColorChoice.Yellow);
            _colBump = _prefs.CreateEntry("ColorFistBump", (int)ColorChoice.White);
            _colClap = _prefs.CreateEntry("ColorClap", (int)ColorChoice.White);
            _rollMode = _prefs.CreateEntry("RollEffect", (int)RollChoice.Dice);
            // Upgrades older saved preferences step by step. A fresh config starts at version 0
            // and passes all three steps, ending with touch range 16 cm, min speed 15, dice rolls
            // and version 4. A config already at 3 only takes the last step.
            if (_prefsVersion.Value < 2) { _touchCm.Value = 18; _prefsVersion.Value = 2; _prefs.SaveToFile(false); }
            if (_prefsVersion.Value < 3) { _rollMode.Value = (int)RollChoice.Dice; _prefsVersion.Value = 3; _prefs.SaveToFile(false); }
            if (_prefsVersion.Value < 4) { _minSpeed.Value = 15; _touchCm.Value = 16; _prefsVersion.Value = 4; _prefs.SaveToFile(false); }

            // Each list is filled from embedded WAV resources. LoadClips also remembers the names
            // so PlayFrom can reload a list whose clips have been destroyed.
            LoadClips(_highFiveClips, "clap1", "clap2", "clap3");
            LoadClips(_dapClips, "dap1", "dap2");
            LoadClips(_fistClips, "fist1", "fist2");
            LoadClips(_perfectClips, "perfect");
            LoadClips(_kissClips, "kiss", "kiss2");
            LoadClips(_diceClips, "dice");
            LoadClips(_waterClips, "water");
            LoadClips(_boomClips, "boom");
            LoadClips(_trumpetClips, "sad_trumpet");
            LoadClips(_sniperClips, "sniper");
            LoadClips(_romanceClips, "romance");
            LoadClips(_sixClips, "sixseven");

            // A menu failure doesn't stop the mod. The error is recorded in _problem so
            // UpdateTimers can show it in a popup later.
            try { BuildMenu(); }
            catch (Exception e)
            {
                if (_problem == null) _problem = "menu: " + e.GetType().Name + ": " + e.Message;
                LoggerInstance.Warning("BoneMenu is not available (" + e.GetType().Name + ": " + e.Message + "). DapUp still works; settings are in UserData/MelonPreferences.cfg.");
            }

            // A problem is reported only when none of the three main hit sound sets loaded.
            // Missing secret sounds just give empty lists.
            if (_highFiveClips.Count + _dapClips.Count + _fistClips.Count == 0 && _problem == null) _problem = "no sounds could be loaded from the DLL";

            // Network setup comes last and catches its own errors, so a missing multiplayer
            // library still leaves local play working.
            DapUpNetwork.Init(LoggerInstance);
            LoggerInstance.Msg($"DapUp loaded ({_highFiveClips.Count + _dapClips.Count + _fistClips.Count + _perfectClips.Count + _kissClips.Count + _diceClips.Count + _waterClips.Count + _boomClips.Count + _trumpetClips.Count + _sniperClips.Count + _romanceClips.Count + _sixClips.Count} sounds). Go give somebody a high five.");
        }

        /// <summary>
        /// Builds the BoneMenu pages. Every control writes through Set, which saves the file right
        /// away. Item colors are read from preferences once here, so color changes show on the menu
        /// only after it is rebuilt.
        /// </summary>
        void BuildMenu()
        {
            Page root = Page.Root.CreatePage("DapUp", ResolveColor(_colDap.Value));
            root.CreateBool("Enabled", Color.green, _enabled.Value, v => { Set(_enabled, v); });
            root.CreateBool("Sound", Color.white, _soundOn.Value, v => { Set(_soundOn, v); });
            // Rounds the slider value to tenths, so a float step like 0.70000005 is saved as 0.7.
            root.CreateFloat("Volume", Color.white, _volume.Value, 0.1f, 0f, 1f, v => { Set(_volume, Mathf.Round(v * 10f) / 10f); });
            root.CreateBool("Effects", ResolveColor(_colHigh.Value), _vfxOn.Value, v => { Set(_vfxOn, v); });
            root.CreateInt("Effect Amount (1-3)", ResolveColor(_colHigh.Value), _vfxIntensity.Value, 1, 1, 3, v => { Set(_vfxIntensity, v); });
            root.CreateBool("Haptics", Color.white, _hapticsOn.Value, v => { Set(_hapticsOn, v); });

            Page colors = root.CreatePage("Colors", Color.magenta);
            // Kept so UpdateTimers can animate this page's button color.
            _colorsPage = colors;
            colors.CreateEnum("High Five Color", ResolveColor(_colHigh.Value), (ColorChoice)_colHigh.Value, v => { Set(_colHigh, (int)(ColorChoice)v); });
            colors.CreateEnum("Dap Color", ResolveColor(_colDap.Value), (ColorChoice)_colDap.Value, v => { Set(_colDap, (int)(ColorChoice)v); });
            colors.CreateEnum("Fist Bump Color", ResolveColor(_colBump.Value), (ColorChoice)_colBump.Value, v => { Set(_colBump, (int)(ColorChoice)v); });
            colors.CreateEnum("Clap Color", ResolveColor(_colClap.Value), (ColorChoice)_colClap.Value, v => { Set(_colClap, (int)(ColorChoice)v); });

            Page features = root.CreatePage("Features", Color.cyan);
            features.CreateBool("Clap Your Own Hands", Color.white, _selfClapOn.Value, v => { Set(_selfClapOn, v); });
            features.CreateBool("Perfect Hits (1 in 15)", Color.white, _perfectOn.Value, v => { Set(_perfectOn, v); });
            features.CreateBool("Combo Counter", Color.white, _comboOn.Value, v => { Set(_comboOn, v); });
            features.CreateBool("Hand Glow", Color.white, _glowOn.Value, v => { Set(_glowOn, v); });
            features.CreateBool("Multiplayer Sync", Color.white, _syncOn.Value, v => { Set(_syncOn, v); });
            features.CreateEnum("Dice Roll Shoots", Color.cyan, (RollChoice)_rollMode.Value, v => { Set(_rollMode, (int)(RollChoice)v); });
            Page feel = root.CreatePage("Feel", Color.yellow);
            feel.CreateBool("Swing Speed Scaling", Color.white, _speedScale.Value, v => { Set(_speedScale, v); });
            feel.CreateBool("Power Haptics", Color.white, _hapticScale.Value, v => { Set(_hapticScale, v); });
            feel.CreateBool("Shockwave Push", Color.yellow, _pushOn.Value, v => { Set(_pushOn, v); });
            feel.CreateBool("Hit-Stop (slow-mo)", Color.yellow, _hitStopOn.Value, v => { Set(_hitStopOn, v); });

            Page advanced = root.CreatePage("Advanced", Color.gray);
            advanced.CreateInt("Touch Range (cm)", Color.white, _touchCm.Value, 2, 8, 30, v => { Set(_touchCm, v); });
            advanced.CreateInt("Min Swing Speed (x0.1 m/s)", Color.white, _minSpeed.Value, 2, 4, 30, v => { Set(_minSpeed, v); });
            advanced.CreateInt("Full Power Speed (x0.1 m/s)", Color.white, _fullSpeed.Value, 5, 20, 100, v => { Set(_fullSpeed, v); });
            advanced.CreateBool("Bad Dap Kills You", Color.red, _badDapOn.Value, v => { Set(_badDapOn, v); });
            advanced.CreateBool("Debug Log", Color.gray, _debug.Value, v => { Set(_debug, v); });
            advanced.CreateFunction("About DapUp v1.5.0", Color.gray, () => { AboutTap(); });

            Page test = root.CreatePage("Test Effects", Color.white);
            // The slider runs 0 to 100 in steps of 25 and is stored as a 0 to 1 fraction. It
            // starts at 50, matching _testPower's initial 0.5.
            test.CreateInt("Test Power (%)", Color.white, 50, 25, 0, 100, v => { _testPower = v / 100f; });
            test.CreateFunction("High Five", ResolveColor(_colHigh.Value), () => { TestEffect(0); });
            test.CreateFunction("Dap", ResolveColor(_colDap.Value), () => { TestEffect(1); });
            test.CreateFunction("Fist Bump", ResolveColor(_colBump.Value), () => { TestEffect(2); });
            // Clap has no TestEffect case, so it calls DoHitFx directly at 0.8 m ahead of and 0.2
            // m below the camera.
            test.CreateFunction("Clap", ResolveColor(_colClap.Value), () =>
            {
                Camera cam = Camera.main;
                DoHitFx(cam.transform.position + cam.transform.forward * 0.8f + Vector3.down * 0.2f, KindClap, _testPower, false, 1);
            });
            test.CreateFunction("Perfect Hit", Color.yellow, () => { TestEffect(3); });
            test.CreateFunction("Combo x4", Color.white, () => { TestEffect(4); });
            test.CreateFunction("MEGA Dap (rare)", Color.yellow, () => { TestEffect(7); });
            test.CreateFunction("Water Shot", ResolveColor((int)ColorChoice.Cyan), () => { TestEffect(5); });
            test.CreateFunction("Dice Shot", Color.white, () => { TestEffect(6); });
            test.CreateFunction("Bad Dap (plays 4 m away)", Color.red, () => { TestSecret(0); });
            // The root page is stored so the Secrets tab can be added to it later, either here or
            // when AboutTap unlocks secrets.
            _mainPage = root;
            if (_secretsOn.Value) AddSecretsPage();
        }

        /// <summary>
        /// Writes and saves in one step. The menu callbacks use it so every change lands in the
        /// config file right away.
        /// </summary>
        void Set<T>(MelonPreferences_Entry<T> entry, T value)
        {
            entry.Value = value;
            _prefs.SaveToFile(false);
        }

        /// <summary>
        /// These are typed as object and cast to Page only inside methods marked NoInlining, so the
        /// BoneLib type is touched only where a caller's try block surrounds it.
        /// </summary>
        object _colorsPage;
        object _mainPage;
        /// <summary>
        /// Next unscaled time the rainbow button may update. Updates are limited to ten per second.
        /// </summary>
        float _nextChroma;
        /// <summary>
        /// Set after the first failure so the rainbow animation is never tried again this session.
        /// </summary>
        bool _chromaBroken;

        /// <summary>
        /// The hue advances 0.25 per unscaled second and wraps, so the Colors button cycles through
        /// the full rainbow every 4 s, even while hit-stop slows time.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void AnimateColorsButton()
        {
            ((Page)_colorsPage).Color = Color.HSVToRGB(Mathf.Repeat(Time.unscaledTime * 0.25f, 1f), 0.8f, 1f);
        }

        /// <summary>
        /// Count of quick taps on the About item and the time of the last one, used to unlock
        /// secrets.
        /// </summary>
        int _aboutTaps;
        float _aboutLast;

        /// <summary>
        /// Seven taps on About, each within 3 s of the previous, unlock the secret settings. After
        /// that, further taps do nothing.
        /// </summary>
        void AboutTap()
        {
            if (_secretsOn.Value) return;
            // A gap longer than 3 s starts the count again, so slow tapping never unlocks
            // anything.
            if (Time.unscaledTime - _aboutLast > 3f) _aboutTaps = 0;
            _aboutLast = Time.unscaledTime;
            _aboutTaps++;
            // Fires on the seventh tap. The counter is cleared first, and the preference is saved
            // before the tab is built.
            if (_aboutTaps < 7) return;
            _aboutTaps = 0;
            Set(_secretsOn, true);

            Camera cam = Camera.main;
            // Plays the perfect-hit sound 0.3 m in front of the camera as a confirmation.
            if (cam != null) PlayFrom(cam.transform.position + cam.transform.forward * 0.3f, _perfectClips, 1f, 1f);
            string msg = "Secret found! A new tab called Secrets was added at the bottom of the DapUp menu.";
            // If the tab can't be added while running, the saved flag still makes BuildMenu add it
            // on the next start, and the message says so.
            try { AddSecretsPage(); }
            catch (Exception e)
            {
                msg = "Secret found! Restart the game to see the new Secrets tab.";
                LoggerInstance.Warning("Could not add Secrets tab right away: " + e.Message);
            }
            try { ShowNotice("DapUp", msg, 6f); }
            catch (Exception e) { LoggerInstance.Warning("Could not show message: " + e.Message); }
        }

        /// <summary>
        /// Adds the Secrets tab with its toggles, test buttons and dummy controls. It casts the
        /// stored root page, so BuildMenu must have set _mainPage first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void AddSecretsPage()
        {
            Page secrets = ((Page)_mainPage).CreatePage("Secrets", Color.magenta);
            secrets.CreateBool("Kisses", Color.magenta, _kissOn.Value, v => { Set(_kissOn, v); });
            secrets.CreateBool("Romantic Music", Color.magenta, _romanceOn.Value, v => { Set(_romanceOn, v); });
            secrets.CreateBool("6 7 Gesture", Color.yellow, _sixSevenOn.Value, v => { Set(_sixSevenOn, v); });
            Page testSecrets = secrets.CreatePage("Test Secrets", Color.white);
            testSecrets.CreateFunction("Romantic Music (5 s)", Color.magenta, () => { TestSecret(1); });
            testSecrets.CreateFunction("6 7", Color.yellow, () => { TestSecret(2); });
            testSecrets.CreateFunction("Blown Kiss", Color.magenta, () => { TestSecret(3); });
            Page dummies = secrets.CreatePage("Test Dummies", Color.green);
            dummies.CreateFunction("Dap", Color.green, () => { SpawnDummy(0); });
            dummies.CreateFunction("High Five", Color.green, () => { SpawnDummy(1); });
            dummies.CreateFunction("Fist Bump", Color.green, () => { SpawnDummy(2); });
            dummies.CreateFunction("Swinging Hand", Color.green, () => { SpawnDummy(3); });
            dummies.CreateFunction("Remove Dummy", Color.red, () => { RemoveDummyAndTell(); });
        }

        // --- Test dummy -----------------------------------------------------

        const int DummyId = -777;
        /// <summary>
        /// Root object of the local test dummy. Null when there is none, and RunDummy returns early
        /// in that case.
        /// </summary>
        GameObject _dummy;
        /// <summary>
        /// _dHandOut is the hand that gets tested for hits. _dHandSide holds the lollipop. _dProp
        /// is the spinning part on the head.
        /// </summary>
        Transform _dHandOut, _dHandSide, _dProp, _dLolly;
        /// <summary>
        /// Head position, the flat direction toward the player and the dummy's right, fixed at
        /// spawn. RunDummy builds the hand position from them each frame.
        /// </summary>
        Vector3 _dummyHead, _dummyToward, _dummyRight;
        /// <summary>
        /// Vertical offset of the outstretched hand from the head, and the spawn time used as the
        /// phase origin of the swing.
        /// </summary>
        float _dummyHandY, _dummyT0;
        /// <summary>
        /// Mode flags set at spawn: a swinging hand for mode 3, a fist for mode 2.
        /// </summary>
        bool _dummySwing, _dummyFist;

        /// <summary>
        /// A single 1x1 white texture shared by every dummy material. The per-material color does
        /// the tinting.
        /// </summary>
        static Texture2D _whiteTex;

        /// <summary>
        /// Each call makes a new Material. RemoveDummy destroys these through the renderers'
        /// sharedMaterial, so the dummy's materials don't pile up across spawns. Returns null when
        /// no shader was found.
        /// </summary>
        static Material FlatMat(Color c)
        {
            if (_whiteTex == null)
            {
                _whiteTex = new Texture2D(1, 1);
                _whiteTex.SetPixel(0, 0, Color.white);
                _whiteTex.Apply();
                _whiteTex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            Material m = MakeMaterial(_whiteTex);
            if (m != null) m.color = c;
            return m;
        }

        /// <summary>
        /// Builds one dummy part from a Unity primitive. The primitive's collider is destroyed, so
        /// the parts take no part in physics.
        /// </summary>
        static GameObject MakePart(Transform parent, PrimitiveType type, Vector3 scale, Color c)
        {
            GameObject g = GameObject.CreatePrimitive(type);
            Collider col = g.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            g.transform.SetParent(parent, false);
            g.transform.localScale = scale;
            MeshRenderer r = g.GetComponent<MeshRenderer>();
            Material m = FlatMat(c);
            if (r != null && m != null) r.material = m;
            return g;
        }

        /// <summary>
        /// Spawns the dummy 0.95 m in front of the camera at eye height, facing the player. It does
        /// nothing without a main camera.
        /// </summary>
        void SpawnDummy(int mode)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 toward = cam.transform.forward; toward.y = 0f;
            // Flattening the view direction while looking straight up or down leaves almost
            // nothing, so +z is used in that case.
            if (toward.sqrMagnitude < 0.01f) toward = Vector3.forward; toward.Normalize();
            Vector3 head = cam.transform.position + toward * 0.95f;
            // The dummy is handed the reverse of the view direction, so it faces back toward the
            // player.
            SpawnDummyAt(head, -toward, mode);
            // The dummy's yaw goes in the power byte and the mode in the combo byte.
            // HandleRemoteHit turns power back into degrees by multiplying by 360 and clamps the
            // mode to 0 to 3.
            if (_syncOn.Value) DapUpNetwork.BroadcastHit(head, KindDummy, YawByte(-toward), false, (byte)mode);
        }

        /// <summary>
        /// Removes the local dummy and asks other players to remove theirs, so a dummy spawned
        /// through sync disappears everywhere.
        /// </summary>
        void RemoveDummyAndTell()
        {
            RemoveDummy();
            if (_syncOn.Value) DapUpNetwork.BroadcastHit(Vector3.zero, KindDummyOff, 0, false, 0);
        }

        /// <summary>
        /// Replaces any existing dummy. It is shared by the local menu and by HandleRemoteHit, so
        /// both build the same figure from a head position, facing and mode.
        /// </summary>
        void SpawnDummyAt(Vector3 head, Vector3 toward, int mode)
        {
            RemoveDummy();
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.01f) toward = Vector3.back;
            toward.Normalize();
            _dummyToward = toward;
            // Up crossed with the reverse of toward gives the dummy's own right. The outstretched
            // hand sits 0.1 m along it and the side hand 0.32 m the other way.
            _dummyRight = Vector3.Cross(Vector3.up, -toward).normalized;
            _dummyHead = head;
            _dummyFist = mode == 2;
            _dummySwing = mode == 3;
            _dummyHandY = mode == 1 ? 0f : -0.4f; // head height for a high five, chest height for the others
            _dummyT0 = Time.time;

            // All parts are children of this root, placed at the head, so their local positions
            // are relative to the head.
            _dummy = new GameObject("DapUpDummy");
            _dummy.transform.position = _dummyHead;
            // The root's local +z points toward the player. The eyes, mouth and other face parts
            // sit at positive local z so they face that way.
            _dummy.transform.rotation = Quaternion.LookRotation(_dummyToward);
            Transform t = _dummy.transform;
            Color skin = Color.white, shirt = new Color(0.95f, 0.95f, 0.95f), blush = new Color(1f, 0.6f, 0.7f), face = new Color(0.05f, 0.05f, 0.05f);

            MakePart(t, PrimitiveType.Sphere, new Vector3(0.22f, 0.25f, 0.22f), skin); // head
            MakePart(t, PrimitiveType.Capsule, new Vector3(0.38f, 0.4f, 0.22f), shirt).transform.localPosition = new Vector3(0f, -0.55f, 0f); // torso
            MakePart(t, PrimitiveType.Capsule, new Vector3(0.3f, 0.5f, 0.2f), new Color(0.9f, 0.9f, 0.9f)).transform.localPosition = new Vector3(0f, -1.2f, 0f); // legs
            foreach (float side in new[] { -1f, 1f }) // eyes
            {
                MakePart(t, PrimitiveType.Sphere, new Vector3(0.035f, 0.035f, 0.02f), face).transform.localPosition = new Vector3(0.045f * side, 0.04f, 0.105f);
            }
            MakePart(t, PrimitiveType.Sphere, new Vector3(0.045f, 0.035f, 0.03f), blush).transform.localPosition = new Vector3(0f, 0f, 0.112f);
            MakePart(t, PrimitiveType.Sphere, new Vector3(0.1f, 0.075f, 0.03f), face).transform.localPosition = new Vector3(0f, -0.065f, 0.103f); // mouth
            foreach (float side in new[] { -1f, 1f })
            {
                MakePart(t, PrimitiveType.Cube, new Vector3(0.022f, 0.032f, 0.01f), skin).transform.localPosition = new Vector3(0.013f * side, -0.036f, 0.119f);
            }
            MakePart(t, PrimitiveType.Sphere, new Vector3(0.2f, 0.12f, 0.2f), new Color(0.9f, 0.2f, 0.2f)).transform.localPosition = new Vector3(0f, 0.115f, 0f);
            MakePart(t, PrimitiveType.Sphere, new Vector3(0.205f, 0.115f, 0.1f), new Color(1f, 0.85f, 0.2f)).transform.localPosition = new Vector3(0f, 0.115f, 0.03f); // cuff
            MakePart(t, PrimitiveType.Cylinder, new Vector3(0.2f, 0.012f, 0.2f), new Color(0.3f, 0.85f, 0.55f)).transform.localPosition = new Vector3(0f, 0.085f, 0f);
            MakePart(t, PrimitiveType.Cylinder, new Vector3(0.012f, 0.025f, 0.012f), face).transform.localPosition = new Vector3(0f, 0.19f, 0f);

            // An empty pivot whose two crossed bars RunDummy spins about the vertical axis.
            GameObject prop = new GameObject("Prop");
            prop.transform.SetParent(t, false);
            prop.transform.localPosition = new Vector3(0f, 0.22f, 0f);
            MakePart(prop.transform, PrimitiveType.Cube, new Vector3(0.14f, 0.008f, 0.025f), new Color(0.9f, 0.2f, 0.2f));
            MakePart(prop.transform, PrimitiveType.Cube, new Vector3(0.14f, 0.008f, 0.025f), new Color(0.2f, 0.4f, 0.9f)).transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            _dProp = prop.transform;

            // The outstretched hand's position and rotation are rewritten every frame in RunDummy.
            _dHandOut = MakePart(t, PrimitiveType.Sphere, new Vector3(0.11f, 0.11f, 0.11f), skin).transform;
            _dHandSide = MakePart(t, PrimitiveType.Sphere, new Vector3(0.1f, 0.1f, 0.1f), skin).transform;
            // A flattened, half-transparent disc placed behind the outstretched hand along its
            // local -z. Because the hand is rotated each frame, the disc shows which way the hand
            // faces.
            MakePart(_dHandOut, PrimitiveType.Sphere, new Vector3(1.6f, 1.6f, 0.2f), new Color(1f, 0.85f, 0.2f, 0.5f)).transform.localPosition = new Vector3(0f, 0f, -0.9f);

            GameObject lolly = new GameObject("Lollipop");
            lolly.transform.SetParent(t, false);
            _dLolly = lolly.transform;
            MakePart(_dLolly, PrimitiveType.Cylinder, new Vector3(0.012f, 0.09f, 0.012f), new Color(0.95f, 0.95f, 0.95f)).transform.localPosition = new Vector3(0f, 0.09f, 0f);
            // Six discs shrink by 0.028 each, from 0.19 to 0.05, and step 5 mm further forward, so
            // each smaller disc sits in front of the larger one.
            Color[] swirl = { new Color(0.9f, 0.2f, 0.2f), new Color(1f, 0.6f, 0.1f), new Color(1f, 0.9f, 0.2f), new Color(0.3f, 0.8f, 0.3f), new Color(0.2f, 0.5f, 0.95f), new Color(0.6f, 0.3f, 0.85f) };
            for (int i = 0; i < swirl.Length; i++)
            {
                float sz = 0.19f - i * 0.028f;
                MakePart(_dLolly, PrimitiveType.Sphere, new Vector3(sz, sz, 0.02f), swirl[i]).transform.localPosition = new Vector3(0f, 0.21f, 0.005f * (i + 1));
            }
        }

        /// <summary>
        /// Destroys the dummy and its materials and clears every transform reference. RunDummy's
        /// null checks then make it inert.
        /// </summary>
        void RemoveDummy()
        {
            if (_dummy != null)
            {
                // The materials were created per part by FlatMat and aren't owned by the
                // GameObject, so they need their own Destroy.
                foreach (MeshRenderer r in _dummy.GetComponentsInChildren<MeshRenderer>()) UnityEngine.Object.Destroy(r.sharedMaterial);
                UnityEngine.Object.Destroy(_dummy);
            }
            _dummy = null; _dHandOut = null; _dHandSide = null; _dProp = null; _dLolly = null;
        }

        /// <summary>
        /// Called at the end of every Detect frame. It moves the dummy's hands and runs the same
        /// TestPair checks as for a real player, so dummy hits trigger the real hit, combo and
        /// cooldown logic.
        /// </summary>
        void RunDummy(RigManager localRig, Transform lPalm, Vector3 lVel, Transform rPalm, Vector3 rVel)
        {
            if (_dummy == null || _dHandOut == null) return;
            float t = Time.time - _dummyT0;
            // The hand rests 0.5 m from the head toward the player and 0.1 m to the dummy's right.
            // Mode 1 raises it to head height.
            Vector3 handPos = _dummyHead + _dummyToward * 0.5f + _dummyRight * 0.1f + Vector3.up * _dummyHandY;
            // The swing adds 0 to 0.24 m toward the player. At 9.4 rad/s one full in-and-out lasts
            // about 0.67 s.
            if (_dummySwing) handPos += _dummyToward * (0.12f + 0.12f * Mathf.Sin(t * 9.4f));

            _dHandOut.position = handPos;
            // The side hand hangs 0.32 m to the dummy's left, 0.55 m below and 0.1 m toward the
            // player, and the lollipop is placed on it.
            _dHandSide.position = _dummyHead - _dummyRight * 0.32f + Vector3.down * 0.55f + _dummyToward * 0.1f;
            if (_dLolly != null) _dLolly.position = _dHandSide.position;
            // 720 degrees per second of game time, so the head prop turns twice a second.
            if (_dProp != null) _dProp.localRotation = Quaternion.Euler(0f, Time.time * 720f % 360f, 0f);

            // The dummy's hand turns to match the player's nearer hand: facing it for palms, the same way for a fist bump.
            Transform mine = (lPalm.position - handPos).sqrMagnitude < (rPalm.position - handPos).sqrMagnitude ? lPalm : rPalm;
            Vector3 want = _dummyFist ? mine.forward : -mine.forward;
            if (want.sqrMagnitude > 0.001f) _dHandOut.rotation = Quaternion.LookRotation(want);

            // The dummy hand's motion becomes its velocity, so the swinging mode adds closing
            // speed the same way a moving remote hand would.
            Vector3 theirVel = RemoteVelocity(DummyId, false, handPos);
            // Both local palms are tested against the single dummy hand as a right hand. DummyId
            // keeps its cooldown, combo and approach entries apart from real players.
            TestPair(DummyId, lPalm, lVel, true, _dHandOut, theirVel, false, localRig);
            TestPair(DummyId, rPalm, rVel, false, _dHandOut, theirVel, false, localRig);
        }

        /// <summary>
        /// Menu previews of the secret effects, placed relative to the camera. They skip the
        /// detection and don't broadcast.
        /// </summary>
        void TestSecret(int type)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 fwd = cam.transform.forward;
            switch (type)
            {
                // Resetting _lastBadStart lets StartBadDap's 4 s gate pass at once. _myBadTime
                // isn't touched, so the preview never kills the player.
                case 0: _lastBadStart = -100f; DoHitFx(cam.transform.position + fwd * 4f, KindBad, 1f, false, 1); break;
                case 1:
                    // Setting _romanceSeen 5 s ahead makes UpdateTimers stop the music about 5.1 s
                    // from now, once it is more than 0.1 s stale. Nothing starts if music is
                    // already playing.
                    if (_romanceGo == null) { StartRomance(); _romanceSeen = Time.time + 5f; if (_vfxOn.Value) SpawnHearts(cam.transform.position + fwd * 0.8f, 6); }
                    break;
                // For KindSix the power carries the camera yaw as a fraction of 255, which DoHitFx
                // turns back into an angle for laying out the digits.
                case 2: DoHitFx(cam.transform.position + fwd * 0.8f, KindSix, YawByte(fwd) / 255f, false, 1); break;
                default: PlayFrom(cam.transform.position + fwd * 0.4f + Vector3.down * 0.25f, _kissClips, 0.7f, 1.12f); if (_vfxOn.Value) SpawnBlownKiss(cam.transform.position + fwd * 0.4f + Vector3.down * 0.25f, fwd); break;
            }
        }

        /// <summary>
        /// Plays a hit effect 1 m ahead of the camera: 0 high five, 1 dap, 2 fist bump, 3 perfect,
        /// 5 water, 6 dice, 7 mega. Any other value, the menu's 4, gives a high five with combo 4.
        /// </summary>
        void TestEffect(int type)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 pos = cam.transform.position + cam.transform.forward * 1.0f + Vector3.down * 0.15f;
            float power = _testPower;
            if (type == 0) DoHitFx(pos, KindHighFive, power, false, 1);
            else if (type == 1) DoHitFx(pos, KindDap, power, false, 1);
            else if (type == 2) DoHitFx(pos, KindBump, power, false, 1);
            else if (type == 3) DoHitFx(pos, KindHighFive, Mathf.Min(1f, power + 0.2f), true, 1);
            else if (type == 7) DoHitFx(pos, KindMega, 1f, false, 1);
            else if (type == 5) DoRoll((int)RollChoice.Water, cam.transform.position + cam.transform.forward * 0.4f + Vector3.down * 0.25f, cam.transform.forward);
            else if (type == 6) DoRoll((int)RollChoice.Dice, cam.transform.position + cam.transform.forward * 0.4f + Vector3.down * 0.25f, cam.transform.forward);
            else DoHitFx(pos, KindHighFive, power, false, 4);
        }

        /// <summary>
        /// Effects and timers run even while the mod is disabled, so effects already in flight and
        /// scheduled actions still finish. Each pass has its own try block, so a failure in one
        /// doesn't skip the others.
        /// </summary>
        public override void OnUpdate()
        {
            try { UpdateFx(); } catch (Exception e) { LogThrottled("effects: " + e.Message); }
            try { UpdateTimers(); } catch (Exception e) { LogThrottled("timers: " + e.Message); }
            if (!_enabled.Value) return;
            try { Detect(); }
            catch (Exception e) { LogThrottled("detection: " + e.Message); }
        }

        string _problem;
        bool _problemShown;

        /// <summary>
        /// Keeps the first error text as _problem for the one-time popup, and writes at most one
        /// warning every 5 unscaled seconds.
        /// </summary>
        void LogThrottled(string msg)
        {
            if (_problem == null) _problem = msg;
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 5f;
            LoggerInstance.Warning("DapUp error in " + msg);
        }

        // Scheduled actions, the rainbow menu button, music timeout, notices, haptics and time restore:
        // kept away from the detection try block.
        void UpdateTimers()
        {
            // Delayed actions, such as the bad dap gunshot, run here, outside Detect, so they
            // still fire while detection is disabled or failing.
            RunScheduled();

            if (_colorsPage != null && !_chromaBroken && Time.unscaledTime >= _nextChroma)
            {
                _nextChroma = Time.unscaledTime + 0.1f;
                try { AnimateColorsButton(); }
                catch (Exception e) { _chromaBroken = true; LoggerInstance.Warning("Rainbow menu button off: " + e.Message); }
            }

            // The music has to be refreshed by TestRomance each frame. Once _romanceSeen is more
            // than 0.1 s old, it stops.
            if (_romanceGo != null && Time.time - _romanceSeen > 0.1f) StopRomance();

            // A shader failure is recorded statically by MakeMaterial and promoted here, unless an
            // earlier problem already claimed the popup.
            if (_problem == null && _shaderProblem != null) _problem = _shaderProblem;
            // Shows at most one problem popup per session, and only after 20 s of game time with a
            // camera present. Text longer than 240 characters is cut.
            if (_problem != null && !_problemShown && Time.time > 20f && Camera.main != null)
            {
                _problemShown = true;
                try { ShowNotice("DapUp problem", _problem.Length > 240 ? _problem.Substring(0, 240) : _problem, 25f); }
                catch (Exception e) { LoggerInstance.Warning("Could not show problem popup: " + e.Message); }
            }

            // Due ids are collected first because entries can't be removed from a dictionary while
            // it is being enumerated. The base entry is removed too, so the next tap reads fresh
            // values from the haptor.
            if (_hapticUndoAt.Count > 0)
            {
                List<int> due = null;
                foreach (KeyValuePair<int, float> kv in _hapticUndoAt)
                    if (Time.unscaledTime >= kv.Value) (due ?? (due = new List<int>())).Add(kv.Key);
                if (due != null)
                    foreach (int id in due) { if (_hapticUndo.TryGetValue(id, out Action act)) act(); _hapticUndo.Remove(id); _hapticUndoAt.Remove(id); _hapticBase.Remove(id); }
            }
            // Uses unscaled time because the game clock itself is slowed. The previous scale is
            // put back only if time is still at SlowScale, so a change made by other code in the
            // meantime is kept.
            if (_hitStopPrevScale >= 0f && Time.unscaledTime >= _hitStopEnd)
            {
                if (Mathf.Abs(Time.timeScale - SlowScale) < 0.01f) Time.timeScale = _hitStopPrevScale;
                _hitStopPrevScale = -1f;
            }

            // Shows the welcome notice once, after 25 s with a rig present, and saves the flag
            // first so a failing popup isn't retried.
            if (!_firstRunDone.Value && Time.time > 25f && BoneLibRig() != null)
            {
                _firstRunDone.Value = true;
                _prefs.SaveToFile(false);
                try { ShowNotice("DapUp", "DapUp is on. Open BoneMenu > DapUp to change settings or try the effects.", 5f); }
                catch (Exception e) { LoggerInstance.Warning("Could not show welcome message: " + e.Message); }
            }
        }

        /// <summary>
        /// Any exception from BoneLib's player lookup is turned into null, so callers fall back to
        /// their own rig search.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static RigManager BoneLibRig()
        {
            try { return Player.RigManager; } catch { return null; }
        }

        /// <summary>
        /// Sends a BoneLib information popup. Callers wrap it in try because the notifier can
        /// throw.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShowNotice(string title, string message, float seconds)
        {
            BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification
            {
                Title = title,
                Message = message,
                ShowTitleOnPopup = true,
                PopupLength = seconds,
                Type = BoneLib.Notifications.NotificationType.Information,
            });
        }

        /// <summary>
        /// Runs one frame of gesture detection. It refreshes the rig list, picks the local rig,
        /// updates hand velocities, then runs the solo gestures, the pair tests against each other
        /// rig, and finally the dummy.
        /// </summary>
        void Detect()
        {
            if (Time.time >= _nextRigScan)
            {
                _nextRigScan = Time.time + 0.5f; // re-scan twice a second
                // The IL2CPP array is copied into a managed array so the rest of the frame and
                // later frames iterate a plain RigManager[].
                Il2CppArrayBase<RigManager> found = UnityEngine.Object.FindObjectsOfType<RigManager>();
                _rigs = new RigManager[found.Length];
                for (int i = 0; i < found.Length; i++) _rigs[i] = found[i];
            }

            Camera cam = Camera.main;
            if (cam == null) return;

            // Build the basic effect materials once a camera is up, so the first hit doesn't stall.
            if (!_warmed)
            {
                _warmed = true;
                // Builds the ring, dot, streak and star materials early. Heart and lips materials,
                // text and dice are still created on first use.
                for (int i = 0; i < 4; i++) GetBaseMaterial(i);
            }

            if (_debug.Value && Time.unscaledTime >= _nextStatusLog)
            {
                _nextStatusLog = Time.unscaledTime + 3f;
                // Assumes one of the found rigs is the local one when computing the number of
                // other players.
                LoggerInstance.Msg($"[debug] rigs in scene: {_rigs.Length} (other players: {Mathf.Max(0, _rigs.Length - 1)})");
            }

            // Prefer BoneLib's notion of the local rig; otherwise treat the player whose head is
            // nearest the camera as ours, which keeps this working anywhere in a multiplayer game.
            RigManager localRig = BoneLibRig();
            // Falls back when BoneLib gives no rig or a rig without a physics head. The fallback
            // picks the rig whose head is closest to the camera.
            if (localRig == null || localRig.physicsRig == null || localRig.physicsRig.m_head == null)
            {
                localRig = null;
                float best = float.MaxValue;
                foreach (RigManager r in _rigs)
                {
                    if (r == null || r.physicsRig == null || r.physicsRig.m_head == null) continue;
                    float d = (r.physicsRig.m_head.position - cam.transform.position).sqrMagnitude;
                    if (d < best) { best = d; localRig = r; }
                }
            }
            if (localRig == null) return;

            // After a respawn or first sight of a rig, the positions are re-seeded and the frame
            // is skipped. Otherwise the jump from the old rig's hands would read as a huge
            // velocity and could trigger a hit.
            if (localRig != _lastLocalRig)
            {
                _lastLocalRig = localRig;
                _prevLeft = localRig.physicsRig.leftHand.transform.position;
                _prevRight = localRig.physicsRig.rightHand.transform.position;
                _prevRemote.Clear();
                _approach.Clear(); // a fresh rig means a respawn, so forget stale approach state
                return;
            }

            Transform lPalm = localRig.physicsRig.leftHand.transform;
            Transform rPalm = localRig.physicsRig.rightHand.transform;
            // The floor of 0.0001 s keeps a zero-length frame from dividing by zero.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 lVel = (lPalm.position - _prevLeft) / dt;
            Vector3 rVel = (rPalm.position - _prevRight) / dt;
            _prevLeft = lPalm.position;
            _prevRight = rPalm.position;

            // The solo gestures use only the local hands and the camera, so they run once per
            // frame whether or not other players are present.
            if (_selfClapOn.Value) TestSelfClap(lPalm, rPalm, lVel, rVel);
            if (_kissOn.Value) { TestBlowKiss(0, lPalm, lVel, cam); TestBlowKiss(1, rPalm, rVel, cam); }
            if (_sixSevenOn.Value) TestSixSeven(lPalm, rPalm, lVel, rVel, cam);
            if (_rollMode.Value != (int)RollChoice.Off) { TestRoll(0, lPalm, lVel, cam); TestRoll(1, rPalm, rVel, cam); }

            // Every other rig is tested in all four combinations of local and remote hand. Each
            // pairing keeps its own approach and near-miss tracking under the pair key built in
            // TestPair.
            foreach (RigManager other in _rigs)
            {
                if (other == null || other == localRig || other.physicsRig == null) continue;
                // Instance ids key cooldowns, combos and remembered remote hand positions for each
                // rig.
                int otherId = other.GetInstanceID();
                Transform oLeft = other.physicsRig.leftHand.transform;
                Transform oRight = other.physicsRig.rightHand.transform;
                // RemoteVelocity stores the position it is given, so it must be called once per
                // hand per frame. A second call in the same frame would return zero.
                Vector3 oLVel = RemoteVelocity(otherId, true, oLeft.position);
                Vector3 oRVel = RemoteVelocity(otherId, false, oRight.position);

                TestPair(otherId, lPalm, lVel, true, oLeft, oLVel, true, localRig);
                TestPair(otherId, lPalm, lVel, true, oRight, oRVel, false, localRig);
                TestPair(otherId, rPalm, rVel, false, oLeft, oLVel, true, localRig);
                TestPair(otherId, rPalm, rVel, false, oRight, oRVel, false, localRig);

                // Kisses and romance compare heads and grabs with each other rig, and run only
                // when their secret toggles are on.
                if (_kissOn.Value) TestKiss(otherId, localRig, other);
                if (_romanceOn.Value) TestRomance(otherId, localRig.physicsRig.leftHand, localRig.physicsRig.rightHand, other);
            }

            RunDummy(localRig, lPalm, lVel, rPalm, rVel);
        }

        // A kiss blown from the hand, away from the face.
        void TestBlowKiss(int i, Transform hand, Vector3 vel, Camera cam)
        {
            // An estimated mouth point: 8 cm along the view direction and 9 cm below the camera.
            Vector3 mouth = cam.transform.position + cam.transform.forward * 0.08f + Vector3.down * 0.09f;
            Vector3 off = hand.position - mouth;
            float dist = off.magnitude;
            // A hand within 17 cm of the mouth stamps the time and waits. A blow counts only if it
            // starts within 0.8 s of leaving the mouth and the hand is at least 30 cm away.
            if (dist < 0.17f) { _mouthSeen[i] = Time.time; return; }
            if (Time.time - _mouthSeen[i] > 0.8f) return;
            if (dist < 0.3f) return; // wait until clearly away from the lips

            Vector3 dir = off / dist;
            float speed = Vector3.Dot(vel, dir);
            // The hand must move outward from the mouth at 0.7 m/s or faster, and its direction
            // from the mouth must point at least slightly forward, with a dot of 0.15 or more.
            if (speed < 0.7f || Vector3.Dot(dir, cam.transform.forward) < 0.15f) return;
            // Both hands share one 1.5 s cooldown.
            if (Time.time < _blowCool) return;
            _blowCool = Time.time + 1.5f;
            // Clearing the mouth time means another kiss needs a fresh touch to the lips.
            _mouthSeen[i] = -10f;

            Vector3 fwd = cam.transform.forward;
            if (_debug.Value) LoggerInstance.Msg($"[debug] blew a kiss, speed {speed:F1}");
            PlayFrom(hand.position, _kissClips, 0.7f, 1.12f);
            if (_vfxOn.Value) SpawnBlownKiss(hand.position, fwd);
            // Recording the position makes IsDuplicate drop the same kiss if it comes back from
            // another client within 0.9 s.
            RememberHit(hand.position);
            // Example: facing +x is 90°, which gives the yaw byte round(63.75) = 64.
            if (_syncOn.Value) DapUpNetwork.BroadcastHit(hand.position, KindBlow, YawByte(fwd), false, 1);
        }

        // A pair of lips drifting away, followed by a stream of hearts.
        void SpawnBlownKiss(Vector3 pos, Vector3 dir)
        {
            // The lips drift 3 m along the view direction over 2.2 s. The hearts spread around
            // them follow the same direction with some jitter and random start delays.
            Color k = new Color(1f, 0.22f, 0.4f);
            Add(KLips, pos, 2.2f, 0.2f, k, 0f, 3f, dir, 1f, 0f, UnityEngine.Random.Range(0f, 6.28f), 0.05f); // lips
            Add(KFlash, pos, 0.3f, 0.3f, new Color(1f, 0.5f, 0.7f), 0f, 0f, default, 0.5f);
            for (int i = 0, n = N(7f); i < n; i++)
            {
                Color c = Color.HSVToRGB(UnityEngine.Random.Range(0.93f, 1f), UnityEngine.Random.Range(0.55f, 0.9f), 1f);
                Add(KHeart, pos + UnityEngine.Random.insideUnitSphere * 0.08f, UnityEngine.Random.Range(1.4f, 2f), UnityEngine.Random.Range(0.045f, 0.075f), c, 0f, UnityEngine.Random.Range(1.6f, 2.8f), (dir + UnityEngine.Random.insideUnitSphere * 0.12f).normalized, 1f, 0f, UnityEngine.Random.Range(0f, 6.28f), UnityEngine.Random.Range(0.04f, 0.09f), UnityEngine.Random.Range(0f, 0.5f));
            }
        }

        // Shake a closed fist, then open the hand while flinging it forward to throw.
        void TestRoll(int i, Transform hand, Vector3 vel, Camera cam)
        {
            // Per-hand dice or water throw. A closed fist shaken three times in a zone in front of
            // the body arms the throw, and opening the hand with a forward fling releases it.
            // Index 0 is the left hand, 1 the right.
            float speed = vel.magnitude;
            float curl = GripCurl(hand);
            bool fist = curl >= FistCurlMin;
            // A decaying maximum of forward speed, dropping 12 m/s per second. A 2 m/s forward
            // flick still reads 0.8 m/s a tenth of a second later, so the release check can see a
            // fling that has already slowed.
            _rollFwd[i] = Mathf.Max(Vector3.Dot(vel, cam.transform.forward), _rollFwd[i] - 12f * Time.deltaTime);

            if (_rollArmed[i])
            {
                // Open the fist to let go.
                if (Time.time - _rollLast[i] > 1.5f) { RollReset(i); return; }
                // The throw fires when the hand opens below 0.4 curl. An armed hand that stays
                // closed for more than 1.5 s after arming or its last shake is disarmed.
                if (curl < 0.4f)
                {
                    HandOffset(hand, cam, out float fwd, out float h, out float side);
                    // A throw needs the hand at least 0.15 m in front, between 0.95 m below and
                    // 0.25 m above the camera, and a recent forward speed of at least 1 m/s.
                    // Opening the hand without that just disarms.
                    bool thrown = fwd >= 0.15f && h <= 0.25f && h >= -0.95f && _rollFwd[i] >= 1f;
                    RollReset(i);
                    if (!thrown || Time.time < _rollCool) return;
                    _rollCool = Time.time + 0.5f;
                    // Throw direction mixes 70 % of the hand's motion with 30 % of the view
                    // direction. A hand nearly at rest throws straight along the view.
                    Vector3 dir = speed > 0.3f ? (vel / speed * 0.7f + cam.transform.forward * 0.3f).normalized : cam.transform.forward;
                    if (_debug.Value) LoggerInstance.Msg($"[debug] roll released, forward speed {_rollFwd[i]:F1}");
                    DoRoll(_rollMode.Value, hand.position, dir);
                    if (_lastLocalRig != null) Haptic(_lastLocalRig, i == 0, 0.7f);
                    return;
                }
            }
            else
            {
                // While not armed, leaving the zone or opening the fist clears the shake count, so
                // all three shakes must happen in the zone.
                HandOffset(hand, cam, out float fwd, out float h, out float side);
                // Closed fist held in front of the body, below the head and not far to the side.
                bool inZone = fwd >= 0f && fwd <= 0.7f && h <= 0.1f && h >= -0.8f && side <= 0.45f;
                if (!fist || !inZone)
                {
                    if (_debug.Value && fist && speed > 0.5f && Time.unscaledTime >= _nextRollZoneLog)
                    {
                        _nextRollZoneLog = Time.unscaledTime + 1f;
                        LoggerInstance.Msg($"[debug] roll: fist closed but hand outside the zone (in front {fwd:F2} m, below head {-h:F2} m, to the side {side:F2} m)");
                    }
                    RollReset(i);
                    return;
                }
            }

            // Shake: stroke direction reversals while the speed stays up, three quick rolls.
            if (speed > 0.25f)
            {
                // The current stroke's direction is smoothed toward new motion while it continues,
                // and its peak speed is tracked. Motion at 0.25 m/s or less changes nothing.
                Vector3 dir = vel / speed;
                if (_rollPrev[i] == Vector3.zero) { _rollPrev[i] = dir; _rollPeak[i] = speed; }
                else
                {
                    // A dot product above 0.2 continues the stroke and one below -0.2 reverses it.
                    // Sideways wobble in between is ignored.
                    float dot = Vector3.Dot(dir, _rollPrev[i]);
                    if (dot > 0.2f) { _rollPeak[i] = Mathf.Max(_rollPeak[i], speed); _rollPrev[i] = Vector3.Lerp(_rollPrev[i], dir, 0.3f).normalized; }
                    else if (dot < -0.2f)
                    {
                        // A reversal counts as a shake only if the stroke just ended reached 0.6
                        // m/s. Reversals more than 0.9 s apart restart the count at 1.
                        if (_rollPeak[i] >= 0.6f) { _rollShakes[i] = (Time.time - _rollLast[i] < 0.9f) ? _rollShakes[i] + 1 : 1; _rollLast[i] = Time.time; if (_debug.Value) LoggerInstance.Msg($"[debug] roll shake {_rollShakes[i]} (stroke speed {_rollPeak[i]:F1})"); }
                        _rollPrev[i] = dir; _rollPeak[i] = speed;
                    }
                }
            }

            // Shakes spaced more than 0.9 s apart, or no shake for 0.9 s, drop the count. The
            // third quick shake arms the hand and restarts the 1.5 s release window.
            if (!_rollArmed[i])
            {
                if (Time.time - _rollLast[i] > 0.9f) { _rollShakes[i] = 0; return; }
                if (_rollShakes[i] >= 3) { _rollArmed[i] = true; _rollLast[i] = Time.time; if (_debug.Value) LoggerInstance.Msg("[debug] dice shaken: open your hand to throw them"); }
            }
        }

        /// <summary>
        /// Measures the hand from the camera: forward along the flattened view, height as a plain
        /// world-y difference, and side as the unsigned sideways distance. Looking straight down
        /// flattens the view to nothing, so the camera's up vector, which then points roughly
        /// forward, is used.
        /// </summary>
        static void HandOffset(Transform hand, Camera cam, out float fwd, out float height, out float side)
        {
            Vector3 head = cam.transform.forward; head.y = 0f;
            if (head.sqrMagnitude < 0.01f) head = cam.transform.up; head.Normalize();
            Vector3 off = hand.position - cam.transform.position;
            fwd = Vector3.Dot(off, head);
            height = off.y;
            side = Mathf.Abs(Vector3.Dot(off, Vector3.Cross(Vector3.up, head)));
        }

        /// <summary>
        /// Clears arming, shake count and stroke direction. The last shake time and peak are left
        /// as they are, and the next stroke overwrites them.
        /// </summary>
        void RollReset(int i) { _rollArmed[i] = false; _rollShakes[i] = 0; _rollPrev[i] = Vector3.zero; }

        readonly Vector3[] _rollPrev = new Vector3[2];
        /// <summary>
        /// Last shake times start at -10 so the first gap check always treats the hand as idle.
        /// </summary>
        readonly float[] _rollPeak = new float[2], _rollLast = { -10f, -10f };
        readonly int[] _rollShakes = new int[2];
        readonly bool[] _rollArmed = new bool[2];
        /// <summary>
        /// Decaying forward speed for each hand, read when the fist opens.
        /// </summary>
        readonly float[] _rollFwd = new float[2];
        float _blowCool;
        float _rollCool;
        float _nextRollZoneLog;
        /// <summary>
        /// Average curl of the three outer fingers needed to count as a fist. It applies both to
        /// the roll gesture and to fist bumps in TestPair.
        /// </summary>
        const float FistCurlMin = 0.55f;
        /// <summary>
        /// Last time each hand was near the mouth. Starting at -10 means no kiss can fire until a
        /// hand has touched the mouth.
        /// </summary>
        readonly float[] _mouthSeen = { -10f, -10f };

        /// <summary>
        /// Shared by the roll gesture and the menu tests. The sound plays even with effects off,
        /// and Off produces nothing at all.
        /// </summary>
        void DoRoll(int mode, Vector3 pos, Vector3 dir)
        {
            if (mode == (int)RollChoice.Off) return;
            bool water = mode == (int)RollChoice.Water;
            PlayFrom(pos, water ? _waterClips : _diceClips, 0.9f, 1f);
            if (!_vfxOn.Value) return;
            if (water) SpawnWater(pos, dir); else SpawnDice(pos, dir);
        }

        // A water spray: a splash, fine mist, a stream of droplets and streaks.
        void SpawnWater(Vector3 pos, Vector3 dir)
        {
            // Mist, droplets and streaks all start at the hand and spread by jittering the throw
            // direction. Random delays of up to 0.18 s make them leave as a stream rather than all
            // at once.
            Color wet = new Color(0.35f, 0.7f, 1f), frosty = new Color(0.8f, 0.95f, 1f);
            Add(KFlash, pos, 0.2f, 0.25f, frosty, 0f, 0f, default, 0.5f); // splash
            for (int i = 0; i < N(14f); i++) // fine mist
            {
                Vector3 d = (dir + UnityEngine.Random.insideUnitSphere * 0.3f).normalized;
                Add(KFlash, pos, UnityEngine.Random.Range(0.4f, 0.7f), UnityEngine.Random.Range(0.1f, 0.2f), frosty, 0f, 0f, default, 0.18f, 0f, 0f, 0f, UnityEngine.Random.Range(0f, 0.15f));
                Add(KDrop, pos, UnityEngine.Random.Range(0.5f, 0.8f), UnityEngine.Random.Range(0.02f, 0.04f), frosty, 0f, UnityEngine.Random.Range(0.6f, 1.6f), d, 1f, 0.8f);
            }
            for (int i = 0; i < N(90f); i++)
            {
                Add(KDrop, pos, UnityEngine.Random.Range(0.55f, 0.9f), UnityEngine.Random.Range(0.03f, 0.055f), UnityEngine.Random.value < 0.3f ? frosty : wet, 0f,
                    UnityEngine.Random.Range(1.2f, 2.6f), (dir + UnityEngine.Random.insideUnitSphere * 0.18f).normalized, 1f, UnityEngine.Random.Range(0.7f, 1.3f), 0f, 0f, UnityEngine.Random.Range(0f, 0.18f));
            }
            for (int i = 0; i < N(30f); i++) // streaks along the stream
                Add(KStreak, pos, UnityEngine.Random.Range(0.4f, 0.6f), UnityEngine.Random.Range(0.1f, 0.2f), frosty, 0.012f, UnityEngine.Random.Range(1f, 2f), (dir + UnityEngine.Random.insideUnitSphere * 0.12f).normalized, 1f, UnityEngine.Random.Range(0.5f, 1f), 0f, 0f, UnityEngine.Random.Range(0f, 0.12f));
        }

        // Two dice thrown from the hand.
        void SpawnDice(Vector3 pos, Vector3 dir)
        {
            for (int i = 0; i < 2; i++) // two dice
            {
                // Each die gets a launch velocity of 2.5 to 4 m/s along a jittered throw direction
                // plus 0.4 to 1.2 m/s upward. UpdateFx then moves it under gravity and bounces it
                // off colliders.
                Vector3 force = (dir + UnityEngine.Random.insideUnitSphere * 0.25f).normalized * UnityEngine.Random.Range(2.5f, 4f) + Vector3.up * UnityEngine.Random.Range(0.4f, 1.2f);
                // A 4.2 s lifetime leaves time to fly, settle, show the result and fade. The spin
                // of up to 720 degrees per second is slowed by each bounce.
                Add(KDie, pos, 4.2f, UnityEngine.Random.Range(0.08f, 0.11f), Color.white, 0f, 0f, default, 1f, 0f, UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-720f, 720f), UnityEngine.Random.Range(0f, 0.12f), vel: force);
            }
            Add(KFlash, pos, 0.15f, 0.2f, Color.white, 0f, 0f, default, 0.4f, 0f, 0f, 0f, 0f); // clink
        }

        // How far the middle, ring and little fingers are curled, 0 to 1.
        static float GripCurl(Transform t)
        {
            try
            {
                // A transform without a Hand component counts as fully closed, so the dummy's
                // sphere hand always passes the fist check. A Hand without a controller, or any
                // exception, counts as open.
                Hand h = t.GetComponent<Hand>();
                if (h == null) return 1f;
                BaseController c = h.Controller;
                if (c == null) return 0f;
                return (c._processedMiddle + c._processedRing + c._processedPinky) / 3f;
            }
            catch { return 0f; }
        }

        // --- Kiss -----------------------------------------------------------

        readonly Dictionary<int, float> _kissStart = new Dictionary<int, float>();
        /// <summary>
        /// Earliest next kiss time for each player. A completed kiss blocks that pair for 8 s.
        /// </summary>
        readonly Dictionary<int, float> _kissCool = new Dictionary<int, float>();
        float _nextHeadLog;

        /// <summary>
        /// Two heads held between 3 cm and 40 cm apart for 0.4 s count as a kiss with that player.
        /// The effect appears midway between the heads, slightly raised.
        /// </summary>
        void TestKiss(int id, RigManager mine, RigManager theirs)
        {
            Transform a = mine.physicsRig.m_head, b = theirs.physicsRig.m_head;
            if (a == null || b == null) return;
            float dist = (b.position - a.position).magnitude;
            if (_debug.Value && dist < 0.6f && Time.unscaledTime >= _nextHeadLog) { _nextHeadLog = Time.unscaledTime + 0.5f; LoggerInstance.Msg($"[debug] heads: dist={dist:F2}"); }

            if (dist > 0.03f && dist < 0.4f)
            {
                // The first frame in range only starts the timer. Leaving the range at any point
                // clears it.
                if (!_kissStart.TryGetValue(id, out float start)) { _kissStart[id] = Time.time; return; }
                if (Time.time - start < 0.4f) return; // need to hold lips together
                if (_kissCool.TryGetValue(id, out float cool) && Time.time < cool) return;
                _kissCool[id] = Time.time + 8f;
                _kissStart.Remove(id);
                Vector3 mid = (a.position + b.position) * 0.5f + Vector3.up * 0.02f;
                // DoHitFx adds its own 4 s limit on kiss effects, which covers kisses from every
                // player and from the network.
                DoHitFx(mid, KindKiss, 1f, false, 1);
                RememberHit(mid);
                // Kisses are always sent at full power, 255.
                if (_syncOn.Value) DapUpNetwork.BroadcastHit(mid, KindKiss, 255);
            }
            else _kissStart.Remove(id);
        }

        /// <summary>
        /// Delayed actions with their due time in game time. Time-scale changes such as hit-stop
        /// stretch the delay.
        /// </summary>
        readonly List<(float when, Action act)> _scheduled = new List<(float, Action)>();
        /// <summary>
        /// When this client last caused a bad dap. BadDapShot kills the player only if that was
        /// within the last 5 s.
        /// </summary>
        float _myBadTime = -100f;
        /// <summary>
        /// Start of the last trumpet-and-shot sequence. Another start is refused for 4 s.
        /// </summary>
        float _lastBadStart = -100f;
        /// <summary>
        /// Time of the last kiss effect, which limits kiss effects to one every 4 s.
        /// </summary>
        float _lastKissFx = -100f;

        /// <summary>
        /// Start time of a grab that may turn into romance, per player.
        /// </summary>
        readonly Dictionary<int, float> _romanceStart = new Dictionary<int, float>();
        /// <summary>
        /// The player whose hold started the current music. Only losing that hold stops it.
        /// </summary>
        int _romanceId = int.MinValue;

        void Later(float seconds, Action act) { _scheduled.Add((Time.time + seconds, act)); }

        /// <summary>
        /// Runs and removes every due action. Walking the list backwards keeps indices valid as
        /// items are removed. Actions added during a call land past the current index, so they wait
        /// for a later frame.
        /// </summary>
        void RunScheduled()
        {
            if (_scheduled.Count == 0) return;
            for (int i = _scheduled.Count - 1; i >= 0; i--)
                if (Time.time >= _scheduled[i].when)
                {
                    Action act = _scheduled[i].act;
                    _scheduled.RemoveAt(i);
                    try { act(); }
                    catch (Exception e) { LogThrottled("scheduled: " + e.Message); }
                }
        }

        // A sad trumpet, then a gunshot a few seconds later.
        void StartBadDap(Vector3 pos)
        {
            if (Time.time - _lastBadStart < 4f) return; // wait out the sting and the shot
            _lastBadStart = Time.time;
            PlayFrom(pos, _trumpetClips, 1f, 1f);
            // The shot comes 2.9 s after the trumpet, at the same spot.
            Later(2.9f, () => BadDapShot(pos));
        }

        /// <summary>
        /// Plays the gunshot and its effect for every client that received the bad dap. Only a
        /// client whose own detection found the near miss, and which has the setting on, kills its
        /// player.
        /// </summary>
        void BadDapShot(Vector3 pos)
        {
            Camera cam = Camera.main;
            PlayFrom(pos, _sniperClips, 1f, 1f);
            if (_vfxOn.Value) SpawnBadDap(pos, cam);
            if (_badDapOn.Value && Time.time - _myBadTime < 5f)
            {
                if (_debug.Value) LoggerInstance.Msg("[debug] bad dap: lights out");
                KillLocalPlayer();
            }
        }

        /// <summary>
        /// Looks up the local health through BoneLib and, if it is player health, applies kill
        /// damage. Null-conditionals skip any missing rig or health, and an exception is only
        /// logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void KillLocalPlayer()
        {
            try
            {
                Player_Health h = BoneLibRig()?.health?.TryCast<Player_Health>();
                if (h != null) h.ApplyKillDamage();
            }
            catch (Exception e) { LoggerInstance.Warning("Bad dap could not apply damage: " + e.Message); }
        }

        /// <summary>
        /// Draws a flash and rings at the spot, plus three streaks that start 3 m to the left along
        /// the camera's right and travel 6 m through it. Sparks, rays and a caption follow.
        /// </summary>
        void SpawnBadDap(Vector3 pos, Camera cam)
        {
            Vector3 right = cam != null ? cam.transform.right : Vector3.right;
            Vector3 p = pos + Vector3.up * 0.1f;
            Color red = new Color(1f, 0.15f, 0.1f);

            Add(KFlash, p, 0.25f, 2.2f, Color.white, 0f, 0f, default, 0.8f);
            Add(KFlash, p, 0.5f, 1.4f, red, 0f, 0f, default, 0.6f);
            Add(KRing, p, 0.5f, 2.0f, red, 0f, 0f, default, 0.9f);
            for (int i = 0; i < 3; i++)
                Add(KStreak, p - right * 3f + Vector3.up * (i * 0.01f), 0.22f, 2.5f, i == 0 ? Color.white : red, i == 0 ? 0.035f : 0.02f, 6f, right);

            AddSparks(p, N(30f), 1.6f, red, 0.6f);
            AddRays(p, N(16f), 1.2f, 0.02f, red, 0.35f);
            AddText("BAD DAP OH NO", p + Vector3.up * 0.4f, 0.09f, red, 1.8f);
        }

        // --- Romantic music -------------------------------------------------

        static bool IsGrabbing(Hand hand, RigManager other)
        {
            // A hand counts as grabbing the other player when the object it holds has that
            // player's RigManager as a parent.
            GameObject g = hand.m_CurrentAttachedGO;
            if (g == null) return false;
            return g.GetComponentInParent<RigManager>() == other;
        }

        /// <summary>
        /// Starts looping music when either local hand holds the other player within 0.5 m of their
        /// pelvis for 0.4 s. The music keeps going while the hold continues.
        /// </summary>
        void TestRomance(int id, Hand lHand, Hand rHand, RigManager other)
        {
            Transform them = other.physicsRig.m_pelvis;
            if (them == null) return;
            bool holding = false;
            foreach (Hand mine in new[] { lHand, rHand })
            {
                if (!IsGrabbing(mine, other)) continue;
                if ((mine.transform.position - them.position).magnitude < 0.5f) { holding = true; break; }
            }
            if (!holding)
            {
                _romanceStart.Remove(id);
                // Music is stopped only by losing a grab on the player who started it. A missing
                // grab on anyone else leaves it playing.
                if (_romanceGo != null && _romanceId == id) StopRomance();
                return;
            }
            // Refreshed on every held frame, even while music already plays, so the 0.1 s timeout
            // in UpdateTimers never hits during a hold.
            _romanceSeen = Time.time; // keeps playing while held
            if (_romanceGo != null) return;
            if (!_romanceStart.TryGetValue(id, out float start)) { _romanceStart[id] = Time.time; return; }
            if (Time.time - start < 0.4f) return;
            _romanceStart.Remove(id);
            if (_debug.Value) LoggerInstance.Msg("[debug] romantic music on");
            _romanceId = id;
            StartRomance();
            if (_vfxOn.Value) SpawnHearts(them.position + Vector3.up * 0.2f, 6);
        }

        GameObject _romanceGo;
        float _romanceSeen;

        /// <summary>
        /// Creates a looping, fully non-spatial music source parented to the camera. It reloads the
        /// clip if it has been destroyed and does nothing with sound off, no clip or no camera.
        /// </summary>
        void StartRomance()
        {
            if (!_soundOn.Value) return;
            if (_romanceClips.Count == 0 || _romanceClips[0] == null) LoadClips(_romanceClips, "romance");
            if (_romanceClips.Count == 0 || _romanceClips[0] == null) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            _romanceGo = new GameObject("DapUpRomance");
            _romanceGo.transform.position = cam.transform.position;
            _romanceGo.transform.SetParent(cam.transform, true);
            AudioSource a = _romanceGo.AddComponent<AudioSource>();
            a.clip = _romanceClips[0];
            // Plays at 80 % of the volume setting, clamped to 0 to 1.
            a.volume = Mathf.Clamp01(_volume.Value * 0.8f);
            a.spatialBlend = 0f;
            a.loop = true;
            a.Play();
        }

        void StopRomance()
        {
            if (_romanceGo == null) return;
            UnityEngine.Object.Destroy(_romanceGo);
            _romanceGo = null;
        }

        // --- 6 7 ------------------------------------------------------------

        int _sixFlips;
        /// <summary>
        /// Direction of the last counted flip: 1, -1, or 0 after a reset.
        /// </summary>
        int _sixLastSign;
        /// <summary>
        /// Time of the last flip and the end of the 3 s cooldown after a gesture.
        /// </summary>
        float _sixLastFlip = -100f, _sixCool;

        /// <summary>
        /// Counts alternating up-and-down pumps of the two hands in opposite directions. Four
        /// direction changes, each within 0.7 s of the previous, fire the gesture.
        /// </summary>
        void TestSixSeven(Transform l, Transform r, Vector3 lVel, Vector3 rVel, Camera cam)
        {
            // Positive when the left hand moves up faster than the right.
            float swing = lVel.y - rVel.y;
            // The hands must move vertically in opposite directions, their product negative, with
            // a combined difference above 1.2 m/s.
            bool fast = lVel.y * rVel.y < 0f && Mathf.Abs(swing) > 1.2f;
            // Checked before the speed test, so a pause of 0.7 s clears the count even on slow
            // frames.
            if (Time.time - _sixLastFlip > 0.7f) { _sixFlips = 0; _sixLastSign = 0; }
            if (!fast) return;
            // Both hands between a metre below the eyes and just above them, a short way apart.
            float eye = cam.transform.position.y;
            Vector3 gap = l.position - r.position; gap.y = 0f;
            float w = gap.magnitude;
            // Both hands must be between 1 m below and 0.1 m above the camera, and 0.1 to 0.8 m
            // apart horizontally.
            bool inZone = l.position.y > eye - 1f && l.position.y < eye + 0.1f
                && r.position.y > eye - 1f && r.position.y < eye + 0.1f
                && w > 0.1f && w < 0.8f;
            if (!inZone) return;
            // Only a change of swing direction counts, so holding one direction across several
            // frames adds a single flip.
            int sign = swing > 0f ? 1 : -1;
            if (sign != _sixLastSign) { _sixLastSign = sign; _sixFlips++; _sixLastFlip = Time.time; if (_debug.Value) LoggerInstance.Msg($"[debug] 6 7 flip {_sixFlips}"); }
            if (_sixFlips < 4 || Time.time < _sixCool) return;
            _sixCool = Time.time + 3f; _sixFlips = 0; _sixLastSign = 0;
            Vector3 pos = (l.position + r.position) * 0.5f + cam.transform.forward * 0.15f + Vector3.up * 0.1f;
            // The camera yaw travels in the power slot. SpawnSixSeven rotates it back into a right
            // vector so the two digits sit side by side facing the player.
            byte faceCode = YawByte(cam.transform.forward);
            DoHitFx(pos, KindSix, faceCode / 255f, false, 1);
            RememberHit(pos);
            if (_syncOn.Value) DapUpNetwork.BroadcastHit(pos, KindSix, faceCode);
        }

        // The yaw of a direction packed into a byte.
        static byte YawByte(Vector3 forward)
        {
            // Atan2 of x over z gives 0 degrees for +z and 90 for +x. Repeat maps negative angles
            // into 0 to 360.
            float yaw = Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360f);
            // 360 degrees are packed into 0 to 255. Readers divide by 255 and multiply by 360, so
            // each step is about 1.41 degrees. 359 degrees gives 254.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(yaw / 360f * 255f), 0, 255);
        }

        /// <summary>
        /// Shows a "6" on the left and a "7" on the right, 0.22 m each side of the centre, each
        /// with a flash, a ring and colored stars.
        /// </summary>
        void SpawnSixSeven(Vector3 pos, Vector3 right)
        {
            Color gold = new Color(1f, 0.85f, 0.3f);
            Vector3 six = pos - right * 0.22f, seven = pos + right * 0.22f;
            Add(KFlash, pos, 0.3f, 0.7f, gold, 0f, 0f, default, 0.4f); // flash under both hands
            for (int h = 0; h < 2; h++)
            {
                Vector3 at = h == 0 ? six : seven;
                Add(KFlash, at, 0.3f, 0.35f, gold, 0f, 0f, default, 0.5f);
                Add(KRing, at, 0.4f, 0.6f, gold, 0f, 0f, default, 0.8f);
                for (int i = 0; i < N(6f); i++)
                    Add(KStar, at, UnityEngine.Random.Range(0.4f, 0.7f), UnityEngine.Random.Range(0.07f, 0.13f), Color.HSVToRGB(UnityEngine.Random.value, 0.7f, 1f), 0f, UnityEngine.Random.Range(0.15f, 0.4f), UnityEngine.Random.onUnitSphere, 1f, 0f, UnityEngine.Random.Range(0f, 90f), UnityEngine.Random.Range(-140f, 140f), 0f);
            }
            AddText("6", six + Vector3.up * 0.18f, 0.18f, gold, 1.5f);
            AddText("7", seven + Vector3.up * 0.18f, 0.18f, gold, 1.5f);
        }

        // --- Self-clap ------------------------------------------------------

        const float ClapMinSpeed = 0.25f;
        /// <summary>
        /// Decaying peak closing speed of the two local hands, and the last time it was updated.
        /// </summary>
        float _clapPeak, _clapLast;
        /// <summary>
        /// Claps are limited to one every 0.25 s.
        /// </summary>
        float _selfClapCooldown;
        float _nextClapLog;

        // Two of your own hands coming together, palms meeting.
        void TestSelfClap(Transform l, Transform r, Vector3 lVel, Vector3 rVel)
        {
            // Apart from where it starts, this follows the same route as a hit with another
            // player: closing speed along the line between the hands, a touch distance, a held
            // peak and a power from 0 to 1.
            Vector3 sep = r.position - l.position;
            float dist = sep.magnitude;
            if (dist > 0.45f) { _clapPeak = 0f; return; } // too far apart
            Vector3 n = sep / Mathf.Max(dist, 0.0001f);
            // n points from the left hand to the right, so the result is positive when the hands
            // approach each other.
            float closing = Vector3.Dot(lVel - rVel, n);
            // Held while decaying, so a clap that finishes below the speed bar still counts.
            _clapPeak = Mathf.Max(closing, _clapPeak - 14f * Mathf.Max(0f, Time.time - _clapLast));
            // Updated only while the hands are within 0.45 m, so a peak earned on the way in
            // decays only by the time spent close.
            _clapLast = Time.time;
            if (_debug.Value && dist < 0.25f && Time.unscaledTime >= _nextClapLog)
            {
                _nextClapLog = Time.unscaledTime + 0.25f;
                LoggerInstance.Msg($"[debug] own hands: dist={dist:F2} closing={closing:F2} peak={_clapPeak:F2} facing={Vector3.Dot(l.forward, r.forward):F2}");
            }
            // The touch distance is the larger of the touch setting and 22 cm.
            if (dist > Mathf.Max(_touchCm.Value / 100f, 0.22f)) return;
            float speed = Mathf.Max(closing, _clapPeak);
            if (speed < ClapMinSpeed) return;
            if (Time.time < _selfClapCooldown) return;
            _selfClapCooldown = Time.time + 0.25f;
            _clapPeak = 0f;
            // A closing speed of 1.5 m/s gives (1.5 - 0.25) / 2.5 = 0.5. 2.75 m/s or more gives
            // full power. With speed scaling off, every clap is 0.5.
            float power = _speedScale.Value ? Mathf.Clamp01((speed - ClapMinSpeed) / (2.75f - ClapMinSpeed)) : 0.5f;
            Vector3 mid = (l.position + r.position) * 0.5f;
            if (_debug.Value) LoggerInstance.Msg($"[debug] CLAP power {power * 100f:F0}%");
            // Both controllers pulse at 60 % of the clap power.
            Haptic(_lastLocalRig, true, power * 0.6f);
            Haptic(_lastLocalRig, false, power * 0.6f);
            DoHitFx(mid, KindClap, power, false, 1);
            RememberHit(mid);
            // Power travels as a byte: 0.5 becomes 128 and is read back as 128 / 255, about 0.502.
            if (_syncOn.Value) DapUpNetwork.BroadcastHit(mid, KindClap, (byte)Mathf.Clamp(Mathf.RoundToInt(power * 255f), 0, 255));
        }

        // --- Bad dap (near miss) --------------------------------------------

        class MissTrack { public float minDist = 9f; public float minTime; public float peakMine, peakTheirs; }
        /// <summary>
        /// Near-miss tracking for each hand pair, under the same key TestPair uses.
        /// </summary>
        readonly Dictionary<int, MissTrack> _miss = new Dictionary<int, MissTrack>();
        /// <summary>
        /// A detected near miss blocks the next one for 15 s.
        /// </summary>
        float _badCool;

        // Watches each hand pair for a fast approach from both sides that gets close but never
        // touches. Reports a near miss once the hands move apart again.
        bool TrackNearMiss(int playerId, int pairKey, Transform mine, Transform theirs, float dist, Vector3 myVel, Vector3 theirVel, Vector3 dir, RigManager localRig)
        {
            // Records the closest distance and each side's peak approach speed while a pair is
            // within 0.6 m. Once the hands pull 15 cm back from their closest point, the approach
            // is judged once and the record is cleared.
            if (!_miss.TryGetValue(pairKey, out MissTrack t)) { t = new MissTrack(); _miss[pairKey] = t; }
            // Beyond 0.6 m the record resets, so only one continuous close approach is judged.
            if (dist > 0.6f) { t.minDist = 9f; t.peakMine = 0f; t.peakTheirs = 0f; return false; }
            // Approach speeds are measured along the line from the local hand to the other, with
            // the other hand's velocity reversed, so both values are positive when the hands move
            // toward each other.
            t.peakMine = Mathf.Max(t.peakMine, Vector3.Dot(myVel, dir));
            t.peakTheirs = Mathf.Max(t.peakTheirs, Vector3.Dot(-theirVel, dir));
            if (dist < t.minDist) { t.minDist = dist; t.minTime = Time.time; }
            if (dist <= t.minDist + 0.15f) return false; // still clearly coming in
            float near = t.minDist, pm = t.peakMine, pt = t.peakTheirs;
            float apart = Time.time - t.minTime;
            // Cleared before the checks below, so each approach is judged only once, whatever the
            // outcome.
            t.minDist = 9f; t.peakMine = 0f; t.peakTheirs = 0f; // got near, but not that near

            float touch = _touchCm.Value / 100f;
            if (Time.time < _badCool) return false;
            // With a 16 cm touch range, only a closest distance from 20 cm up to 30 cm counts.
            // Anything closer could have been a touch, and anything farther is too far to be a
            // miss.
            if (near <= touch + 0.04f || near >= 0.3f) return false;
            if (pm < 1f || pt < 0.6f) return false;
            if (pm + pt < 2f) return false; // both hands, not one hard push
            if (apart > 0.5f) return false; // a near miss, not a case of the hands having gone their separate ways
            // Within 1.5 s of a counted hit with this player, a pull-back is the end of that hit,
            // not a miss.
            if (_lastClap.TryGetValue(playerId, out float last) && Time.time - last < 1.5f) return false;
            Transform pelvis = localRig.physicsRig.m_pelvis;
            // A local hand more than 10 cm below the pelvis doesn't count.
            if (pelvis != null && mine.position.y < pelvis.position.y - 0.1f) return false;
            if (_debug.Value) LoggerInstance.Msg($"[debug] near miss: min {near:F2} m, swings {pm:F1} / {pt:F1}");
            return true;
        }

        /// <summary>
        /// Starts the 15 s bad dap cooldown and marks this client as the one at fault. It also sets
        /// the per-player hit time, so the normal hit cooldown and the 1.5 s near-miss block apply.
        /// </summary>
        void OnBadDap(Vector3 pos, int playerId)
        {
            _badCool = Time.time + 15f;
            _myBadTime = Time.time;
            _lastClap[playerId] = Time.time;
            LoggerInstance.Msg("BAD DAP...");
            DoHitFx(pos, KindBad, 1f, false, 1);
            RememberHit(pos);
            if (_syncOn.Value) DapUpNetwork.BroadcastHit(pos, KindBad, 255);
        }

        /// <summary>
        /// Returns zero on the first sight of a hand, then position change divided by frame time.
        /// Every call overwrites the stored position.
        /// </summary>
        Vector3 RemoteVelocity(int playerId, bool left, Vector3 pos)
        {
            (int, bool) key = (playerId, left);
            Vector3 vel = Vector3.zero;
            if (_prevRemote.TryGetValue(key, out Vector3 prev))
                vel = (pos - prev) / Mathf.Max(Time.deltaTime, 0.0001f);
            _prevRemote[key] = pos;
            return vel;
        }

        /// <summary>
        /// Decaying peak closing speed, each side's own approach speed, and the last update time,
        /// for one hand pair.
        /// </summary>
        class Approach { public float peak, mine, theirs, last; }
        /// <summary>
        /// Cleared when the local rig changes, so an approach from before a respawn can't count.
        /// </summary>
        readonly Dictionary<int, Approach> _approach = new Dictionary<int, Approach>();

        /// <summary>
        /// Tests one local hand against one other hand. A near miss is reported first. Otherwise a
        /// touch needs enough closing speed in the right direction, a suitable palm orientation and
        /// no cooldown; it is then classed as bump, high five or dap and passed to OnHit.
        /// </summary>
        void TestPair(int playerId, Transform mine, Vector3 myVel, bool mineIsLeft, Transform theirs, Vector3 theirVel, bool theirsIsLeft, RigManager localRig)
        {
            // Four keys per player: player 10 gives 40 for right to right, 41 for right to left,
            // 42 for left to right and 43 for left to left.
            int pairKey = playerId * 4 + (mineIsLeft ? 2 : 0) + (theirsIsLeft ? 1 : 0);

            Vector3 delta = theirs.position - mine.position;
            float dist = delta.magnitude;
            Vector3 dir = delta.normalized;
            // Positive when the hands move toward each other along the line between them.
            float closing = Vector3.Dot(myVel - theirVel, dir);

            if (_debug.Value && dist < 0.25f && Time.unscaledTime >= _nextDebugLog)
            {
                _nextDebugLog = Time.unscaledTime + 0.25f;
                float facing = Vector3.Dot(mine.forward, theirs.forward);
                float handAboveHead = mine.position.y - localRig.physicsRig.m_head.position.y;
                LoggerInstance.Msg($"[debug] dist={dist:F2} closing={closing:F2} facing={facing:F2} handAboveHead={handAboveHead:F2}");
            }

            // Track how fast this pair has been approaching while they are close, so a true high five
            // is recorded even if the hands have slowed down by the time they touch.
            Approach approach = null;
            // Approach speeds are recorded only within 0.45 m. Entries stay in the dictionary
            // between approaches, and the decay spends old values.
            if (dist < 0.45f)
            {
                if (!_approach.TryGetValue(pairKey, out approach))
                {
                    approach = new Approach();
                    _approach[pairKey] = approach;
                }
                // Let the recorded speeds fade over a short gap, so a pull back and a fresh go during
                // one dap still adds up into a genuine fast approach instead of being thrown away.
                float decay = 14f * Mathf.Max(0f, Time.time - approach.last);
                approach.peak = Mathf.Max(closing, approach.peak - decay);
                approach.mine = Mathf.Max(Vector3.Dot(myVel, dir), approach.mine - decay);
                approach.theirs = Mathf.Max(Vector3.Dot(-theirVel, dir), approach.theirs - decay);
                approach.last = Time.time;
            }

            if (TrackNearMiss(playerId, pairKey, mine, theirs, dist, myVel, theirVel, dir, localRig))
            {
                OnBadDap((mine.position + theirs.position) * 0.5f, playerId);
                return;
            }

            if (dist > _touchCm.Value / 100f) return;

            // Accept if the pair is closing fast right now OR if they were closing fast while they
            // approached, so a hit that looks slow at the point of contact still counts.
            float effective = approach != null ? Mathf.Max(closing, approach.peak) : closing;
            // With the migrated default of 15 tenths, the pair must have closed at 1.5 m/s or
            // faster, either now or recently.
            if (effective < MinClosingSpeed) return;
            Vector3 rel = myVel - theirVel;
            // Rejects a pair that has no relative motion, or whose relative velocity is more than
            // about 53 degrees off the line between the hands.
            if (rel.sqrMagnitude < 0.0001f || Vector3.Dot(rel.normalized, dir) < 0.6f) return;

            Transform pelvis = localRig.physicsRig.m_pelvis;
            // Hands more than 10 cm below the local pelvis are ignored.
            if (pelvis != null && mine.position.y < (pelvis.position.y - 0.1f)) return;

            // With min 1.5 and max 5.0, an effective speed of 3.25 m/s gives (3.25 - 1.5) / 3.5 =
            // 0.5. With speed scaling off, every hit is 0.5.
            float power = _speedScale.Value ? Mathf.Clamp01((effective - MinClosingSpeed) / (MaxPowerSpeed - MinClosingSpeed)) : 0.5f;

            // Palm forward vectors pointing at each other give a dot near -1, and pointing the
            // same way near 1. Values between the two thresholds are ignored.
            float dot = Vector3.Dot(mine.forward, theirs.forward);
            bool palmsFacing = dot < PalmFacingDot;
            bool fistBump = dot > FistBumpDot;
            if (!palmsFacing && !fistBump) return;

            // A real fist bump has both fists clenched, knuckles meeting. A pair of open flat palms
            // swung into each other with the right closing speed should never count as one.
            if (fistBump)
            {
                // Both hands must average 0.55 curl or more. The dummy's hand always passes
                // because GripCurl returns 1 for it.
                float mineCurl = GripCurl(mine);
                float theirCurl = GripCurl(theirs);
                if (_debug.Value) LoggerInstance.Msg($"[debug] fist bump check: my curl {mineCurl:F2}, their curl {theirCurl:F2} (need {FistCurlMin:F2})");
                if (mineCurl < FistCurlMin || theirCurl < FistCurlMin) return;
            }
            // A fist bump wants a noticeably faster swing than a high five or a dap does.
            if (fistBump && effective < MinClosingSpeed + 0.3f) return;

            // The cooldown is per player, so two hand pairings touching in the same frame produce
            // one hit.
            if (_lastClap.TryGetValue(playerId, out float last) && Time.time - last < Cooldown) return;
            _lastClap[playerId] = Time.time;

            Transform head = localRig.physicsRig.m_head;
            // Fist bump if the palms face the same way. Otherwise high five if the local hand is
            // above head height minus 0.25 m, dap if lower.
            int kind = fistBump ? KindBump : (mine.position.y > (head.position.y - HighFiveHeight)) ? KindHighFive : KindDap;

            // The rare one: about 1 in 15 real hits, on top of everything else.
            // Checked last so it only ever runs on hits that were already going to succeed.
            bool perfect = false;
            if (_perfectOn.Value && UnityEngine.Random.value < PerfectChance)
            {
                perfect = true;
                power = Mathf.Min(1f, power + 0.2f);
            }
            // The local hand's position is the effect position, and that hand gets the haptic
            // pulse.
            OnHit(mine.position, mine, mineIsLeft, localRig, kind, power, perfect, playerId);
        }

        /// <summary>
        /// Last combo count and time for each player id.
        /// </summary>
        readonly Dictionary<int, (int count, float time)> _combos = new Dictionary<int, (int count, float time)>();

        /// <summary>
        /// Handles a counted hit with another player or the dummy: combo counting, the mega dap
        /// chance, log line, haptics, effects, optional glow, push and hit-stop, then the record
        /// and broadcast.
        /// </summary>
        void OnHit(Vector3 pos, Transform hand, bool left, RigManager rig, int kind, float power, bool perfect, int playerId)
        {
            // Hits with the same person one after another within a few seconds build a combo.
            int combo = 1;
            // Three hits each within 4 s of the one before give combo 3. A 5 s pause makes the
            // next hit combo 1 again.
            if (_combos.TryGetValue(playerId, out (int count, float time) prev) && Time.time - prev.time < ComboWindow) combo = prev.count + 1;
            _combos[playerId] = (combo, Time.time);

            // Now and then a dap becomes a mega dap.
            if (kind == KindDap && UnityEngine.Random.value < MegaDapChance) { kind = KindMega; power = 1f; }

            // The log caption follows the final kind, so a dap that became mega is logged as a
            // mega dap.
            string word = kind == KindBad ? "BAD DAP..." : kind == KindMega ? "MEGA DAP!!!" : (kind == KindDap ? "DAP!" : (kind == KindHighFive ? "HIGH FIVE!" : "FIST BUMP!"));
            LoggerInstance.Msg($"{word}{(perfect ? " PERFECT!" : "")} (power {power * 100f:F0}%, combo x{combo})");
            Haptic(rig, left, power);
            DoHitFx(pos, kind, power, perfect, combo);
            // The glow is a flash that follows the hand transform for 0.45 s instead of staying
            // where the hit happened.
            if (_glowOn.Value && _vfxOn.Value) Add(KFlash, pos, 0.45f, 0.3f, KindColor(kind), 0f, 0f, default, 0.6f, follow: hand);
            if (_pushOn.Value) ShockwavePush(pos, power);
            // Only hits above 80 % power slow time.
            if (_hitStopOn.Value && power > 0.8f) StartHitStop();
            RememberHit(pos);
            // Power is rounded into a byte. Combo is clamped to 255, so longer combos are sent as
            // 255.
            if (_syncOn.Value) DapUpNetwork.BroadcastHit(pos, (byte)kind, (byte)Mathf.Clamp(Mathf.RoundToInt(power * 255f), 0, 255), perfect, (byte)Mathf.Clamp(combo, 0, 255));
        }

        /// <summary>
        /// Turns a hit kind into sound and effects. It is shared by local detection, menu tests and
        /// remote hits, so all of them look and sound the same. For some kinds power carries a yaw
        /// instead of strength.
        /// </summary>
        void DoHitFx(Vector3 pos, int kind, float power, bool perfect, int combo)
        {
            // Bad dap only starts the trumpet and schedules the shot, and has its own 4 s gate.
            if (kind == KindBad) { StartBadDap(pos); return; }
            // For KindSix, power times 360 gives the yaw packed by YawByte. Rotating world right
            // by it turns the digit row toward the sender's view.
            if (kind == KindSix) { PlayFrom(pos, _sixClips, 0.8f, 1f); if (_vfxOn.Value) SpawnSixSeven(pos, Quaternion.Euler(0f, power * 360f, 0f) * Vector3.right); return; }
            if (kind == KindMega) { PlayFrom(pos, _dapClips, 1f, 0.7f); PlayFrom(pos, _boomClips, 1f, 1f); if (_vfxOn.Value) SpawnMega(pos); return; }
            // For KindBlow, power times 360 is a yaw in degrees, turned back into a drift
            // direction.
            if (kind == KindBlow) { PlayFrom(pos, _kissClips, 0.7f, 1.12f); if (_vfxOn.Value) SpawnBlownKiss(pos, Quaternion.Euler(0f, power * 360f, 0f) * Vector3.forward); return; }
            // Kisses play at most once every four seconds.
            if (kind == KindKiss)
            {
                if (Time.time - _lastKissFx < 4f) return;
                _lastKissFx = Time.time;
                PlayFrom(pos, _kissClips, 0.8f, 1f);
                if (_vfxOn.Value) SpawnHearts(pos);
                return;
            }
            // Claps reuse the high five sounds, quieter and a little higher at low power: volume
            // from 0.4 to 0.9 and pitch from 1.1 down to 0.98.
            if (kind == KindClap) { PlayFrom(pos, _highFiveClips, Mathf.Lerp(0.4f, 0.9f, power), Mathf.Lerp(1.1f, 0.98f, power)); if (_vfxOn.Value) SpawnClapEffect(pos, power); return; }
            List<AudioClip> clips = kind == KindDap ? _dapClips : (kind == KindHighFive ? _highFiveClips : _fistClips);
            // Pitch rises 4 % per combo step beyond the first, capped at 8 steps. At power 0.5 and
            // combo 4 the pitch factor is 1.0 x 1.12 = 1.12.
            PlayFrom(pos, clips, Mathf.Lerp(0.8f, 1f, power), Mathf.Lerp(1.06f, 0.94f, power) * (1f + 0.04f * Mathf.Min(combo - 1, 8)));
            if (perfect) PlayFrom(pos, clips, 1f, 0.82f);
            if (!_vfxOn.Value) return;
            if (kind == KindBump) SpawnBumpEffect(pos, power);
            else SpawnEffect(pos, kind == KindHighFive, power);
            if (perfect) SpawnPerfect(pos);
            // The combo text grows 0.004 per step up to combo 10, so x2 is 0.078 tall and x10 or
            // more is 0.11.
            if (combo >= 2 && _comboOn.Value) AddText($"x{combo}", pos + Vector3.up * 0.16f, 0.07f + 0.004f * Mathf.Min(combo, 10), KindColor(kind));
        }

        // --- Multiplayer sync -----------------------------------------------

        // Called by DapUpNetwork when somebody else's hit arrives, so everyone hears and sees it.
        public static void OnRemoteHit(Vector3 pos, byte kind, float power, bool perfect, byte combo)
        {
            // Entry point for DapUpNetwork. Messages that arrive before the mod initialises are
            // ignored.
            Instance?.HandleRemoteHit(pos, kind, power, perfect, combo);
        }

        /// <summary>
        /// Remote dummy spawns are limited to one per second.
        /// </summary>
        float _lastDummyMsg = -100f;

        /// <summary>
        /// Applies a hit received from another client. Dummy messages are handled first, duplicates
        /// of hits recorded in the last 0.9 s are dropped, and the rest play through DoHitFx
        /// without detection or a rebroadcast.
        /// </summary>
        void HandleRemoteHit(Vector3 pos, byte kind, float power, bool perfect, byte combo)
        {
            if (!_enabled.Value || !_syncOn.Value) return;
            // The yaw comes back as power times 360 degrees and the mode is clamped to 0 to 3.
            // With effects off, no dummy is built.
            if (kind == KindDummy) { if (Time.time - _lastDummyMsg < 1f) return; _lastDummyMsg = Time.time; if (_vfxOn.Value) SpawnDummyAt(pos, Quaternion.Euler(0f, power * 360f, 0f) * Vector3.forward, Mathf.Clamp(combo, 0, 3)); return; }
            if (kind == KindDummyOff) { RemoveDummy(); return; }
            // Bad daps skip the duplicate check because StartBadDap already refuses a second start
            // within 4 s.
            if (kind != KindBad && IsDuplicate(pos)) return;
            RememberHit(pos);
            // Kinds above KindSix are clamped to KindSix before playing. Power is clamped to 0 to
            // 1.
            DoHitFx(pos, Mathf.Clamp(kind, 0, KindSix), Mathf.Clamp01(power), perfect, combo);
        }

        /// <summary>
        /// Up to the 20 most recent hit positions, local and remote. IsDuplicate checks them to
        /// drop repeats that come back over the network.
        /// </summary>
        readonly List<(float time, Vector3 pos)> _recentHits = new List<(float, Vector3)>();

        void RememberHit(Vector3 pos)
        {
            _recentHits.Add((Time.time, pos));
            if (_recentHits.Count > 20) _recentHits.RemoveAt(0);
        }

        /// <summary>
        /// A hit counts as a duplicate when any remembered hit is less than 0.9 s old and within 1
        /// m.
        /// </summary>
        bool IsDuplicate(Vector3 pos)
        {
            foreach ((float t, Vector3 p) in _recentHits)
                if (Time.time - t < 0.9f && (p - pos).sqrMagnitude < 1f * 1f) return true;
            return false;
        }

        // --- Controller haptics ---------------------------------------------

        // Power haptics scale the haptor's tap settings for this tap; the original values are
        // restored 0.4 s later.
        readonly Dictionary<int, (float amp, float dur)> _hapticBase = new Dictionary<int, (float, float)>();
        /// <summary>
        /// Actions that restore each haptor's original tap settings, keyed by haptor instance id.
        /// </summary>
        readonly Dictionary<int, Action> _hapticUndo = new Dictionary<int, Action>();
        /// <summary>
        /// Unscaled time at which each restore is due. UpdateTimers runs and clears the entries.
        /// </summary>
        readonly Dictionary<int, float> _hapticUndoAt = new Dictionary<int, float>();

        /// <summary>
        /// Pulses the chosen controller through its haptor. With power haptics on, the tap
        /// amplitude and duration are scaled for 0.4 s.
        /// </summary>
        void Haptic(RigManager rig, bool left, float power)
        {
            if (!_hapticsOn.Value) return;
            Hand hand = left ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
            Haptor haptor = hand.Controller?.haptor;
            if (haptor == null) return;
            if (_hapticScale.Value)
            {
                int hid = haptor.GetInstanceID();
                // The base values are read only when no restore is pending. A second tap within
                // 0.4 s therefore scales from the same originals, and the scaling never compounds.
                if (!_hapticBase.TryGetValue(hid, out var b)) { b = (haptor.hap_tap_amplitude, haptor.hap_tap_duration); _hapticBase[hid] = b; }
                // Power 0.5 multiplies amplitude by 0.975 and duration by 1.25. Power 1 gives 1.6
                // and 1.8, with amplitude capped at 1.
                haptor.hap_tap_amplitude = Mathf.Clamp(b.amp * Mathf.Lerp(0.35f, 1.6f, power), 0f, 1f);
                haptor.hap_tap_duration = b.dur * Mathf.Lerp(0.7f, 1.8f, power);
                // A later tap replaces the restore action and pushes its time back, so the
                // originals return 0.4 s after the last tap.
                _hapticUndo[hid] = () => { haptor.hap_tap_amplitude = b.amp; haptor.hap_tap_duration = b.dur; };
                _hapticUndoAt[hid] = Time.unscaledTime + 0.4f;
            }
            haptor.Haptic_Tap();
        }

        // --- Hit-stop -------------------------------------------------------

        const float SlowScale = 0.15f;
        /// <summary>
        /// Time scale before hit-stop began. -1 means no hit-stop is active, and StartHitStop
        /// refuses to start a second one.
        /// </summary>
        float _hitStopPrevScale = -1f;
        /// <summary>
        /// Unscaled end time of the current hit-stop.
        /// </summary>
        float _hitStopEnd;

        /// <summary>
        /// Drops time to 15 % for 0.07 real seconds. UpdateTimers restores it.
        /// </summary>
        void StartHitStop()
        {
            if (_hitStopPrevScale >= 0f) return;
            if (Time.timeScale < 0.5f) return; // something else already slowed time down
            _hitStopPrevScale = Time.timeScale;
            Time.timeScale = SlowScale;
            // Unscaled time is used because the game clock itself runs at 0.15 during the stop.
            _hitStopEnd = Time.unscaledTime + 0.07f;
        }

        // --- Shockwave push -------------------------------------------------

        void ShockwavePush(Vector3 pos, float power)
        {
            // Gives an instant speed change of 0.4 to 2 m/s, by power, to loose bodies within 1.3
            // m of the hit, pushing each away from the hit point.
            float strength = Mathf.Lerp(0.4f, 2f, power);
            Il2CppArrayBase<Collider> hits = Physics.OverlapSphere(pos, 1.3f);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i];
                if (c == null) continue;
                Rigidbody rb = c.attachedRigidbody;
                // Kinematic bodies and bodies over 30 kg are skipped.
                if (rb == null || rb.isKinematic || rb.mass > 30f) continue;
                if (rb.GetComponentInParent<RigManager>() != null) continue; // never push anyone's body
                Vector3 dir = rb.worldCenterOfMass - pos;
                if (dir.sqrMagnitude < 0.0001f) dir = Vector3.up;
                rb.AddForce(dir.normalized * strength, ForceMode.VelocityChange);
            }
        }

        // --- Sound ----------------------------------------------------------

        readonly List<AudioClip> _highFiveClips = new List<AudioClip>();
        readonly List<AudioClip> _dapClips = new List<AudioClip>();
        readonly List<AudioClip> _fistClips = new List<AudioClip>();
        readonly List<AudioClip> _perfectClips = new List<AudioClip>();
        readonly List<AudioClip> _kissClips = new List<AudioClip>();
        readonly List<AudioClip> _diceClips = new List<AudioClip>();
        readonly List<AudioClip> _waterClips = new List<AudioClip>();
        readonly List<AudioClip> _boomClips = new List<AudioClip>();
        readonly List<AudioClip> _trumpetClips = new List<AudioClip>();
        readonly List<AudioClip> _sniperClips = new List<AudioClip>();
        readonly List<AudioClip> _romanceClips = new List<AudioClip>();
        readonly List<AudioClip> _sixClips = new List<AudioClip>();
        /// <summary>
        /// Resource names for each clip list, so PlayFrom can reload a list whose clips were
        /// destroyed.
        /// </summary>
        readonly Dictionary<List<AudioClip>, string[]> _clipNames = new Dictionary<List<AudioClip>, string[]>();

        /// <summary>
        /// Replaces the list's contents with every named clip that decodes. Names that are missing
        /// or fail are logged and skipped, so the list can end up shorter or empty.
        /// </summary>
        void LoadClips(List<AudioClip> into, params string[] names)
        {
            _clipNames[into] = names;
            into.Clear();
            foreach (string name in names)
            {
                try
                {
                    AudioClip clip = LoadEmbeddedWav(name);
                    if (clip != null) into.Add(clip);
                }
                catch (Exception e) { LoggerInstance.Warning("Could not load sound '" + name + "': " + e.Message); }
            }
        }

        /// <summary>
        /// Decodes an embedded 16-bit PCM WAV named DapUp.Sounds.&lt;name&gt;.wav into an
        /// AudioClip. Each sample also passes through a gain and soft saturation, so clips play
        /// louder without hard clipping.
        /// </summary>
        AudioClip LoadEmbeddedWav(string name)
        {
            using (Stream s = typeof(DapUpMod).Assembly.GetManifestResourceStream("DapUp.Sounds." + name + ".wav"))
            {
                if (s == null) { LoggerInstance.Warning("Sound resource '" + name + "' not found in DLL"); return null; }
                using (BinaryReader reader = new BinaryReader(s))
                {
                    reader.ReadBytes(12); // RIFF....WAVE

                    // Defaults used if no fmt chunk comes before the data chunk.
                    int channels = 1, sampleRate = 44100, bits = 16;
                    byte[] data = null;
                    // Walks the RIFF chunks by id and size, keeps the format fields and stops at
                    // the first data chunk. Unknown chunks are skipped by their declared size.
                    while (s.Position + 8 <= s.Length)
                    {
                        string id = new string(reader.ReadChars(4));
                        int size = reader.ReadInt32();
                        if (id == "fmt ")
                        {
                            reader.ReadInt16();
                            channels = reader.ReadInt16();
                            sampleRate = reader.ReadInt32();
                            reader.ReadInt32();
                            reader.ReadInt16();
                            bits = reader.ReadInt16();
                            if (size > 16) reader.ReadBytes(size - 16);
                        }
                        else if (id == "data")
                        {
                            data = reader.ReadBytes(size);
                            break;
                        }
                        else reader.ReadBytes(size);
                    }

                    // Only 16-bit data is decoded. Other bit depths, or a file without data, give
                    // no clip.
                    if (data == null || bits != 16) return null;
                    int sampleCount = data.Length / 2;
                    float[] samples = new float[sampleCount];
                    for (int i = 0; i < sampleCount; i++)
                    {
                        // A sample scaled by 2.5 is compressed by v / (1 + 0.35|v|) and scaled by
                        // 1.25. A quarter-scale sample, 8192, gives v = 0.625 and comes out at
                        // about 0.64. Full scale gives about 1.67 and is clamped to 1.
                        float v = BitConverter.ToInt16(data, i * 2) / 32768f * 2.5f;
                        samples[i] = v / (1f + Mathf.Abs(v) * 0.35f) * 1.25f;
                        samples[i] = Mathf.Clamp(samples[i], -1f, 1f);
                    }

                    // Samples are interleaved, so the clip length in frames is the sample count
                    // divided by the channel count.
                    AudioClip clip = AudioClip.Create("DapUp_" + name, sampleCount / channels, channels, sampleRate, false);
                    clip.SetData(samples, 0);
                    // Keeps the clip from being unloaded as unused between plays.
                    clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    return clip;
                }
            }
        }

        /// <summary>
        /// Plays a random clip from the list through a temporary, partly spatial source at the
        /// position. The object is destroyed after the clip has played at its final pitch.
        /// </summary>
        void PlayFrom(Vector3 pos, List<AudioClip> list, float volumeMult, float pitchMult)
        {
            if (!_soundOn.Value) return;
            if (list.Count == 0) { LogThrottled("audio: no clips loaded (check the 'loaded (N sounds)' line at startup)"); return; }
            AudioClip clip = list[UnityEngine.Random.Range(0, list.Count)];
            // A destroyed clip compares equal to null, so the list is reloaded from the stored
            // names and a clip is picked again.
            if (clip == null)
            {
                if (_clipNames.TryGetValue(list, out string[] names)) LoadClips(list, names);
                if (list.Count == 0) return;
                clip = list[UnityEngine.Random.Range(0, list.Count)];
                if (clip == null) return;
            }
            if (_debug.Value) LoggerInstance.Msg($"[debug] playing {clip.name} ({clip.length:F2}s) vol={_volume.Value * volumeMult:F2}");

            GameObject go = new GameObject("DapUpSfx") { transform = { position = pos } };
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = Mathf.Clamp01(_volume.Value * volumeMult);
            // 60 % 3D. With minDistance 4 m the sound stays at full volume within 4 m and fades
            // out to 25 m.
            src.spatialBlend = 0.6f;
            src.spatialize = false;
            src.dopplerLevel = 0f;
            src.minDistance = 4f;
            src.maxDistance = 25f;
            src.pitch = UnityEngine.Random.Range(0.94f, 1.06f) * pitchMult;
            src.Play();
            // The lifetime accounts for pitch. A 1 s clip at pitch 0.8 lives 1.25 + 0.3 = 1.55 s.
            UnityEngine.Object.Destroy(go, clip.length / src.pitch + 0.3f);
        }

        #region Effects

        /// <summary>
        /// Particle kinds.
        /// </summary>
        const int KRing = 0, KFlash = 1, KStreak = 2, KRay = 3, KStar = 4, KText = 5, KHeart = 6, KDrop = 7, KDie = 8, KLips = 9;

        /// <summary>
        /// Picks which generated texture a particle kind uses. Dies and text have their own
        /// materials and don't use this.
        /// </summary>
        static int TextureFor(int kind)
        {
            if (kind == KRing) return 0;
            if (kind == KFlash || kind == KDrop) return 1; // soft dot
            if (kind == KStar) return 3;   // four-pointed spark
            if (kind == KHeart) return 4;
            if (kind == KLips) return 5;
            return 2; // streak
        }

        /// <summary>
        /// Effect Amount 1 halves the particle counts and 3 multiplies them by 1.6. Any other value
        /// uses normal counts.
        /// </summary>
        float Density { get { return _vfxIntensity.Value == 1 ? 0.5f : _vfxIntensity.Value == 3 ? 1.6f : 1f; } }

        /// <summary>
        /// Always at least one particle. N(14) gives 7 at amount 1, 14 at 2 and 22 at 3.
        /// </summary>
        int N(float baseCount) { return Mathf.Max(1, Mathf.RoundToInt(baseCount * Density)); }

        static Mesh _quad;
        /// <summary>
        /// Builds one shared unit quad, centred on the origin in the xy plane, with UVs covering
        /// the whole texture. Every particle except a die uses it.
        /// </summary>
        static Mesh GetQuad()
        {
            if (_quad != null) return _quad;
            _quad = new Mesh();
            _quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
            _quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            _quad.RecalculateBounds();
            return _quad;
        }

        /// <summary>
        /// Generates a 128 px alpha mask for one particle shape. Color stays white so each material
        /// instance can tint it.
        /// </summary>
        static Texture2D MakeTexture(int texKind)
        {
            const int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // u and v run from -1 to 1 across the texture at pixel centres, and r is the
                    // distance from the centre.
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float ax = Mathf.Abs(u), ay = Mathf.Abs(v);
                    float r = Mathf.Sqrt(u * u + v * v);
                    float a;
                    if (texKind == 0) // ring
                    {
                        // Alpha peaks at radius 0.85 and falls to zero 0.12 either side. Squaring
                        // sharpens the band, and anything past radius 1 is cut.
                        a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.85f) / 0.12f);
                        a *= a;
                        if (r > 1f) a = 0f;
                    }
                    else if (texKind == 1) { float t = Mathf.Clamp01(1f - r); a = t * t * t; } // dot
                    else if (texKind == 2) a = Mathf.Pow(Mathf.Clamp01(1f - ax), 1.2f) * Mathf.Pow(Mathf.Clamp01(1f - ay), 2.5f); // streak
                    else if (texKind == 5) // lips
                    {
                        // The lip outline comes from an upper curve that dips in the middle and a
                        // fuller lower curve, both narrowing toward the corners. The factor of 40
                        // gives a soft edge about 1/40 wide.
                        float w = Mathf.Max(0f, 1f - Mathf.Pow(ax, 1.5f));
                        float top = 0.4f * Mathf.Pow(w, 0.7f) - 0.2f * Mathf.Exp(-(u / 0.2f) * (u / 0.2f)); // dips in the middle
                        float bottom = 0.52f * Mathf.Pow(w, 0.6f);
                        a = Mathf.Clamp01((ax >= 0.95f ? -1f : v >= 0f ? top - v : bottom + v) * 40f);
                        if (ay < 0.035f && ax < 0.75f) a *= 0.25f; // the line between the lips
                    }
                    else if (texKind == 4) // heart, from its signed distance
                    {
                        // Signed distance to a heart shape, mirrored across the vertical axis.
                        // Points above the line hx + hy = 1 measure to the circular lobe of radius
                        // √2/4 centred at (0.25, 0.75), and points below measure to the tip.
                        float hx = Mathf.Abs(u * 0.78f);
                        float hy = (v + 1f) * 0.5f * 1.4f - 0.05f; // fit it into the quad, bottom tip down
                        float d;
                        if (hy + hx > 1f)
                        {
                            float dx = hx - 0.25f, dy = hy - 0.75f;
                            d = Mathf.Sqrt(dx * dx + dy * dy) - Mathf.Sqrt(2f) / 4f;
                        }
                        else
                        {
                            float toTop = hx * hx + (hy - 1f) * (hy - 1f);
                            float k = 0.5f * Mathf.Max(hx + hy, 0f);
                            float toLine = (hx - k) * (hx - k) + (hy - k) * (hy - k);
                            d = Mathf.Sqrt(Mathf.Min(toTop, toLine)) * (hx - hy >= 0f ? 1f : -1f);
                        }
                        // Alpha goes from 1 to 0 over a band about 0.02 wide around the edge,
                        // smoothing the outline.
                        a = Mathf.Clamp01(0.5f - d * 50f);
                    }
                    else // star: two crossed rays and a soft centre
                    {
                        // Two thin crossing bars, narrowed by 14 across their width, plus a round
                        // core within a third of the radius.
                        float across = Mathf.Pow(Mathf.Clamp01(1f - ax), 4f) * Mathf.Pow(Mathf.Clamp01(1f - ay * 14f), 2f);
                        float upDown = Mathf.Pow(Mathf.Clamp01(1f - ay), 4f) * Mathf.Pow(Mathf.Clamp01(1f - ax * 14f), 2f);
                        float core = Mathf.Pow(Mathf.Clamp01(1f - r * 3f), 2f);
                        a = Mathf.Clamp01(across + upDown + core);
                    }
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// The chosen or missing shader is logged only once per session.
        /// </summary>
        static bool _shaderLogged;
        /// <summary>
        /// Set when no shader was found. UpdateTimers shows it as the problem popup.
        /// </summary>
        static string _shaderProblem;

        /// <summary>
        /// Creates a material with the first shader on the list that the game provides. Returns
        /// null when none is found, and every caller skips drawing in that case.
        /// </summary>
        static Material MakeMaterial(Texture2D tex)
        {
            // Use the first of these shaders that the game has.
            string[] shaders = { "Sprites/Default", "UI/Default", "Mobile/Particles/Alpha Blended", "Legacy Shaders/Particles/Alpha Blended", "Unlit/Transparent", "Universal Render Pipeline/Particles/Unlit", "Particles/Standard Unlit" };
            Shader shader = null;
            foreach (string s in shaders)
            {
                shader = Shader.Find(s);
                if (shader != null) { if (!_shaderLogged) { MelonLogger.Msg("DapUp VFX shader: " + s); _shaderLogged = true; } break; }
            }
            if (shader == null)
            {
                if (!_shaderLogged) { MelonLogger.Warning("DapUp: no usable particle shader found, VFX will be invisible"); _shaderLogged = true; }
                _shaderProblem = "no usable shader found: effects will be invisible";
                return null; // effects without a material are skipped
            }
            Material m = new Material(shader);
            m.mainTexture = tex;
            return m;
        }

        /// <summary>
        /// Indexed by texture kind 0 to 5 from TextureFor, and built on first use.
        /// </summary>
        static Texture2D[] _texs = new Texture2D[6];
        static Material[] _mats = new Material[6];

        /// <summary>
        /// Returns the cached material for a texture kind, building its texture and material the
        /// first time. Both are marked so unused-asset unloading keeps them.
        /// </summary>
        static Material GetBaseMaterial(int texKind)
        {
            if (_mats[texKind] != null) return _mats[texKind];
            if (_texs[texKind] == null) _texs[texKind] = MakeTexture(texKind);
            _texs[texKind].hideFlags = HideFlags.DontUnloadUnusedAsset;
            _mats[texKind] = MakeMaterial(_texs[texKind]);
            if (_mats[texKind] != null) _mats[texKind].hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _mats[texKind];
        }

        /// <summary>
        /// 5x7 pixel glyphs, rows listed top first, with '#' lit. A character missing from the
        /// table leaves a blank cell, and letters are matched exactly, so only upper case and 'x'
        /// appear.
        /// </summary>
        static readonly Dictionary<char, string[]> Glyphs = new Dictionary<char, string[]>
        {
            ['0'] = new[] { ".###.", "#...#", "#..##", "#.#.#", "##..#", "#...#", ".###." },
            ['1'] = new[] { "..#..", ".##..", "..#..", "..#..", "..#..", "..#..", ".###." },
            ['2'] = new[] { ".###.", "#...#", "....#", "...#.", "..#..", ".#...", "#####" },
            ['3'] = new[] { "####.", "....#", "....#", ".###.", "....#", "....#", "####." },
            ['4'] = new[] { "...#.", "..##.", ".#.#.", "#..#.", "#####", "...#.", "...#." },
            ['5'] = new[] { "#####", "#....", "####.", "....#", "....#", "#...#", ".###." },
            ['6'] = new[] { ".###.", "#....", "#....", "####.", "#...#", "#...#", ".###." },
            ['7'] = new[] { "#####", "....#", "...#.", "..#..", ".#...", ".#...", ".#..." },
            ['8'] = new[] { ".###.", "#...#", "#...#", ".###.", "#...#", "#...#", ".###." },
            ['9'] = new[] { ".###.", "#...#", "#...#", ".####", "....#", "....#", ".###." },
            ['x'] = new[] { ".....", ".....", "#...#", ".#.#.", "..#..", ".#.#.", "#...#" },
            ['P'] = new[] { "####.", "#...#", "#...#", "####.", "#....", "#....", "#...." },
            ['E'] = new[] { "#####", "#....", "#....", "####.", "#....", "#....", "#####" },
            ['R'] = new[] { "####.", "#...#", "#...#", "####.", "#.#..", "#..#.", "#...#" },
            ['F'] = new[] { "#####", "#....", "#....", "####.", "#....", "#....", "#...." },
            ['C'] = new[] { ".###.", "#...#", "#....", "#....", "#....", "#...#", ".###." },
            ['T'] = new[] { "#####", "..#..", "..#..", "..#..", "..#..", "..#..", "..#.." },
            ['!'] = new[] { "..#..", "..#..", "..#..", "..#..", "..#..", ".....", "..#.." },
            ['M'] = new[] { "#...#", "##.##", "#.#.#", "#.#.#", "#...#", "#...#", "#...#" },
            ['G'] = new[] { ".###.", "#...#", "#....", "#.###", "#...#", "#...#", ".###." },
            ['A'] = new[] { ".###.", "#...#", "#...#", "#####", "#...#", "#...#", "#...#" },
            [' '] = new[] { ".....", ".....", ".....", ".....", ".....", ".....", "....." },
            ['B'] = new[] { "####.", "#...#", "#...#", "####.", "#...#", "#...#", "####." },
            ['O'] = new[] { ".###.", "#...#", "#...#", "#...#", "#...#", "#...#", ".###." },
            ['H'] = new[] { "#...#", "#...#", "#...#", "#####", "#...#", "#...#", "#...#" },
            ['N'] = new[] { "#...#", "##..#", "#.#.#", "#.#.#", "#..##", "#...#", "#...#" },
            ['D'] = new[] { "####.", "#...#", "#...#", "#...#", "#...#", "#...#", "####." },
        };

        /// <summary>
        /// Text textures and materials cached by the exact string, shared by every effect that
        /// shows it.
        /// </summary>
        static readonly Dictionary<string, Texture2D> _textTex = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Material> _textMats = new Dictionary<string, Material>();

        /// <summary>
        /// Renders a string as a pixel texture with a black outline. Aspect is worked out even on a
        /// cache hit, so callers always get width over height for scaling the quad.
        /// </summary>
        static Texture2D GetTextTexture(string s, out float aspect)
        {
            // Each glyph takes 5 cells plus 1 gap, less the trailing gap, plus a 1-cell margin on
            // each side. "x4" gives 13 by 9 cells, aspect about 1.44.
            int cellsWide = s.Length * 6 - 1 + 2, cellsHigh = 9; // 5x7 glyphs, 1 space between, 1 margin
            aspect = (float)cellsWide / cellsHigh;
            if (_textTex.TryGetValue(s, out Texture2D cached)) return cached;

            bool[,] on = new bool[cellsWide, cellsHigh];
            // Texture rows count up from the bottom while glyph rows are listed top first, so row
            // r is stored at y = 1 + (6 - r), past the margin.
            for (int i = 0; i < s.Length; i++)
                if (Glyphs.TryGetValue(s[i], out string[] g))
                    for (int row = 0; row < 7; row++)
                        for (int col = 0; col < 5; col++)
                            if (g[row][col] == '#') on[1 + i * 6 + col, 1 + (6 - row)] = true;

            // 4x4 pixels per cell.
            const int block = 4;
            // "x4" becomes 52 by 36 pixels. Point filtering keeps the cells as sharp squares.
            int w = cellsWide * block, h = cellsHigh * block;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Point;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int cx = x / block, cy = y / block;
                    Color c = new Color(0, 0, 0, 0);
                    if (on[cx, cy]) c = Color.white; // glyph itself
                    else
                    {
                        // An unlit cell next to any lit cell, diagonals included, turns opaque
                        // black, outlining every glyph by one cell.
                        bool edge = false;
                        for (int dy = -1; dy <= 1 && !edge; dy++)
                            for (int dx = -1; dx <= 1 && !edge; dx++)
                            {
                                int nx = cx + dx, ny = cy + dy;
                                if (nx >= 0 && ny >= 0 && nx < cellsWide && ny < cellsHigh && on[nx, ny]) edge = true;
                            }
                        if (edge) c = new Color(0, 0, 0, 1); // black outline, for contrast on any background
                    }
                    tex.SetPixel(x, y, c);
                }
            }
            tex.Apply();
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _textTex[s] = tex;
            return tex;
        }

        /// <summary>
        /// Drops a cached texture or material that has been destroyed, then rebuilds whatever is
        /// missing. Because a dead texture also drops its material, the two are always rebuilt
        /// together.
        /// </summary>
        static Material GetTextMaterial(string s, out float aspect)
        {
            // Cached Unity objects can be destroyed underneath us (between scene loads); drop dead
            // entries so they get rebuilt.
            if (_textTex.TryGetValue(s, out Texture2D d)) if (d == null) { _textTex.Remove(s); _textMats.Remove(s); }
            if (_textMats.TryGetValue(s, out Material dead)) if (dead == null || dead.mainTexture == null) { _textMats.Remove(s); _textTex.Remove(s); }
            Texture2D tex = GetTextTexture(s, out aspect);
            if (_textMats.TryGetValue(s, out Material m) && m != null) return m;
            m = MakeMaterial(tex);
            if (m != null) m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _textMats[s] = m;
            return m;
        }

        /// <summary>
        /// Pip centres for a face, with both axes running -1 to 1. Any value other than 1 to 5
        /// gives six pips.
        /// </summary>
        static Vector2[] DiePips(int face)
        {
            switch (face)
            {
                case 1: return new[] { new Vector2(0, 0) };
                case 2: return new[] { new Vector2(-0.4f, 0.4f), new Vector2(0.4f, -0.4f) };
                case 3: return new[] { new Vector2(-0.4f, 0.4f), new Vector2(0, 0), new Vector2(0.4f, -0.4f) };
                case 4: return new[] { new Vector2(-0.4f, -0.4f), new Vector2(0.4f, -0.4f), new Vector2(-0.4f, 0.4f), new Vector2(0.4f, 0.4f) };
                case 5: return new[] { new Vector2(-0.4f, -0.4f), new Vector2(0.4f, -0.4f), new Vector2(-0.4f, 0.4f), new Vector2(0.4f, 0.4f), new Vector2(0, 0) };
                default: return new[] { new Vector2(-0.4f, -0.4f), new Vector2(0.4f, -0.4f), new Vector2(-0.4f, 0f), new Vector2(0.4f, 0f), new Vector2(-0.4f, 0.4f), new Vector2(0.4f, 0.4f) };
            }
        }

        /// <summary>
        /// Draws one die face: an ivory rounded square with a dark rim and dark pips of radius
        /// 0.12, with alpha fading at the outer edge.
        /// </summary>
        static Texture2D MakeDieTexture(int face)
        {
            const int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Vector2[] pips = DiePips(face);
            Color dark = new Color(0.1f, 0.1f, 0.12f);
            Color ivory = new Color(0.97f, 0.97f, 0.95f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f, v = (y + 0.5f) / size * 2f - 1f;
                    // Rounded square body.
                    float bx = Mathf.Abs(u) - 0.62f, by = Mathf.Abs(v) - 0.62f;
                    // Signed distance to a square of half-size 0.62 with corners rounded by 0.2,
                    // so the edge sits at 0.82 from the centre along each axis.
                    float d = new Vector2(Mathf.Max(bx, 0f), Mathf.Max(by, 0f)).magnitude + Mathf.Min(Mathf.Max(bx, by), 0f) - 0.2f;
                    float a = Mathf.Clamp01(0.5f - d * 64f);
                    // The last 0.07 inside the edge is drawn dark as a rim.
                    Color c = d > -0.07f ? dark : ivory; // outline, then the face
                    Vector2 at = new Vector2(u, v);
                    for (int i = 0; i < pips.Length; i++)
                        if ((at - pips[i]).magnitude < 0.12f) { c = dark; break; }
                    tex.SetPixel(x, y, new Color(c.r, c.g, c.b, a));
                }
            tex.Apply();
            return tex;
        }

        static Material _dieAtlasMat;

        // All six faces in one sheet, so the dice can switch faces by UV instead of needing a
        // material per face per die.
        static Material GetDieAtlasMaterial()
        {
            if (_dieAtlasMat != null) return _dieAtlasMat;
            // Faces 1 to 3 fill the bottom row and 4 to 6 the top row, each 128 px.
            Texture2D atlas = new Texture2D(384, 256, TextureFormat.RGBA32, false); // 3x2 faces of 128
            atlas.wrapMode = TextureWrapMode.Clamp;
            for (int f = 1; f <= 6; f++)
            {
                Texture2D tile = MakeDieTexture(f);
                int col = (f - 1) % 3, row = (f - 1) / 3;
                atlas.SetPixels(col * 128, row * 128, 128, 128, tile.GetPixels());
                // The per-face tile is only a source for the atlas and is destroyed once copied.
                UnityEngine.Object.Destroy(tile);
            }
            atlas.Apply();
            atlas.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _dieAtlasMat = MakeMaterial(atlas);
            if (_dieAtlasMat != null) _dieAtlasMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _dieAtlasMat;
        }

        // Sets which face of the atlas this die's mesh uses, by remapping its UVs.
        static void SetDieFace(Mesh m, int face)
        {
            if (m == null) return;
            int col = (face - 1) % 3, row = (face - 1) / 3;
            // Face 5 is column 1, row 1, so it uses u from 1/3 to 2/3 and v from 0.5 to 1.
            float u0 = col / 3f, u1 = (col + 1) / 3f, v0 = row / 2f, v1 = (row + 1) / 2f;
            m.uv = new[] { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u0, v1), new Vector2(u1, v1) };
        }

        static readonly Material[] _dieMats = new Material[6];

        /// <summary>
        /// Returns a cached single-face die material. Text that doesn't parse gives face 1, and
        /// numbers outside 1 to 6 are clamped.
        /// </summary>
        static Material GetDieMaterial(string t)
        {
            int face;
            if (!int.TryParse(t, out face)) face = 1;
            face = Mathf.Clamp(face, 1, 6);
            if (_dieMats[face - 1] != null) return _dieMats[face - 1];
            Texture2D tex = MakeDieTexture(face);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Material m = MakeMaterial(tex);
            if (m != null) m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _dieMats[face - 1] = m;
            return m;
        }

        // vel: launch velocity for thrown dice.
        static void Add(int kind, Vector3 pos, float dur, float size, Color col,
            float width = 0f, float dist = 0f, Vector3 dir = default, float peak = 1f,
            float gravity = 0f, float angle = 0f, float spin = 0f, float delay = 0f, Transform follow = null, string text = null, Vector3 vel = default)
        {
            // Once more than 300 effects are alive, new ones are dropped without notice.
            if (_fx.Count > 300) return;
            // Dies use the shared atlas, text uses a per-string material, and other kinds use the
            // base material for their texture. With no material, nothing is created.
            float aspect = 1f; Material m = kind == KDie ? GetDieAtlasMaterial() : kind == KText ? GetTextMaterial(text ?? "", out aspect) : GetBaseMaterial(TextureFor(kind));
            if (m == null) return;
            GameObject go = new GameObject("DapUpFx");
            go.transform.position = pos;
            // Starts invisible. UpdateFx sets the real transform on the first frame after any
            // delay.
            go.transform.localScale = Vector3.zero;
            Mesh die = null;
            if (kind == KDie)
            {
                // Each die gets its own mesh copy, so changing its UVs to show a face doesn't
                // affect other dice. UpdateFx destroys the copy.
                die = new Mesh();
                die.vertices = GetQuad().vertices; die.triangles = GetQuad().triangles; die.uv = GetQuad().uv;
                die.RecalculateBounds();
            }
            go.AddComponent<MeshFilter>().sharedMesh = die != null ? die : GetQuad();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // Every particle has its own material instance, so its color and alpha can fade on
            // their own. UpdateFx destroys it along with the object.
            Material inst = new Material(m);
            if (kind == KText && inst.mainTexture == null) { inst.mainTexture = GetTextTexture(text ?? "", out float _); }
            mr.material = inst;
            // The start time includes the delay. UpdateFx hides the particle until then.
            Fx f = new Fx { go = go, mat = inst, kind = kind, t0 = Time.time + delay, dur = dur, pos = pos, dir = dir, size = size, width = width, dist = dist, col = col, peak = peak, gravity = gravity, angle = angle, spin = spin, aspect = aspect, follow = follow };
            if (kind == KDie)
            {
                f.mesh = die; f.vel = vel; f.curPos = pos;
                // The face the die lands on is drawn at spawn. The shown face only flickers at
                // random until it settles.
                f.finalFace = UnityEngine.Random.Range(1, 7); f.shownFace = UnityEngine.Random.Range(1, 7);
                SetDieFace(die, f.shownFace);
            }
            _fx.Add(f);
        }

        static void AddText(string text, Vector3 pos, float height, Color col, float dur = 0.9f)
        {
            Add(KText, pos, dur, height, col, text: text);
        }

        /// <summary>
        /// Spreads rays evenly around a random start angle, with up to 6 degrees of jitter each and
        /// lengths from 70 % to 120 %.
        /// </summary>
        void AddRays(Vector3 pos, int count, float len, float width, Color col, float dur)
        {
            float offset = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < count; i++)
            {
                float a = offset + 360f * i / count + UnityEngine.Random.Range(-6f, 6f);
                float l = len * UnityEngine.Random.Range(0.7f, 1.2f);
                Add(KRay, pos, dur, l, col, width, 0f, default, 0.9f, angle: a);
            }
        }

        /// <summary>
        /// Streaks fly outward in random directions. Size and travel distance both scale with
        /// speedScale, and gravity pulls them down over their life.
        /// </summary>
        void AddSparks(Vector3 pos, int count, float speedScale, Color col, float gravity)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                float size = UnityEngine.Random.Range(0.07f, 0.15f) * speedScale;
                float dist = UnityEngine.Random.Range(0.3f, 0.7f) * speedScale;
                Add(KStreak, pos, UnityEngine.Random.Range(0.35f, 0.6f), size, col, 0.013f, dist, d, 1f, gravity);
            }
        }

        /// <summary>
        /// Stars start 3 cm out along random directions and drift a scaled distance further while
        /// spinning, with up to 0.08 s of random delay.
        /// </summary>
        void AddSparkles(Vector3 pos, int count, float scale, Color col)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                Add(KStar, pos + d * 0.03f, UnityEngine.Random.Range(0.35f, 0.6f), UnityEngine.Random.Range(0.07f, 0.13f) * scale, col,
                    0f, UnityEngine.Random.Range(0.12f, 0.28f) * scale, d, 1f, 0f, UnityEngine.Random.Range(0f, 90f), UnityEngine.Random.Range(-140f, 140f), UnityEngine.Random.Range(0f, 0.08f));
            }
        }

        /// <summary>
        /// Builds the high five or dap burst. Size and particle count scale with power, and high
        /// fives are 20 % larger with more particles.
        /// </summary>
        void SpawnEffect(Vector3 pos, bool highFive, float power)
        {
            if (!_vfxOn.Value) return;

            Color col = KindColor(highFive ? KindHighFive : KindDap);
            Color bright = Color.Lerp(col, Color.white, 0.65f);
            // At power 0.5 a high five has scale 1.2 x 1.125 = 1.35 and a dap 1.125.
            float scale = (highFive ? 1.2f : 1.0f) * Mathf.Lerp(0.8f, 1.45f, power);
            float intensity = Mathf.Lerp(0.5f, 1.8f, power); // how many particles to spend on this

            Add(KFlash, pos, 0.3f, 0.6f * scale, col, peak: Mathf.Lerp(0.2f, 0.45f, power));
            Add(KFlash, pos, 0.12f, 0.26f * scale, bright);
            Add(KRing, pos, 0.32f, 0.6f * scale, col);
            Add(KRing, pos, 0.4f, 0.95f * scale, bright, peak: 0.7f, delay: 0.05f);
            // A third, delayed ring appears only above 55 % power. An extra white burst appears
            // only above 80 %.
            if (power > 0.55f) Add(KRing, pos, 0.5f, 1.35f * scale, bright, peak: 0.5f, delay: 0.11f);
            AddRays(pos, N((highFive ? 10 : 8) * intensity), 0.42f * scale, 0.016f, bright, 0.22f);
            AddSparks(pos, N((highFive ? 26 : 18) * intensity), scale, bright, 0.45f);
            AddSparkles(pos, N((highFive ? 7 : 5) * intensity), scale, Color.Lerp(col, Color.white, 0.4f));

            if (power > 0.8f)
            {
                Add(KFlash, pos, 0.2f, 1.0f * scale, bright, peak: 0.5f);
                AddSparks(pos, N(20f), 1.6f * scale, Color.white, 0.3f);
                AddRays(pos, N(8f), 0.75f * scale, 0.012f, Color.white, 0.28f);
            }
        }

        /// <summary>
        /// A smaller, tighter burst for fist bumps. The second ring appears only above 70 % power.
        /// </summary>
        void SpawnBumpEffect(Vector3 pos, float power)
        {
            if (!_vfxOn.Value) return;

            Color col = KindColor(KindBump);
            float scale = Mathf.Lerp(0.8f, 1.5f, power);
            float intensity = Mathf.Lerp(0.5f, 1.8f, power);

            // Smaller and tighter for a fist bump, reads as a knock.
            Add(KFlash, pos, 0.1f, 0.13f * scale, col);
            Add(KRing, pos, 0.2f, 0.22f * scale, col, peak: 0.8f);
            if (power > 0.7f) Add(KRing, pos, 0.28f, 0.4f * scale, col, peak: 0.5f, delay: 0.04f);
            AddSparks(pos, N(6f * intensity), 0.35f * scale, col, 0.2f);
            AddSparkles(pos, N(2f * intensity), 0.5f * scale, col);
        }

        // A little cloud of hearts floating up.
        void SpawnHearts(Vector3 pos, int baseCount = 9)
        {
            for (int i = 0, n = N(baseCount); i < n; i++) // HSVToRGB, so the mix of pinks actually varies
            {
                Color pink = Color.HSVToRGB(UnityEngine.Random.Range(0.9f, 1f), UnityEngine.Random.Range(0.45f, 0.85f), 1f);
                // Hearts without a direction rise straight up by their travel distance and sway
                // sideways by their spin value in metres.
                Add(KHeart, pos + new Vector3(UnityEngine.Random.Range(-0.1f, 0.1f), UnityEngine.Random.Range(-0.03f, 0.05f), UnityEngine.Random.Range(-0.1f, 0.1f)),
                    UnityEngine.Random.Range(1.3f, 1.9f), UnityEngine.Random.Range(0.07f, 0.14f), pink, 0f, UnityEngine.Random.Range(0.4f, 0.8f), default, 1f,
                    angle: UnityEngine.Random.Range(0f, 6.28f), spin: UnityEngine.Random.Range(0.03f, 0.09f), delay: UnityEngine.Random.Range(0f, 0.45f));
            }
            Add(KFlash, pos, 0.4f, 0.4f, new Color(1f, 0.5f, 0.7f), peak: 0.5f);
        }

        /// <summary>
        /// The mega dap burst: stacked flashes, four rings of growing size with staggered delays, a
        /// rainbow pinwheel of rays, a spark burst and a caption.
        /// </summary>
        void SpawnMega(Vector3 pos)
        {
            Color gold = new Color(1f, 0.85f, 0.3f);
            Add(KFlash, pos, 0.25f, 2.4f, Color.white, peak: 0.9f);
            Add(KFlash, pos, 0.6f, 3.2f, gold, peak: 0.4f);
            Add(KRing, pos, 0.55f, 1.4f, Color.white);
            Add(KRing, pos, 0.75f, 2.4f, gold, peak: 0.9f, delay: 0.08f);
            Add(KRing, pos, 0.95f, 3.6f, ResolveColor((int)ColorChoice.Cyan), peak: 0.7f, delay: 0.18f);
            Add(KRing, pos, 1.15f, 5.0f, ResolveColor((int)ColorChoice.Pink), peak: 0.5f, delay: 0.3f);
            // Pinwheel
            int spokes = N(30f);
            // The spokes sit evenly around a random start angle, and each one's hue is its
            // position around the circle.
            float offset = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < spokes; i++)
                Add(KRay, pos, 0.55f, UnityEngine.Random.Range(1.4f, 2.4f), Color.HSVToRGB((float)i / spokes, 0.7f, 1f), 0.03f, 0f, default, 0.95f, angle: offset + 360f * i / spokes);
            // Burst of sparks
            int sparks = N(70f);
            for (int i = 0; i < sparks; i++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                Color c = Color.HSVToRGB(UnityEngine.Random.value, 0.65f, 1f);
                Add(KStreak, pos, UnityEngine.Random.Range(0.6f, 1.1f), UnityEngine.Random.Range(0.15f, 0.3f), c, 0.02f, UnityEngine.Random.Range(0.8f, 2.2f), d, 1f, gravity: 0.5f, delay: UnityEngine.Random.Range(0f, 0.1f));
            }
            AddSparkles(pos, N(24f), 2.2f, Color.white);
            AddText("MEGA DAP!", pos + Vector3.up * 0.55f, 0.16f, gold, 1.6f);
        }

        /// <summary>
        /// Sized between the fist bump and high five bursts. A second ring appears above 60 %
        /// power.
        /// </summary>
        void SpawnClapEffect(Vector3 pos, float power)
        {
            Color col = KindColor(KindClap);
            Color bright = Color.Lerp(col, Color.white, 0.5f);
            float scale = Mathf.Lerp(0.8f, 1.5f, power);
            // Between a high five and a fist bump for size: a flash, rays, sparkles and rings, no
            // streaks so nothing reads as an explosion.
            Add(KFlash, pos, 0.12f, 0.2f * scale, bright);
            Add(KRing, pos, 0.26f, 0.38f * scale, col, peak: 0.8f);
            AddRays(pos, N(Mathf.Lerp(6f, 12f, power)), 0.22f * scale, 0.012f, bright, 0.18f);
            AddSparkles(pos, N(Mathf.Lerp(2f, 5f, power)), 0.6f * scale, col);
            if (power > 0.6f) Add(KRing, pos, 0.34f, 0.65f * scale, bright, peak: 0.5f, delay: 0.04f);
        }

        /// <summary>
        /// Added on top of the normal hit burst when a hit is perfect.
        /// </summary>
        void SpawnPerfect(Vector3 pos)
        {
            Color gold = new Color(1f, 0.85f, 0.3f);
            Add(KRing, pos, 0.55f, 1.6f, gold, peak: 0.8f, delay: 0.02f); // bigger, late expanding ring
            Add(KFlash, pos, 0.35f, 0.9f, Color.white, peak: 0.6f);
            AddRays(pos, N(14f), 0.9f, 0.014f, gold, 0.35f);
            AddSparkles(pos, N(12f), 1.4f, Color.white);
            AddText("PERFECT!", pos + Vector3.up * 0.34f, 0.1f, gold, 1.1f);
        }

        /// <summary>
        /// Every live effect is in this list. UpdateFx is the only place effects are animated or
        /// destroyed.
        /// </summary>
        static readonly List<Fx> _fx = new List<Fx>();

        /// <summary>
        /// Animates every effect each frame from its normalised age, facing the camera, and
        /// destroys its object, material and die mesh once finished. With no main camera, all
        /// effects are cleared at once.
        /// </summary>
        static void UpdateFx()
        {
            if (_fx.Count == 0) return;
            Camera cam = Camera.main;
            for (int i = _fx.Count - 1; i >= 0; i--)
            {
                Fx f = _fx[i];
                // raw runs from 0 at the start to 1 at the end. It is negative while a delay is
                // pending.
                float raw = (Time.time - f.t0) / f.dur;
                // Also removes effects whose GameObject was destroyed elsewhere, such as by a
                // scene change.
                if (raw >= 1f || f.go == null || cam == null)
                {
                    if (f.go != null) UnityEngine.Object.Destroy(f.go);
                    if (f.mat != null) UnityEngine.Object.Destroy(f.mat);
                    if (f.mesh != null) UnityEngine.Object.Destroy(f.mesh);
                    _fx.RemoveAt(i);
                    continue;
                }
                Transform t = f.go.transform;
                if (raw < 0f) { t.localScale = Vector3.zero; continue; }
                float eased = 1f - (1f - raw) * (1f - raw); // easeOutQuad
                // Every kind copies the camera rotation, so all quads face the player, and some
                // add a roll about the view axis.
                Quaternion face = cam.transform.rotation;
                if (f.kind == KRing)
                {
                    // A ring grows from 0.05 to its full size on an ease-out curve. Its alpha
                    // falls as (1 - raw) to the power 1.5.
                    float s = Mathf.Lerp(0.05f, f.size, eased);
                    t.position = f.pos; t.rotation = face; t.localScale = new Vector3(s, s, 1f);
                    float v = Mathf.Pow(1f - raw, 1.5f);
                    f.mat.color = new Color(f.col.r, f.col.g, f.col.b, v * f.peak);
                }
                else if (f.kind == KFlash)
                {
                    float s = Mathf.Lerp(f.size * 0.6f, f.size, eased);
                    // A flash with a follow transform tracks it every frame, which is how the hand
                    // glow stays on the hand.
                    t.position = f.follow != null ? f.follow.position : f.pos; t.rotation = face; t.localScale = new Vector3(s, s, 1f);
                    float v = 1f - raw;
                    f.mat.color = new Color(f.col.r, f.col.g, f.col.b, v * f.peak);
                }
                else if (f.kind == KStreak)
                {
                    // A streak travels its distance along its direction with ease-out, and gravity
                    // pulls it down by gravity x raw².
                    t.position = f.pos + f.dir * (f.dist * eased) + Vector3.down * (f.gravity * raw * raw);
                    // The direction is turned into camera space and the quad is rolled so its long
                    // axis lines up with the motion as seen on screen.
                    Vector3 local = Quaternion.Inverse(face) * f.dir;
                    float delta = Mathf.Atan2(local.y, local.x) * Mathf.Rad2Deg;
                    t.rotation = face * Quaternion.Euler(0f, 0f, delta);
                    t.localScale = new Vector3(Mathf.Lerp(f.size, f.size * 0.2f, raw), f.width, 1f);
                    float v = 1f - raw;
                    f.mat.color = new Color(f.col.r, f.col.g, f.col.b, v * f.peak);
                }
                else if (f.kind == KRay)
                {
                    // A ray stretches from 40 % to full length, and its centre is pushed out so
                    // the inner end stays just off the hit point.
                    float l = Mathf.Lerp(f.size * 0.4f, f.size, eased);
                    float a = f.angle * Mathf.Deg2Rad;
                    Vector3 localOff = face * new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * (0.02f + l * 0.5f);
                    t.position = f.pos + localOff;
                    t.rotation = face * Quaternion.Euler(0f, 0f, f.angle);
                    t.localScale = new Vector3(l, f.width * (1f - 0.5f * raw), 1f);
                    float v = (1f - raw) * (1f - raw);
                    f.mat.color = new Color(f.col.r, f.col.g, f.col.b, v * f.peak);
                }
                else if (f.kind == KDrop)
                {
                    t.position = f.pos + f.dir * (f.dist * eased) + Vector3.down * (f.gravity * raw * raw);
                    t.rotation = face;
                    float s = f.size * (1f - 0.5f * raw);
                    t.localScale = new Vector3(s, s, 1f);
                    // Droplets stay fully opaque for 70 % of their life, then fade out linearly.
                    float v = raw < 0.7f ? 1f : (1f - raw) / 0.3f;
                    f.mat.color = new Color(f.col.r, f.col.g, f.col.b, v * f.peak);
                }
                else if (f.kind == KDie)
                {
                    // Dice move with their own simple physics: gravity, a raycast per step against
                    // colliders other than player rigs, and a damped bounce. They settle after
                    // four bounces, a bounce below 0.7 m/s, or 2.6 s.
                    float dt = Time.deltaTime;
                    float lifeS = Time.time - f.t0;
                    if (!f.settled)
                    {
                        f.vel += Vector3.down * 9.81f * dt;
                        Vector3 step = f.vel * dt;
                        float d = step.magnitude;
                        bool bounce = false;
                        // The ray reaches 3 cm beyond this frame's step, so a fast die hits the
                        // surface before passing through it.
                        if (d > 0.00001f && Physics.Raycast(f.curPos, step / d, out RaycastHit hit, d + 0.03f, ~0, QueryTriggerInteraction.Ignore)
                            && hit.collider != null && hit.collider.GetComponentInParent<RigManager>() == null)
                        {
                            bounce = true; f.bounces++;
                            Vector3 n = hit.normal;
                            // Each bounce keeps 45 % of the reflected speed and then 80 % of its
                            // horizontal part. A 3 m/s fall straight down becomes 1.35 m/s upward.
                            f.vel = Vector3.Reflect(f.vel, n) * 0.45f;
                            f.vel = new Vector3(f.vel.x * 0.8f, f.vel.y, f.vel.z * 0.8f); // friction on the horizontal speed
                            // The die is placed 4 cm off the surface along the normal, so the next
                            // raycast doesn't start inside the collider.
                            f.curPos = hit.point + n * 0.04f;
                            f.spin *= 0.6f;
                        }
                        else f.curPos += step;
                        f.angle += f.spin * dt;
                        // The shown face changes about every 0.06 s while the die is moving.
                        if (Time.time >= f.nextSwap)
                        {
                            f.nextSwap = Time.time + 0.06f;
                            f.shownFace = UnityEngine.Random.Range(1, 7);
                            SetDieFace(f.mesh, f.shownFace);
                        }
                        // On settling, the die straightens, shows the face chosen at spawn, and
                        // adds a number caption and a gold flash above it.
                        if ((bounce && (f.bounces >= 4 || f.vel.magnitude < 0.7f)) || lifeS > 2.6f)
                        {
                            f.settled = true; f.vel = Vector3.zero; f.angle = 0f;
                            f.shownFace = f.finalFace; SetDieFace(f.mesh, f.finalFace);
                            Color gold = new Color(1f, 0.85f, 0.3f);
                            AddText(f.finalFace.ToString(), f.curPos + Vector3.up * 0.2f, 0.1f, gold, 1.1f); // the face that came up
                            Add(KFlash, f.curPos, 0.25f, 0.25f, gold, peak: 0.5f);
                        }
                    }
                    t.position = f.curPos;
                    t.rotation = face * Quaternion.Euler(0f, 0f, f.angle);
                    // The die grows in over its first 0.1 s of life.
                    float s = f.size * Mathf.Min(1f, lifeS * 10f);
                    t.localScale = new Vector3(s, s, 1f);
                    // Dice fade only over the last 12 % of their life.
                    float v = raw < 0.88f ? 1f : (1f - raw) / 0.12f;
                    f.mat.color = new Color(f.col.r, f.col.g, f.col.b, v * f.peak);
                }
                else if (f.kind == KLips)
                {
                    // The lips drift along their direction while rising 0.1 m, with a small
                    // vertical and sideways wobble. Their angle value is the wobble phase, not a
                    // fixed roll.
                    Vector3 right = face * Vector3.right;
                    t.position = f.pos + f.dir * (f.dist * eased) + Vector3.up * (0.1f * eased + Mathf.Sin(raw * 9f) * 0.03f) + right * (Mathf.Sin(f.angle + raw * 6f) * 0.03f);
                    t.rotation = face * Quaternion.Euler(0f, 0f, Mathf.Sin(f.angle + raw * 5f) * 10f);
                    // Pops in a little past full size, then settles.
                    float pop = Mathf.Min(1f, raw * 8f) * (1f + 0.1f * Mathf.Sin(raw * 20f));
                    t.localScale = new Vector3(f.size * pop * 1.4f, f.size * pop, 1f);
                    float v = raw < 0.75f ? 1f : (1f - raw) / 0.25f;
                    f.mat.color = new Color(f.col.r, f.col.g, f.col.b, v * f.peak);
                }
                else if (f.kind == KHeart)
                {
                    Vector3 right = face * Vector3.right;
                    // Hearts with a direction drift along it while rising 0.12 m. Without one they
                    // rise straight up by their travel distance.
                    Vector3 along = f.dir != default ? f.dir * (f.dist * eased) + Vector3.up * (0.12f * eased) : Vector3.up * (f.dist * eased);
                    t.position = f.pos + along + right * (Mathf.Sin(f.angle + raw * 5f) * f.spin);
                    t.rotation = face * Quaternion.Euler(0f, 0f, Mathf.Sin(f.angle + raw * 4f) * 12f);
                    // Pops out, then settles into a slow wobble, and is still visible all the way at the end.
                    float pop = Mathf.Min(1f, raw * 7f) * (1f + 0.12f * Mathf.Sin(raw * 14f));
                    t.localScale = new Vector3(f.size * pop, f.size * pop, 1f);
                    // Hearts keep full alpha until 55 % of their life, then fade over the
                    // remaining 45 %.
                    float v = Mathf.Clamp01((1f - raw) / 0.45f);
                    f.mat.color = new Color(f.col.r, f.col.g, f.col.b, v * f.peak);
                }
                else if (f.kind == KText)
                {
                    // Pops in fast, drifts up a touch, fades off near the end.
                    float pop = Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(raw * 6f));
                    // Text rises 0.22 m, and its width is its height times the string's aspect.
                    t.position = f.pos + Vector3.up * (0.22f * eased);
                    t.rotation = face;
                    t.localScale = new Vector3(f.size * f.aspect * pop, f.size * pop, 1f);
                    float v = Mathf.Clamp01((1f - raw) / 0.4f);
                    f.mat.color = new Color(f.col.r, f.col.g, f.col.b, v * f.peak);
                }
                else
                {
                    // Stars and any other kind drift along their direction, spin by their spin
                    // value over their life, and swell and shrink on a sine curve, reaching full
                    // size at half life.
                    t.position = f.pos + f.dir * (f.dist * eased);
                    t.rotation = face * Quaternion.Euler(0f, 0f, f.angle + f.spin * raw);
                    float s = f.size * Mathf.Sin(raw * Mathf.PI);
                    t.localScale = new Vector3(s, s, 1f);
                    float v = 1f - raw * raw;
                    f.mat.color = new Color(f.col.r, f.col.g, f.col.b, v * f.peak);
                }
            }
        }

        /// <summary>
        /// Per-effect record. The die-only fields hold the mesh copy, velocity, current position,
        /// settle state, bounce count, faces and the next flicker time.
        /// </summary>
        class Fx { public GameObject go; public Material mat; public int kind; public float t0, dur, dist, size, width, peak, gravity, angle, spin, aspect; public Vector3 pos, dir; public Color col; public Transform follow; public Mesh mesh; public Vector3 vel, curPos; public bool settled; public int bounces, finalFace; public int shownFace; public float nextSwap; }

        #endregion
    }
}
