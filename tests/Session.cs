using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using MelonLoader;
using UnityEngine;
using Xunit;

// The engine stand-in is one global scene, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DapUp.Tests
{
    /// <summary>
    /// One game session, started as the example starts it: a floor, me at the origin facing +z,
    /// another player 0.8 m ahead facing me, LabFusion installed, the mod loaded through the loader,
    /// in a folder of its own for the preferences file. The log goes to Log.
    /// </summary>
    sealed class Session : IDisposable
    {
        readonly StringWriter _log = new StringWriter();
        readonly TextWriter _console = Console.Out;
        readonly string _home = Directory.GetCurrentDirectory();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dapup-tests-" + Guid.NewGuid().ToString("N"));
        public RigManager Me, Other;

        /// <param name="prefs">lines written under [DapUp], after the migrated defaults, before the mod loads</param>
        public Session(string prefs = null, bool other = true, int seed = 1, bool load = true)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "UserData"));
            Directory.SetCurrentDirectory(Dir);
            if (prefs != null) File.WriteAllText(PrefsFile, "[DapUp]\nPrefsVersion = 4\nTouchRangeCm = 16\nMinSwingSpeedTenths = 15\n" + prefs + "\n");
            Console.SetOut(_log);
            Loader.Reset();
            NetworkInfo.HasServer = false;
            MessageRelay.Sent.Clear();
            UnityEngine.Random.InitState(seed);

            GameObject floor = new GameObject("Floor");
            floor.transform.position = new Vector3(0f, -0.05f, 0f);
            floor.transform.localScale = new Vector3(40f, 0.1f, 40f);
            floor.AddComponent<Collider>();
            Me = PlayerSpawner.Spawn(Vector3.zero, true);
            if (other)
            {
                Other = PlayerSpawner.Spawn(new Vector3(0f, 0f, 0.8f), false);
                Other.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            }
            Assembly.Load("LabFusion");
            if (load) Load();
        }

        public void Load()
        {
            Loader.Load(typeof(DapUpMod).Assembly);
            // The first frames find the rigs and record where the hands start.
            Frames(2);
        }

        public string PrefsFile => Path.Combine(Dir, "UserData", "MelonPreferences.cfg");
        public string Prefs => File.ReadAllText(PrefsFile);
        public string Log => _log.ToString();
        public int Count(string text) => Log.Split('\n').Count(l => l.Contains(text));

        public void Frames(int n) { for (int i = 0; i < n; i++) Loader.Step(); }
        public void Run(float seconds) => Loader.Run(seconds);

        public Page Menu(params string[] path) => path.Aggregate(Page.Root.OpenPage("DapUp"), (page, name) => page.OpenPage(name));

        public static Transform Hand(RigManager rig, bool left) => (left ? rig.physicsRig.leftHand : rig.physicsRig.rightHand).transform;
        public Transform MyRight => Hand(Me, false);
        public Transform MyLeft => Hand(Me, true);
        public Transform TheirLeft => Hand(Other, true);

        public static void Curl(RigManager rig, float curl)
        {
            foreach (Hand h in new[] { rig.physicsRig.leftHand, rig.physicsRig.rightHand })
                h.Controller._processedMiddle = h.Controller._processedRing = h.Controller._processedPinky = curl;
        }

        /// <summary>Moves each transform in a straight line to its target over the frames, a frame a step.</summary>
        public void Move(int frames, params (Transform t, Vector3 to)[] moves)
        {
            Vector3[] from = moves.Select(m => m.t.position).ToArray();
            for (int f = 1; f <= frames; f++)
            {
                for (int i = 0; i < moves.Length; i++) moves[i].t.position = Vector3.Lerp(from[i], moves[i].to, (float)f / frames);
                Loader.Step();
            }
        }

        /// <summary>
        /// My right hand and the other player's left hand, at this height, meet between us from
        /// 0.6 m apart, each at about 1.45 m/s. Their palm is turned by theirYaw: 180 faces mine, 0 points the same way.
        /// </summary>
        public void Meet(float height = 1.6f, float theirYaw = 180f, int frames = 15)
        {
            MyRight.position = new Vector3(0.2f, height, 0.1f);
            MyRight.rotation = Quaternion.identity;
            TheirLeft.position = new Vector3(0.2f, height, 0.7f);
            TheirLeft.rotation = Quaternion.Euler(0f, theirYaw, 0f);
            Frames(1);
            Move(frames, (MyRight, new Vector3(0.2f, height, 0.34f)), (TheirLeft, new Vector3(0.2f, height, 0.46f)));
        }

        /// <summary>
        /// My right hand and their left swing past each other along z, 2 m/s each, with this
        /// closest gap between them, and part.
        /// </summary>
        public void PassBy(float gap)
        {
            MyRight.position = new Vector3(0.075f + gap, 1.3f, 0.1f);
            TheirLeft.position = new Vector3(0.075f, 1.3f, 0.7f);
            Frames(1);
            Move(27, (MyRight, new Vector3(0.075f + gap, 1.3f, 0.7f)), (TheirLeft, new Vector3(0.075f, 1.3f, 0.1f)));
        }

        /// <summary>My right fist, in front below the head, strokes up and down 10 cm at about 1 m/s.</summary>
        public void Shake(int strokes)
        {
            Curl(Me, 0f);
            MyRight.position = new Vector3(0.15f, 1.3f, 0.35f);
            Frames(1);
            Curl(Me, 1f);
            Strokes(strokes);
        }

        /// <summary>Strokes of the right hand, up first, then down, 10 cm at about 1 m/s.</summary>
        public void Strokes(int count)
        {
            for (int i = 0; i < count; i++) Move(9, (MyRight, MyRight.position + Vector3.up * (i % 2 == 0 ? 0.1f : -0.1f)));
        }

        /// <summary>A flick of the fist to this point, then the hand opens.</summary>
        public void Release(Vector3 at)
        {
            Move(5, (MyRight, at));
            Curl(Me, 0f);
            Frames(1);
        }

        /// <summary>Clip names of the sounds playing now.</summary>
        public List<string> Sounds() => UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(a => a.isPlaying).Select(a => a.clip.name).ToList();

        /// <summary>The effect pieces alive now.</summary>
        public List<Transform> Pieces() => Named("DapUpFx");

        public static List<Transform> Named(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.gameObject.name == name).ToList();

        public void Dispose()
        {
            Console.SetOut(_console);
            Loader.Reset();
            Directory.SetCurrentDirectory(_home);
            Directory.Delete(Dir, true);
        }
    }
}
