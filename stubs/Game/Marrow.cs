// Stand-in for the game's player rig types (Il2CppSLZ.Marrow): the fields the mod reads, a count
// of haptic taps and deaths, and the host's side that spawns a player as the game does. The
// player's part (the VR device) is setting the hand and head transforms and the finger curl.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public Health health;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_head, m_pelvis;
        public Hand leftHand, rightHand;
    }

    /// <summary>A hand's forward axis is its palm's normal.</summary>
    public class Hand : MonoBehaviour
    {
        public BaseController Controller;
        /// <summary>What the hand holds, or null.</summary>
        public GameObject m_CurrentAttachedGO;
    }

    public class BaseController : MonoBehaviour
    {
        /// <summary>Finger curl, 0 open to 1 closed.</summary>
        public float _processedMiddle, _processedRing, _processedPinky;
        public Haptor haptor;
    }

    public class Haptor : MonoBehaviour
    {
        public float hap_tap_amplitude = 0.5f, hap_tap_duration = 0.05f;
        /// <summary>Host side: how often the controller buzzed, and the last tap's settings.</summary>
        public int Taps;
        public float LastTapAmplitude, LastTapDuration;

        public void Haptic_Tap()
        {
            Taps++;
            LastTapAmplitude = hap_tap_amplitude;
            LastTapDuration = hap_tap_duration;
        }
    }

    public class Health : MonoBehaviour { }

    public class Player_Health : Health
    {
        /// <summary>Host side: how often the player died.</summary>
        public int Deaths;
        public void ApplyKillDamage() { Deaths++; }
    }

    /// <summary>Host side: spawns a player as the game does.</summary>
    public static class PlayerSpawner
    {
        /// <summary>
        /// A rig at the given feet position facing +z: head 1.7 m up, pelvis (the body) 1.0 m up,
        /// hands in front at waist height. The local player carries the main camera (the headset)
        /// on its head and is BoneLib's Player.RigManager.
        /// </summary>
        public static RigManager Spawn(Vector3 position, bool local)
        {
            GameObject root = new GameObject(local ? "LocalPlayer" : "RemotePlayer");
            root.transform.position = position;
            RigManager rig = root.AddComponent<RigManager>();
            rig.health = root.AddComponent<Player_Health>();
            PhysicsRig physics = rig.physicsRig = root.AddComponent<PhysicsRig>();

            physics.m_head = Part(root, "Head", new Vector3(0f, 1.7f, 0f)).transform;
            GameObject pelvis = Part(root, "Pelvis", new Vector3(0f, 1.0f, 0f));
            pelvis.transform.localScale = new Vector3(0.35f, 0.3f, 0.25f);
            pelvis.AddComponent<Collider>();
            pelvis.AddComponent<Rigidbody>().mass = 20f;
            physics.m_pelvis = pelvis.transform;
            physics.leftHand = MakeHand(root, "LeftHand", new Vector3(-0.2f, 1.05f, 0.3f));
            physics.rightHand = MakeHand(root, "RightHand", new Vector3(0.2f, 1.05f, 0.3f));

            if (local)
            {
                physics.m_head.gameObject.AddComponent<Camera>();
                BoneLib.Player.RigManager = rig;
            }
            return rig;
        }

        static GameObject Part(GameObject root, string name, Vector3 local)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = local;
            return go;
        }

        static Hand MakeHand(GameObject root, string name, Vector3 local)
        {
            GameObject go = Part(root, name, local);
            Hand hand = go.AddComponent<Hand>();
            hand.Controller = go.AddComponent<BaseController>();
            hand.Controller.haptor = go.AddComponent<Haptor>();
            return hand;
        }
    }
}
