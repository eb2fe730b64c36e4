/*
 * A Harmony prefix runs first on the server-side handling of a text-channel RPC and decides
 * whether the original handler runs. It copies the packet's bit data into a pooled BitPacker,
 * reads a byte array and decodes it as UTF-16 text. Text that starts with either reserved prefix
 * is never passed on. A parsed moderation request may be accepted by SteamIdModerationController;
 * otherwise a warning is logged once. Ordinary chat goes through unless the sender's chat is
 * dropped. After a decode failure the packet goes through only if no reserved prefix was seen.
 */
using System;
using System.Text;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;
using Steamworks;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyPatch(
        typeof(TextChannelManager),
        "HandleRPCGenerated_0",
        new[] { typeof(RPCPacket), typeof(RPCInfo), typeof(bool) })]
    internal static class ModerationRelayPatch
    {
        // A static field, so the warning is logged at most once while the process runs.
        private static bool _legacyPacketWarningLogged;

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // Client-side calls are not inspected. Returning true lets the original method run,
            // and false skips it.
            if (!asServer)
            {
                return true;
            }

            // This vanilla channel packet chooses its recipients. Suppress
            // reserved moderation tokens before that selection.
            bool reservedProtocolWasSeen = false;

            // The finally block returns the pooled packer on every path, including the early
            // returns.
            BitPacker raw = BitPackerPool.Get(false);
            try
            {
                // Copies the packet bits into the pooled packer, then resets its position so the
                // copy is read from the start.
                raw.WriteBitDataWithoutConsumingIt(packet.data);
                raw.ResetPositionAndMode(true);
                byte[] payload = null;
                Packer<byte[]>.Read(raw, ref payload);
                // An empty or oversized payload is not decoded. For example, 1024 bytes
                // of UTF-16 is at most 512 characters.
                if (payload == null || payload.Length == 0 || payload.Length > 1024)
                {
                    // Payloads that are not decoded still pass the sender drop check. A sender
                    // whose chat is dropped stays dropped even with an empty payload.
                    return !SteamIdModerationController.ShouldDropChatFromSender(info.sender);
                }

                // Trimming keeps leading whitespace from hiding a reserved prefix.
                string text = Encoding.Unicode.GetString(payload).Trim();
                if (text.StartsWith(
                    CloneIncidentResolutionProtocolPolicy.Prefix,
                    StringComparison.Ordinal) ||
                    text.StartsWith(
                        ModerationProtocolPolicy.Prefix,
                        StringComparison.Ordinal))
                {
                    // Set before parsing and acceptance, so an exception in either makes the catch
                    // block drop the packet.
                    reservedProtocolWasSeen = true;
                    if (text.StartsWith(
                            ModerationProtocolPolicy.Prefix,
                            StringComparison.Ordinal) &&
                        ModerationProtocolPolicy.TryParse(text, out GalsaVia.QoLTweaks.Core.ModerationRequest parsed))
                    {
                        // Member-data capability is the only live carrier.
                        if (SteamIdModerationController.TryAcceptNetworkCarriedRequest(info, parsed))
                        {
                            // An accepted request is consumed here and never reaches the original
                            // handler's recipient selection.
                            return false;
                        }
                    }

                    // Reached for text with the other reserved prefix, text that does not parse,
                    // or a request that was not accepted. All of these are dropped.
                    if (!_legacyPacketWarningLogged)
                    {
                        _legacyPacketWarningLogged = true;
                        Plugin.Log?.LogWarning(
                            "Rejected a legacy chat-shaped GalsaVia moderation request. " +
                            "Matching 0.2.0 v3 member-data capability is required; no action was taken and no packet was relayed to public chat.");
                    }
                    return false;
                }

                // Ordinary chat from a sender that should be dropped is skipped; all other chat
                // runs the original handler.
                if (
                    SteamIdModerationController
                    .ShouldDropChatFromSender(info.sender))
                {
                    // Drop only the chat packet before host routing.
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning(
                    "Moderation relay decode failed safely: " +
                    exception.GetType().Name + ": " + exception.Message);
                // For example, an exception inside Packer.Read leaves the flag false, so the
                // packet goes through. An exception inside TryParse leaves it true, so the packet
                // is dropped.
                return !reservedProtocolWasSeen;
            }
            finally
            {
                raw.Dispose();
            }
        }
    }
}
