/*
 * Optionally syncs hits with other players over LabFusion. Init looks for the LabFusion assembly
 * and registers a Fusion module, which in turn registers the hit message handler. After that
 * succeeds, BroadcastHit sends each hit reliably to the other clients. The receiving handler
 * passes the hit to DapUpMod.OnRemoteHit, with power scaled to 0..1. Init must run first, because
 * BroadcastHit does nothing until registration has succeeded.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;

namespace DapUp
{
    // keep every Fusion reference in this one file. if Fusion isn't installed,
    // nothing here is ever called and the mod runs exactly as it did before.
    internal static class DapUpNetwork
    {
        /// <summary>
        /// Set only once module registration has succeeded, and it gates every send.
        /// </summary>
        private static bool _available;
        /// <summary>
        /// Send failures are not logged again before this unscaled time, so warnings come at most
        /// once every ten seconds.
        /// </summary>
        private static float _nextWarn;

        public static bool Available => _available;

        public static void Init(MelonLogger.Instance log)
        {
            bool present = false;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The match is on the simple assembly name, so LabFusion must already be loaded
                // when Init runs.
                if (a.GetName().Name == "LabFusion") { present = true; break; }
            }
            if (!present)
            {
                log.Msg("Fusion not found, multiplayer sync is off (everything else works).");
                return;
            }
            try
            {
                RegisterWithFusion();
                _available = true;
                log.Msg("Fusion sync ready.");
            }
            catch (Exception e)
            {
                log.Warning("Could not hook into Fusion (" + e.Message + "). Multiplayer sync is off.");
            }
        }

        /// <summary>
        /// Kept out of line so that Fusion types are resolved only when this method is entered,
        /// after the assembly check, and any load failure lands in Init's catch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterWithFusion()
        {
            ModuleManager.RegisterModule<DapUpFusionModule>();
        }

        // every hit goes out here.
        public static void BroadcastHit(Vector3 position, byte kind, byte power, bool perfect = false, byte combo = 1)
        {
            if (!_available) return;
            try { SendCore(position, kind, power, perfect, combo); }
            catch (Exception e)
            {
                if (Time.unscaledTime >= _nextWarn)
                {
                    _nextWarn = Time.unscaledTime + 10f;
                    MelonLogger.Warning("DapUp: could not send hit to other players (" + e.Message + ")");
                }
            }
        }

        /// <summary>
        /// Kept out of line for the same reason, so that BroadcastHit's catch covers any Fusion
        /// failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SendCore(Vector3 position, byte kind, byte power, bool perfect, byte combo)
        {
            if (!NetworkInfo.HasServer) return; // nobody connected to a server right now, nothing to send
            MessageRelay.RelayModule<DapUpHitMessage, DapUpHitData>(new DapUpHitData
            {
                position = position,
                kind = kind,
                power = power,
                perfect = perfect,
                combo = combo
            }, CommonMessageRoutes.ReliableToOtherClients);
        }
    }

    public class DapUpFusionModule : LabFusion.SDK.Modules.Module
    {
        public override string Name => "DapUp";
        public override string Author => "DapUp";
        public override Version Version => new Version(ModInfo.Version);
        protected override void OnModuleRegistered() => ModuleMessageManager.RegisterHandler<DapUpHitMessage>();
    }

    public class DapUpHitData : INetSerializable
    {
        public Vector3 position;
        public byte kind;
        public byte power;
        public bool perfect;
        public byte combo;

        public int? GetSize() => 24;

        /// <summary>
        /// The fields are written in this order, and that is the wire order both sides read back.
        /// </summary>
        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref position);
            serializer.SerializeValue(ref kind);
            serializer.SerializeValue(ref power);
            serializer.SerializeValue(ref perfect);
            serializer.SerializeValue(ref combo);
        }
    }

    public class DapUpHitMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            DapUpHitData d = received.ReadData<DapUpHitData>();
            // Power travels as a byte and is scaled back here: 255 becomes 1.0, and 128 becomes
            // about 0.5.
            DapUpMod.OnRemoteHit(d.position, d.kind, d.power / 255f, d.perfect, d.combo);
        }
    }
}
