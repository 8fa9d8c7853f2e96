/*
 * Connects the hit messages to LabFusion. Init registers an external addon module and the
 * DapUpMessage handler. BroadcastHit sends a 16-byte hit record, only while a server exists.
 * DapUpMessage reads the fields back in the same order and passes them to DapUpMod.OnRemoteHit.
 * Errors are logged or swallowed, so the mod still runs without multiplayer.
 */
using LabFusion.Network;
using LabFusion.SDK.Messages;
using System;
using System.IO;
using BoneLib;
using BoneLib.BoneMenu;
using UnityEngine;

namespace DapUp
{
    public static class DapUpNetwork
    {
        /// <summary>
        /// A failure here, including LabFusion being absent, is logged as a warning and leaves sync
        /// disabled without stopping the mod.
        /// </summary>
        public static void Init(MelonLoader.MelonLogger.Instance logger)
        {
            try
            {
                // Called through a delegate, so LabFusion's types are resolved inside the try.
                ((Action)(() =>
                {
                    LabFusion.SDK.Modules.Modules.Register(LabFusion.SDK.Modules.ModuleType.ExternalAddon);
                    NetworkMessage.AddTypeHandler(typeof(DapUpMessage));
                }))();
                logger.Msg("DapUp multiplayer sync ready.");
            }
            catch (Exception e)
            {
                logger.Warning("Multiplayer sync unavailable: " + e.Message);
            }
        }

        // kind and power are numbers rather than enums, so nothing in this path depends on how an
        // enum is stored by LabFusion's byte reader.
        public static void BroadcastHit(Vector3 pos, byte kind, byte power, bool perfect = false, byte combo = 1)
        {
            try
            {
                // Without a server nothing is sent. Any exception is dropped, so a hit never
                // breaks detection.
                if (!NetworkInfo.HasServer) return;
                DapUpMessage.Send(pos, kind, power, perfect, combo);
            }
            catch { }
        }
    }

    public class DapUpMessage : NativeMessageHandler
    {
        // Body is 16 bytes: 3 floats for the position, then 4 raw bytes.
        public static void Send(Vector3 pos, byte kind, byte power, bool perfect, byte combo)
        {
            // The writer is sized for the record: 12 bytes for the vector and 4 single bytes.
            using (FusionWriter writer = FusionWriter.Create(16))
            {
                writer.Write(pos);
                writer.Write(kind);
                writer.Write(power);
                writer.Write((byte)(perfect ? 1 : 0));
                writer.Write(combo);
                using (var message = NetworkMessage.CreateReceived(0, writer.ToData(), typeof(DapUpMessage)))
                    message.Send(NetworkChannel.Reliable, true);
            }
        }

        public override byte[] EncodeData(byte callingType, byte[] data) { return data; }
        public override byte[] DecodeData(byte[] data) { return data; }

        /// <summary>
        /// Reads the fields in the order Send wrote them. Power is turned back into a 0 to 1
        /// fraction, and any nonzero perfect byte counts as true.
        /// </summary>
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            using (FusionReader reader = FusionReader.Create(received.data))
            {
                Vector3 pos = reader.ReadVector3();
                byte kind = reader.ReadByte();
                byte power = reader.ReadByte();
                byte perfect = reader.ReadByte();
                byte combo = reader.ReadByte();
                DapUpMod.OnRemoteHit(pos, kind, power / 255f, perfect != 0, combo);
            }
        }
    }
}
