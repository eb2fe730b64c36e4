/*
 * Writes one post-join line describing the effective voice setup from three values, each of which
 * may be unknown (null). The checks run in priority order: voice chat off, lobby voice off, Push
 * to Talk on, Voice Activation, still loading.
 */
namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// v0.6.0 post-join voice diagnosis. It deliberately describes the effective setting without
    /// touching the existing automatic PTT repair or silently changing voice-chat enablement.
    /// </summary>
    internal static class VoiceWelcomePolicy
    {
        internal static string Build(bool? voiceChatOn, bool? lobbyVoiceOn, bool? pushToTalk)
        {
            // The saved mic mode reads "not ready" until the Push to Talk value is known.
            var mode = pushToTalk == false ? "Voice Activation" : pushToTalk == true ? "Push to Talk" : "not ready";
            if (voiceChatOn == false)
            {
                return "Voice chat is Off in Settings; your saved mic mode is " + mode
                    + ". Recheck Settings > Audio before enabling voice.";
            }

            if (lobbyVoiceOn == false)
            {
                return "Lobby voice is Off; your saved mic mode is " + mode
                    + ". Recheck Settings > Audio if voice is enabled later.";
            }
            if (pushToTalk == true)
            {
                // An unknown lobby-voice state is reported as "starting" instead of "On".
                return "Lobby voice is " + (lobbyVoiceOn == true ? "On" : "starting")
                    + " and Push to Talk is enabled; hold your mic key to speak.";
            }
            if (pushToTalk == false)
            {
                return "Heads up: your mic may be on (Voice Activation). Check Settings > Audio.";
            }
            return "Voice mode is still loading. Check Settings > Audio for Push to Talk vs Voice Activation before assuming your mic is closed.";
        }
    }
}
