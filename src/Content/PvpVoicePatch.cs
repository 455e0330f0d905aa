using CG.Client.Audio;
using HarmonyLib;

namespace VoidGuns.Content;


// The game's voice messages do not fit a PvP match, so suppress them while a match is active
// or one is in progress outside the hub.

[HarmonyPatch(typeof(VoiceController), "PlayMessage")]
static class PvpVoicePatch
{
    /// <summary>
    /// Voice lines play only with no active map and either no match or the player in the hub.
    /// </summary>
    static bool Prefix() => !PvpMaps.Active && (PvpMatch.Match == null || GameSessionManager.InHub);
}
