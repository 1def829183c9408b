/*
 * Runs before each voice-chat send; a false result from PhoneMod skips the send, and a missing
 * instance allows it.
 */
using HarmonyLib;
using LabFusion.Senders;

namespace BravoLia.Telephone;

[HarmonyPatch(typeof(PlayerSender), "SendPlayerVoiceChat")]
public static class PhoneOutgoingVoicePatch
{
    [HarmonyPrefix]
    public static bool Prefix(byte[] __0) => PhoneMod.Instance?.InterceptVoice(__0) ?? true;
}
