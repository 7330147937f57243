/*
 * Wraps Host.ProcessNetworkPackets to recover input for players 5–8. The prefix records how many
 * frames InputBuffer holds and copies the pending input histories of clients with ids above 4,
 * plus the local sent history when the local id is above 4. The postfix counts the frames the
 * original method added and builds one InputPacketQuad per frame from the front of each copied
 * list, then queues it on Net8.ExtraInputs. The static pending field links each prefix to its
 * postfix, so the two must run as a pair without nesting. A TickSimulation prefix applies the
 * queue, and a Host.Init postfix clears it.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace BoplEight.Patches;

internal static class InputPatches
{
    /// <summary>
    /// The state taken before packet processing; the lists are copies, so removing from them never
    /// touches the host's own queues.
    /// </summary>
    private sealed class Snapshot
    {
        public int BeforeCount;
        public readonly Dictionary<int, List<InputPacket>> ExtraInputs = new Dictionary<int, List<InputPacket>>();
        public List<InputPacket> LocalInputs;
    }

    private static Snapshot pending;
    /// <summary>
    /// Private Host fields are read through reflection; a missing field gives null, and the patches
    /// then skip or fall back.
    /// </summary>
    private static readonly FieldInfo InputBufferField = AccessTools.Field(typeof(Host), "InputBuffer");
    private static readonly FieldInfo ClientsField = AccessTools.Field(typeof(Host), "clients");
    private static readonly FieldInfo LocalPlayerIdField = AccessTools.Field(typeof(Host), "localPlayerId");
    private static readonly FieldInfo SentPacketHistoryField = AccessTools.Field(typeof(Host), "sentPacketHistory");

    [HarmonyPatch(typeof(Host), "ProcessNetworkPackets")]
    private static class ProcessNetworkPacketsPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Host __instance)
        {
            try
            {
                Queue<InputPacketQuad> buffer = InputBufferField?.GetValue(__instance) as Queue<InputPacketQuad>;
                List<Client> clients = ClientsField?.GetValue(__instance) as List<Client>;
                // Falls back to id 1 when the field is missing, which leaves LocalInputs unset.
                int localPlayerId = LocalPlayerIdField != null ? (int)LocalPlayerIdField.GetValue(__instance) : 1;
                if (buffer == null || clients == null)
                {
                    pending = null;
                    return;
                }

                var snapshot = new Snapshot { BeforeCount = buffer.Count };
                for (int i = 0; i < clients.Count; i++)
                {
                    Client client = clients[i];
                    // Only ids 5–8 are copied; the original quad path already carries players 1–4.
                    if (client != null && client.PlayerId > 4)
                    {
                        snapshot.ExtraInputs[client.PlayerId] = new List<InputPacket>(client.inputHistory);
                    }
                }

                if (localPlayerId > 4)
                {
                    Queue<InputPacket> sent = SentPacketHistoryField?.GetValue(__instance) as Queue<InputPacket>;
                    snapshot.LocalInputs = sent != null ? new List<InputPacket>(sent) : new List<InputPacket>();
                }

                pending = snapshot;
            }
            catch (System.Exception exception)
            {
                pending = null;
                Plugin.Log.LogError("Input snapshot prefix failed: " + exception);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(Host __instance)
        {
            Snapshot before = pending;
            // Cleared before use so a failed or skipped prefix can never feed stale data into a
            // later postfix.
            pending = null;
            if (before == null)
            {
                return;
            }

            try
            {
                Queue<InputPacketQuad> buffer = InputBufferField?.GetValue(__instance) as Queue<InputPacketQuad>;
                if (buffer == null)
                {
                    return;
                }

                // For example, 7 frames before and 9 after gives 2 quads; a zero or negative
                // difference queues nothing.
                int newFrames = buffer.Count - before.BeforeCount;
                for (int frame = 0; frame < newFrames; frame++)
                {
                    InputPacketQuad quad = default(InputPacketQuad);
                    foreach (KeyValuePair<int, List<InputPacket>> entry in before.ExtraInputs)
                    {
                        List<InputPacket> remaining = entry.Value;
                        if (remaining.Count > 0)
                        {
                            // The oldest entry in each list goes to the frame being built; a
                            // player whose list has run out keeps the default packet in that quad.
                            Assign(ref quad, entry.Key - 4, remaining[0]);
                            remaining.RemoveAt(0);
                        }
                    }

                    if (before.LocalInputs != null && before.LocalInputs.Count > 0)
                    {
                        int localPlayerId = LocalPlayerIdField != null ? (int)LocalPlayerIdField.GetValue(__instance) : 1;
                        Assign(ref quad, localPlayerId - 4, before.LocalInputs[0]);
                        before.LocalInputs.RemoveAt(0);
                    }

                    Net8.ExtraInputs.Enqueue(quad);
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogError("Input snapshot postfix failed: " + exception);
            }
        }

        /// <summary>
        /// Index is PlayerId − 4, so player 5 maps to p1 and player 8 to p4; any other value is
        /// ignored.
        /// </summary>
        private static void Assign(ref InputPacketQuad quad, int index, InputPacket packet)
        {
            switch (index)
            {
                case 1: quad.p1 = packet; break;
                case 2: quad.p2 = packet; break;
                case 3: quad.p3 = packet; break;
                case 4: quad.p4 = packet; break;
            }
        }
    }

    [HarmonyPatch(typeof(Updater), "TickSimulation")]
    private static class TickSimulationPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            Net8.ApplyExtraInputs();
        }
    }

    [HarmonyPatch(typeof(Host), "Init")]
    private static class HostInitPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            Net8.ResetInputs();
        }
    }
}
