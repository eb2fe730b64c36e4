using System.Collections.Generic;

namespace GalsaVia.QoLTweaks.Core
{
    // Once per session, a friendly heads-up that we might act oddly next to other big
    // QoL mods. It only appears while a lobby is open and no overlay is busy.
    internal static class OtherQolModNoticePolicy
    {
        internal const string BlueSentence =
            "GalsaVia QoL may act oddly next to other big QoL mods like TogetherPlus. " +
            "If something breaks, try without them first and tell us on Discord.";

        // True only when there is at least one detected mod, in which case `message`
        // carries the Blue paragraph followed by the "Detected: ..." line.
        internal static bool TryBuildNotice(IEnumerable<string> loadedPluginGuids, out string message)
        {
            IReadOnlyList<string> detected = PluginCompatibility.DetectHelperLikeMods(loadedPluginGuids);
            if (detected.Count == 0)
            {
                message = string.Empty;
                return false;
            }

            string[] names = new string[detected.Count];
            for (int i = 0; i < detected.Count; i++)
            {
                names[i] = detected[i];
            }

            // With two detected names X and Y this yields the sentence, then " Detected: X, Y.",
            // in detection order.
            message = BlueSentence + " Detected: " + string.Join(", ", names) + ".";
            return true;
        }

        /// <summary>
        /// No state is kept here. Once per session holds only if the caller passes the shown flag,
        /// and a visible overlay suppresses the notice without queuing it.
        /// </summary>
        internal static bool ShouldFire(bool inLobby, bool anyOverlayVisible, bool alreadyShownThisSession)
        {
            return inLobby && !anyOverlayVisible && !alreadyShownThisSession;
        }
    }
}
